namespace SeltaRel.Core.Services;

/// <summary>Stable catalog filter state owned by the application core.</summary>
public sealed record CatalogFilterState(
    string Genre = "",
    string Decade = "",
    string Language = "",
    string Sort = "rel")
{
    /// <summary>
    /// An empty string means unset. Sort is excluded, so a changed sort alone does not count as
    /// filtering.
    /// </summary>
    public bool HasFilters => Genre.Length > 0 || Decade.Length > 0 || Language.Length > 0;
}

/// <summary>A selectable catalog filter value including its current result count.</summary>
public sealed record CatalogFilterOption(string Value, string Label, int Count);
