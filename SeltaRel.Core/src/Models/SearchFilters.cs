namespace SeltaRel.Core.Models;

/// <summary>The active filter dimensions of a search query (nulls/empties: no filter on that axis).</summary>
public sealed record SearchFilters(
    ContentKind? Kind = null,
    string? Category = null,
    int? Year = null,
    SearchSort Sort = SearchSort.Relevance);
