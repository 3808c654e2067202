/*
 * Pairs spotlight items with catalog sections; Empty gives both lists empty rather than null.
 */
namespace SeltaRel.Core.Models;

public sealed record HomeFeed(IReadOnlyList<MediaItem> Spotlight, IReadOnlyList<CatalogSection> Sections)
{
    public static HomeFeed Empty { get; } = new(Array.Empty<MediaItem>(), Array.Empty<CatalogSection>());
}
