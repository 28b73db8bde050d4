// Stand-in for the TWS API's callback interface (see Contract.cs): the callbacks the app's
// IBClient handles.
namespace IBApi;

/// <summary>
/// A class implementing this interface lacks the many other callbacks, such as tickPrice, that the
/// TWS API's EWrapper requires.
/// </summary>
public interface EWrapper
{
    void nextValidId(int orderId);
    void connectionClosed();
    void error(int id, int errorCode, string errorMsg);

    void historicalData(int reqId, Bar bar);
    void historicalDataEnd(int reqId, string start, string end);

    void contractDetails(int reqId, ContractDetails contractDetails);
    void contractDetailsEnd(int reqId);

    void position(string account, Contract contract, decimal pos, double avgCost);
    void positionEnd();

    void accountSummary(int reqId, string account, string tag, string value, string currency);
    void accountSummaryEnd(int reqId);

    void openOrder(int orderId, Contract contract, Order order, OrderState orderState);
    void orderStatus(int orderId, string status, decimal filled, decimal remaining, double avgFillPrice,
        long permId, int parentId, double lastFillPrice, int clientId, string whyHeld, double mktCapPrice);
    void openOrderEnd();
    void completedOrder(Contract contract, Order order, OrderState orderState);
    void completedOrdersEnd();

    void execDetails(int reqId, Contract contract, Execution execution);
    void execDetailsEnd(int reqId);
}
