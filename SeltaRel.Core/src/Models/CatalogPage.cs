/*
 * Models one page of a sectioned catalog; AllItems flattens the sections' items in section order,
 * and Empty is page one with nothing more.
 */
namespace SeltaRel.Core.Models;

public sealed record CatalogPage(
    long? Version,
    int Page,
    bool HasMore,
    IReadOnlyList<CatalogSection> Sections,
    int? Total = null)
{
    public static CatalogPage Empty { get; } = new(null, 1, false, Array.Empty<CatalogSection>());
    public IEnumerable<MediaItem> AllItems => Sections.SelectMany(s => s.Items);
}
