/*
 * Request and response bodies for the authentication web API: password login, registration with
 * email verification, resending and confirming that verification, and ensuring a user exists for a
 * Google sign-in. Required string fields start as empty strings, so a body that omits them still
 * gives non-null values. Fields that may be absent from a response are nullable instead.
 */
namespace LanbeVik.Shared.Contracts
{
    public sealed class AuthLoginRequestDto
    {
        public string UserName { get; set; } = "";
        public string Password { get; set; } = "";
    }

    /// <summary>Successful login response.</summary>
    public sealed class AuthLoginSuccessDto
    {
        public string UserName { get; set; } = "";
    }

    /// <summary>
    /// Error reply that names the failure by key only and carries no message text.
    /// </summary>
    public sealed class AuthApiErrorDto
    {
        public string ErrorKey { get; set; } = "";
    }

    public sealed class AuthRegisterRequestDto
    {
        public string UserName { get; set; } = "";
        public string Email { get; set; } = "";
        public string Password { get; set; } = "";
    }

    public sealed class AuthRegisterResponseDto
    {
        /// <summary>
        /// Read Ok first, because the nullable fields below only apply to the outcome it reports.
        /// </summary>
        public bool Ok { get; set; }

        /// <summary>Localization key when registration fails.</summary>
        public string? ErrorKey { get; set; }

        /// <summary>Set when Ok is true.</summary>
        public Guid? UserId { get; set; }

        public string? Email { get; set; }

        public string? VerificationToken { get; set; }
    }

    public sealed class AuthResendVerificationRequestDto
    {
        public string UserNameOrEmail { get; set; } = "";
    }

    public sealed class AuthConfirmEmailRequestDto
    {
        /// <summary>
        /// UserId is a Guid, so it stays Guid.Empty when the body leaves it out.
        /// </summary>
        public Guid UserId { get; set; }
        public string Token { get; set; } = "";
    }

    /// <summary>
    /// Only Email has a non-null default; the Google subject and display name may be absent.
    /// </summary>
    public sealed class AuthEnsureGoogleUserRequestDto
    {
        public string Email { get; set; } = "";
        public string? GoogleSubject { get; set; }
        public string? DisplayName { get; set; }
    }

    public sealed class AuthEnsureGoogleUserResponseDto
    {
        public string? UserName { get; set; }
    }
}
