/*
 * A Blazor page that draws candlestick bars, volume and trade markers for the selected symbol
 * through a JavaScript chart module, and opens an order dialog whose submission places a limit
 * order. On first render it subscribes to two IBClient events and hands the JS side a .NET
 * reference for callbacks, and both event handlers redraw the chart. SetChartDataAsync converts
 * each stored bar's time once, sends candles and volume, then ends by sending markers through
 * SetMarkerDataAsync. The order buttons store a pending side in a field that HandleOrderSubmit
 * reads later. Dispose unsubscribes the handlers and releases the JS reference.
 */
using LanbeVik;
using LanbeVik.Shared;
using LanbeVik.Shared.Model;
using LanbeVik.Shared.Components;
using LanbeVik.Shared.Helper;
using LanbeVik.Shared.Services;
using LanbeVik.Shared.TradeLogic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using BelraRel.Protocols;
using System.Threading.Tasks;
using IBApi;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace LanbeVik.Shared.Pages;

public partial class Chart : BasePage, IDisposable
{
    [Inject]
    IBClient IBClient { get; set; } = null!;

    [Inject] 
    IJSRuntime JSRuntime { get; set; } = null!;

    [Inject] 
    UserDataService UserDataSvc { get; set; } = null!;

    /// <summary>
    /// Null until the first render creates it, so SetMarkerDataAsync skips enabling marker clicks
    /// before then; Dispose releases it.
    /// </summary>
    DotNetObjectReference<Chart>? _dotNetRef;
    OrderDialog? _orderDialog;
    /// <summary>
    /// Holds "Buy", "Sell" or null; null means the side is taken from the sign of the suggested
    /// quantity at submit. It keeps its value until another order button changes it.
    /// </summary>
    string? _pendingOrderAction;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        LogTool.LogMethodEntry();

        await base.OnAfterRenderAsync(firstRender);
        // Setup runs only once; repeating it on later renders would add the event handlers again,
        // and each event would then redraw several times.
        if (!firstRender) return;

        await RefreshIbBridgeStatusAsync();

        if (!IBClient.IsConnected)
        {
            IBClient.RunAutoTradeForInOutThenClear();
        }

        if (IBClient.IsConnected && IBClient.CloudUsesIbBridge)
            IBClient.RequestKlineDataRefresh(true, false);

        // Dispose removes both subscriptions, and removing a handler that was never added does
        // nothing in C#.
        IBClient.HistoricalDataCompleted += OnHistoricalDataCompleted;
        IBClient.TwsTradeHistorySavedFromApi += OnTwsTradeHistorySavedFromApi;

        StateHasChanged();

        // The reference must exist before init so the JS side can call OnKeyDown and OnMarkerClick
        // back.
        _dotNetRef = DotNetObjectReference.Create(this);
        await JSRuntime.InvokeVoidAsync("LanbeVikChart.init", "chart", _dotNetRef);
        // Markers are rebuilt before drawing because SetChartDataAsync finishes by sending
        // markers.
        MyModel.RebuildAllSymbolMarkers();
        await SetChartDataAsync();
    }

    private void OnHistoricalDataCompleted(string contractKey)
    {
        LogTool.LogMethodEntry();
        // InvokeAsync runs the body on the component's dispatcher, so StateHasChanged and JS
        // interop can be used even when the event is raised elsewhere; the returned task is
        // discarded.
        InvokeAsync(async () =>
        {
            Utility.TryInitGlobalVar();
            MyModel.RebuildAllSymbolMarkers();
            StateHasChanged();

            // Only the selected contract is redrawn; this match uses Contract.GetKey, while
            // SetChartDataAsync finds bars by Symbol.
            if (MyModel.Selected?.Contract.GetKey() == contractKey)
                await SetChartDataAsync();
        });
    }

    private void OnTwsTradeHistorySavedFromApi()
    {
        LogTool.LogMethodEntry();
        InvokeAsync(async () =>
        {
            Utility.TryInitGlobalVar();
            StateHasChanged();
            await SetChartDataAsync();
            // SetChartDataAsync already sends markers when bars exist; this call still sends them
            // when the selected symbol has no bars and that method returns early.
            await SetMarkerDataAsync();
        });
    }

    async Task RefreshKlineAsync()
    {
        LogTool.LogMethodEntry();
        // When connected, only a refresh is requested and the chart is not redrawn here.
        if (IBClient.IsConnected)
        {
            IBClient.RequestKlineDataRefresh(true, true);
            return;
        }

        // When offline, stored data is loaded and the chart is redrawn right away.
        IBClient.LoadStoredKlineDataForWatchlistAndPositionList();
        IBClient.LoadGlobalStoredBarsFromApi();
        Utility.TryInitGlobalVar();
        IBClient.RunAutoTradeForInOutThenClear();
        StateHasChanged();
        await SetChartDataAsync();
    }

    /// <summary>
    /// 僅用於本頁手動刷新的 TWS 交易輔助（reqExecutions）；不含歷史 K 線。
    /// </summary>
    void RefreshTwsExecutions()
    {
        LogTool.LogMethodEntry();
        IBClient.RequestTwsApiExecutionsOnly();
    }

    public async Task SetChartDataAsync()
    {
        LogTool.LogMethodEntry();
        if (MyModel.Selected == null) return;

        var key = MyModel.Selected.Symbol;
        // With no bars for the symbol, the previous chart stays as it was and markers are not
        // resent.
        if (!MyModel.SymbolBars.TryGetValue(key, out var bars)) return;

        var barSize = MyModel.BarSize;
        // Each time is converted once, so candles and volume get identical time values and their
        // series line up.
        var chartPoints = new List<(object ChartTime, Bar Bar)>(bars.Count);
        foreach (var b in bars)
        {
            var t = Utility.IbTimeToLightweightChartTime(b.Time, barSize);
            chartPoints.Add((t, b));
        }

        // Select is lazy, so the projection runs when InvokeVoidAsync serializes the data.
        var chartData = chartPoints.Select(x => new
        {
            time = x.ChartTime,
            open = x.Bar.Open,
            high = x.Bar.High,
            low = x.Bar.Low,
            close = x.Bar.Close
        });

        await JSRuntime.InvokeVoidAsync("LanbeVikChart.setChartData", chartData);

        // A close equal to the open counts as up; for example, open 5 and close 5 gets the teal
        // colour.
        var volumeData = chartPoints.Select(x => new
        {
            time = x.ChartTime,
            value = x.Bar.Volume,
            color = x.Bar.Close >= x.Bar.Open
                ? "rgba(0, 150, 136, 0.8)"
                : "rgba(244, 67, 54, 0.8)"
        });
        await JSRuntime.InvokeVoidAsync("LanbeVikChart.setVolumeData", volumeData);

        await SetMarkerDataAsync();
    }

    [JSInvokable]
    public Task OnKeyDown(string key)
    {
        LogTool.LogMethodEntry();

        if (MyModel.Selected == null) return Task.CompletedTask;

        if (key == "ArrowUp")
        {
            // On the first item (index 0), or when the symbol is missing (-1), the selection
            // stays; index 2 moves to index 1.
            var list = MyModel.SelectedList.ToList();
            int selectedIdx = list.FindIndex(item => item.Symbol == MyModel.Selected.Symbol);
            if (selectedIdx > 0) MyModel.Selected = list.ElementAt(--selectedIdx);
        }
        if (key == "ArrowDown")
        {
            var list = MyModel.SelectedList.ToList();
            int selectedIdx = list.FindIndex(item => item.Symbol == MyModel.Selected.Symbol);
            // As with up, a symbol not in the list (-1) keeps the current selection.
            if (selectedIdx >= 0 && selectedIdx < list.Count() - 1) MyModel.Selected = list.ElementAt(++selectedIdx);
        }

        // This runs for every key, including ones that change nothing, so each key press requests
        // historical data again and redraws.
        OpenChart(MyModel.Selected);
        return Task.CompletedTask;
    }

    [JSInvokable]
    public Task OnMarkerClick(string markerText)
    {
        LogTool.LogMethodEntry();

        // A click is only written to the console.
        Console.WriteLine("Marker clicked: " + markerText);

        return Task.CompletedTask;
    }

    public async Task SetMarkerDataAsync()
    {
        LogTool.LogMethodEntry();
        if (MyModel.Selected == null) return;
        
        var key = MyModel.Selected.Contract.GetKey();

        // Missing bars become an empty list, so markers are still snapped and sent.
        MyModel.SymbolBars.TryGetValue(MyModel.Selected.Symbol, out var bars);
        bars ??= new List<Bar>();

        // Markers are keyed by contract key, but bars are keyed by symbol.
        var rawMarkers = MyModel.SymbolMarkers.ContainsKey(key) ? MyModel.SymbolMarkers[key] : new List<ChartMarker>();
        var snapped = Utility.SnapMarkersToBarTimes(rawMarkers, bars);
        var payload = Utility.ToLightweightMarkerPayloads(snapped, bars, MyModel.BarSize);
        await JSRuntime.InvokeVoidAsync("LanbeVikChart.setMarkers", payload);

        // 啟用 marker 點擊事件
        if (_dotNetRef != null)
        {
            // Marker clicks are enabled again every time markers are sent.
            await JSRuntime.InvokeVoidAsync("LanbeVikChart.enableMarkerClick", _dotNetRef);
        }
    }

    public void OnSetDurationNum(int num)
    {
        LogTool.LogMethodEntry();
        // The true argument reloads history for the new range; with no selection the value is only
        // stored.
        MyModel.DurationNum = num;
        if (MyModel.Selected != null)
            IBClient.RequestHistoricalData(MyModel.Selected, true);
    }

    public void OnSetDurationUnit(DurationUnit unit)
    {
        LogTool.LogMethodEntry();
        MyModel.DurationUnit = unit;
        if (MyModel.Selected != null)
            IBClient.RequestHistoricalData(MyModel.Selected, true);
    }

    void OnBarSizeChanged(ChangeEventArgs e)
    {
        LogTool.LogMethodEntry();
        // A null or unparseable value is ignored.
        if (Enum.TryParse<BarSizeType>(e.Value?.ToString(), out var size))
            OnSetBarSize(size);
    }

    void OnDurationUnitChanged(ChangeEventArgs e)
    {
        LogTool.LogMethodEntry();
        if (Enum.TryParse<DurationUnit>(e.Value?.ToString(), out var unit))
            OnSetDurationUnit(unit);
    }

    public void OnSetBarSize(BarSizeType barSize)
    {
        LogTool.LogMethodEntry();
        MyModel.BarSize = barSize;
        if (MyModel.Selected != null)
            IBClient.RequestHistoricalData(MyModel.Selected, true);
    }

    public void OnBuyClick() 
    { 
        LogTool.LogMethodEntry();
        _pendingOrderAction = "Buy";
        OpenOrderDialog();
    }
    
    public void OnSellClick() 
    { 
        LogTool.LogMethodEntry();
        _pendingOrderAction = "Sell";
        OpenOrderDialog();
    }
    
    public void OnGridInClick() 
    { 
        LogTool.LogMethodEntry();
        // Both grid buttons clear the side so the sign of the suggested quantity picks it.
        _pendingOrderAction = null;
        OpenOrderDialog();
    } 

    public void OnGridOutClick()
    {
        LogTool.LogMethodEntry();
        _pendingOrderAction = null;
        OpenOrderDialog();
    }

    protected void OpenChart(BaseListItem product)
    {
        LogTool.LogMethodEntry();
        MyModel.Selected = product;
        IBClient.RequestHistoricalData(product);
        _ = SetChartDataAsync();
        StateHasChanged();
    }

    void OnWatchListActionInOutClick(BaseListItem item)
    {
        LogTool.LogMethodEntry();
        // Data is not requested here, and the pending side is whatever the last order button set.
        MyModel.Selected = item;
        OpenOrderDialog();
    }

    void OpenOrderDialog()
    {
        LogTool.LogMethodEntry();

        if (MyModel.Selected == null) return;
        // The dictionary indexer throws if the symbol has no column entry.
        var column = MyModel.SymbolColumns[MyModel.Selected.Symbol];

        var currentQuantity = ExistingPositionOperationLogic.GetCurrentQuantityForSelectedContract(MyModel.Selected.Contract);
        var currency = MyModel.Selected.Contract.Currency;
        var rateToUsd = Utility.GetFxRate(currency);

        // If the dialog reference has not been set yet, nothing opens.
        _orderDialog?.Open(new OrderDialog.OrderViewModel
        {
            Symbol = MyModel.Selected.Contract.Symbol,
            Currency = currency,
            InitAmountUsd = column.InitAmountUsd,
            DiffFirst = column.DiffFirst,
            CurrentAmountUsd = Calculation.CalcAmountUsd(currentQuantity, column.Close, rateToUsd, MyModel.Selected.Contract),
            FxRate = rateToUsd,
            Price = column.Close
        });
    }

    void HandleOrderSubmit(OrderDialog.OrderRequest request)
    {
        LogTool.LogMethodEntry();

        if (MyModel.Selected == null) return;
        // Buy and Sell fix the side; after Grid In or Grid Out the sign of SuggestedQuantity picks
        // it. The magnitude is the size: -30 becomes Sell 30, while 0 becomes Buy 0.
        var action = _pendingOrderAction ?? (request.SuggestedQuantity >= 0 ? "Buy" : "Sell");

        // The quantity is sent as its absolute value and the decimal price is converted to double.
        IBClient.PlaceLimitOrder(MyModel.Selected, Math.Abs(request.SuggestedQuantity), (double)request.Price, action, request.OrderType.ToString());
        // The initial amount returned by the dialog is written back to the column, and saving the
        // user data is not awaited.
        MyModel.SymbolColumns[MyModel.Selected.Symbol].InitAmountUsd = request.ReturnInitAmountUsd;
        _ = UserDataSvc.SaveCurrentUserAsync();
    }

    public void Dispose()
    {
        LogTool.LogMethodEntry();
        IBClient.HistoricalDataCompleted -= OnHistoricalDataCompleted;
        IBClient.TwsTradeHistorySavedFromApi -= OnTwsTradeHistorySavedFromApi;
        // Fire-and-forget, because Dispose is synchronous.
        _ = JSRuntime.InvokeVoidAsync("LanbeVikChart.unregisterKeyHandler");
        _dotNetRef?.Dispose();
    }
}
