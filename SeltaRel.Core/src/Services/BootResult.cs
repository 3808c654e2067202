/*
 * Carries the outcome of one boot pass, which SessionState.Apply copies into the shared session;
 * null parts mean the pass reported nothing for them.
 */
using SeltaRel.Core.Models;

namespace SeltaRel.Core.Services;

public sealed record BootResult(
    BootStatus Status,
    UserCodeInfo? UserCode,
    AppVersionInfo? Version,
    LicenseStatus? License,
    SubscriberInfo? Subscriber,
    bool IsDemo,
    string? ErrorMessage = null,
    DateTimeOffset? CompletedAt = null,
    SubscriberCodeStatus? CodeStatus = null,
    AccountState? Account = null);
