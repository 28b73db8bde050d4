namespace LanbeVik.Shared.Interfaces;

/// <summary>Pluggable email sender for account confirmation.</summary>
public interface IEmailService
{
    /// <summary>
    /// Sends an email with a confirmation link.
    /// </summary>
    Task<bool> SendEmailConfirmationAsync(
        string toEmail,
        string userName,
        string confirmationUrl,
        CancellationToken cancellationToken = default);
}
