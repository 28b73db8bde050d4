// Stand-in for IB Gateway (Interactive Brokers' host program): listens on 127.0.0.1 and answers
// the IBApi stand-in (stubs/IBApi, one WireMessage as JSON per line) from a data folder of CSV
// files and from the orders it has received. Usage: IbGateway <dataFolder> [--port 4001]
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using IBApi;
using IbGateway;

string? folder = null;
var port = 4001;
var usage = false;
for (var i = 0; i < args.Length && !usage; i++)
{
    if (args[i] == "--port")
        usage = ++i >= args.Length || !int.TryParse(args[i], out port);
    else if (folder == null && !args[i].StartsWith("--"))
        folder = args[i];
    else
        usage = true;
}
if (usage || folder == null)
{
    Console.Error.WriteLine("Usage: IbGateway <dataFolder> [--port 4001]");
    return 2;
}

var data = new DataFolder(folder);
if (!Directory.Exists(data.Root))
    Console.WriteLine($"Warning: no folder {data.Root}; every answer will be empty.");

var orders = new List<RecordedOrder>(); // every order received, all connections; lock it
long lastPermId = 0;

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"IbGateway listening on 127.0.0.1:{port}, data: {data.Root}");
for (var connection = 1; ; connection++)
{
    var tcp = await listener.AcceptTcpClientAsync();
    var id = connection;
    _ = Task.Run(() => Serve(tcp, id));
}

async Task Serve(TcpClient tcp, int conn)
{
    Console.WriteLine($"[{conn}] connected");
    var clientId = 0;
    try
    {
        using (tcp)
        {
            var stream = tcp.GetStream();
            using var reader = new StreamReader(stream);
            using var writer = new StreamWriter(stream);
            while (await reader.ReadLineAsync() is { } line)
            {
                WireMessage? m;
                try
                {
                    m = WireMessage.FromLine(line);
                }
                catch (JsonException)
                {
                    Console.WriteLine($"[{conn}] skipped a line that is not a WireMessage");
                    continue;
                }
                if (m == null)
                    continue;
                if (m.Msg == "startApi")
                    clientId = m.ClientId;
                var answers = new List<WireMessage>();
                Console.WriteLine($"[{conn}] {m.Msg}{Handle(m, clientId, answers)} -> {answers.Count} message(s)");
                foreach (var answer in answers)
                    await writer.WriteLineAsync(answer.ToLine());
                await writer.FlushAsync();
            }
        }
    }
    catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
    {
    }
    Console.WriteLine($"[{conn}] disconnected");
}

// Adds the answers to the request to the list; returns a description of the request for the console.
string Handle(WireMessage m, int clientId, List<WireMessage> answers)
{
    var c = m.Contract;
    switch (m.Msg)
    {
        case "startApi":
            answers.Add(new WireMessage { Msg = "nextValidId", OrderId = NextValidId() });
            return $" clientId {clientId}";

        case "reqHistoricalData":
            // Only the contract's symbol and currency, the bar size and the duration pick the
            // bars. endDateTime, whatToShow and useRTH are ignored. The duration is counted back
            // from the newest bar in the file, not from the requested end time as IB Gateway does.
            var bars = data.Bars(c, m.BarSize, m.Duration);
            answers.AddRange(bars.Select(b => new WireMessage { Msg = "historicalData", ReqId = m.ReqId, Bar = b }));
            answers.Add(new WireMessage
            {
                Msg = "historicalDataEnd", ReqId = m.ReqId,
                EndDateTime = bars.FirstOrDefault()?.Time ?? "", Duration = bars.LastOrDefault()?.Time ?? "" // start, end
            });
            return $" #{m.ReqId} {c?.Symbol} {c?.Currency} '{m.Duration}' '{m.BarSize}' {m.WhatToShow}";

        case "reqContractDetails":
            answers.AddRange(data.ContractDetails(c).Select(d =>
                new WireMessage { Msg = "contractDetails", ReqId = m.ReqId, Details = d }));
            answers.Add(new WireMessage { Msg = "contractDetailsEnd", ReqId = m.ReqId });
            return $" #{m.ReqId} {c?.Symbol} {c?.SecType} {c?.Currency}";

        case "reqPositions":
            answers.AddRange(data.Positions().Select(p => new WireMessage
                { Msg = "position", Account = p.Account, Contract = p.Contract, Pos = p.Pos, AvgCost = p.AvgCost }));
            answers.Add(new WireMessage { Msg = "positionEnd" });
            return "";

        case "reqAccountSummary":
            answers.AddRange(data.AccountSummary(m.Tags).Select(s => new WireMessage
            {
                Msg = "accountSummary", ReqId = m.ReqId, Account = s.Account, Tag = s.Tag, Value = s.Value,
                Currency = s.Currency
            }));
            answers.Add(new WireMessage { Msg = "accountSummaryEnd", ReqId = m.ReqId });
            return $" #{m.ReqId} {m.Group} {m.Tags}";

        case "placeOrder":
            var o = Record(m, clientId);
            answers.AddRange(OpenOrder(o));
            var lmt = o.Order.OrderType == "LMT" ? $" @ {o.Order.LmtPrice}" : "";
            Console.WriteLine($"ORDER RECORDED: #{o.OrderId} permId {o.Order.PermId} {o.Order.Action} " +
                              $"{o.Order.TotalQuantity} {o.Contract.Symbol} {o.Contract.Currency} {o.Order.OrderType}{lmt} " +
                              $"{o.Order.Tif} account {o.Order.Account} clientId {o.Order.ClientId}");
            return $" #{o.OrderId}";

        case "reqAllOpenOrders":
            lock (orders)
                answers.AddRange(orders.SelectMany(OpenOrder));
            answers.Add(new WireMessage { Msg = "openOrderEnd" });
            return "";

        // Completed orders come only from the CSV file, so orders placed through this gateway
        // never complete or appear here.
        case "reqCompletedOrders":
            answers.AddRange(data.CompletedOrders().Select(x => new WireMessage
                { Msg = "completedOrder", Contract = x.Contract, Order = x.Order, OrderState = x.State }));
            answers.Add(new WireMessage { Msg = "completedOrdersEnd" });
            return "";

        // The filter is ignored and executions come only from the CSV file, unlike IB Gateway,
        // which reports the fills of placed orders that match the filter.
        case "reqExecutions":
            answers.AddRange(data.Executions().Select(x => new WireMessage
                { Msg = "execDetails", ReqId = m.ReqId, Contract = x.Contract, Execution = x.Execution }));
            answers.Add(new WireMessage { Msg = "execDetailsEnd", ReqId = m.ReqId });
            return $" #{m.ReqId}";

        default:
            answers.Add(new WireMessage
                { Msg = "error", ReqId = m.ReqId, Code = 321, Text = $"IbGateway stand-in does not handle '{m.Msg}'." });
            return " (unknown)";
    }
}

int NextValidId()
{
    lock (orders)
        return 1 + orders.Select(o => o.OrderId).DefaultIfEmpty(0).Max();
}

// Keeps the order with status Submitted; an order id already recorded is replaced (a modification).
RecordedOrder Record(WireMessage m, int clientId)
{
    // Any order is recorded as sent, with no check of quantity, price or account, and it stays
    // Submitted. IB Gateway would reject invalid orders and report fills.
    var order = m.Order ?? new Order();
    var orderId = m.OrderId != 0 ? m.OrderId : order.OrderId;
    order.OrderId = orderId;
    if (order.ClientId == 0)
        order.ClientId = clientId;
    lock (orders)
    {
        var old = orders.FindIndex(o => o.OrderId == orderId);
        if (order.PermId == 0)
            order.PermId = old >= 0 ? orders[old].Order.PermId : ++lastPermId;
        var recorded = new RecordedOrder(orderId, m.Contract ?? new Contract(), order, "Submitted");
        if (old >= 0)
            orders[old] = recorded;
        else
            orders.Add(recorded);
        return recorded;
    }
}

static IEnumerable<WireMessage> OpenOrder(RecordedOrder o) =>
[
    new() { Msg = "openOrder", OrderId = o.OrderId, Contract = o.Contract, Order = o.Order,
        OrderState = new OrderState { Status = o.Status } },
    new() { Msg = "orderStatus", OrderId = o.OrderId, Status = o.Status, Filled = 0,
        Remaining = o.Order.TotalQuantity, Order = o.Order, ClientId = o.Order.ClientId }
];

record RecordedOrder(int OrderId, Contract Contract, Order Order, string Status);
