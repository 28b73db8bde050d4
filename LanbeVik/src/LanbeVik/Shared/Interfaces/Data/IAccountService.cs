using System;
using System.Threading.Tasks;
using LanbeVik.Shared.Services;

namespace LanbeVik.Shared.Interfaces.Data
{
    /// <summary>
    /// Users are named by user name or e-mail, except ConfirmEmailAsync, which takes the user id as
    /// a Guid. A failure carries a localizer key, not display text.
    /// </summary>
    public interface IAccountService
    {
        Task<(bool success, string? errorKey, string? userName)> ValidateCredentialsAsync(string userName, string password);
        Task<RegisterOutcome> RegisterAsync(string userName, string email, string password);
        Task<(bool success, string? errorKey)> ConfirmEmailAsync(Guid userId, string token);
        Task<ResendVerificationOutcome> RequestVerificationEmailAsync(string userNameOrEmail);
        Task<(bool success, string? errorKey, string? userName)> EnsureGoogleUserAsync(string email, string? googleSubject = null, string? displayName = null);
    }
}
