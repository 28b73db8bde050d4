// Chart helpers called from the Chart and KLine pages through JS interop.
// Needs lib/lightweight-charts/lightweight-charts.standalone.production.js (global LightweightCharts, v5).
(function () {
    'use strict';

    var LC = window.LightweightCharts;
    var state = { chart: null, candles: null, volume: null, markersApi: null, markers: [], dayBars: true, firstTime: null, keyRef: null, clickRef: null };

    function baseOptions(el) {
        return {
            autoSize: true,
            layout: { background: { type: LC.ColorType.Solid, color: 'transparent' }, textColor: getComputedStyle(el).color },
            grid: { vertLines: { color: 'rgba(128,128,128,0.15)' }, horzLines: { color: 'rgba(128,128,128,0.15)' } }
        };
    }

    // Bar times are "YYYY-MM-DD" strings (daily and longer) or Unix seconds; one chart uses one kind.
    function toTime(t, asDay) {
        if (asDay && typeof t === 'number') return new Date(t * 1000).toISOString().slice(0, 10);
        if (!asDay && typeof t === 'string') return Date.parse(t.slice(0, 10) + 'T00:00:00Z') / 1000;
        return t;
    }

    // Ascending, one row per time (the last wins), as lightweight-charts requires.
    function normalize(rows, asDay) {
        var byTime = new Map();
        (rows || []).forEach(function (r) {
            if (r && r.time != null) byTime.set(toTime(r.time, asDay), Object.assign({}, r, { time: toTime(r.time, asDay) }));
        });
        return Array.from(byTime.values()).sort(function (a, b) { return a.time < b.time ? -1 : a.time > b.time ? 1 : 0; });
    }

    function onKeyDown(e) {
        if (e.key !== 'ArrowUp' && e.key !== 'ArrowDown') return;
        var t = e.target;
        if (t && (t.isContentEditable || /^(INPUT|SELECT|TEXTAREA)$/.test(t.tagName))) return;
        if (!state.keyRef) return;
        e.preventDefault();
        state.keyRef.invokeMethodAsync('OnKeyDown', e.key).catch(function (err) { console.warn('OnKeyDown failed', err); });
    }

    function onChartClick(param) {
        if (!state.clickRef || !param.point || state.markers.length === 0) return;
        var hit = null;
        if (param.hoveredObjectId != null) {
            hit = state.markers.find(function (m) { return m.id === param.hoveredObjectId; }) || null;
        }
        if (!hit) {
            // Near a marker: the closest one within 12px horizontally.
            var best = 12, timeScale = state.chart.timeScale();
            state.markers.forEach(function (m) {
                var x = timeScale.timeToCoordinate(m.time);
                if (x != null && Math.abs(x - param.point.x) <= best) { best = Math.abs(x - param.point.x); hit = m; }
            });
        }
        if (hit) {
            state.clickRef.invokeMethodAsync('OnMarkerClick', hit.text || '').catch(function (err) { console.warn('OnMarkerClick failed', err); });
        }
    }

    window.LanbeVikChart = {
        init: function (elementId, dotNetRef) {
            var el = document.getElementById(elementId);
            if (!el) throw new Error('LanbeVikChart.init: no element #' + elementId);
            if (state.chart) state.chart.remove();
            window.LanbeVikChart.unregisterKeyHandler();
            if (el.clientHeight < 100) el.style.height = '480px';

            var chart = LC.createChart(el, baseOptions(el));
            var candles = chart.addSeries(LC.CandlestickSeries, {});
            candles.priceScale().applyOptions({ scaleMargins: { top: 0.1, bottom: 0.25 } });
            var volume = chart.addSeries(LC.HistogramSeries, { priceFormat: { type: 'volume' }, priceScaleId: '' });
            volume.priceScale().applyOptions({ scaleMargins: { top: 0.8, bottom: 0 } });

            state = {
                chart: chart, candles: candles, volume: volume, markersApi: LC.createSeriesMarkers(candles, []),
                markers: [], dayBars: true, firstTime: null, keyRef: dotNetRef, clickRef: null
            };
            document.addEventListener('keydown', onKeyDown);
            chart.subscribeClick(onChartClick);
        },

        setChartData: function (data) {
            if (!state.chart) return;
            var first = (data || []).find(function (r) { return r && r.time != null; });
            state.dayBars = !first || typeof first.time === 'string';
            var rows = normalize(data, state.dayBars).map(function (r) {
                return { time: r.time, open: r.open, high: r.high, low: r.low, close: r.close };
            });
            state.candles.setData(rows);
            state.chart.applyOptions({ timeScale: { timeVisible: !state.dayBars, secondsVisible: false } });

            // New symbol or bar size (another first bar): show the latest 150 bars; a refresh of the
            // same series keeps where the user has scrolled to.
            var firstTime = rows.length ? rows[0].time : null;
            if (firstTime !== state.firstTime) {
                state.firstTime = firstTime;
                if (rows.length > 150) state.chart.timeScale().setVisibleLogicalRange({ from: rows.length - 150, to: rows.length + 3 });
                else state.chart.timeScale().fitContent();
            }
        },

        setVolumeData: function (data) {
            if (!state.chart) return;
            state.volume.setData(normalize(data, state.dayBars).map(function (r) {
                return r.color ? { time: r.time, value: r.value, color: r.color } : { time: r.time, value: r.value };
            }));
        },

        setMarkers: function (markers) {
            if (!state.chart) return;
            // Several markers may share a bar, so they are only sorted (stably), not merged.
            state.markers = (markers || []).filter(function (m) { return m && m.time != null; })
                .map(function (m, i) { return Object.assign({}, m, { id: 'm' + i, time: toTime(m.time, state.dayBars) }); })
                .sort(function (a, b) { return a.time < b.time ? -1 : a.time > b.time ? 1 : 0; });
            state.markersApi.setMarkers(state.markers.map(function (m) {
                var marker = { id: m.id, time: m.time, position: m.position || 'aboveBar', color: m.color || '#2196f3', shape: m.shape || 'circle', text: m.text || '' };
                if (String(marker.position).indexOf('atPrice') === 0) marker.price = m.price;
                return marker;
            }));
        },

        enableMarkerClick: function (dotNetRef) {
            state.clickRef = dotNetRef;
        },

        unregisterKeyHandler: function () {
            document.removeEventListener('keydown', onKeyDown);
            state.keyRef = null;
            state.clickRef = null;
        }
    };

    // The KLine page's chart: no TradingView widget can load here, so an empty lightweight chart
    // fills the div.
    window.TradingViewInterop = {
        createChart: function (elementId) {
            var el = document.getElementById(elementId);
            if (!el) throw new Error('TradingViewInterop.createChart: no element #' + elementId);
            el.replaceChildren();
            LC.createChart(el, baseOptions(el));
        }
    };
})();
