/*
 * Declares two immutable data records, one holding a device's current playback position and item
 * details, the other describing a favorite team.
 */
namespace SeltaRel.Core.Models;

/// <summary>Cross-device presence ping: the device currently playing this item.</summary>
public sealed record PlaybackPresence(
    Guid DeviceId,
    string DeviceName,
    string ContentId,
    string Title,
    string Kind,
    string? SeriesId,
    string? SeriesTitle,
    int? SeasonNumber,
    int? EpisodeNumber,
    string? PosterUrl,
    double PositionSeconds,
    double DurationSeconds,
    bool IsPlaying,
    DateTimeOffset UpdatedAt);

/// <summary>
/// Only Name is required, and League, SportKind and LogoUrl are null when a caller leaves them out.
/// </summary>
public sealed record FavoriteTeamInfo(
    string Name,
    string? League = null,
    string? SportKind = null,
    string? LogoUrl = null);
