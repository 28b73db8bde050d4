using System;
using System.Threading.Tasks;
using LanbeVik.Shared.Services;

namespace LanbeVik.Shared.Interfaces.Data
{
    /// <summary>
    /// Other members return the user id as a string, while ConfirmEmailAsync takes it as a Guid, so
    /// callers must convert between the two forms.
    /// </summary>
    public interface IAccountService
    {
        Task<(bool ok, string role, string userId)> ValidateCredentialsAsync(string userName, string password);
        Task<RegisterOutcome> RegisterAsync(string userName, string email, string password);
        Task<(bool ok, string message)> ConfirmEmailAsync(Guid userId, string token);
        Task<ResendVerificationOutcome> RequestVerificationEmailAsync(string userNameOrEmail);
        Task<(bool ok, string userId, string error)> EnsureGoogleUserAsync(string email, string? googleSubject = null, string? displayName = null);
    }
}
