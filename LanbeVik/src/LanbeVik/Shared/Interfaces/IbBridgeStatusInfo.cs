namespace LanbeVik.Shared.Interfaces;

/// <summary>
/// State of the desktop's IB bridge connection as the status services report it.
/// </summary>
public sealed class IbBridgeStatusInfo
{
    public bool IsConnected { get; set; }
    public string? AppVersion { get; set; }
    public DateTime? LastSeenUtc { get; set; }
}
