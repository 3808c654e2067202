using System.Globalization;

namespace SeltaRel.Core.Services;

/// <summary>
/// Remembers when the owner last reset their history. It lives on the same store that syncs, so
/// a device that missed the reset can never push its old entries back over the cleared list.
///
/// The marker is scoped to one <b>profile</b>, so clearing one profile's history does not touch
/// another's.
/// </summary>
public static class HistoryTombstone
{
    private static string PathFor(string profileId) => ProfileStoragePaths.State(profileId, "history-cleared.txt");

    /// <summary>When the owner last cleared the history; null if never.</summary>
    public static async Task<DateTimeOffset?> ReadAsync(IFileStore files, string profileId, CancellationToken ct = default)
    {
        try
        {
            var text = await files.ReadTextAsync(StorageArea.Data, PathFor(profileId), ct);
            // Missing, blank or unparsable text reads as null, which means never cleared.
            return DateTimeOffset.TryParse(text?.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value) ? value : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure except cancellation also reads as never cleared, so Filter then lets
            // every entry through.
            return null;
        }
    }

    public static async Task MarkAsync(IFileStore files, string profileId, DateTimeOffset clearedAt, CancellationToken ct = default)
    {
        try
        {
            var existing = await ReadAsync(files, profileId, ct);
            // The marker only moves forward. A clear at or before the stored one is ignored, so a
            // late, older clear cannot let entries between the two come back.
            if (existing is { } current && current >= clearedAt)
            {
                return;
            }

            // Written as UTC round-trip text, which ReadAsync parses back to the same instant.
            await files.WriteTextAsync(
                StorageArea.Data,
                PathFor(profileId),
                clearedAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
                ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
        }
    }

    // ----- Individual removals ---------------------------------------------------------------
    //
    // The same tombstone idea as above, just per entry rather than time-based.

    private static string ItemsPathFor(string profileId) => ProfileStoragePaths.State(profileId, "history-removed.txt");

    private static Dictionary<string, DateTimeOffset> ParseItems(string text)
    {
        var result = new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var tab = line.IndexOf('\t');
            // A line needs a non-empty id, a tab, then a parsable time, and anything else is
            // skipped. When an id repeats, its last line wins.
            if (tab > 0 && DateTimeOffset.TryParse(line[(tab + 1)..], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var when))
            {
                result[line[..tab]] = when;
            }
        }

        return result;
    }

    /// <summary>Ids the owner deliberately removed, keyed by id, most recent removal winning.</summary>
    public static async Task<Dictionary<string, DateTimeOffset>> ReadItemsAsync(IFileStore files, string profileId, CancellationToken ct = default)
    {
        // Ids that differ only in case share one tombstone.
        var result = new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var text = await files.ReadTextAsync(StorageArea.Data, ItemsPathFor(profileId), ct) ?? string.Empty;
            result = ParseItems(text);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
        }

        return result;
    }

    /// <summary>
    /// Records the removal of <paramref name="ids"/>, keeping AT MOST the 300 most recent
    /// removals overall (bounded so it cannot grow without limit).
    /// </summary>
    public static async Task MarkItemsAsync(IFileStore files, string profileId, IEnumerable<string> ids, DateTimeOffset removedAt, CancellationToken ct = default)
    {
        try
        {
            var current = ParseItems(await files.ReadTextAsync(StorageArea.Data, ItemsPathFor(profileId), ct) ?? string.Empty);
            foreach (var id in ids.Where(id => !string.IsNullOrWhiteSpace(id)))
            {
                // An older removal time never replaces a newer one for the same id.
                if (!current.TryGetValue(id, out var previous) || removedAt > previous)
                {
                    current[id] = removedAt;
                }
            }

            // Only the 300 newest removals are kept. Once a tombstone is dropped, it no longer
            // filters its entry, so that entry can sync back.
            var capped = string.Join('\n', current.OrderByDescending(pair => pair.Value).Take(300)
                .Select(pair => $"{pair.Key}\t{pair.Value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)}"));

            await files.WriteTextAsync(StorageArea.Data, ItemsPathFor(profileId), capped, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Drops every incoming entry the owner removed. An entry re-uploaded afterwards — watched
    /// again later — has a newer change stamp than its tombstone and is kept.
    /// </summary>
    public static List<Models.WatchProgress> FilterItems(List<Models.WatchProgress> incoming, IReadOnlyDictionary<string, DateTimeOffset> removed)
    {
        if (removed.Count == 0)
        {
            // Returns the caller's own list, not a copy.
            return incoming;
        }

        // The entry must be strictly newer. If it was removed at 10:00, an entry updated at 10:00
        // is dropped and one updated at 10:01 is kept.
        return incoming
            .Where(entry => !removed.TryGetValue(entry.Id, out var when) || entry.UpdatedAt.ToUniversalTime() > when.ToUniversalTime())
            .ToList();
    }

    /// <summary>
    /// Drops every incoming entry last updated at or before the owner's last clear. An entry written
    /// afterwards — the owner watched something again — has a newer timestamp and is kept.
    /// When no marker exists the list passes through unchanged (never cleared).
    /// </summary>
    public static List<Models.WatchProgress> Filter(List<Models.WatchProgress> incoming, DateTimeOffset? clearedAt)
    {
        // With no marker, the caller's own list is returned, not a copy.
        if (clearedAt is not { } cutoff)
        {
            return incoming;
        }

        // An entry stamped exactly at the cutoff is dropped along with older ones.
        return incoming.Where(entry => entry.UpdatedAt.ToUniversalTime() > cutoff.ToUniversalTime()).ToList();
    }
}
