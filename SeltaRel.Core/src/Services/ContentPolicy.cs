/*
 * Decides whether media items, catalog sections and live channels look like adult content, and
 * removes such entries from home feeds, catalog pages, search responses and live catalogs. Every
 * check first runs text through Normalize. Category values are then matched by exact value or by
 * fragment, titles and descriptions by term, and the Extra dictionary by flag keys. The Filter
 * overloads rebuild their inputs from the IsBlocked checks and return the type's Empty value when
 * given null.
 */
using SeltaRel.Core.Models;
using SeltaRel.Core.Utilities;

namespace SeltaRel.Core.Services;

public static class ContentPolicy
{
    /// <summary>
    /// These match only the whole normalized category value, so "adult" blocks a category named
    /// "Adult" but not one named "Adult Films".
    /// </summary>
    private static readonly string[] AdultCategories =
    [
        "adult",
        "adults",
        "adulto",
        "adultos",
        "xxx",
        "porno",
        "pornografia",
        "erotico",
        "erotica",
        "hentai",
        "contenido adulto"
    ];

    /// <summary>
    /// These match anywhere inside a category value: "Peliculas Adultos" normalizes to "peliculas
    /// adultos" and is blocked by "adultos".
    /// </summary>
    private static readonly string[] AdultCategoryFragments =
    [
        "adultos",
        "pornograf",
        "erotic",
        "hentai",
        "xxx",
        "contenido adulto"
    ];

    /// <summary>
    /// These match as ordinal substrings rather than whole words, so each entry must already be in
    /// the form Normalize produces or it can never match.
    /// </summary>
    private static readonly string[] AdultTerms =
    [
        "porn",
        "porno",
        "pornograf",
        "hentai",
        "erotic",
        "sexcam",
        "sex cam",
        "escort",
        "onlyfans",
        "contenido adulto",
        "pelicula para adultos",
        "peliculas para adultos",
        "video para adultos",
        "videos para adultos"
    ];

    public static bool IsBlockedText(string? value) =>
        IsAdultCategory(value) || HasAdultTerm(value);

    public static bool IsBlocked(MediaItem? item)
    {
        if (item is null)
        {
            return false;
        }

        return IsAdultCategory(item.CategoryName) ||
               IsAdultCategory(item.CategoryId) ||
               HasAdultTerm(item.Title) ||
               HasAdultTerm(item.Description) ||
               HasAdultFlag(item.Extra);
    }

    public static bool IsBlocked(CatalogSection? section)
    {
        if (section is null)
        {
            return false;
        }

        // One blocked item marks the whole section as blocked. FilterSections instead keeps such a
        // section and removes only the blocked items.
        return IsAdultCategory(section.Title) || section.Items.Any(IsBlocked);
    }

    public static bool IsBlocked(LiveChannel? channel)
    {
        if (channel is null)
        {
            return false;
        }

        return IsAdultCategory(channel.CategoryName) ||
               HasAdultTerm(channel.Name) ||
               channel.Programs.Any(program =>
                   HasAdultTerm(program.Title) ||
                   HasAdultTerm(program.Description) ||
                   program.DetailLines.Any(HasAdultTerm));
    }

    public static IReadOnlyList<MediaItem> Filter(IEnumerable<MediaItem> items) =>
        (items ?? []).Where(item => !IsBlocked(item)).ToArray();

    /// <summary>
    /// Sections are filtered in three steps: drop those whose title is an adult category, replace
    /// each survivor's items with the filtered list, then drop any section left with no items. For
    /// example, a section with three items, one of them blocked, comes back with two.
    /// </summary>
    public static IReadOnlyList<CatalogSection> FilterSections(IEnumerable<CatalogSection> sections) =>
        (sections ?? [])
            .Where(section => !IsAdultCategory(section.Title))
            .Select(section => section with { Items = Filter(section.Items) })
            .Where(section => section.Items.Count > 0)
            .ToArray();

    public static HomeFeed Filter(HomeFeed feed)
    {
        if (feed is null)
        {
            return HomeFeed.Empty;
        }

        return new HomeFeed(Filter(feed.Spotlight), FilterSections(feed.Sections));
    }

    public static CatalogPage Filter(CatalogPage page)
    {
        if (page is null)
        {
            return CatalogPage.Empty;
        }

        return page with { Sections = FilterSections(page.Sections) };
    }

    public static SearchResponse Filter(SearchResponse response)
    {
        if (response is null)
        {
            return SearchResponse.Empty;
        }

        return new SearchResponse(Filter(response.Items), FilterSections(response.Sections));
    }

    public static LiveCatalog Filter(LiveCatalog live)
    {
        if (live is null)
        {
            return LiveCatalog.Empty;
        }

        // Categories are rebuilt from the surviving channels rather than filtered from the old
        // list, so a category whose channels were all blocked disappears. Distinct keeps the first
        // spelling it meets and ignores case under the current culture.
        var channels = live.Channels.Where(channel => !IsBlocked(channel)).ToArray();
        var categories = channels
            .Select(channel => channel.CategoryName)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

        return live with
        {
            Channels = channels,
            Categories = categories
        };
    }

    private static bool IsAdultCategory(string? value)
    {
        var normalized = Normalize(value);
        return normalized.Length > 0 &&
               (AdultCategories.Contains(normalized, StringComparer.Ordinal) ||
                AdultCategoryFragments.Any(fragment => normalized.Contains(fragment, StringComparison.Ordinal)));
    }

    private static bool HasAdultTerm(string? value)
    {
        var normalized = Normalize(value);
        return normalized.Length > 0 &&
               AdultTerms.Any(term => normalized.Contains(term, StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns true as soon as one entry has a key of "adult", "adulto", "esadulto" or
    /// "adultcontent" with a value of "true", "1", "si" or "yes". Both sides are compared after
    /// Normalize, so a key "EsAdulto" with the value "Yes" matches.
    /// </summary>
    private static bool HasAdultFlag(IReadOnlyDictionary<string, string>? extra)
    {
        if (extra is null)
        {
            return false;
        }

        foreach (var (key, value) in extra)
        {
            var normalizedKey = Normalize(key);
            var normalizedValue = Normalize(value);
            if ((normalizedKey is "adult" or "adulto" or "esadulto" or "adultcontent") &&
                normalizedValue is "true" or "1" or "si" or "yes")
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Null or whitespace input becomes an empty string, which every check above treats as not
    /// blocked. Any other value goes through RemoveDiacritics, then Trim and ToLowerInvariant.
    /// </summary>
    private static string Normalize(string? value) =>
        string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value.RemoveDiacritics().Trim().ToLowerInvariant();
}
