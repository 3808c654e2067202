/*
 * Searches the catalog for queries of at least two trimmed characters. It merges the provider's
 * top-level and section items into one list, deduplicated by normalized title, year and kind, then
 * sorts it by the requested order and passes it through ContentPolicy.Filter. Relevance ranks how
 * closely the accent-free title matches the query.
 */
using Microsoft.Extensions.Logging;
using SeltaRel.Core.Models;

namespace SeltaRel.Core.Services;

public sealed class UnifiedSearchService
{
    private readonly CatalogService _provider;
    private readonly ILogger<UnifiedSearchService> _logger;

    public UnifiedSearchService(
        CatalogService provider,
        ILogger<UnifiedSearchService> logger)
    {
        _provider = provider;
        _logger = logger;
    }

    public async Task<SearchResponse> SearchAsync(
        string query,
        SearchFilters filters,
        CancellationToken cancellationToken = default)
    {
        var trimmed = query.Trim();
        if (trimmed.Length < 2) return SearchResponse.Empty;
        var provider = SearchResponse.Empty;
        // Non-cancellation failures are logged and leave the empty response, so search returns
        // nothing instead of throwing.
        try { provider = await _provider.SearchAsync(trimmed, filters, cancellationToken); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { _logger.LogDebug(ex, "La búsqueda del proveedor falló"); }

        var byKey = new Dictionary<string, MediaItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in provider.Items.Concat(provider.Sections.SelectMany(section => section.Items)))
        {
            var normalized = WithSource(item, "provider");
            // TryAdd keeps the first item for each key, so a top-level item wins over a section
            // item with the same key.
            byKey.TryAdd(SearchKey(normalized), normalized);
        }

        return ContentPolicy.Filter(new SearchResponse(Sort(byKey.Values.ToArray(),
            filters.Sort, trimmed), []));
    }

    /// <summary>
    /// Missing years count as 0 and sort last; any other sort value falls back to relevance, with
    /// title as tie-breaker.
    /// </summary>
    private static IReadOnlyList<MediaItem> Sort(IReadOnlyList<MediaItem> items, SearchSort sort, string query) => sort switch
    {
        SearchSort.Title => items.OrderBy(item => item.Title, StringComparer.CurrentCultureIgnoreCase).ToArray(),
        SearchSort.Year => items.OrderByDescending(item => item.Year ?? 0).ToArray(),
        SearchSort.Rating => items.OrderByDescending(item => ParseRating(item.Rating)).ToArray(),
        _ => items.OrderByDescending(item => Relevance(item, query)).ThenBy(item => item.Title, StringComparer.CurrentCultureIgnoreCase).ToArray()
    };

    private static double Relevance(MediaItem item, string query)
    {
        var title = Normalize(item.Title);
        var normalizedQuery = Normalize(query);
        if (normalizedQuery.Length == 0) return 0;
        // The per-word fallback counts query words found anywhere in the title. "wars star"
        // against "Star Wars" fails the whole-string tiers but matches both words, scoring
        // 350+2*90=710; no matching word gives -200.
        var score = title == normalizedQuery ? 1_000
            : title.StartsWith(normalizedQuery, StringComparison.Ordinal) ? 750
            : title.Contains(normalizedQuery, StringComparison.Ordinal) ? 550
            : query.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Normalize)
                .Count(token => token.Length > 0 && title.Contains(token, StringComparison.Ordinal)) is var terms && terms > 0
                ? 350 + terms * 90 : -200;
        // An episode rated "8.5" with a prefix match scores 750-20+8.5*2=747.
        if (item.Kind is ContentKind.Movie or ContentKind.Series) score += 40;
        else if (item.Kind == ContentKind.Episode) score -= 20;
        return score + ParseRating(item.Rating) * 2;
    }

    /// <summary>
    /// Null or non-numeric ratings count as 0; the invariant culture keeps "7.5" readable whatever
    /// the current culture.
    /// </summary>
    private static double ParseRating(string? value) => double.TryParse(
        value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
        out var parsed) ? parsed : 0;

    private static MediaItem WithSource(MediaItem item, string source, bool alsoOnProvider = false)
    {
        var extra = new Dictionary<string, string>(item.Extra, StringComparer.OrdinalIgnoreCase)
        { ["source"] = source };
        if (alsoOnProvider) extra["alsoOnProvider"] = "true";
        return item with { Extra = extra };
    }

    /// <summary>
    /// E.g. "Amélie", 2001, Movie gives "amelie|2001|Movie"; a missing year leaves the middle part
    /// empty.
    /// </summary>
    private static string SearchKey(MediaItem item)
        => $"{Normalize(item.Title)}|{item.Year?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty}|{item.Kind}";

    private static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        // FormD splits accented letters into a base letter plus a combining mark; the loop then
        // drops marks, spaces and punctuation, so "Amélie!" becomes "amelie".
        var decomposed = value.Normalize(System.Text.NormalizationForm.FormD);
        var buffer = new System.Text.StringBuilder(decomposed.Length);
        foreach (var character in decomposed)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(character)
                != System.Globalization.UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(character))
                buffer.Append(char.ToLowerInvariant(character));
        }
        return buffer.ToString();
    }
}
