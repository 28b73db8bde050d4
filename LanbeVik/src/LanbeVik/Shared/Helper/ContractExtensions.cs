using IBApi;

namespace LanbeVik.Shared.Helper;

public static class ContractExtensions
{
    /// <summary>
    /// The key every model dictionary uses for a contract: Symbol and Currency joined by "_",
    /// for example "EUR_USD" or "AAPL_USD".
    /// </summary>
    public static string GetKey(this Contract contract) => $"{contract.Symbol}_{contract.Currency}";
}
