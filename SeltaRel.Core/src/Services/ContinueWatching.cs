/*
 * Decides which watch-history entries appear in a continue-watching list and which single entry is
 * offered as a hand-off, and parses loose duration strings into seconds. IsResumable is the gate
 * for both selections. WorkKey and SeriesKey supply the identities used to collapse repeated
 * entries, so each movie or series appears once.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using SeltaRel.Core.Models;

namespace SeltaRel.Core.Services;

public static class ContinueWatching
{
    public const double CompletionThreshold = 0.995;
    public const double ResumeMinProgress = 0.01;
    public static readonly TimeSpan HandoffWindow = TimeSpan.FromMinutes(30);

    public static bool IsCompleted(double progress) => progress >= CompletionThreshold;

    /// <summary>
    /// Both bounds are exclusive, so progress of 0.01 or 0.995 is rejected and 0.5 is accepted.
    /// Channels and entries flagged Completed are never resumable.
    /// </summary>
    public static bool IsResumable(WatchProgress entry) =>
        entry.KindValue != ContentKind.Channel &&
        !entry.Completed &&
        entry.Progress is > ResumeMinProgress and < CompletionThreshold;

    /// <summary>
    /// An explicit SeriesId wins for any kind and gives "id:" plus the trimmed id. Only episodes
    /// without one fall back to a "title:" key built from SeriesTitle, or from Title when
    /// SeriesTitle is null. Any other kind without a SeriesId gets null.
    /// </summary>
    public static string? SeriesKey(WatchProgress entry)
    {
        if (entry.KindValue != ContentKind.Episode && string.IsNullOrWhiteSpace(entry.SeriesId))
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(entry.SeriesId))
        {
            return $"id:{entry.SeriesId.Trim()}";
        }

        var title = NormalizeTitle(entry.SeriesTitle ?? entry.Title);
        return string.IsNullOrEmpty(title) ? null : $"title:{title}";
    }

    /// <summary>
    /// Accepts clock forms and unit forms. "1:30:15" gives 5415, "45:30" is read as minutes and
    /// seconds and gives 2730, "1h 30m" gives 5400, "1,5h" gives 5400, and a bare "90" is read as
    /// minutes and gives 5400. Anything unparsable, or a total of zero, yields 0.
    /// </summary>
    public static double ParseDurationSeconds(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return 0;
        }

        var normalized = value.Trim().ToLowerInvariant();
        if (normalized.Contains(':'))
        {
            var parts = normalized.Split(':', StringSplitOptions.TrimEntries);
            // A colon string whose parts are not two or three integers falls through to the unit
            // parsing below.
            if (parts.Length is 2 or 3 &&
                parts.All(part => int.TryParse(part, out _)))
            {
                var values = parts.Select(int.Parse).ToArray();
                return parts.Length == 3
                    ? values[0] * 3600 + values[1] * 60 + values[2]
                    : values[0] * 60 + values[1];
            }
        }

        var hours = Regex.Match(normalized, @"(\d+(?:[.,]\d+)?)\s*h");
        var minutes = Regex.Match(normalized, @"(\d+(?:[.,]\d+)?)\s*m");
        var seconds = Regex.Match(normalized, @"(\d+(?:[.,]\d+)?)\s*s");
        var total = 0.0;
        if (hours.Success)
        {
            total += ParseNumber(hours.Groups[1].Value) * 3600;
        }

        if (minutes.Success)
        {
            total += ParseNumber(minutes.Groups[1].Value) * 60;
        }

        if (seconds.Success)
        {
            total += ParseNumber(seconds.Groups[1].Value);
        }

        return total > 0
            ? total
            : double.TryParse(normalized.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var minutesOnly)
                ? minutesOnly * 60
                : 0;
    }

    /// <summary>
    /// This only trims and lowercases, leaving accents in place, so "Película" and "Pelicula"
    /// produce different keys.
    /// </summary>
    public static string NormalizeTitle(string? value) =>
        string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToLowerInvariant();

    private static double ParseNumber(string value) =>
        double.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : 0;

    // Continue watching across platforms: the newest in-progress entry that was
    // touched within the hand-off window.
    public static WatchProgress? PickHandoff(IEnumerable<WatchProgress>? history, DateTimeOffset now, TimeSpan? window = null)
    {
        if (history is null)
        {
            return null;
        }

        // An entry qualifies if it is resumable and was updated between now minus the window (30
        // minutes by default) and five minutes after now. The newest qualifying entry wins, and
        // null means none qualify.
        var since = now - (window ?? HandoffWindow);
        return history
            .Where(entry => IsResumable(entry) &&
                            entry.UpdatedAt >= since &&
                            entry.UpdatedAt <= now.AddMinutes(5))
            .OrderByDescending(entry => entry.UpdatedAt)
            .FirstOrDefault();
    }

    // Identifies the piece of content behind an item or progress entry.
    // Live channels have no work identity.
    public static string? WorkKey(MediaItem item)
    {
        if (item.Extra.TryGetValue("stableKey", out var stable) && !string.IsNullOrWhiteSpace(stable))
        {
            return stable;
        }

        // An episode key is the series id with any "xsr:" prefix removed, plus the season and
        // episode numbers, with 0 for a missing number. SeriesId "xsr:42", season 2 and no episode
        // number give "42|2|0". A blank series gives null.
        if (item.Kind == ContentKind.Episode)
        {
            var series = (item.SeriesId ?? string.Empty).Trim();
            if (series.StartsWith("xsr:", StringComparison.OrdinalIgnoreCase))
            {
                series = series[4..];
            }

            return string.IsNullOrWhiteSpace(series)
                ? null
                : $"{series}|{item.SeasonNumber ?? 0}|{item.EpisodeNumber ?? 0}";
        }

        if (item.Kind == ContentKind.Movie)
        {
            var title = NormalizeTitle(item.Title);
            return string.IsNullOrEmpty(title) ? null : $"title:{title}";
        }

        return null;
    }

    public static string? WorkKey(WatchProgress entry)
    {
        // This builds the same formats as the MediaItem overload, with a stored WorkKey taking the
        // role of stableKey, so an item and a history entry with matching fields produce equal
        // keys.
        if (!string.IsNullOrWhiteSpace(entry.WorkKey))
        {
            return entry.WorkKey;
        }

        if (entry.KindValue == ContentKind.Episode)
        {
            var series = (entry.SeriesId ?? string.Empty).Trim();
            if (series.StartsWith("xsr:", StringComparison.OrdinalIgnoreCase))
            {
                series = series[4..];
            }

            return string.IsNullOrWhiteSpace(series)
                ? null
                : $"{series}|{entry.SeasonNumber ?? 0}|{entry.EpisodeNumber ?? 0}";
        }

        if (entry.KindValue == ContentKind.Movie)
        {
            var title = NormalizeTitle(entry.Title);
            return string.IsNullOrEmpty(title) ? null : $"title:{title}";
        }

        return null;
    }

    /// <summary>
    /// Entries are taken newest first, and at most limit of them. Null history, or a limit of 0 or
    /// less, returns an empty list.
    /// </summary>
    public static IReadOnlyList<WatchProgress> Select(IEnumerable<WatchProgress>? history, int limit = 12)
    {
        if (history is null || limit <= 0)
        {
            return [];
        }

        var seenSeries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenProgress = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenWorks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<WatchProgress>();
        foreach (var entry in history
                     .Where(IsResumable)
                     .OrderByDescending(item => item.UpdatedAt))
        {
            // History can hold the same movie more than once; only the newest
            // entry of each piece of content is shown.
            if (!seenProgress.Add(entry.Id))
            {
                continue;
            }

            if (entry.KindValue == ContentKind.Movie)
            {
                var work = WorkKey(entry);
                if (work is not null && !seenWorks.Add(work))
                {
                    continue;
                }
            }

            // Series keys exist for episodes and for any entry with a SeriesId, so this step also
            // keeps only the newest of two episodes from one series, and collapses other kinds
            // that share a SeriesId.
            var key = SeriesKey(entry);
            if (key is not null && !seenSeries.Add(key))
            {
                continue;
            }

            result.Add(entry);
            if (result.Count >= limit)
            {
                break;
            }
        }

        return result;
    }
}
