using SeltaRel.Core.Models;
using SeltaRel.Core.Services;

namespace SeltaRel.Shared.Components;

/// <summary>
/// Shows each title once across a set of rows: the first section that holds it keeps it, later
/// sections lose it. Titles are the same when kind and id match (id ignoring case), so a movie and
/// a series that share a numeric id both stay. Rows Core keeps intact (HomeRows.IsKeptIntact:
/// editorial, top 10, discovery) lose nothing.
/// </summary>
public static class SectionDeduplicator
{
    /// <summary>
    /// Section order and item order are kept. A section emptied by the removal is dropped; one that
    /// came in empty is kept as it was.
    /// </summary>
    public static IReadOnlyList<CatalogSection> Deduplicate(IEnumerable<CatalogSection> sections)
    {
        ArgumentNullException.ThrowIfNull(sections);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<CatalogSection>();
        foreach (var section in sections)
        {
            if (section.Items.Count == 0)
            {
                result.Add(section);
                continue;
            }

            var intact = HomeRows.IsKeptIntact(section.Id);
            var items = section.Items.Where(item => seen.Add($"{item.Kind}:{item.Id}") || intact).ToArray();
            if (items.Length == section.Items.Count)
            {
                result.Add(section);
            }
            else if (items.Length > 0)
            {
                result.Add(section with { Items = items });
            }
        }

        return result;
    }
}
