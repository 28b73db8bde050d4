using System;

namespace LanbeVik.Shared.Services;

/// <summary>
/// Result of a user registration request.
/// </summary>
public sealed record RegisterOutcome(bool Ok, string ErrorMessage, Guid? UserId = null, string Email = null, string VerificationToken = null);
