/*
 * Login outcome: a success flag with optional message, error code and expiry.
 */
namespace SeltaRel.Core.Services;

public sealed record AccountLoginResult(
    bool Success,
    string? Message = null,
    string? ErrorCode = null,
    DateTimeOffset? ExpiresAt = null);
