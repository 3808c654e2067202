/*
 * Immutable records for app notices: AppNotices combines a read-only list of announcements, an
 * optional expiry notice and an optional support string.
 */
using System;
using System.Collections.Generic;

namespace SeltaRel.Core.Models;

public sealed record AppAnnouncement(
    string? Id,
    string Title,
    string Message,
    string Kind,
    string? ActionLabel,
    string? ActionUrl,
    DateTimeOffset? EndsAt);

public sealed record AppExpiryNotice(
    DateTimeOffset ExpiresAt,
    int DaysLeft,
    int HoursLeft,
    bool Expired,
    bool Demo,
    string Title,
    string Message,
    string? ActionLabel,
    string? ActionUrl);

public sealed record AppNotices(
    IReadOnlyList<AppAnnouncement> Announcements,
    AppExpiryNotice? Expiry,
    string? Support)
{
    /// <summary>
    /// A single shared instance with an empty array and null expiry and support, so callers can
    /// return a no-notice state without allocating.
    /// </summary>
    public static AppNotices Empty { get; } = new(Array.Empty<AppAnnouncement>(), null, null);
}
