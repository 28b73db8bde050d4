namespace LanbeVik.Shared.Options;

/// <summary>
/// The AppDataApi section of appsettings.json: where the Web app's data API lives.
/// </summary>
public sealed class AppDataApiOptions
{
    public string? BaseUrl { get; set; }

    /// <summary>
    /// Sent as the X-AppData-Secret header when set.
    /// </summary>
    public string? SharedSecret { get; set; }
}
