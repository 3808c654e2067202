/*
 * Derives filter facets (genre, decade and audio language) from media items, and applies a chosen
 * filter and sort to a list. GenresOf, DecadeOf, LanguageOf and RatingOf read each item's Extra
 * map, Year and Rating. OptionsFor counts their values across a list to build the selectable
 * options. Apply matches items against a CatalogFilterState with the same functions, so the
 * offered options and the filtering agree on each key. An empty string in the state means no
 * filter on that facet.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using SeltaRel.Core.Models;

namespace SeltaRel.Core.Services;

public sealed record CatalogFilterOptions(
    IReadOnlyList<CatalogFilterOption> Genres,
    IReadOnlyList<CatalogFilterOption> Decades,
    IReadOnlyList<CatalogFilterOption> Languages);

public static class CatalogFilters
{
    /// <summary>
    /// Any other value in state.Sort leaves the filtered order unchanged.
    /// </summary>
    public const string SortRelevance = "rel", SortNewest = "new", SortRating = "rate", SortAlphabetical = "az";

    public static readonly IReadOnlyList<(string Key, string Label)> Sorts = new[]
    {
        (SortRelevance, "Relevancia"), (SortNewest, "Más recientes"), (SortRating, "Mejor calificadas"), (SortAlphabetical, "A–Z")
    };

    public static IReadOnlyList<string> GenresOf(MediaItem item)
    {
        if (!item.Extra.TryGetValue("genres", out var raw) || string.IsNullOrWhiteSpace(raw))
            return Array.Empty<string>();
        // Example: "Acción / Drama, acción|Estrenos" yields Acción and Drama. It is split on any
        // separator and trimmed, Noise drops "Estrenos", and the duplicate "acción" is removed
        // case-insensitively, keeping the first spelling.
        return raw.Split(new[] { ',', '/', '|', '·' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(genre => genre.Length > 0 && !Noise.IsMatch(genre))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static string DecadeOf(MediaItem item)
    {
        int year = item.Year ?? 0;
        if (year <= 0) return string.Empty;
        // Example: 1987 gives 1987/10*10 = 1980, so "1980s". A missing or non-positive year gives
        // an empty string, which OptionsFor skips.
        return year < 1970 ? "Antes de 1970" : $"{year / 10 * 10}s";
    }

    public static string LanguageOf(MediaItem item) =>
        item.Extra.TryGetValue("audioLanguage", out var language) ? language ?? string.Empty : string.Empty;

    public static double RatingOf(MediaItem item) =>
        double.TryParse(item.Rating?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var rating) ? rating : 0d;

    public static CatalogFilterOptions OptionsFor(IReadOnlyList<MediaItem> items)
    {
        // Genres are counted case-insensitively, so "Drama" and "drama" share one count under the
        // first spelling seen.
        var genres = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var decades = new Dictionary<string, int>(StringComparer.Ordinal);
        var languages = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var item in items)
        {
            foreach (var genre in GenresOf(item))
                genres[genre] = genres.GetValueOrDefault(genre) + 1;
            var decade = DecadeOf(item);
            if (decade.Length > 0)
                decades[decade] = decades.GetValueOrDefault(decade) + 1;
            var language = LanguageOf(item);
            if (language.Length > 0)
                languages[language] = languages.GetValueOrDefault(language) + 1;
        }

        // A genre needs at least two items, then only the top 24 by count are kept, with ties
        // ordered alphabetically. Decades sort descending by ordinal comparison, which puts "Antes
        // de 1970" before the digit keys. Languages follow LanguageLabels order, and any language
        // outside it is counted but never offered.
        return new CatalogFilterOptions(
            genres.Where(pair => pair.Value >= 2).OrderByDescending(pair => pair.Value).ThenBy(pair => pair.Key, StringComparer.CurrentCultureIgnoreCase)
                .Take(24).Select(pair => new CatalogFilterOption(pair.Key, pair.Key, pair.Value)).ToList(),
            decades.OrderByDescending(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => new CatalogFilterOption(pair.Key, pair.Key, pair.Value)).ToList(),
            LanguageLabels.Where(label => languages.ContainsKey(label.Value))
                .Select(label => new CatalogFilterOption(label.Value, label.Label, languages[label.Value])).ToList());
    }

    public static IReadOnlyList<MediaItem> Apply(IReadOnlyList<MediaItem> items, CatalogFilterState state)
    {
        IEnumerable<MediaItem> filtered = items;
        // Active filters combine as AND. Genre matching ignores case, while decade and language
        // must match exactly.
        if (state.Genre.Length > 0)
            filtered = filtered.Where(item => GenresOf(item).Any(genre => string.Equals(genre, state.Genre, StringComparison.OrdinalIgnoreCase)));
        if (state.Decade.Length > 0)
            filtered = filtered.Where(item => DecadeOf(item) == state.Decade);
        if (state.Language.Length > 0)
            filtered = filtered.Where(item => LanguageOf(item) == state.Language);
        // OrderByDescending is stable, so items with equal years or ratings keep their earlier
        // relative order.
        filtered = state.Sort switch
        {
            SortNewest => filtered.OrderByDescending(item => item.Year ?? 0),
            SortRating => filtered.OrderByDescending(RatingOf),
            SortAlphabetical => filtered.OrderBy(item => item.Title, StringComparer.CurrentCultureIgnoreCase),
            _ => filtered
        };
        return filtered.ToList();
    }

    /// <summary>
    /// Value is the stored audioLanguage text, and Label is what is shown.
    /// </summary>
    private static readonly (string Value, string Label)[] LanguageLabels =
    {
        ("Español", "Español"), ("Dual", "Dual (español e inglés)"), ("Subtitulado", "Subtitulado")
    };

    // Provider category words that are not genres and are dropped from the genre tags.
    private static readonly Regex Noise = new(
        @"^(estrenos?|agregado|pel[ií]culas?|series?|vod|javatv|24/7|\d{4}|general|otros?|netflix|disney|hbo|max|prime|paramount|apple|vix|star\+?)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
