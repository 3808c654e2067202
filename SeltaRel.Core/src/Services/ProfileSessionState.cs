/*
 * Immutable record linking a session to a profile, a device and a last-seen time.
 */
using System;

namespace SeltaRel.Core.Services;

public sealed record ProfileSessionState(
    Guid SessionId,
    Guid ProfileId,
    Guid DeviceId,
    DateTimeOffset LastSeenAt);
