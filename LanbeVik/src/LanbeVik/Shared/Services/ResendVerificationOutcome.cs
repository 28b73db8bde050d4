using System;

namespace LanbeVik.Shared.Services;

/// <summary>
/// Result of a request to resend the account verification.
/// </summary>
public sealed record ResendVerificationOutcome(bool Ok, string ErrorMessage, Guid? UserId = null, string Email = null, string VerificationToken = null, string UserName = null);
