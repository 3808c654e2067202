/*
 * Merges two watch-progress lists into one entry per episode, per movie work, or otherwise per id,
 * keeping whichever IsBetterResume prefers. It then returns the most recently updated entries, up
 * to MaxEntries.
 */
namespace SeltaRel.Core.Services;

/// <summary>Fusiona dos históricos de progreso, quedándose con la mejor reanudación de cada episodio u obra.</summary>
public static class WatchHistoryMerge
{
    public const int MaxEntries = 50;

    public static List<Models.WatchProgress> Merge(
        IReadOnlyList<Models.WatchProgress> left,
        IReadOnlyList<Models.WatchProgress> right)
    {
        var best = new Dictionary<string, Models.WatchProgress>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in left.Concat(right))
        {
            if (string.IsNullOrWhiteSpace(item.Id)) continue;
            // Keys are tried in order: series, season and episode first; then the work key for
            // movies; then the raw id. All keys compare case-insensitively.
            var key = EpisodeKey(item)
                ?? (item.KindValue == Models.ContentKind.Movie ? Services.ContinueWatching.WorkKey(item) : null)
                ?? item.Id;
            if (!best.TryGetValue(key, out var current) || IsBetterResume(item, current))
                best[key] = item;
        }

        // When there are more than MaxEntries entries, the least recently updated ones are
        // dropped.
        return best.Values.OrderByDescending(item => item.UpdatedAt).Take(MaxEntries).ToList();
    }

    private static bool IsBetterResume(Models.WatchProgress candidate, Models.WatchProgress current)
    {
        // When only one entry is completed, or both are, the newer UpdatedAt wins.
        if (candidate.Completed != current.Completed)
            return candidate.UpdatedAt > current.UpdatedAt;
        if (candidate.Completed && current.Completed)
            return candidate.UpdatedAt > current.UpdatedAt;
        var candidateProgress = Progress(candidate);
        var currentProgress = Progress(current);
        // Fractions within 0.02 of each other (for example 0.50 and 0.515) count as a tie settled
        // by UpdatedAt.
        if (Math.Abs(candidateProgress - currentProgress) > 0.02)
            return candidateProgress > currentProgress;
        return candidate.UpdatedAt > current.UpdatedAt;
    }

    private static double Progress(Models.WatchProgress item)
        => item.DurationSeconds > 0 ? Math.Clamp(item.PositionSeconds / item.DurationSeconds, 0, 1) : 0;

    private static string? EpisodeKey(Models.WatchProgress item)
        => !string.IsNullOrWhiteSpace(item.SeriesId) && item.SeasonNumber is { } season && item.EpisodeNumber is { } episode
            ? $"series:{item.SeriesId}:{season}:{episode}"
            : null;
}
