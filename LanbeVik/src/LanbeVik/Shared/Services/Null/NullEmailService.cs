using LanbeVik.Shared.Interfaces;

namespace LanbeVik.Shared.Services.Null;

/// <summary>
/// Placeholder email service that does not send anything. Used until SMTP (or another provider) is registered.
/// </summary>
public sealed class NullEmailService : IEmailService
{
    /// <summary>Does not send; returns <c>false</c> so callers show a friendly "could not send" message.</summary>
    public Task<bool> SendEmailConfirmationAsync(string toEmail, string userName, string confirmationUrl, CancellationToken cancellationToken = default)
        => Task.FromResult(false);
}
