// Stand-in for the TWS API's client socket (see Contract.cs). eConnect opens the TCP connection
// and starts a reader thread that hands every incoming message to the EWrapper callbacks.
using System.Net.Sockets;

namespace IBApi;

public class EClientSocket
{
    private readonly EWrapper _wrapper;
    private readonly object _sendLock = new();
    private TcpClient? _tcp;
    private StreamWriter? _writer;

    public EClientSocket(EWrapper wrapper)
    {
        _wrapper = wrapper;
    }

    public bool IsConnected() => _tcp?.Connected == true && _writer != null;

    /// <summary>
    /// Connects and announces the client; the gateway answers with nextValidId. A failed connect
    /// is reported through error and connectionClosed.
    /// </summary>
    public void eConnect(string host, int port, int clientId)
    {
        try
        {
            var tcp = new TcpClient();
            if (!tcp.ConnectAsync(host, port).Wait(TimeSpan.FromSeconds(5)))
                throw new TimeoutException($"No answer from {host}:{port}.");
            _tcp = tcp;
            var stream = tcp.GetStream();
            _writer = new StreamWriter(stream) { AutoFlush = true };
            var reader = new StreamReader(stream);
            // Unlike the TWS API, where the app must create and start an EReader and process its
            // signal, eConnect starts the reader itself, and every callback runs directly on this
            // background thread.
            new Thread(() => ReadLoop(reader)) { IsBackground = true, Name = "IBApi reader" }.Start();
            Send(new WireMessage { Msg = "startApi", ClientId = clientId });
        }
        catch (Exception ex)
        {
            _writer = null;
            _wrapper.error(-1, 502, "Couldn't connect to TWS: " + ex.GetBaseException().Message);
            _wrapper.connectionClosed();
        }
    }

    public void eDisconnect()
    {
        _writer = null;
        _tcp?.Close();
    }

    /// <summary>
    /// keepUpToDate is ignored, so the request ends at historicalDataEnd and no later bar updates
    /// follow, as they would in the real API.
    /// </summary>
    public void reqHistoricalData(int tickerId, Contract contract, string endDateTime, string durationStr,
        string barSizeSetting, string whatToShow, int useRTH, int formatDate, bool keepUpToDate) =>
        Send(new WireMessage
        {
            Msg = "reqHistoricalData", ReqId = tickerId, Contract = contract, EndDateTime = endDateTime,
            Duration = durationStr, BarSize = barSizeSetting, WhatToShow = whatToShow, UseRth = useRTH,
            FormatDate = formatDate
        });

    public void reqContractDetails(int reqId, Contract contract) =>
        Send(new WireMessage { Msg = "reqContractDetails", ReqId = reqId, Contract = contract });

    public void reqPositions() => Send(new WireMessage { Msg = "reqPositions" });

    public void reqAccountSummary(int reqId, string group, string tags) =>
        Send(new WireMessage { Msg = "reqAccountSummary", ReqId = reqId, Group = group, Tags = tags });

    public void reqAllOpenOrders() => Send(new WireMessage { Msg = "reqAllOpenOrders" });

    /// <summary>
    /// apiOnly is never sent, so the answer does not depend on it; the real API returns only API
    /// orders when it is true.
    /// </summary>
    public void reqCompletedOrders(bool apiOnly) => Send(new WireMessage { Msg = "reqCompletedOrders" });

    public void reqExecutions(int reqId, ExecutionFilter filter) =>
        Send(new WireMessage { Msg = "reqExecutions", ReqId = reqId, Filter = filter });

    public void placeOrder(int id, Contract contract, Order order) =>
        Send(new WireMessage { Msg = "placeOrder", OrderId = id, Contract = contract, Order = order });

    private void Send(WireMessage message)
    {
        lock (_sendLock)
        {
            try
            {
                if (_writer == null)
                {
                    _wrapper.error(message.ReqId, 504, "Not connected");
                    return;
                }
                _writer.WriteLine(message.ToLine());
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
                _writer = null;
                _wrapper.error(message.ReqId, 504, "Not connected");
            }
        }
    }

    private void ReadLoop(StreamReader reader)
    {
        try
        {
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                try
                {
                    var m = WireMessage.FromLine(line);
                    if (m != null)
                        Dispatch(m);
                }
                catch (Exception ex) when (ex is not IOException)
                {
                    // A callback that throws must not end the reader, as in the real API.
                    _wrapper.error(-1, 0, ex.Message);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
        }
        _writer = null;
        _wrapper.connectionClosed();
    }

    private void Dispatch(WireMessage m)
    {
        switch (m.Msg)
        {
            case "nextValidId": _wrapper.nextValidId(m.OrderId); break;
            case "error": _wrapper.error(m.ReqId, m.Code, m.Text ?? ""); break;
            case "historicalData": _wrapper.historicalData(m.ReqId, m.Bar!); break;
            case "historicalDataEnd": _wrapper.historicalDataEnd(m.ReqId, m.EndDateTime ?? "", m.Duration ?? ""); break;
            case "contractDetails": _wrapper.contractDetails(m.ReqId, m.Details!); break;
            case "contractDetailsEnd": _wrapper.contractDetailsEnd(m.ReqId); break;
            case "position": _wrapper.position(m.Account ?? "", m.Contract!, m.Pos, m.AvgCost); break;
            case "positionEnd": _wrapper.positionEnd(); break;
            case "accountSummary": _wrapper.accountSummary(m.ReqId, m.Account ?? "", m.Tag ?? "", m.Value ?? "", m.Currency ?? ""); break;
            case "accountSummaryEnd": _wrapper.accountSummaryEnd(m.ReqId); break;
            case "openOrder": _wrapper.openOrder(m.OrderId, m.Contract!, m.Order!, m.OrderState ?? new OrderState()); break;
            case "orderStatus":
                // lastFillPrice and mktCapPrice always arrive as 0 and whyHeld as empty here,
                // where the real API passes the gateway's values.
                _wrapper.orderStatus(m.OrderId, m.Status ?? "", m.Filled, m.Remaining, m.AvgFillPrice,
                    m.Order?.PermId ?? 0, m.Order?.ParentId ?? 0, 0, m.ClientId, "", 0);
                break;
            case "openOrderEnd": _wrapper.openOrderEnd(); break;
            case "completedOrder": _wrapper.completedOrder(m.Contract!, m.Order!, m.OrderState ?? new OrderState()); break;
            case "completedOrdersEnd": _wrapper.completedOrdersEnd(); break;
            case "execDetails": _wrapper.execDetails(m.ReqId, m.Contract!, m.Execution!); break;
            case "execDetailsEnd": _wrapper.execDetailsEnd(m.ReqId); break;
        }
    }
}
