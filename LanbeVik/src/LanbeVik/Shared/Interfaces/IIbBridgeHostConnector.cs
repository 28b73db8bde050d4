namespace LanbeVik.Shared.Interfaces;

/// <summary>
/// Connects to the IB bridge and uploads bar series and contract details through it.
/// </summary>
public interface IIbBridgeHostConnector
{
    /// <summary>
    /// Gets the bridge link ready for this user before bars or contract details are uploaded.
    /// </summary>
    Task EnsureIbBridgeConnectedAsync(string userName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Uploads one bar series for storage in table <c>Bars</c>.
    /// </summary>
    Task UploadBarAsync(
        string contractKey,
        string barSize,
        string barsJson,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Uploads contract details for storage in table <c>ContractDetails</c>.
    /// </summary>
    Task UploadContractDetailsAsync(
        string contractKey,
        string detailsJson,
        int source,
        CancellationToken cancellationToken = default);
}
