/*
 * Renders a page with three tables built from the shared model: order records, execution records
 * and trade histories. A toolbar above them sends open-order and execution requests to the
 * injected IB client, clears the order and execution collections, and holds a symbol filter and a
 * trade-source selector. The three filtered properties read those two fields on every render, so
 * changing either control re-filters all tables with no extra state. On init the page subscribes
 * to the client's saved-trade-history event and re-renders when it fires; Dispose removes that
 * handler.
 */
using LanbeVik.Shared.Components;
using LanbeVik.Shared.Model;
using BelraRel.Protocols;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace LanbeVik.Shared.Pages
{
    /// <summary>
    /// Routable page at /Orders; the markup is built by hand in BuildRenderTree instead of a
    /// template.
    /// </summary>
    [Route("/Orders")]
    public class Orders : BasePage, IDisposable
    {
        /// <summary>
        /// Set by dependency injection before initialization; the null-forgiving default only
        /// satisfies nullable analysis.
        /// </summary>
        [Inject] private IBClient IBClient { get; set; } = null!;

        /// <summary>
        /// Empty string means no symbol filter; matching is a case-insensitive substring test in
        /// the filtered properties.
        /// </summary>
        private string _symbolFilter = "";
        /// <summary>
        /// Holds a HistorySource name, or empty for all sources, as written by the select's binder.
        /// </summary>
        private string _tradeSource = "";

        private const string OrdersHeaderMarkup =
            "<thead><tr><th>OrderId</th><th>Account</th><th>Symbol</th><th>Action</th><th>Type</th><th>TIF</th><th>RTH</th>" +
            "<th class=\"text-end\">Qty</th><th class=\"text-end\">Lmt</th><th>Status</th><th class=\"text-end\">Filled</th>" +
            "<th class=\"text-end\">Remain</th><th class=\"text-end\">Avg</th><th class=\"text-secondary\">perm/parent/client</th>" +
            "<th class=\"text-secondary\">Updated(UTC)</th></tr></thead>";

        private const string ExecutionsHeaderMarkup =
            "<thead><tr><th>Time</th><th>ExecId</th><th class=\"text-end\">OrderId</th><th>Account</th><th>Symbol</th><th>Side</th>" +
            "<th class=\"text-end\">Qty</th><th class=\"text-end\">Price</th><th class=\"text-secondary\">Exch</th></tr></thead>";

        private const string TradesHeaderMarkup =
            "<thead><tr><th>Time</th><th>Source</th><th>Symbol</th><th>Type</th>" +
            "<th class=\"text-end\">Qty</th><th class=\"text-end\">Price</th><th>CCY</th></tr></thead>";

        /// <summary>
        /// Each helper call is wrapped in its own region so the helper can number its frames from 0
        /// without clashing with this method's sequence numbers.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<h3>訂單 / 交易記錄</h3>\n\n");

            builder.OpenRegion(1);
            RenderToolbar(builder);
            builder.CloseRegion();

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "row g-3");

            builder.OpenRegion(4);
            // The empty check uses the unfiltered collection count, so a symbol filter that
            // matches nothing still shows the header row with no body rows rather than the empty
            // text.
            RenderCard(builder, "col-12", "訂單狀態 (openOrder / orderStatus / completedOrder)",
                MyModel.OrderRecords.Count == 0, "尚無訂單資料（或尚未回呼）。", OrdersHeaderMarkup, RenderOrderRows);
            builder.CloseRegion();

            builder.OpenRegion(5);
            RenderCard(builder, "col-12 col-lg-6", "成交明細 (execDetails)",
                MyModel.ExecutionRecords.Count == 0, "尚無成交明細（或尚未回呼）。", ExecutionsHeaderMarkup, RenderExecutionRows);
            builder.CloseRegion();

            builder.OpenRegion(6);
            RenderCard(builder, "col-12 col-lg-6", "交易記錄 (TradeHistories)",
                MyModel.TradeHistories.Count == 0, "尚無交易資料。", TradesHeaderMarkup, RenderTradeRows);
            builder.CloseRegion();

            builder.CloseElement();
        }

        /// <summary>
        /// The button disabled states read IBClient.IsConnected at render time only, so they change
        /// only when the page re-renders.
        /// </summary>
        private void RenderToolbar(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex align-items-center gap-2 mb-3 flex-wrap");

            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "class", "btn btn-primary btn-sm");
            // The handler returns a Task, so Blazor re-renders the page after the request is sent.
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshOrders));
            // A false value omits the disabled attribute entirely; a true value renders it.
            builder.AddAttribute(5, "disabled", !IBClient.IsConnected);
            builder.AddMarkupContent(6, "\n        重新抓取 Open Orders\n    ");
            builder.CloseElement();

            builder.OpenElement(7, "button");
            builder.AddAttribute(8, "class", "btn btn-primary btn-sm");
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshTwsTradeHistory));
            builder.AddAttribute(10, "disabled", !IBClient.IsConnected);
            builder.AddAttribute(11, "title", "本機為 reqExecutions；雲端橋接時向 MAUI 索取");
            builder.AddMarkupContent(12, "\n        刷新交易記錄 (TWS)\n    ");
            builder.CloseElement();

            builder.OpenElement(13, "button");
            builder.AddAttribute(14, "class", "btn btn-outline-secondary btn-sm");
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearOrders));
            builder.AddMarkupContent(16, "\n        清空訂單清單\n    ");
            builder.CloseElement();

            builder.OpenElement(17, "button");
            builder.AddAttribute(18, "class", "btn btn-outline-secondary btn-sm");
            builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearExecutions));
            builder.AddMarkupContent(20, "\n        清空成交明細\n    ");
            builder.CloseElement();

            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "ms-auto d-flex align-items-center gap-2");

            builder.OpenElement(23, "input");
            builder.AddAttribute(24, "class", "form-control form-control-sm");
            builder.AddAttribute(25, "style", "width: 180px");
            builder.AddAttribute(26, "placeholder", "Symbol 篩選");
            builder.AddAttribute(27, "value", BindConverter.FormatValue(_symbolFilter));
            // Binding on onchange rather than oninput updates the filter when the field commits
            // (blur or Enter), not on each keystroke.
            builder.AddAttribute(28, "onchange", EventCallback.Factory.CreateBinder(this, value => _symbolFilter = value, _symbolFilter));
            // Marks value as the attribute the binder keeps in sync, so the renderer updates it in
            // place instead of treating it as a fixed attribute.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            builder.OpenElement(29, "select");
            builder.AddAttribute(30, "class", "form-select form-select-sm");
            builder.AddAttribute(31, "style", "width: 160px");
            builder.AddAttribute(32, "value", BindConverter.FormatValue(_tradeSource));
            builder.AddAttribute(33, "onchange", EventCallback.Factory.CreateBinder(this, value => _tradeSource = value, _tradeSource));
            builder.SetUpdatesAttributeName("value");

            builder.OpenElement(34, "option");
            // Value attribute with no value stands for the empty _tradeSource, which
            // FilteredTrades treats as every source.
            builder.AddAttribute(35, "value");
            builder.AddMarkupContent(36, "全部來源");
            builder.CloseElement();

            // One option per enum member; its value is the member name, which FilteredTrades
            // compares against t.Source.ToString().
            foreach (var src in Enum.GetValues<HistorySource>())
            {
                builder.OpenElement(37, "option");
                builder.AddAttribute(38, "value", src.ToString());
                builder.AddContent(39, src.ToString());
                builder.CloseElement();
            }

            // Closes the select, then the right-aligned filter div, then the toolbar div, in that
            // order.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Header and emptyText are written as raw markup, not encoded text; rows is invoked only
        /// when isEmpty is false, inside the tbody.
        /// </summary>
        private static void RenderCard(RenderTreeBuilder builder, string columnClass, string header, bool isEmpty,
            string emptyText, string headerMarkup, RenderFragment rows)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", columnClass);
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "card");
            builder.AddMarkupContent(4, $"<div class=\"card-header\">{header}</div>\n            ");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "card-body");

            if (isEmpty)
            {
                builder.AddMarkupContent(7, $"<div class=\"text-secondary\">{emptyText}</div>");
            }
            else
            {
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "table-responsive");
                builder.OpenElement(10, "table");
                builder.AddAttribute(11, "class", "table table-sm table-striped align-middle mb-0");
                builder.AddMarkupContent(12, headerMarkup);
                builder.OpenElement(13, "tbody");
                // Adding the fragment as content makes the renderer call the row method here,
                // writing its frames into this tbody.
                builder.AddContent(14, rows);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // Closes card-body, card and the column div; the three closes must match the three
            // outer opens on both branches.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// A null cssClass leaves out the class attribute instead of writing an empty one.
        /// </summary>
        private static void AddCell(RenderTreeBuilder builder, object? value, string? cssClass = null)
        {
            builder.OpenElement(0, "td");
            if (cssClass != null)
            {
                builder.AddAttribute(1, "class", cssClass);
            }
            builder.AddContent(2, value);
            builder.CloseElement();
        }

        /// <summary>
        /// Orders are shown newest-updated first with no row cap.
        /// </summary>
        private void RenderOrderRows(RenderTreeBuilder builder)
        {
            foreach (var o in FilteredOrders)
            {
                builder.OpenElement(0, "tr");
                AddCell(builder, o.OrderId);
                AddCell(builder, o.Account, "text-secondary");
                AddCell(builder, o.Symbol);
                AddCell(builder, o.Action);
                AddCell(builder, o.OrderType);
                AddCell(builder, o.Tif, "text-secondary");
                AddCell(builder, o.OutsideRth ? "Outside" : "RTH", "text-secondary");
                AddCell(builder, o.TotalQuantity, "text-end");
                // Zero is shown as a blank cell, so a real limit of 0 cannot be told apart from no
                // limit; other values use default ToString formatting.
                AddCell(builder, o.LimitPrice == 0 ? "" : o.LimitPrice.ToString(), "text-end");

                builder.OpenElement(1, "td");
                builder.OpenElement(2, "span");
                builder.AddAttribute(3, "class", "text-secondary");
                builder.AddContent(4, o.Status);
                builder.CloseElement();
                // Adds a grey Completed badge after the status text, inside the same cell.
                if (o.IsCompleted)
                {
                    builder.AddMarkupContent(5, "<span class=\"badge bg-secondary ms-1\">Completed</span>");
                }
                builder.CloseElement();

                AddCell(builder, o.Filled, "text-end");
                AddCell(builder, o.Remaining, "text-end");
                // Zero is blank; otherwise two decimals with group separators, e.g. 1234.5 shows
                // as 1,234.50 in a culture using comma grouping.
                AddCell(builder, o.AvgFillPrice == 0 ? "" : o.AvgFillPrice.ToString("N2"), "text-end");

                // Perm, parent and client ids share one cell as three values joined by slashes,
                // such as 123/0/7.
                builder.OpenElement(6, "td");
                builder.AddAttribute(7, "class", "text-secondary");
                builder.AddContent(8, o.PermId);
                builder.AddContent(9, "/");
                builder.AddContent(10, o.ParentId);
                builder.AddContent(11, "/");
                builder.AddContent(12, o.ClientId);
                builder.CloseElement();

                // Only the time of day is shown, so updates from different days look alike.
                AddCell(builder, o.UpdatedAtUtc.ToString("HH:mm:ss"), "text-secondary");
                builder.CloseElement();
            }
        }

        /// <summary>
        /// At most 500 executions, newest first, after the symbol filter.
        /// </summary>
        private void RenderExecutionRows(RenderTreeBuilder builder)
        {
            foreach (var e in FilteredExecutions)
            {
                builder.OpenElement(0, "tr");
                AddCell(builder, e.Timestamp.ToString("yyyy-MM-dd HH:mm:ss"), "text-secondary");

                builder.OpenElement(1, "td");
                builder.OpenElement(2, "code");
                builder.AddContent(3, e.ExecId);
                builder.CloseElement();
                builder.CloseElement();

                AddCell(builder, e.OrderId, "text-end");
                AddCell(builder, e.AccountNumber, "text-secondary");
                AddCell(builder, e.Symbol);
                AddCell(builder, e.Side);
                AddCell(builder, e.Shares, "text-end");
                AddCell(builder, e.Price, "text-end");
                AddCell(builder, e.Exchange, "text-secondary");
                builder.CloseElement();
            }
        }

        /// <summary>
        /// At most 500 trades, newest first, after the symbol and source filters.
        /// </summary>
        private void RenderTradeRows(RenderTreeBuilder builder)
        {
            foreach (var t in FilteredTrades)
            {
                builder.OpenElement(0, "tr");
                AddCell(builder, t.Timestamp.ToString("yyyy-MM-dd HH:mm:ss"), "text-secondary");
                AddCell(builder, t.Source, "text-secondary");
                AddCell(builder, t.Symbol);
                AddCell(builder, t.Type);
                AddCell(builder, t.Quantity, "text-end");
                AddCell(builder, t.Price, "text-end");
                AddCell(builder, t.Currency, "text-secondary");
                builder.CloseElement();
            }
        }

        protected override async Task OnInitializedAsync()
        {
            // The handler is attached before the awaits, so a Dispose that runs while they are
            // pending always detaches it.
            IBClient.TwsTradeHistorySavedFromApi += OnTwsTradeHistorySavedFromApi;
            await base.OnInitializedAsync();
            await RefreshIbBridgeStatusAsync();
        }

        private void OnTwsTradeHistorySavedFromApi()
        {
            // The event may be raised off the renderer's context; InvokeAsync marshals
            // StateHasChanged onto it, and the returned task is discarded on purpose.
            _ = InvokeAsync(StateHasChanged);
        }

        public void Dispose()
        {
            // Without this the client would keep a reference to the disposed page and keep calling
            // StateHasChanged on it.
            IBClient.TwsTradeHistorySavedFromApi -= OnTwsTradeHistorySavedFromApi;
        }

        /// <summary>
        /// A record with a null Symbol passes only when the filter is empty.
        /// </summary>
        private IEnumerable<OrderRecord> FilteredOrders =>
            MyModel.OrderRecords.Values
                .Where(o => string.IsNullOrEmpty(_symbolFilter) || (o.Symbol?.Contains(_symbolFilter, StringComparison.OrdinalIgnoreCase) ?? false))
                .OrderByDescending(o => o.UpdatedAtUtc);

        private IEnumerable<ExecutionRecord> FilteredExecutions =>
            MyModel.ExecutionRecords.Values
                .Where(e => string.IsNullOrEmpty(_symbolFilter) || (e.Symbol?.Contains(_symbolFilter, StringComparison.OrdinalIgnoreCase) ?? false))
                .OrderByDescending(e => e.Timestamp)
                .Take(500);

        /// <summary>
        /// The source test compares enum names as strings, matching the option values built in
        /// RenderToolbar.
        /// </summary>
        private IEnumerable<TradeHistory> FilteredTrades =>
            MyModel.TradeHistories
                .Where(t => string.IsNullOrEmpty(_symbolFilter) || t.Symbol.Contains(_symbolFilter, StringComparison.OrdinalIgnoreCase))
                .Where(t => string.IsNullOrEmpty(_tradeSource) || t.Source.ToString() == _tradeSource)
                .OrderByDescending(t => t.Timestamp)
                .Take(500);

        /// <summary>
        /// Only sends the request; new rows appear when the model changes and the page next
        /// renders.
        /// </summary>
        private async Task RefreshOrders()
        {
            IBClient.RequestOpenOrders();
            // Awaiting a completed task lets this stay an async Task handler for the EventCallback
            // while the call itself is synchronous.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Sends only the execution request to the client; the trade table updates when the
        /// saved-history event triggers a re-render.
        /// </summary>
        private async Task RefreshTwsTradeHistory()
        {
            IBClient.RequestTwsApiExecutionsOnly();
            await Task.CompletedTask;
        }

        /// <summary>
        /// After this handler returns the page re-renders, so the orders card switches to its empty
        /// text.
        /// </summary>
        private void ClearOrders()
        {
            MyModel.OrderRecords.Clear();
        }

        /// <summary>
        /// Clears only executions; trade histories are not affected, so the trades card keeps its
        /// rows.
        /// </summary>
        private void ClearExecutions()
        {
            MyModel.ExecutionRecords.Clear();
        }
    }
}
