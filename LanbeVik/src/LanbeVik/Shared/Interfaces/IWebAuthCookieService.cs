namespace LanbeVik.Shared.Interfaces;

/// <summary>
/// Maintains the authentication session cookie for the hosted web.
/// </summary>
public interface IWebAuthCookieService
{
    /// <summary>Signs in by writing the auth cookie.</summary>
    Task SignInAsync(string userName);

    /// <summary>Clears the session cookie.</summary>
    Task SignOutAsync();

    /// <summary>Returns the user name from a valid auth cookie, or null if missing/invalid.</summary>
    string? GetAuthenticatedUserName();

    /// <summary>
    /// True when the server should clear the cookie then navigate to the login page.
    /// False when the caller should clear the cookie locally.
    /// </summary>
    bool RequiresServerLogoutRedirect { get; }
}
