using System.Text.Json;

namespace SeltaRel.Core.Models;
/// <summary>
/// One encode of a catalog movie. Quality is 0 when the entry has no q.
/// </summary>
public sealed record MovieVersion(string Id, string Label, int Quality, bool Current)
{
    public string? Extension { get; init; }

    /// <summary>
    /// Pull the movie's known encode versions out of the catalog entry's <c>versions</c>
    /// extra, in the order they are listed. Entries without an id are skipped. Empty when
    /// the entry has no <c>versions</c> extra or its payload can't be read.
    /// </summary>
    public static IReadOnlyList<MovieVersion> Parse(MediaItem? item)
    {
        if (item is null || !item.Extra.TryGetValue("versions", out var json) || string.IsNullOrWhiteSpace(json))
            return [];
        try
        {
            using var doc = JsonDocument.Parse(json);
            // ToList runs before the using disposes the document, because a lazy sequence would
            // read a disposed JsonDocument. A non-array root, or any entry without id or label,
            // throws and empties the whole result.
            return doc.RootElement.EnumerateArray()
                .Select(entry => new MovieVersion(
                    entry.GetProperty("id").GetString() ?? "",
                    entry.GetProperty("label").GetString() ?? "",
                    entry.TryGetProperty("q", out var q) ? q.GetInt32() : 0,
                    entry.TryGetProperty("current", out var current) && current.GetBoolean())
                {
                    Extension = entry.TryGetProperty("ext", out var ext) ? ext.GetString() : null,
                })
                .Where(version => version.Id.Length > 0)
                .ToList();
        }
        catch (Exception)
        {
            // A malformed versions payload simply yields no versions.
            return [];
        }
    }
}
