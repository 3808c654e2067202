using SeltaRel.Core.Models;

namespace SeltaRel.Core.Services;

public sealed record PresenceReport(
    string? DeviceName,
    string? ContentId,
    string? Title,
    string? Kind,
    string? SeriesId,
    string? SeriesTitle,
    int? SeasonNumber,
    int? EpisodeNumber,
    string? PosterUrl,
    double PositionSeconds,
    double DurationSeconds,
    bool IsPlaying)
{
    public static readonly PresenceReport Stopped = new(null, null, null, null, null, null, null, null, null, 0, 0, false);
}

/// <summary>Playback presence: a report cadence, a trust window and resume math.</summary>
public static class PresenceRules
{
    public static readonly TimeSpan ReportInterval = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Also caps the extrapolation in ResumePosition.
    /// </summary>
    public static readonly TimeSpan FreshFor = TimeSpan.FromMinutes(2);

    /// <summary>Whether a report can still be trusted. Tolerates up to a minute of clock skew.</summary>
    public static bool IsFresh(PlaybackPresence presence, DateTimeOffset now) =>
        now - presence.UpdatedAt <= FreshFor && presence.UpdatedAt <= now.AddMinutes(1);

    /// <summary>Where a watcher should pick up: the last position, extrapolated while playing.</summary>
    public static double ResumePosition(PlaybackPresence presence, DateTimeOffset now)
    {
        // Negative reported positions start from 0.
        var position = Math.Max(0, presence.PositionSeconds);
        if (presence.IsPlaying)
        {
            // Clamping keeps a future UpdatedAt from subtracting and caps a stale report's gain at
            // FreshFor, e.g. 100 plus 30 elapsed gives 130.
            position += Math.Clamp((now - presence.UpdatedAt).TotalSeconds, 0, FreshFor.TotalSeconds);
        }

        // With a known duration the result stops 5 seconds short of the end, e.g. 3610 on a 3600
        // duration gives 3595. Durations under 5 give 0, and zero duration leaves it uncapped.
        return presence.DurationSeconds > 0 ? Math.Min(position, Math.Max(0, presence.DurationSeconds - 5)) : position;
    }

    /// <summary>Whether a watcher can resume from an open presence. Channels never resume.</summary>
    public static bool IsResumable(PlaybackPresence presence) =>
        !string.Equals(presence.Kind, nameof(ContentKind.Channel), StringComparison.OrdinalIgnoreCase)
        && presence.DurationSeconds > 0 && presence.PositionSeconds < presence.DurationSeconds * 0.97;
}

public sealed record ProfilePreferencesSnapshot(
    string Theme,
    string LanguageCode,
    string SubtitleSize,
    string SubtitleLanguageCode,
    string PlayerStartQuality,
    bool AutoplayNext,
    bool DataSaver,
    string SubtitleColor = "#FFFFFF",
    string SubtitleBackground = "semi",
    bool SubtitleOutline = true,
    string SubtitlePosition = "bottom",
    string? LiveStartCategory = null);

public sealed record ChannelVisibilitySnapshot(List<string> Ids, List<string> Groups);

public sealed record ChannelNumberingSnapshot(Dictionary<string, string> Numbers);

public sealed record ProfileSearchesSnapshot(List<string> Searches);
