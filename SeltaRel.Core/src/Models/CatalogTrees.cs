namespace SeltaRel.Core.Models;

/// <summary>
/// The complete Live TV catalog. <see cref="Version"/> stamps the source catalog version.
/// </summary>
public sealed record LiveCatalog(
    long? Version,
    IReadOnlyList<LiveChannel> Channels,
    IReadOnlyList<string> Categories)
{
    /// <summary>
    /// One shared instance with a null Version and no channels or categories. Record equality
    /// compares the lists by reference, so a separately built empty catalog is not equal to this
    /// one.
    /// </summary>
    public static LiveCatalog Empty { get; } = new(null, [], []);
}

/// <summary>One season of an episodic series, episodes in playback order.</summary>
public sealed record SeasonInfo(int Number, string Title, IReadOnlyList<MediaItem> Episodes);

/// <summary>A full series with its seasons.</summary>
public sealed record SeriesDetail(MediaItem Series, IReadOnlyList<SeasonInfo> Seasons)
{
    /// <summary>All episodes across seasons in playback order.</summary>
    public IEnumerable<MediaItem> AllEpisodes => Seasons.SelectMany(s => s.Episodes);
}

/// <summary>
/// A poster's rich detail page: the item itself, its tagline, cast, director, genres,
/// trailer and related items.
/// </summary>
public sealed record ContentDetail(
    MediaItem Item,
    string? Tagline = null,
    string? Cast = null,
    string? Director = null,
    string? Genres = null,
    string? TrailerUrl = null,
    IReadOnlyList<MediaItem>? Related = null)
{
    /// <summary>Never-null related-grid source.</summary>
    public IReadOnlyList<MediaItem> RelatedItems => Related ?? Array.Empty<MediaItem>();
}

/// <summary>Grouped search answer: the matching items and their sections.</summary>
public sealed record SearchResponse(IReadOnlyList<MediaItem> Items, IReadOnlyList<CatalogSection> Sections)
{
    /// <summary>
    /// Shared result with no items or sections. As with LiveCatalog.Empty, equality with another
    /// empty response depends on the same list instances.
    /// </summary>
    public static SearchResponse Empty { get; } = new([], []);
}
