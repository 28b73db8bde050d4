using System.Collections.Concurrent;
using BelraRel.Protocols;
using IBApi;
using LanbeVik.Shared;
using LanbeVik.Shared.Contracts;
using LanbeVik.Shared.Data;
using LanbeVik.Shared.Helper;
using LanbeVik.Shared.Interfaces;
using LanbeVik.Shared.Interfaces.AppData;
using LanbeVik.Shared.Model;
using LanbeVik.Shared.Services;
using LanbeVik.Shared.Services.Ib;
using LanbeVik.Shared.TradeLogic;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

/// <summary>
/// The app's Interactive Brokers client. It talks to IB Gateway through the TWS API, fills MyModel
/// from the gateway's callbacks and hands bars and contract details to the bridge host connector
/// for storage. Callbacks arrive on the API's reader thread, so the events it raises may fire off
/// the renderer's thread.
/// </summary>
public class IBClient : EWrapper
{
    private const int ClientId = 1;

    /// <summary>
    /// The twelve series Utility.TryInitGlobalVar needs; their keys are "EUR_USD" … "RUT_USD".
    /// </summary>
    private static readonly Contract[] GlobalContracts =
    [
        Cash("EUR", "USD"), Cash("GBP", "USD"), Cash("AUD", "USD"), Cash("USD", "JPY"),
        Cash("USD", "CHF"), Cash("USD", "CAD"), Cash("USD", "SEK"), Cash("USD", "NOK"),
        Index("DOW", "CBOT"), Index("NQX", "NASDAQ"), Index("SPX", "CBOE"), Index("RUT", "RUSSELL")
    ];

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IIbRuntimeMode _runtimeMode;
    private readonly IIbBridgeInvoker _bridgeInvoker;
    private readonly EClientSocket _client;
    private readonly ConcurrentDictionary<int, HistoryRequest> _historyRequests = new();
    private readonly ConcurrentDictionary<int, DetailsRequest> _detailsRequests = new();
    private readonly object _tradeLock = new();
    private IIbBridgeHostConnector? _bridgeHostConnector;
    /// <summary>
    /// Request ids start far above order ids, so an error naming an order never ends a request.
    /// </summary>
    private int _nextRequestId = 1_000_000;
    private int _nextOrderId;

    private sealed record HistoryRequest(BaseListItem Item, BarSizeType BarSize, List<Bar> Bars);

    private sealed record DetailsRequest(Contract Contract, List<ContractDetails> Found);

    public IBClient(IServiceScopeFactory scopeFactory, IIbRuntimeMode runtimeMode, IIbBridgeInvoker bridgeInvoker)
    {
        LogTool.LogMethodEntry();
        _scopeFactory = scopeFactory;
        _runtimeMode = runtimeMode;
        _bridgeInvoker = bridgeInvoker;
        _client = new EClientSocket(this);
    }

    public event Action<string>? HistoricalDataCompleted;
    public event Action? TwsTradeHistorySavedFromApi;
    public event Action? ConnectionStatusChanged;

    public bool CloudUsesIbBridge => _runtimeMode.CloudUsesIbBridge;

    public IbHandShakeStatus HandShakeStatus { get; private set; } = IbHandShakeStatus.Closed;

    /// <summary>
    /// Locally the gateway handshake decides; when the cloud routes through the bridge, the
    /// desktop's bridge connection does.
    /// </summary>
    public bool IsConnected => CloudUsesIbBridge
        ? _bridgeInvoker.CanInvoke && BridgeStatusSnapshot?.IsConnected == true
        : HandShakeStatus == IbHandShakeStatus.Connected;

    public string? CurrentUsername { get; set; }

    public IbBridgeStatusInfo? BridgeStatusSnapshot { get; private set; }

    /// <summary>Account summary values keyed (account, tag, currency).</summary>
    public ConcurrentDictionary<(string Account, string Tag, string Currency), string> Summary { get; } = new();

    public void UpdateBridgeStatusSnapshot(IbBridgeStatusInfo? status)
    {
        BridgeStatusSnapshot = status;
        ConnectionStatusChanged?.Invoke();
    }

    public void SetBridgeHostConnector(IIbBridgeHostConnector connector)
    {
        _bridgeHostConnector = connector;
    }

    /// <summary>
    /// Every page's first render calls this, so only a closed client starts a handshake. The port
    /// probe and the connect run on the thread pool so the page never waits for them; with no
    /// gateway listening the client stays closed (on Windows it tries to launch the gateway for
    /// the next attempt).
    /// </summary>
    public void Connect()
    {
        LogTool.LogMethodEntry();
        if (CloudUsesIbBridge || HandShakeStatus != IbHandShakeStatus.Closed)
            return;

        SetHandShakeStatus(IbHandShakeStatus.Connecting);
        _ = Task.Run(() =>
        {
            if (!IbGatewayLauncher.IsGatewayListening(Config.IbGatewayHost, Config.IbGatewayPort))
            {
                if (OperatingSystem.IsWindows())
                    IbGatewayLauncher.TryStartGateway();
                SetHandShakeStatus(IbHandShakeStatus.Closed);
                return;
            }

            // nextValidId completes the handshake; a failed connect ends in connectionClosed.
            _client.eConnect(Config.IbGatewayHost, Config.IbGatewayPort, ClientId);
        });
    }

    public void RequestCashBalanceUsd()
    {
        LogTool.LogMethodEntry();
        _client.reqAccountSummary(NextRequestId(), "All", "$LEDGER:ALL");
    }

    /// <summary>
    /// The list is cleared before the request; each position callback then adds one item.
    /// </summary>
    public void RefreshPositionsFromGateway()
    {
        LogTool.LogMethodEntry();
        MyModel.PositionList.Clear();
        _client.reqPositions();
    }

    public void RequestOpenOrders()
    {
        LogTool.LogMethodEntry();
        _client.reqAllOpenOrders();
        _client.reqCompletedOrders(false);
    }

    public void RequestTwsApiExecutionsOnly()
    {
        LogTool.LogMethodEntry();
        _client.reqExecutions(NextRequestId(), new ExecutionFilter());
    }

    /// <summary>
    /// Requests the item's bars at MyModel's bar size and duration. The series is stored under
    /// item.Symbol, its columns are recomputed and it is uploaded for storage; then
    /// HistoricalDataCompleted names the contract key. fromQuoteTable marks a caller that has just
    /// set MyModel's bar size or duration for this request (the chart's selectors, a bridge
    /// request): it is always sent. Other calls are skipped while a request for the same contract
    /// is still outstanding.
    /// </summary>
    public void RequestHistoricalData(BaseListItem item, bool fromQuoteTable = false)
    {
        LogTool.LogMethodEntry();
        var key = item.Contract.GetKey();
        if (!fromQuoteTable && _historyRequests.Values.Any(r => r.Item.Contract.GetKey() == key))
            return;

        var reqId = NextRequestId();
        _historyRequests[reqId] = new HistoryRequest(item, MyModel.BarSize, new List<Bar>());
        var whatToShow = item.Contract.SecType == SecType.CASH.ToString() ? ShowWhatType.MIDPOINT : ShowWhatType.TRADES;
        _client.reqHistoricalData(reqId, item.Contract, "",
            Utility.ToDurationString(MyModel.DurationNum, MyModel.DurationUnit),
            Utility.ToBarSizeString(MyModel.BarSize), whatToShow.ToString(), 1, 2, false);
    }

    /// <summary>
    /// Fills MyModel.SymbolDetails[contract.GetKey()]; a contract already held is asked again only
    /// with force. A request that matches nothing stores the contract as asked, with no long name.
    /// </summary>
    public void RequestContractDetails(Contract contract, bool force = false)
    {
        LogTool.LogMethodEntry();
        if (!force && MyModel.SymbolDetails.ContainsKey(contract.GetKey()))
            return;

        var reqId = NextRequestId();
        _detailsRequests[reqId] = new DetailsRequest(contract, new List<ContractDetails>());
        _client.reqContractDetails(reqId, contract);
    }

    /// <summary>
    /// Requests history for the watch list, the position list and, with includeGlobalKeys, the
    /// twelve global series; fromQuoteTable is passed on to RequestHistoricalData.
    /// </summary>
    public void RequestKlineDataRefresh(bool includeGlobalKeys, bool fromQuoteTable)
    {
        LogTool.LogMethodEntry();
        var items = MyModel.WatchList.ToList().Cast<BaseListItem>()
            .Concat(MyModel.PositionList.ToList())
            .Concat(includeGlobalKeys ? GlobalContracts.Select(c => new BaseListItem { Contract = c }) : [])
            .DistinctBy(item => item.Contract.GetKey())
            .ToList();
        foreach (var item in items)
            RequestHistoricalData(item, fromQuoteTable);
    }

    public void LoadStoredKlineDataForWatchlistAndPositionList()
    {
        LogTool.LogMethodEntry();
        LoadStoredBars(WatchlistAndPositionKeys());
    }

    public void LoadGlobalStoredBarsFromApi()
    {
        LogTool.LogMethodEntry();
        LoadStoredBars(GlobalContracts.Select(c => c.GetKey()).ToList());
    }

    public async Task LoadStoredContractDetailsForWatchlistAndPositionListAsync()
    {
        LogTool.LogMethodEntry();
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var rows = await scope.ServiceProvider.GetRequiredService<IContractDetailsDataService>()
                .GetByContractKeysAsync(WatchlistAndPositionKeys());
            foreach (var row in rows)
            {
                MyModel.SymbolDetails[row.ContractKey] = new ContractDetails
                {
                    LongName = row.LongName,
                    Contract = new Contract
                    {
                        Symbol = row.Symbol,
                        SecType = row.SecType,
                        Currency = row.Currency,
                        Exchange = row.Exchange,
                        PrimaryExch = row.PrimaryExch,
                        ConId = row.ConId
                    }
                };
            }
        }
        catch (Exception ex)
        {
            // Offline without the server too: the pages keep what the model already holds.
            LogTool.WriteEx(ex);
        }
    }

    /// <summary>
    /// Nothing is sent while Config.AllowOrderPlace is off. action is Buy or Sell.
    /// </summary>
    public void PlaceLimitOrder(BaseListItem item, double quantity, double price, string action, string orderType)
    {
        LogTool.LogMethodEntry();
        PlaceOrder(item.Contract, new Order
        {
            Action = action.ToUpperInvariant(),
            OrderType = orderType,
            TotalQuantity = (decimal)quantity,
            LmtPrice = price,
            Tif = "DAY"
        });
    }

    /// <summary>
    /// Only the symbol is known here, so the order goes out for a US stock routed SMART.
    /// </summary>
    public void PlaceMarketOrder(string symbol, double quantity, string action)
    {
        LogTool.LogMethodEntry();
        var contract = new Contract
        {
            Symbol = symbol,
            SecType = SecType.STK.ToString(),
            Currency = CurrencyType.USD.ToString(),
            Exchange = ExchangeType.SMART.ToString()
        };
        PlaceOrder(contract, new Order
        {
            Action = action.ToUpperInvariant(),
            OrderType = "MKT",
            TotalQuantity = (decimal)quantity,
            Tif = "DAY"
        });
    }

    /// <summary>
    /// For each column whose Action is In or Out: while AutoTradeEnabled and AllowOrderPlace are
    /// both on, a limit order at the close for its SuggestedAmountUsd (In buys, Out sells) goes out
    /// for the list item with that symbol; then the action is cleared either way.
    /// </summary>
    public void RunAutoTradeForInOutThenClear()
    {
        LogTool.LogMethodEntry();
        foreach (var (symbol, column) in MyModel.SymbolColumns)
        {
            var isIn = column.Action == ActionStatus.In.ToString();
            if (!isIn && column.Action != ActionStatus.Out.ToString())
                continue;

            var item = MyModel.WatchList.Cast<BaseListItem>()
                .Concat(MyModel.PositionList)
                .Concat(MyModel.CashList)
                .FirstOrDefault(i => i.Symbol == symbol);
            if (Config.AutoTradeEnabled && Config.AllowOrderPlace && item != null)
            {
                var quantity = NewPositionOperationLogic.ComputeSuggestedQuantity(
                    Math.Abs(column.SuggestedAmountUsd) * Utility.GetFxRate(item.Contract.Currency), column.Close);
                if (quantity > 0)
                    PlaceLimitOrder(item, quantity, column.Close, isIn ? "Buy" : "Sell", "LMT");
            }

            column.Action = null;
        }
    }

    private void PlaceOrder(Contract contract, Order order)
    {
        // 關閉時手動下單與自動下單皆不送單
        if (!Config.AllowOrderPlace)
        {
            LogTool.WriteLog($"AllowOrderPlace is off: {order.Action} {order.TotalQuantity} {contract.Symbol} not sent.");
            return;
        }

        order.OrderId = Interlocked.Increment(ref _nextOrderId) - 1;
        _client.placeOrder(order.OrderId, contract, order);
    }

    private void LoadStoredBars(IReadOnlyCollection<string> keys)
    {
        var barSize = MyModel.BarSize;
        try
        {
            // The pages call this synchronously on the renderer's thread, so the HTTP call runs
            // on the thread pool and the wait never needs the renderer's context.
            var rows = Task.Run(async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                return await scope.ServiceProvider.GetRequiredService<IStoredBarsDataService>()
                    .GetBarsByContractKeysAsync(keys, barSize);
            }).GetAwaiter().GetResult();

            foreach (var series in rows.GroupBy(r => r.ContractKey))
            {
                var bars = series.OrderBy(r => r.TimeUnix)
                    .Select(r => new Bar(r.TimeUnix.ToString(), r.Open, r.High, r.Low, r.Close, r.Volume, r.Count, r.Wap))
                    .ToList();
                MyModel.SymbolBars[series.Key] = bars;
                MyModel.SymbolColumns[series.Key] = Calculation.CalcColumns(series.Key, bars);
            }
        }
        catch (Exception ex)
        {
            LogTool.WriteEx(ex);
        }
    }

    private static List<string> WatchlistAndPositionKeys() =>
        MyModel.WatchList.Select(i => i.Contract.GetKey())
            .Concat(MyModel.PositionList.ToList().Select(p => p.Contract.GetKey()))
            .Distinct()
            .ToList();

    private int NextRequestId() => Interlocked.Increment(ref _nextRequestId);

    private void SetHandShakeStatus(IbHandShakeStatus status)
    {
        HandShakeStatus = status;
        ConnectionStatusChanged?.Invoke();
    }

    private void Upload(Func<IIbBridgeHostConnector, Task> upload)
    {
        var connector = _bridgeHostConnector;
        if (connector == null)
            return;
        _ = Task.Run(async () =>
        {
            try
            {
                await upload(connector);
            }
            catch (Exception ex)
            {
                LogTool.WriteEx(ex);
            }
        });
    }

    private void FinishHistory(int reqId, bool received)
    {
        if (!_historyRequests.TryRemove(reqId, out var request))
            return;

        var item = request.Item;
        var key = item.Contract.GetKey();
        // A failed request keeps the bars already held; an answered one replaces them.
        if (received)
        {
            MyModel.SymbolBars[item.Symbol] = request.Bars;
            if (request.Bars.Count > 0)
            {
                MyModel.SymbolColumns[item.Symbol] = Calculation.CalcColumns(item.Symbol, request.Bars);
                var barSize = request.BarSize.ToString();
                var rows = request.Bars.Select(b => new StoredBarDto
                {
                    ContractKey = key,
                    BarSize = barSize,
                    TimeUnix = Utility.IbTimeToUnix(b.Time),
                    Open = b.Open,
                    High = b.High,
                    Low = b.Low,
                    Close = b.Close,
                    Volume = b.Volume,
                    Wap = b.WAP,
                    Count = b.Count
                }).ToList();
                Upload(c => c.UploadBarAsync(key, barSize, JsonConvert.SerializeObject(rows)));
            }
        }

        HistoricalDataCompleted?.Invoke(key);
    }

    private void FinishDetails(int reqId, bool received)
    {
        if (!_detailsRequests.TryRemove(reqId, out var request) || !received)
            return;

        var key = request.Contract.GetKey();
        var source = request.Found.Count switch
        {
            0 => ContractDetailSource.NoMatch,
            1 => ContractDetailSource.RequestResult,
            _ => ContractDetailSource.FirstMatch
        };
        var details = request.Found.FirstOrDefault() ?? new ContractDetails { Contract = request.Contract };
        MyModel.SymbolDetails[key] = details;

        var c = details.Contract ?? request.Contract;
        var dto = new ContractDetailsDto
        {
            ContractKey = key,
            LongName = details.LongName,
            Symbol = c.Symbol,
            SecType = c.SecType,
            Currency = c.Currency,
            Exchange = c.Exchange,
            PrimaryExch = c.PrimaryExch,
            ConId = c.ConId,
            Source = source
        };
        Upload(connector => connector.UploadContractDetailsAsync(key, JsonConvert.SerializeObject(dto), (int)source));
    }

    private void UpdateOrderRecord(int orderId, Contract contract, Order order, OrderState state, bool completed)
    {
        var record = MyModel.OrderRecords.GetOrAdd(orderId, id => new OrderRecord { OrderId = id });
        record.Account = order.Account;
        record.Symbol = contract.Symbol;
        record.Action = order.Action;
        record.OrderType = order.OrderType;
        record.Tif = order.Tif;
        record.OutsideRth = order.OutsideRth;
        record.TotalQuantity = order.TotalQuantity;
        record.LimitPrice = order.LmtPrice;
        record.Status = state.Status;
        record.IsCompleted = completed;
        record.PermId = order.PermId;
        record.ParentId = order.ParentId;
        record.ClientId = order.ClientId;
        record.UpdatedAtUtc = DateTime.UtcNow;
    }

    private static Contract Cash(string symbol, string currency) => new()
    {
        Symbol = symbol,
        SecType = SecType.CASH.ToString(),
        Currency = currency,
        Exchange = ExchangeType.IDEALPRO.ToString()
    };

    private static Contract Index(string symbol, string exchange) => new()
    {
        Symbol = symbol,
        SecType = SecType.IND.ToString(),
        Currency = CurrencyType.USD.ToString(),
        Exchange = exchange
    };

    #region EWrapper

    void EWrapper.nextValidId(int orderId)
    {
        _nextOrderId = orderId;
        if (HandShakeStatus == IbHandShakeStatus.Connected)
            return;

        SetHandShakeStatus(IbHandShakeStatus.Connected);
        // Once connected the client refreshes the K-line data itself, so the watch list's
        // columns fill without a page asking.
        RequestKlineDataRefresh(true, false);
    }

    void EWrapper.connectionClosed()
    {
        SetHandShakeStatus(IbHandShakeStatus.Closed);
        foreach (var reqId in _historyRequests.Keys)
            FinishHistory(reqId, false);
        _detailsRequests.Clear();
    }

    /// <summary>
    /// An error naming an outstanding request ends it, so nobody waits for an answer that won't
    /// come.
    /// </summary>
    void EWrapper.error(int id, int errorCode, string errorMsg)
    {
        LogTool.WriteLog($"IB error {errorCode} (request {id}): {errorMsg}");
        FinishHistory(id, false);
        FinishDetails(id, false);
    }

    void EWrapper.historicalData(int reqId, Bar bar)
    {
        if (_historyRequests.TryGetValue(reqId, out var request))
            request.Bars.Add(bar);
    }

    void EWrapper.historicalDataEnd(int reqId, string start, string end) => FinishHistory(reqId, true);

    void EWrapper.contractDetails(int reqId, ContractDetails contractDetails)
    {
        if (_detailsRequests.TryGetValue(reqId, out var request))
            request.Found.Add(contractDetails);
    }

    void EWrapper.contractDetailsEnd(int reqId) => FinishDetails(reqId, true);

    void EWrapper.position(string account, Contract contract, decimal pos, double avgCost)
    {
        MyModel.PositionList.Add(new PositionListItem
        {
            Contract = contract,
            QtySum = (double)pos,
            Source = HistorySource.IbkrTwsApi
        });
    }

    void EWrapper.positionEnd()
    {
    }

    void EWrapper.accountSummary(int reqId, string account, string tag, string value, string currency)
    {
        Summary[(account, tag, currency)] = value;
    }

    void EWrapper.accountSummaryEnd(int reqId)
    {
    }

    void EWrapper.openOrder(int orderId, Contract contract, Order order, OrderState orderState) =>
        UpdateOrderRecord(orderId, contract, order, orderState, false);

    void EWrapper.orderStatus(int orderId, string status, decimal filled, decimal remaining, double avgFillPrice,
        long permId, int parentId, double lastFillPrice, int clientId, string whyHeld, double mktCapPrice)
    {
        var record = MyModel.OrderRecords.GetOrAdd(orderId, id => new OrderRecord { OrderId = id });
        record.Status = status;
        record.Filled = filled;
        record.Remaining = remaining;
        record.AvgFillPrice = avgFillPrice;
        record.PermId = permId;
        record.ParentId = parentId;
        record.ClientId = clientId;
        record.UpdatedAtUtc = DateTime.UtcNow;
    }

    void EWrapper.openOrderEnd()
    {
    }

    void EWrapper.completedOrder(Contract contract, Order order, OrderState orderState) =>
        UpdateOrderRecord(order.OrderId, contract, order, orderState, true);

    void EWrapper.completedOrdersEnd()
    {
    }

    /// <summary>
    /// Each execution becomes an execution record and, once, a trade of source IbkrTwsApi;
    /// quantities are signed, negative for sells, as in the parsed statements.
    /// </summary>
    void EWrapper.execDetails(int reqId, Contract contract, Execution execution)
    {
        var time = Utility.ParseTwsExecutionTimeToUtc(execution.Time);
        MyModel.ExecutionRecords[execution.ExecId ?? ""] = new ExecutionRecord
        {
            Timestamp = time,
            ExecId = execution.ExecId ?? "",
            OrderId = execution.OrderId,
            AccountNumber = execution.AcctNumber,
            Symbol = contract.Symbol,
            Side = execution.Side,
            Shares = execution.Shares,
            Price = execution.Price,
            Exchange = execution.Exchange
        };

        var type = execution.Side == "SLD" ? TradeType.Sell : TradeType.Buy;
        var quantity = type == TradeType.Sell ? -(double)execution.Shares : (double)execution.Shares;
        var trade = new TradeHistory(time, type, contract.Symbol, execution.Price, quantity, HistorySource.IbkrTwsApi, contract.Currency);
        lock (_tradeLock)
        {
            var known = MyModel.TradeHistories.Any(t => t.Source == trade.Source && t.Timestamp == trade.Timestamp &&
                t.Symbol == trade.Symbol && t.Type == trade.Type && t.Price == trade.Price && t.Quantity == trade.Quantity);
            if (!known)
                MyModel.TradeHistories.Add(trade);
        }
    }

    void EWrapper.execDetailsEnd(int reqId)
    {
        lock (_tradeLock)
            MyModel.TradeHistories.Sort((a, b) => a.Timestamp.CompareTo(b.Timestamp));
        MyModel.RebuildAllSymbolMarkers();
        TwsTradeHistorySavedFromApi?.Invoke();
    }

    #endregion
}
