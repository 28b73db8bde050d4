namespace LanbeVik.Shared.Options;

/// <summary>
/// The CloudIbHost section of appsettings.json: the secret sent to the IB bridge hub.
/// </summary>
public sealed class CloudIbHostOptions
{
    public string? SharedSecret { get; set; }
}
