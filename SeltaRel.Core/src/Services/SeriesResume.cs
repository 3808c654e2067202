/*
 * Chooses the episode to resume. It flattens the seasons in number order, finds the newest episode
 * history entry that belongs to the series, and returns the episode after it if that one was
 * completed or the same episode if not. It falls back to the first episode when there is no usable
 * history, and returns null when there are no episodes.
 */
using SeltaRel.Core.Models;

namespace SeltaRel.Core.Services;

public static class SeriesResume
{
    public static MediaItem? Pick(SeriesDetail series, IEnumerable<WatchProgress> history)
    {
        var seasons = series.Seasons
            .Where(season => season.Number > 0 && season.Episodes.Count > 0)
            .ToList();
        // Season 0 and empty seasons are left out unless that would leave nothing, in which case
        // all seasons are used.
        var episodes = (seasons.Count > 0 ? seasons : series.Seasons.ToList())
            .OrderBy(season => season.Number)
            .SelectMany(season => season.Episodes.Select(episode => (season.Number, episode)))
            .ToList();
        if (episodes.Count == 0)
        {
            return null;
        }

        var seriesId = series.Series.Id;
        var latest = history
            .Where(entry => entry.KindValue == ContentKind.Episode &&
                            (string.Equals(entry.SeriesId, seriesId, StringComparison.OrdinalIgnoreCase) ||
                             episodes.Any(item => string.Equals(item.episode.Id, entry.Id, StringComparison.OrdinalIgnoreCase))))
            .OrderByDescending(entry => entry.UpdatedAt)
            .FirstOrDefault();

        if (latest is null)
        {
            return episodes[0].episode;
        }

        var index = episodes.FindIndex(item => string.Equals(item.episode.Id, latest.Id, StringComparison.OrdinalIgnoreCase));
        // If the id does not match, the entry is located by season and episode number, using the
        // season's own number when the episode lacks one.
        if (index < 0 && latest.SeasonNumber is { } season && latest.EpisodeNumber is { } number)
        {
            index = episodes.FindIndex(item =>
                (item.episode.SeasonNumber ?? item.Number) == season &&
                item.episode.EpisodeNumber == number);
        }

        if (index < 0)
        {
            return episodes[0].episode;
        }

        // A completed last episode returns itself, because there is no next index.
        return latest.Completed && index + 1 < episodes.Count ? episodes[index + 1].episode : episodes[index].episode;
    }
}
