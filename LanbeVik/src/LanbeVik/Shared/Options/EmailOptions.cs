namespace LanbeVik.Shared.Options;

/// <summary>
/// SMTP settings for the confirmation mail, and the public base URL put into its link.
/// </summary>
public sealed class EmailOptions
{
    public string? SmtpHost { get; set; }
    public int SmtpPort { get; set; } = 587;
    public string? SmtpUser { get; set; }
    public string? SmtpPassword { get; set; }
    public string? FromAddress { get; set; }
    public string? FromName { get; set; }
    public string? PublicBaseUrl { get; set; }
}
