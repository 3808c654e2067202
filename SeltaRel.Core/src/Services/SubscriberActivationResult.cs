/*
 * Carries an activation outcome: a success flag, plus an optional message and expiry time.
 */
namespace SeltaRel.Core.Services;

public sealed record SubscriberActivationResult(
    bool Success,
    string? Message = null,
    DateTimeOffset? ExpiresAt = null);
