namespace SeltaRel.Core.Services;

/// <summary>
/// Stable identifiers for the recommendation rows the Home view builds itself
/// (as opposed to real site categories).
/// </summary>
public static class HomeRows
{
    /// <summary>
    /// IsFresh and IsDiscovery compare these case-insensitively. A new row id counts as discovery
    /// only once it is added to IsDiscovery.
    /// </summary>
    public const string NewMoviesId = "home:new-week";
    public const string NewEpisodesId = "home:new-episodes";
    public const string TopRatedId = "home:top-rated";

    /// <summary>True when this row is built from fresh content.</summary>
    public static bool IsFresh(string id) =>
        string.Equals(id, NewMoviesId, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(id, NewEpisodesId, StringComparison.OrdinalIgnoreCase);

    /// <summary>True when this row is one of ours rather than a real category.</summary>
    public static bool IsDiscovery(string id) =>
        IsFresh(id) || string.Equals(id, TopRatedId, StringComparison.OrdinalIgnoreCase);

    /// <summary>Editorial, top-10 and discovery rows keep all their items when other rows lose repeats.</summary>
    public static bool IsKeptIntact(string id) =>
        id.StartsWith("editorial:", StringComparison.OrdinalIgnoreCase)
        || string.Equals(id, "home:top10", StringComparison.OrdinalIgnoreCase)
        || IsDiscovery(id);
}
