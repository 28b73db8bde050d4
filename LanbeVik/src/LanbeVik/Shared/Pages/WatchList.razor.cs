/*
 * Renders the landing page that lets the user pick a cash list, a tagged or combined watch list,
 * or positions filtered by history source. It shows the chosen items in a WatchListSection, with
 * USD amount and profit totals, and opens an order dialog for buy and sell. A tab click writes
 * SelectedListType, SelectedListName and SelectedList into the shared MyModel, then recomputes the
 * caption and totals. The first render refreshes IB bridge status, fills empty marker and
 * contract-detail caches, and requests missing details when connected directly. Buy and sell
 * record a pending action and the selected item, fill the dialog from SymbolColumns, and on submit
 * call IBClient.PlaceLimitOrder, write back InitAmountUsd and save user data.
 */
using LanbeVik.Shared.Components;
using LanbeVik.Shared.Helper;
using LanbeVik.Shared.Model;
using LanbeVik.Shared.Services;
using LanbeVik.Shared.TradeLogic;
using BelraRel.Protocols;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LanbeVik.Shared.Pages
{
    /// <summary>
    /// Two routes point here, so the page also serves the site root.
    /// </summary>
    [Route("/WatchList")]
    [Route("/")]
    public class WatchList : BasePage
    {
        [Inject] private LocalizerService L { get; set; }
        [Inject] private UserDataService UserDataSvc { get; set; }
        [Inject] private IBClient IBClient { get; set; }
        [Inject] private IJSRuntime JSRuntime { get; set; }
        [Inject] private NavigationManager NavigationManager { get; set; }

        /// <summary>
        /// Caption under the symbol list title, rebuilt by UpdateSectionLabel; an empty value hides
        /// the caption element.
        /// </summary>
        private string _currentSectionLabel = "";
        private OrderDialog _orderDialog;
        /// <summary>
        /// Sums for the current selection, computed by UpdateSectionTotals; when both are exactly
        /// zero the summary block is not rendered.
        /// </summary>
        private double _sectionTotalAmount = 0;
        private double _sectionTotalProfit = 0;
        /// <summary>
        /// Contract key of the row expanded in WatchListSection; null means no row is open.
        /// </summary>
        private string _expandedContractKey;
        /// <summary>
        /// "Buy" or "Sell", set by the row buttons before the dialog opens and reset to null after
        /// submit; while null the submitted quantity's sign picks the side.
        /// </summary>
        private string _pendingOrderAction;

        /// <summary>
        /// Sequence numbers are fixed per call site and repeat across loop iterations, which the
        /// renderer's diffing expects, so they must not be computed or renumbered per item.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            const string pillButtonSecondary = "btn btn-outline-secondary btn-sm rounded-pill px-3";

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row g-3 gw-watchlist-page");
            // A click that reaches this root div clears the expanded row.
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CollapseExpandedRow));

            // List selection card
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "col-12");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "card gw-surface-card border-0 shadow-sm rounded-3 overflow-hidden");

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "card-header gw-card-head border-0 py-3 px-3 px-md-4");
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "fw-bold");
            builder.AddContent(11, L.GetString("WatchList.Title"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(12, "\n");

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "card-body px-3 px-md-4 pb-4");
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "row g-3");

            // Cash list
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "col-12 col-lg-4");
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "text-secondary small mb-2");
            builder.AddContent(21, L.GetString("WatchList.CashList"));
            builder.CloseElement();
            builder.AddMarkupContent(22, "\n");
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "d-flex flex-wrap gap-2");
            builder.OpenElement(25, "button");
            builder.AddAttribute(26, "type", "button");
            builder.AddAttribute(27, "class", "btn btn-outline-primary btn-sm rounded-pill px-3");
            // The cash tab passes a null name, which OnTabClick stores as "".
            builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnTabClick("CashList", null)));
            builder.AddContent(29, "Cash");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(30, "\n");

            // Watch list with tags
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "col-12 col-lg-4");
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "text-secondary small mb-2");
            builder.AddContent(35, L.GetString("WatchList.WatchList"));
            builder.CloseElement();
            builder.AddMarkupContent(36, "\n");
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "d-flex flex-wrap gap-2");
            builder.OpenElement(39, "button");
            builder.AddAttribute(40, "type", "button");
            builder.AddAttribute(41, "class", pillButtonSecondary);
            // "All" passes a null tag, which OnTabClick turns into every watch-list entry
            // de-duplicated by contract key.
            builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnTabClick("WatchList", null)));
            builder.AddContent(43, "All");
            builder.CloseElement();
            // Each foreach iteration has its own tag variable, so every button's lambda passes its
            // own tag rather than the last one.
            foreach (string tag in MyModel.WatchListTags)
            {
                builder.OpenElement(44, "button");
                builder.AddAttribute(45, "type", "button");
                builder.AddAttribute(46, "class", pillButtonSecondary);
                builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnTabClick("WatchList", tag)));
                builder.AddContent(48, tag);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(49, "\n");

            // Position list by source
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "col-12 col-lg-4");
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "text-secondary small mb-2");
            builder.AddContent(54, L.GetString("WatchList.PositionList"));
            builder.CloseElement();
            builder.AddMarkupContent(55, "\n");
            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "d-flex flex-wrap gap-2");
            // The enum member's name is sent as the list name and turned back into the value with
            // Enum.Parse in OnTabClick, so button text and parsing share that string form.
            foreach (BelraRel.Protocols.HistorySource source in Enum.GetValues<BelraRel.Protocols.HistorySource>())
            {
                builder.OpenElement(58, "button");
                builder.AddAttribute(59, "type", "button");
                builder.AddAttribute(60, "class", pillButtonSecondary);
                builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnTabClick("PositionList", source.ToString())));
                builder.AddContent(62, source.ToString());
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(63, "\n");

            // Symbol list card
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "col-12");
            builder.OpenElement(66, "div");
            builder.AddAttribute(67, "class", "card gw-surface-card border-0 shadow-sm rounded-3 overflow-hidden");

            builder.OpenElement(68, "div");
            builder.AddAttribute(69, "class", "card-header gw-card-head border-0 py-3 px-3 px-md-4 d-flex flex-column flex-md-row flex-wrap align-items-start align-items-md-center justify-content-between gap-2");
            builder.OpenElement(70, "div");
            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "class", "fw-bold fs-6");
            builder.AddContent(73, L.GetString("WatchList.SymbolList"));
            builder.CloseElement();
            if (!string.IsNullOrEmpty(_currentSectionLabel))
            {
                builder.OpenElement(74, "div");
                builder.AddAttribute(75, "class", "text-secondary small mt-1");
                builder.AddContent(76, _currentSectionLabel);
                builder.CloseElement();
            }
            builder.CloseElement();

            if (_sectionTotalAmount != 0 || _sectionTotalProfit != 0)
            {
                builder.OpenElement(77, "div");
                builder.AddAttribute(78, "class", "small gw-symbol-summary");
                builder.OpenElement(79, "span");
                builder.AddAttribute(80, "class", "text-secondary");
                builder.AddContent(81, L.GetString("WatchList.TotalAmount"));
                builder.AddMarkupContent(82, "：");
                builder.CloseElement();
                builder.OpenElement(83, "span");
                builder.AddAttribute(84, "class", "fw-semibold");
                builder.AddContent(85, _sectionTotalAmount.ToString("N2"));
                builder.AddContent(86, " USD");
                builder.CloseElement();
                builder.AddMarkupContent(87, "\n");
                builder.OpenElement(88, "span");
                builder.AddAttribute(89, "class", "text-secondary ms-3");
                builder.AddContent(90, L.GetString("WatchList.Profit"));
                builder.AddMarkupContent(91, "：");
                builder.CloseElement();
                builder.OpenElement(92, "span");
                // A profit of zero or more is styled as success, a negative one as danger.
                builder.AddAttribute(93, "class", "fw-semibold " + (_sectionTotalProfit >= 0 ? "text-success" : "text-danger"));
                builder.AddContent(94, _sectionTotalProfit.ToString("N2"));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(95, "\n");

            builder.OpenElement(96, "div");
            builder.AddAttribute(97, "class", "card-body p-0");
            builder.OpenComponent<WatchListSection>(98);
            builder.AddComponentParameter(99, "Title", "");
            builder.AddComponentParameter(100, "ColumnSettingsKey", "WatchList");
            // For a tag or source tab this is a deferred Where query over MyModel, so the section
            // sees current list contents each time it enumerates.
            builder.AddComponentParameter(101, "Items", MyModel.SelectedList);
            builder.AddComponentParameter(102, "OnRowSelected", EventCallback.Factory.Create<BaseListItem>(this, OnWatchListRowSelected));
            builder.AddComponentParameter(103, "OnBuyClick", EventCallback.Factory.Create<BaseListItem>(this, OnWatchListBuyClick));
            builder.AddComponentParameter(104, "OnSellClick", EventCallback.Factory.Create<BaseListItem>(this, OnWatchListSellClick));
            builder.AddComponentParameter(105, "OnChartClick", EventCallback.Factory.Create<BaseListItem>(this, OpenChart));
            builder.AddComponentParameter(106, "ExpandedContractKey", _expandedContractKey);
            // Sections show only when a tag or source name is selected; the cash tab and "All"
            // store "" and get false.
            builder.AddComponentParameter(107, "ShowSections", !string.IsNullOrEmpty(MyModel.SelectedListName));
            builder.AddComponentParameter(108, "SectionTotalLabel", L.GetString("WatchList.SectionTotal"));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(109, "\n");

            builder.OpenComponent<OrderDialog>(110);
            builder.AddComponentParameter(111, "OnSubmit", EventCallback.Factory.Create<OrderDialog.OrderRequest>(this, HandleOrderSubmit));
            // The reference is assigned once the component has rendered, which is why
            // OpenOrderDialog calls Open through a null-conditional.
            builder.AddComponentReferenceCapture(112, value => _orderDialog = (OrderDialog)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// Builds the caption from whatever selection MyModel already holds, so a revisit keeps the
        /// previous tab's caption; totals wait for the first render.
        /// </summary>
        protected override void OnInitialized()
        {
            UpdateSectionLabel();
        }

        private void UpdateSectionLabel()
        {
            // For type "WatchList" and name "Tech" the localized format receives "Tech"; an
            // unrecognised type yields "" and hides the caption.
            _currentSectionLabel = MyModel.SelectedListType switch
            {
                "CashList" => L.GetString("WatchList.CashListSection"),
                "WatchList" => L.GetString("WatchList.WatchListSection", MyModel.SelectedListName ?? ""),
                "PositionList" => L.GetString("WatchList.PositionListSection", MyModel.SelectedListName ?? ""),
                _ => ""
            };
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            await base.OnAfterRenderAsync(firstRender);

            if (firstRender)
            {
                await RefreshIbBridgeStatusAsync();

                // Markers are rebuilt only when none exist, so ones built earlier survive page
                // revisits.
                if (MyModel.SymbolMarkers.Count == 0)
                {
                    MyModel.RebuildAllSymbolMarkers();
                }

                if (MyModel.SymbolDetails.Count == 0)
                {
                    // Stored details are loaded only while the cache is empty; a partly filled
                    // cache skips this load.
                    await IBClient.LoadStoredContractDetailsForWatchlistAndPositionListAsync();
                }

                // Per-contract requests are made only on a direct connection; with a bridge
                // connection or no connection this step is skipped.
                if (IBClient.IsConnected && !IBClient.CloudUsesIbBridge)
                {
                    // ToList iterates a snapshot, so changes to the model list during the loop
                    // cannot break enumeration.
                    foreach (WatchListItem item in MyModel.WatchList.ToList())
                    {
                        if (!MyModel.SymbolDetails.ContainsKey(item.Contract.GetKey()))
                        {
                            IBClient.RequestContractDetails(item.Contract);
                        }
                    }

                    foreach (PositionListItem item in MyModel.PositionList.ToList())
                    {
                        if (!MyModel.SymbolDetails.ContainsKey(item.Contract.GetKey()))
                        {
                            IBClient.RequestContractDetails(item.Contract);
                        }
                    }
                }

                // Runs after the first render, so its StateHasChanged triggers the second render
                // that first shows the totals.
                UpdateSectionTotals();
            }
        }

        /// <summary>
        /// A null SelectedList gives zero totals, and items with no SymbolColumns entry for their
        /// contract key add nothing; e.g. two matched rows of 1000 and 500 USD with profits 20 and
        /// -5 give 1,500.00 USD and 15.00.
        /// </summary>
        private void UpdateSectionTotals()
        {
            var items = MyModel.SelectedList?.ToList() ?? new List<BaseListItem>();
            _sectionTotalAmount = 0;
            _sectionTotalProfit = 0;
            foreach (var item in items)
            {
                var column = MyModel.SymbolColumns.GetValueOrDefault(item.Contract.GetKey());
                if (column != null)
                {
                    _sectionTotalAmount += column.CurrentAmountUsd;
                    _sectionTotalProfit += column.Profit;
                }
            }
            // Needed because this also runs from OnAfterRenderAsync, where no render follows
            // automatically.
            StateHasChanged();
        }

        /// <summary>
        /// Type and name are stored before SelectedList changes; a PositionList click with an empty
        /// name updates both but keeps the previous SelectedList.
        /// </summary>
        protected void OnTabClick(string listType, string listName)
        {
            MyModel.SelectedListType = listType;
            MyModel.SelectedListName = listName ?? "";

            if (listType == "CashList")
            {
                MyModel.SelectedList = MyModel.CashList;
            }
            else if (listType == "WatchList")
            {
                if (string.IsNullOrEmpty(MyModel.SelectedListName))
                {
                    // DistinctBy keeps the first entry for each contract key, so a symbol in
                    // several tags appears once; ToList fixes the result at click time.
                    MyModel.SelectedList = MyModel.WatchList
                        .DistinctBy(item => item.Contract.GetKey())
                        .ToList();
                }
                else
                {
                    // Deferred filter on the listName argument; a tag renamed or removed later
                    // simply matches nothing.
                    MyModel.SelectedList = MyModel.WatchList.Where(item => item.ListName == listName);
                }
            }
            else if (listType == "PositionList" && !string.IsNullOrEmpty(listName))
            {
                // Enum.Parse throws on a name that is not a member; the source buttons only pass
                // member names.
                var source = Enum.Parse<BelraRel.Protocols.HistorySource>(listName);
                MyModel.SelectedList = MyModel.PositionList
                    .Where(item => item.Source == source);
            }

            UpdateSectionLabel();
            UpdateSectionTotals();
        }

        // ===== Click event handlers =====

        private void OnWatchListRowSelected(BaseListItem item)
        {
            // Selecting the already expanded row collapses it; any other row replaces it, so at
            // most one row is open.
            var key = item.Contract.GetKey();
            _expandedContractKey = _expandedContractKey == key ? null : key;
        }

        private void OnWatchListBuyClick(BaseListItem item)
        {
            _pendingOrderAction = "Buy";
            // Stores the row as the shared selection that OpenOrderDialog reads and
            // HandleOrderSubmit acts on.
            MyModel.Selected = item;
            OpenOrderDialog();
        }

        private void OnWatchListSellClick(BaseListItem item)
        {
            _pendingOrderAction = "Sell";
            MyModel.Selected = item;
            OpenOrderDialog();
        }

        private void OpenChart(BaseListItem product)
        {
            MyModel.Selected = product;
            // Clears the expansion so the row is collapsed when the user returns from the chart
            // page.
            _expandedContractKey = null;
            NavigationManager.NavigateTo("Chart");
        }

        private void CollapseExpandedRow()
        {
            _expandedContractKey = null;
        }

        private void OpenOrderDialog()
        {
            // Quietly does nothing when no item is selected or SymbolColumns has no entry for the
            // selected symbol.
            if (MyModel.Selected == null) return;
            if (!MyModel.SymbolColumns.ContainsKey(MyModel.Selected.Symbol)) return;
            var symCol = MyModel.SymbolColumns[MyModel.Selected.Symbol];
            // CurrentAmountUsd is recomputed from the quantity currently held, the column's latest
            // close and the FX rate for the contract's currency.
            double currentQty = ExistingPositionOperationLogic.GetCurrentQuantityForSelectedContract(MyModel.Selected.Contract);
            string symbolCurrency = MyModel.Selected.Contract.Currency;
            double fxRate = Utility.GetFxRate(symbolCurrency);
            var vm = new OrderDialog.OrderViewModel
            {
                Symbol = MyModel.Selected.Contract.Symbol,
                Currency = symbolCurrency,
                InitAmountUsd = symCol.InitAmountUsd,
                DiffFirst = symCol.DiffFirst,
                CurrentAmountUsd = Calculation.CalcAmountUsd(currentQty, symCol.Close, fxRate, MyModel.Selected.Contract),
                FxRate = fxRate,
                Price = symCol.Close
            };
            // Before the reference capture has run the call is skipped and no dialog opens.
            _orderDialog?.Open(vm);
        }

        private void HandleOrderSubmit(OrderDialog.OrderRequest request)
        {
            if (MyModel.Selected == null) return;
            // The recorded button wins; otherwise the sign decides, e.g. a suggested quantity of
            // -30 becomes "Sell" with quantity 30.
            string actionKey = _pendingOrderAction ?? (request.SuggestedQuantity >= 0 ? "Buy" : "Sell");
            double quantity = Math.Abs(request.SuggestedQuantity);
            // Quantity is sent as an absolute value because the side is carried by actionKey.
            IBClient.PlaceLimitOrder(MyModel.Selected, quantity, (double)request.Price, actionKey, request.OrderType.ToString());
            _pendingOrderAction = null;
            // Indexes by symbol without a lookup check, relying on the entry OpenOrderDialog
            // required before opening the dialog.
            MyModel.SymbolColumns[MyModel.Selected.Symbol].InitAmountUsd = request.ReturnInitAmountUsd;
            // The save is started but not awaited, so the handler returns before it finishes and
            // its failures are not seen here.
            _ = UserDataSvc.SaveCurrentUserAsync();
        }
    }
}
