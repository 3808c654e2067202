/*
 * Decides which catalog items a kids profile may see and prunes home, catalog, search and live
 * responses to match. NormalizeAge turns a free-text rating into a minimum age. IsAllowed weighs
 * that age against two keyword regexes run over the title, category, badge and the "genres" extra.
 * The Filter overloads send each item list through IsAllowed and rebuild the records from the
 * items that remain.
 */
using System.Text.RegularExpressions;
using SeltaRel.Core.Models;

namespace SeltaRel.Core.Services;

/// <summary>Reglas de control parental para perfiles infantiles.</summary>
public static class KidsContentPolicy
{
    /// <summary>
    /// The pattern matches anywhere in the text, including inside longer words, so a single keyword
    /// in the title or genres is enough to count as kid-friendly.
    /// </summary>
    private static readonly Regex KidFriendly = new(
        @"infantil|kids|ni[nñ]os|familia|familiar|animaci[oó]n|cartoon|preescolar|" +
        @"baby|disney|pixar|nickelodeon|cartoonito|jada kids",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>
    /// A hit here rejects the item at once, before its rating is looked at, so a rated "ATP" item
    /// whose title says "adult" is still hidden.
    /// </summary>
    private static readonly Regex AdultCategories = new(
        @"adulto|adult|er[oó]tic|xxx|porn|hentai|18\+|mayores",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    public static bool IsKidsProfile(UserProfile? profile) => profile?.IsKids == true;

    /// <summary>Convierte una clasificación textual a edad mínima.</summary>
    public static int? NormalizeAge(string? rating)
    {
        if (string.IsNullOrWhiteSpace(rating)) return null;
        // Spaces are removed after upper-casing. For example, " tv-ma " becomes "TV-MA" and maps
        // to 18, while "10+" matches no case and goes to ParseNumeric, which returns 10.
        var value = rating.Trim().ToUpperInvariant().Replace(" ", string.Empty);
        return value switch
        {
            "ATP" or "AA" or "TP" or "TV-Y" or "TV-G" or "APTO"
                or "TODOS" or "TODOPUBLICO" or "TODOPÚBLICO" or "G" => 0,
            "PG" or "TV-PG" => 8,
            "PG-13" or "TV-14" => 13,
            "18+" or "MA" or "18" or "NC-17" or "TV-MA" or "R" or "X" => 18,
            "16+" or "16" => 16,
            "15+" or "15" => 15,
            "14+" or "14" => 14,
            "13+" or "13" => 13,
            "12+" or "12" => 12,
            "7+" or "6+" or "6" or "7" or "TV-Y7" => 7,
            "3+" or "3" => 3,
            _ => ParseNumeric(value)
        };
    }

    private static int? ParseNumeric(string text)
    {
        if (!int.TryParse(text.TrimEnd('+'), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var value))
            return null;
        // Numbers outside 0..18 count as unknown, so "21+" returns null rather than an age.
        return value is >= 0 and <= 18 ? value : null;
    }

    public static bool IsAllowed(MediaItem item, int maxAge)
    {
        // Channels ignore Rating. A channel must look kid-friendly from its title, genres,
        // category or badge, and it must carry no adult keyword.
        if (item.Kind == ContentKind.Channel)
            return IsKidFriendly(item) && !AdultCategories.IsMatch(Describe(item));

        if (AdultCategories.IsMatch(Describe(item))) return false;
        var age = NormalizeAge(item.Rating);
        // A known age takes priority over keywords. A "PG-13" cartoon with maxAge 12 gives 13 <=
        // 12, which is false, so it is rejected.
        if (age is { } value) return value <= maxAge;
        // An item with no rating, or a rating that can't be read, passes only if its title or
        // genres contain a kid-friendly keyword.
        return IsKidFriendly(item);
    }

    private static bool IsKidFriendly(MediaItem item)
    {
        var genres = item.Extra.TryGetValue("genres", out var value) ? value : null;
        var text = string.Join(' ', item.Title, genres);
        // Items that are not channels are judged on title and genres alone. For channels, the
        // category and badge are added to the text as well.
        if (item.Kind != ContentKind.Channel) return KidFriendly.IsMatch(text);
        return KidFriendly.IsMatch(string.Join(' ', text, item.CategoryName, item.Badge));
    }

    private static string Describe(MediaItem item) =>
        string.Join(' ', item.Title, item.CategoryName, item.Badge,
            item.Extra.TryGetValue("genres", out var genres) ? genres : null);

    public static IReadOnlyList<MediaItem> Filter(IEnumerable<MediaItem> items, int maxAge) =>
        items.Where(item => IsAllowed(item, maxAge)).ToArray();

    /// <summary>
    /// Each section is copied with its filtered items, and any section left empty is dropped.
    /// Callers therefore never receive an empty row.
    /// </summary>
    public static IReadOnlyList<CatalogSection> FilterSections(
        IEnumerable<CatalogSection> sections,
        int maxAge) =>
        sections
            .Select(section => section with { Items = Filter(section.Items, maxAge) })
            .Where(section => section.Items.Count > 0)
            .ToArray();

    /// <summary>
    /// Spotlight is filtered but kept even when it ends up empty. Only sections are dropped.
    /// </summary>
    public static HomeFeed Filter(HomeFeed feed, int maxAge) => feed with
    {
        Spotlight = Filter(feed.Spotlight, maxAge),
        Sections = FilterSections(feed.Sections, maxAge)
    };

    public static CatalogPage Filter(CatalogPage page, int maxAge) => page with
    {
        Sections = FilterSections(page.Sections, maxAge)
    };

    public static SearchResponse Filter(SearchResponse response, int maxAge) => new(
        Filter(response.Items, maxAge),
        FilterSections(response.Sections, maxAge));

    public static LiveCatalog Filter(LiveCatalog catalog, int maxAge)
    {
        var channels = catalog.Channels.Where(channel => IsAllowed(channel.Channel, maxAge)).ToArray();
        // The category list is rebuilt from the channels that survived, so no category remains
        // without a visible channel. Blank names are skipped, and names that differ only in case
        // collapse to their first spelling.
        var categories = channels.Select(channel => channel.Channel.CategoryName)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value!)
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        return new LiveCatalog(catalog.Version, channels, categories);
    }
}
