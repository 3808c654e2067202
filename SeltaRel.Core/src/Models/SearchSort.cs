namespace SeltaRel.Core.Models;

/// <summary>Sort order for search results.</summary>
public enum SearchSort
{
    /// <summary>
    /// Relevance is zero and is therefore the default sort.
    /// </summary>
    Relevance,
    Title,
    Year,
    Rating
}
