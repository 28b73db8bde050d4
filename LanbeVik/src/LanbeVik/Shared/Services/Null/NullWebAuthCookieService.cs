/*
 * Sign-in and sign-out complete immediately with no effect. No user is ever reported as
 * authenticated, and no server logout redirect is required.
 */
using LanbeVik.Shared.Interfaces;

namespace LanbeVik.Shared.Services.Null;

/// <summary>No-op for Desktop/MAUI (no cookie auth).</summary>
public sealed class NullWebAuthCookieService : IWebAuthCookieService
{
    public Task SignInAsync(string userName) => Task.CompletedTask;
    public Task SignOutAsync() => Task.CompletedTask;
    public string? GetAuthenticatedUserName() => null;
    public bool RequiresServerLogoutRedirect => false;
}
