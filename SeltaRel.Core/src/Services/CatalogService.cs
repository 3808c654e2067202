/*
 * Serves the VOD catalog, home feed, discovery rows, live guide, search, suggestions and playable
 * stream links for a profile, fetching from `ISeltaRelApi` and keeping short-lived in-memory
 * caches. The VOD version, the initial VOD sections, the live guide and the home feed are each
 * checked under `_sync`, then loaded behind their own semaphore with a second check, so concurrent
 * callers share one fetch. The VOD version ties the caches together: sections and the home feed
 * are reused only while it is unchanged. Results pass content-policy filters and, for a kids
 * profile, an age filter before they are returned. Many failures are logged at debug level and
 * become empty results or the last cached value.
 */
using SeltaRel.Core.Api;
using SeltaRel.Core.Configuration;
using SeltaRel.Core.Http;
using SeltaRel.Core.Models;
using SeltaRel.Core.Utilities;
using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace SeltaRel.Core.Services;

/// <summary>
/// Holds all cache state as instance fields, so a single instance must be shared for the caches and
/// gates to do their job; the home, VOD and live fields are guarded by `_sync`, and suggestions and
/// streams have their own locks.
/// </summary>
public sealed class CatalogService
{
    /// <summary>
    /// A cached home feed younger than this is returned as is; one between this and
    /// `HomeStaleWindow` is returned while a background reload runs; an older one is rebuilt before
    /// returning.
    /// </summary>
    private static readonly TimeSpan HomeFreshWindow = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan HomeStaleWindow = TimeSpan.FromMinutes(10);

    private readonly ISeltaRelApi _api;
    private readonly SessionState _session;
    private readonly TimezoneService _timezone;
    private readonly SeltaRelOptions _options;
    private readonly ILogger<CatalogService> _logger;
    private readonly IStreamProxyUrlBuilder _proxyUrls;
    private readonly WatchHistoryService? _history;
    private readonly FavoritesService? _favorites;
    private readonly ProfileWorkspaceService? _workspace;
    private readonly RecommendationService? _recommendations;
    private readonly WatchedService? _watched;

    /// <summary>
    /// Suggestion lists keyed by the trimmed query, case-insensitively, each with its own expiry;
    /// only read and written under `_suggestionsSync`.
    /// </summary>
    private readonly object _suggestionsSync = new();
    private readonly Dictionary<string, (DateTimeOffset Expires, IReadOnlyList<string> Items)> _suggestionsCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Proxied playable links keyed by `StreamKey`, so a link is never reused across accounts or
    /// content kinds; only touched under `_streamsSync`.
    /// </summary>
    private readonly object _streamsSync = new();
    private readonly Dictionary<string, (DateTimeOffset Expires, StreamLink Link)> _streamCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Each gate admits one loader at a time for its resource: home feed, initial VOD sections, VOD
    /// version and live guide.
    /// </summary>
    private readonly SemaphoreSlim _homeGate = new(1, 1);
    private readonly SemaphoreSlim _vodGate = new(1, 1);
    private readonly SemaphoreSlim _vodVersionGate = new(1, 1);
    private readonly SemaphoreSlim _liveGate = new(1, 1);
    private readonly object _sync = new();
    /// <summary>
    /// -1 means no VOD version has been fetched yet; `CurrentVersion` maps it to null and
    /// `GetVodVersionAsync` to 0 when it must return a number.
    /// </summary>
    private long _vodVersion = -1;
    private DateTimeOffset _vodVersionAt = DateTimeOffset.MinValue;
    private IReadOnlyList<CatalogSection> _vodSections = [];
    private DateTimeOffset _vodSectionsAt = DateTimeOffset.MinValue;
    private long _vodSectionsVersion = -1;
    private IReadOnlyList<VodCategoryInfo> _vodCategories = [];
    private DateTimeOffset _vodCategoriesAt = DateTimeOffset.MinValue;
    private IReadOnlyList<CatalogSection> _providerGenreSections = [];
    private DateTimeOffset _providerGenreSectionsAt = DateTimeOffset.MinValue;
    private LiveCatalog _liveCatalog = LiveCatalog.Empty;
    private DateTimeOffset _liveLoadedAt = DateTimeOffset.MinValue;
    private long? _liveVersion;
    /// <summary>
    /// Cached home feed plus the time, mode and VOD version it was built with; `GetBaseHomeAsync`
    /// reuses it only when all of these still match.
    /// </summary>
    private SeltaRel.Core.Models.HomeFeed? _homeFeed;
    private DateTimeOffset _homeAt = DateTimeOffset.MinValue;
    private long _homeVersion = -1;
    private string _homeMode = "sports";
    /// <summary>
    /// Set while a background home refresh runs, so at most one such refresh is in flight.
    /// </summary>
    private bool _homeRefreshing;

    /// <summary>
    /// Mood patterns are compared ordinally against tags run through `NormalizeDiscoveryText`, so
    /// they must be written lowercase and without accents ("ciencia ficcion", not "Ciencia
    /// ficción"). Primary matches score 3 and secondary matches score 1 in `DiscoveryScore`.
    /// </summary>
    private static readonly DiscoveryMood[] DiscoveryMoodCatalog =
    [
        new DiscoveryMood("reir", "Para reír", ["comedia", "comedy", "comico", "humor", "sitcom", "parodia"], ["familiar", "family"]),
        new DiscoveryMood("accion", "Acción", ["accion", "action", "aventura", "adventure", "artes marciales", "guerra", "belica", "war"], ["crimen", "crime", "espionaje", "superheroes", "superhero"]),
        new DiscoveryMood("terror", "Terror y suspenso", ["terror", "horror", "miedo"], ["suspenso", "suspense", "thriller", "misterio", "mystery", "paranormal", "sobrenatural"]),
        new DiscoveryMood("romance", "Romance", ["romance", "romantico", "romantica", "romantic"], ["drama romantico", "comedia romantica"]),
        new DiscoveryMood("familia", "Para toda la familia", ["familia", "family", "familiar", "infantil", "kids", "ninos"], ["animacion", "animation", "fantasia", "fantasy"]),
        new DiscoveryMood("scifi", "Ciencia ficción", ["ciencia ficcion", "science fiction", "sci fi", "scifi", "espacio", "distopia", "futurista"], ["fantasia", "fantasy", "superheroes", "alien", "viaje en el tiempo"]),
        new DiscoveryMood("animacion", "Animación", ["animacion", "animation", "anime", "dibujos animados", "cartoon"], ["infantil", "familia", "family"]),
    ];

    /// <summary>
    /// Only the first five dependencies are required; the others switch on personalization,
    /// feedback, kids mode and watched filtering where present, and each feature checks for its own
    /// dependency.
    /// </summary>
    public CatalogService(
        ISeltaRelApi api,
        SessionState session,
        TimezoneService timezone,
        SeltaRelOptions options,
        ILogger<CatalogService> logger,
        IStreamProxyUrlBuilder? proxyUrls = null,
        WatchHistoryService? history = null,
        FavoritesService? favorites = null,
        ProfileWorkspaceService? workspace = null,
        RecommendationService? recommendations = null,
        WatchedService? watched = null)
    {
        _api = api;
        _session = session;
        _timezone = timezone;
        _options = options;
        _logger = logger;
        // Without a builder, proxied URLs are built by the shared `QueryStreamProxyUrlBuilder`.
        _proxyUrls = proxyUrls ?? QueryStreamProxyUrlBuilder.Instance;
        _history = history;
        if (_history is not null)
        {
            // Removing history or changing watched marks drops the cached home so the next home
            // request rebuilds its personal rows.
            _history.Removed += InvalidateHome;
        }

        _favorites = favorites;
        _workspace = workspace;
        _recommendations = recommendations;
        _watched = watched;
        if (_watched is not null)
        {
            _watched.Changed += InvalidateHome;
        }
    }

    public string TimezoneOffset => _timezone.OffsetLabel;

    /// <summary>
    /// Order matters: the recommendation row is added before the kids filter runs, so the kids age
    /// limit also applies to recommended items.
    /// </summary>
    public async Task<SeltaRel.Core.Models.HomeFeed> GetHomeAsync(CancellationToken cancellationToken = default)
    {
        var feed = await GetBaseHomeAsync(cancellationToken);
        feed = await WithRecommendationsAsync(feed, cancellationToken);
        return ApplyKids(feed);
    }

    /// <summary>
    /// Categories are cached for ten minutes; an empty list is never served from cache, so an empty
    /// answer is fetched again on the next call. Any failure, including a missing session from
    /// `RequireUsercode` inside the try, yields an empty list rather than an exception.
    /// </summary>
    public async Task<IReadOnlyList<VodCategoryInfo>> GetVodCategoriesAsync(CancellationToken cancellationToken = default, bool forceRefresh = false)
    {
        lock (_sync)
        {
            if (!forceRefresh && _vodCategories.Count > 0 && DateTimeOffset.UtcNow - _vodCategoriesAt < TimeSpan.FromMinutes(10))
            {
                return _vodCategories;
            }
        }

        try
        {
            var categories = await _api.GetVodCategoriesAsync(RequireUsercode(), cancellationToken);
            lock (_sync)
            {
                _vodCategories = categories;
                _vodCategoriesAt = DateTimeOffset.UtcNow;
            }

            return categories;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogDebug(exception, "No se pudieron cargar las categorías del catálogo");
            return [];
        }
    }

    public Task<CatalogPage> GetAllCatalogPageAsync(int page, int limit = 50, CancellationToken cancellationToken = default)
    {
        return GetAllCatalogPageAsync(page, limit, null, cancellationToken);
    }

    /// <summary>
    /// `RequireUsercode` runs outside the try, so a missing session throws; API failures yield
    /// `CatalogPage.Empty`, which still passes through the kids filter.
    /// </summary>
    public async Task<CatalogPage> GetAllCatalogPageAsync(int page, int limit, ContentKind? kind, CancellationToken cancellationToken = default)
    {
        var usercode = RequireUsercode();
        var catalogPage = CatalogPage.Empty;
        try
        {
            catalogPage = await _api.GetAllCatalogAsync(usercode, page, limit, kind, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogDebug(exception, "No se pudo cargar la página del catálogo completo");
        }

        return ApplyKids(catalogPage);
    }

    /// <summary>
    /// Returns the cached VOD version when younger than two minutes; when it was never known and
    /// the fetch fails, this is 0.
    /// </summary>
    public Task<long> GetCatalogVersionAsync(CancellationToken cancellationToken = default)
    {
        return GetVodVersionAsync(cancellationToken);
    }

    /// <summary>
    /// Returns (false, 0) unless the active workspace profile is a kids profile. A missing age
    /// limit defaults to 12 and any limit is clamped to 0–18, so 21 becomes 18 and -3 becomes 0.
    /// </summary>
    private (bool Kids, int Max) KidsContext()
    {
        var profile = _workspace?.ActiveProfile;
        if (profile is null || !profile.IsKids)
        {
            return (false, 0);
        }

        return (true, Math.Clamp(profile.KidsMaxAge ?? 12, 0, 18));
    }

    private SeltaRel.Core.Models.HomeFeed ApplyKids(SeltaRel.Core.Models.HomeFeed feed)
    {
        var (kids, max) = KidsContext();
        return kids ? KidsContentPolicy.Filter(feed, max) : feed;
    }

    private CatalogPage ApplyKids(CatalogPage page)
    {
        var (kids, max) = KidsContext();
        return kids ? KidsContentPolicy.Filter(page, max) : page;
    }

    private SearchResponse ApplyKids(SearchResponse response)
    {
        var (kids, max) = KidsContext();
        return kids ? KidsContentPolicy.Filter(response, max) : response;
    }

    /// <summary>
    /// Picks one "xcat:" category from the initial catalog and tries up to two random provider
    /// pages of it. If both come back empty or fail with an API error, it returns a random category
    /// section as already loaded in the initial catalog. Returns null when the catalog cannot load
    /// or has no such categories.
    /// </summary>
    private async Task<CatalogSection?> GetRandomCatalogSectionAsync(int page, int seed, CancellationToken cancellationToken)
    {
        IReadOnlyList<CatalogSection> catalog;
        try
        {
            catalog = await GetCuratedCatalogAsync(cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return null;
        }

        var categories = catalog
            .Where(section => section.Id.StartsWith("xcat:", StringComparison.OrdinalIgnoreCase)
                && section.Items.Count > 0)
            .ToArray();
        if (categories.Length == 0)
        {
            return null;
        }

        // Semilla por perfil y página: cada perfil y cada "Descubrir más" cae en un rincón distinto
        var random = new Random(unchecked(seed * 397 ^ page * 7919));
        var usercode = RequireUsercode();
        // `RequireUsercode` and the version fetch sit outside any try, so a missing session throws
        // out of this method.
        var version = await GetVodVersionAsync(cancellationToken);

        // Categoría al azar, página al azar dentro de ella; si viene vacía, otra vez
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var pick = categories[random.Next(categories.Length)];
            // `Next(1, 41)` excludes its upper bound, giving a provider page from 1 to 40.
            var offset = random.Next(1, 41);
            try
            {
                var result = await _api.GetVodCategoryAsync(usercode, version, pick.Id, offset,
                    _options.CatalogPageSize, cancellationToken);
                var nonEmpty = result.Sections.FirstOrDefault(item => item.Items.Count > 0);
                if (nonEmpty is not null)
                {
                    return nonEmpty;
                }
            }
            catch (SeltaRelApiException exception)
            {
                _logger.LogDebug(exception, "Categoría {Category} no disponible para descubrir", pick.Id);
            }
        }

        // Reached after two empty or failed attempts; it draws again from the same random sequence
        // rather than repeating the last pick.
        return categories[random.Next(categories.Length)];
    }

    /// <summary>
    /// Without a known mood, or with "sorprendeme", this returns one random category section; with
    /// a mood, it scores candidate items against the mood's genre patterns and returns one section
    /// of up to 24. Either way the result holds at most one section, and it is empty when nothing
    /// qualifies.
    /// </summary>
    public async Task<IReadOnlyList<CatalogSection>> GetDiscoverySectionsAsync(
        string? mood,
        int page = 1,
        int seed = 0,
        string? excludeIds = null,
        CancellationToken cancellationToken = default)
    {
        // `excludeIds` is a comma list of item ids already shown; only the first 300 are honoured.
        // For example, " a1, ,b2" gives {"a1", "b2"}.
        var excluded = (excludeIds ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Take(300)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var key = string.IsNullOrWhiteSpace(mood)
            ? "sorprendeme"
            : mood.Trim().ToLowerInvariant();
        // Keys are compared exactly after trimming and lowering, so "Terror " finds the "terror"
        // mood, while an unknown key falls back to a surprise definition with no primary patterns.
        var definition = DiscoveryMoodCatalog.FirstOrDefault(entry => entry.Key == key)
            ?? new DiscoveryMood("sorprendeme", "Sorpréndeme", [], []);

        // Surprise mode: exclusion is the only filtering here, and the kids filter, feedback and
        // scoring below do not run.
        if (definition.Primary.Length == 0)
        {
            var cold = await GetRandomCatalogSectionAsync(page, seed, cancellationToken);
            if (cold is null)
            {
                return [];
            }

            if (excluded.Count > 0)
            {
                var fresh = cold.Items.Where(item => !excluded.Contains(item.Id)).ToArray();
                cold = cold with { Items = fresh };
            }

            return [ cold ];
        }

        IReadOnlyList<CatalogSection> catalog;
        try
        {
            catalog = await GetCuratedCatalogAsync(cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogDebug(exception, "No se pudo cargar el catálogo para descubrir");
            return [];
        }

        // candidatos: lo ya cargado + páginas extra de las categorías más acertadas, para que la lista de 50 afine
        var items = catalog.SelectMany(section => section.Items)
            .Where(item => item != null && !SportsContentFilter.IsSportsItem(item))
            .ToList();
        // Widens the candidate pool: up to ten "xcat:" sections whose normalized title contains a
        // primary pattern, each fetched for provider pages 1 to 3. The match is a substring test,
        // so title "Acción y Aventura" becomes "accion y aventura" and matches "accion". A failure
        // of the outer setup only logs and keeps the already loaded candidates.
        try
        {
            var usercode = RequireUsercode();
            var version = await GetVodVersionAsync(cancellationToken);
            var picks = catalog.Where(section =>
                    section.Id.StartsWith("xcat:", StringComparison.OrdinalIgnoreCase)
                    && definition.Primary.Any(genre => NormalizeDiscoveryText(section.Title).Contains(genre, StringComparison.Ordinal)))
                .Take(10)
                .ToArray();
            foreach (var section in picks)
            {
                for (var providerPage = 1; providerPage <= 3; providerPage++)
                {
                    try
                    {
                        var result = await _api.GetVodCategoryAsync(
                            usercode,
                            version,
                            section.Id,
                            providerPage,
                            _options.CatalogPageSize,
                            cancellationToken);
                        items.AddRange(result.Sections.SelectMany(item => item.Items));
                    }
                    catch (SeltaRelApiException)
                    {
                        // An API error on one page stops paging that category but the remaining
                        // categories are still fetched.
                        break;
                    }
                }
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogDebug(exception, "No se pudieron ampliar los candidatos del ánimo");
        }

        // The kids filter runs on the whole candidate list, including items added from provider
        // pages.
        var (kidsMode, kidsMaxAge) = KidsContext();
        if (kidsMode)
        {
            items = items.Where(item => KidsContentPolicy.IsAllowed(item, kidsMaxAge)).ToList();
        }

        // Feedback maps item id to liked (true) or disliked (false); any failure while reading it
        // is logged and leaves both sets empty, so no feedback filtering happens.
        var dislikedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var likedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var (id, liked) in await _workspace!.GetFeedbackAsync(cancellationToken))
            {
                if (liked)
                {
                    likedIds.Add(id);
                }
                else
                {
                    dislikedIds.Add(id);
                }
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogDebug(exception, "No se pudo leer el feedback del perfil");
        }

        // Only the first genre of each disliked item is recorded, and only for disliked items that
        // are among the candidates; every other candidate whose first genre is in this set is then
        // dropped.
        var dislikedGenres = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
        {
            if (dislikedIds.Contains(item.Id))
            {
                var genre = GenresOf(item).FirstOrDefault();
                if (genre is not null)
                {
                    dislikedGenres.Add(genre);
                }
            }
        }

        // A liked item always stays, even if its genre is disliked; otherwise disliked ids and
        // items whose first genre is disliked are removed. Duplicate ids keep the first
        // occurrence.
        var scored = items
            .DistinctBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .Where(item => excluded.Count == 0 || !excluded.Contains(item.Id))
            .Where(item => likedIds.Contains(item.Id) || (!dislikedIds.Contains(item.Id)
                && !(GenresOf(item).FirstOrDefault() is string genre && dislikedGenres.Contains(genre))))
            .ToList();
        // Only items with a positive mood score are kept; ties are broken by a new GUID per item,
        // so equal scores shuffle on every call.
        var ranked = scored
            .Select(item => (item, score: DiscoveryScore(item, definition)))
            .Where(pair => pair.score > 0)
            .OrderByDescending(pair => pair.score)
            .ThenBy(_ => Guid.NewGuid())
            .Take(24)
            .Select(pair => pair.item)
            .ToArray();
        if (ranked.Length == 0)
        {
            return [];
        }

        // The section id is "discover:" plus the mood key, e.g. "discover:terror".
        var discovery = new CatalogSection("discover:" + key, definition.Title, ContentKind.Unknown, ranked);
        return [ discovery ];
    }

    /// <summary>
    /// Collects the distinct normalized tags from `CategoryName` and every genre, then adds 3 per
    /// tag matching a primary pattern, else 1 per tag matching a secondary one. For the romance
    /// mood, genres "Comedia, Comedia Romántica" give tags "comedia" (no match, 0) and "comedia
    /// romantica" (ends with " romantica", +3), so the score is 3.
    /// </summary>
    private static int DiscoveryScore(MediaItem item, DiscoveryMood mood)
    {
        // A set, so the same tag coming from both the category name and a genre is counted once.
        var tags = new HashSet<string>(StringComparer.Ordinal);
        void AddTags(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            foreach (var part in value.Split(new[] { ',', '|', '/', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var normalized = NormalizeDiscoveryText(part);
                if (normalized.Length > 0)
                {
                    tags.Add(normalized);
                }
            }
        }

        AddTags(item.CategoryName);
        foreach (var genre in GenresOf(item))
        {
            AddTags(genre);
        }

        var score = 0;
        foreach (var tag in tags)
        {
            if (mood.Primary.Any(pattern => DiscoveryTagMatches(tag, pattern)))
            {
                score += 3;
            }
            else if (mood.Secondary.Any(pattern => DiscoveryTagMatches(tag, pattern)))
            {
                score += 1;
            }
        }

        return score;
    }

    /// <summary>
    /// Decomposes to FormD, drops combining marks, lowercases letters and digits, and turns each
    /// run of other characters into one space. "Ciencia-Ficción!" becomes "ciencia ficcion".
    /// </summary>
    private static string NormalizeDiscoveryText(string value)
    {
        var decomposed = value.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        // Starting as true stops leading punctuation from producing a leading space; `Trim`
        // removes the trailing one.
        var previousSpace = true;
        foreach (var character in decomposed)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(character);
            if (category == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            if (char.IsLetterOrDigit(character))
            {
                builder.Append(char.ToLowerInvariant(character));
                previousSpace = false;
            }
            else if (!previousSpace)
            {
                builder.Append(' ');
                previousSpace = true;
            }
        }

        return builder.ToString().Trim();
    }

    /// <summary>
    /// Matches whole words only: tag "comedia romantica" matches pattern "romantica" through the
    /// suffix test, but tag "romantica" does not match pattern "romantic".
    /// </summary>
    private static bool DiscoveryTagMatches(string tag, string pattern)
    {
        return tag.Equals(pattern, StringComparison.Ordinal)
            || tag.StartsWith(pattern + " ", StringComparison.Ordinal)
            || tag.EndsWith(" " + pattern, StringComparison.Ordinal)
            || tag.Contains(" " + pattern + " ", StringComparison.Ordinal);
    }

    /// <summary>
    /// Keys are in normalized form; values are the canonical genre used as a weight key, so
    /// "Horror" and "Terror" both weigh as "terror".
    /// </summary>
    private static readonly Dictionary<string, string> GenreAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["accion"] = "accion",
        ["action"] = "accion",
        ["animacion"] = "animacion",
        ["animation"] = "animacion",
        ["anime"] = "anime",
        ["comedia"] = "comedia",
        ["comedy"] = "comedia",
        ["terror"] = "terror",
        ["horror"] = "terror",
        ["suspenso"] = "suspenso",
        ["suspense"] = "suspenso",
        ["thriller"] = "suspenso",
        ["romance"] = "romance",
        ["romantico"] = "romance",
        ["romantic"] = "romance",
        ["drama"] = "drama",
        ["familia"] = "familia",
        ["family"] = "familia",
        ["aventura"] = "aventura",
        ["adventure"] = "aventura",
        ["ciencia ficcion"] = "ciencia ficcion",
        ["science fiction"] = "ciencia ficcion",
        ["sci fi"] = "ciencia ficcion",
        ["fantasia"] = "fantasia",
        ["fantasy"] = "fantasia",
        ["crimen"] = "crimen",
        ["crime"] = "crimen",
        ["misterio"] = "misterio",
        ["mystery"] = "misterio",
        ["documental"] = "documental",
        ["documentary"] = "documental",
        ["guerra"] = "guerra",
        ["war"] = "guerra",
        ["western"] = "western",
        ["musica"] = "musica",
        ["music"] = "musica",
        ["historia"] = "historia",
        ["history"] = "historia",
    };

    /// <summary>
    /// Normalizes, then maps through `GenreAliases`; an unknown genre stays in its normalized form,
    /// so "Sci-Fi" becomes "ciencia ficcion" and "Biopic" becomes "biopic".
    /// </summary>
    private static string CanonicalGenre(string value)
    {
        var normalized = NormalizeDiscoveryText(value ?? string.Empty);
        if (normalized.Length == 0)
        {
            return string.Empty;
        }

        return GenreAliases.TryGetValue(normalized, out var mapped) ? mapped : normalized;
    }

    /// <summary>
    /// Builds the "Para ti" row. Genre weights come from taste genres (3 each), from genres of the
    /// 24 most recently updated history items found in the catalog (2 per genre), and from liked
    /// items (2 per genre). Each unseen, not disliked, kids-allowed candidate scores the sum of its
    /// genres' weights, plus 0.5 if released in the last two years; the top 12 form the row. Any
    /// failure yields no row.
    /// </summary>
    private async Task<IReadOnlyList<CatalogSection>> BuildForYouSectionsAsync(
        IReadOnlyList<CatalogSection> catalog,
        IReadOnlyList<string> tasteGenres,
        CancellationToken cancellationToken)
    {
        try
        {
            // Candidates exclude channels and sports and are unique by id; history and feedback
            // only add weight for ids found in this set.
            var candidates = catalog.SelectMany(section => section.Items)
                .Where(item => item != null && item.Kind != ContentKind.Channel && !SportsContentFilter.IsSportsItem(item))
                .DistinctBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (candidates.Length == 0)
            {
                return [];
            }

            var byId = candidates.ToDictionary(item => item.Id, StringComparer.OrdinalIgnoreCase);
            var weights = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            void AddWeight(string? value, double weight)
            {
                var key = CanonicalGenre(value ?? string.Empty);
                if (key.Length == 0)
                {
                    return;
                }

                // Weights add up: a genre that is both a taste genre and in one recent history
                // item weighs 3 + 2 = 5.
                weights[key] = weights.GetValueOrDefault(key) + weight;
            }

            foreach (var genre in tasteGenres)
            {
                AddWeight(genre, 3);
            }

            // Recent history ids are skipped outright; `watchedKeys` additionally skips anything
            // `WatchedService` marks as seen.
            var watched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var watchedKeys = await WatchedKeysAsync(cancellationToken);
            if (_history is not null)
            {
                var progress = await _history.GetAllAsync(cancellationToken);
                foreach (var item in progress.OrderByDescending(item => item.UpdatedAt).Take(24))
                {
                    watched.Add(item.Id);
                    if (byId.TryGetValue(item.Id, out var known))
                    {
                        foreach (var genre in GenresOf(known))
                        {
                            AddWeight(genre, 2);
                        }
                    }
                }
            }

            var disliked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (_workspace is not null)
            {
                foreach (var (id, liked) in await _workspace.GetFeedbackAsync(cancellationToken))
                {
                    if (liked)
                    {
                        if (byId.TryGetValue(id, out var known))
                        {
                            foreach (var genre in GenresOf(known))
                            {
                                AddWeight(genre, 2);
                            }
                        }
                    }
                    else
                    {
                        disliked.Add(id);
                    }
                }
            }

            // With no taste, history or likes there is nothing to rank by, so no row is returned.
            if (weights.Count == 0)
            {
                return [];
            }

            var (kidsMode, kidsMaxAge) = KidsContext();
            var scored = new List<(MediaItem item, double score)>();
            foreach (var item in candidates)
            {
                if (watched.Contains(item.Id) || disliked.Contains(item.Id))
                {
                    continue;
                }
                if (watchedKeys is not null && WatchedService.Contains(watchedKeys, item))
                {
                    continue;
                }
                if (kidsMode && !KidsContentPolicy.IsAllowed(item, kidsMaxAge))
                {
                    continue;
                }

                double score = 0;
                foreach (var genre in GenresOf(item))
                {
                    score += weights.GetValueOrDefault(CanonicalGenre(genre));
                }

                if (score <= 0)
                {
                    continue;
                }

                // With the current UTC year at 2025, items from 2023 on get the 0.5 bonus, so an
                // item scoring 5 becomes 5.5.
                if (item.Year is { } year && year >= DateTime.UtcNow.Year - 2)
                {
                    score += 0.5;
                }

                scored.Add((item, score));
            }

            // A random tie-break makes equal-score items appear in a different order on each
            // build.
            var ranked = scored.OrderByDescending(pair => pair.score).ThenBy(_ => Guid.NewGuid()).Take(12).Select(pair => pair.item).ToArray();
            if (ranked.Length == 0)
            {
                return [];
            }

            var section = new CatalogSection("home:foryou", "Para ti", ContentKind.Unknown, ranked);
            return [ section ];
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogDebug(exception, "No se pudo construir la fila Para ti");
            return [];
        }
    }

    /// <summary>
    /// Needs recommendations, history and favorites services; without any of them the feed is
    /// returned unchanged. A failed feedback read only drops feedback, while any other failure
    /// returns the original feed.
    /// </summary>
    private async Task<SeltaRel.Core.Models.HomeFeed> WithRecommendationsAsync(SeltaRel.Core.Models.HomeFeed feed, CancellationToken cancellationToken)
    {
        if (_recommendations is null || _history is null || _favorites is null)
        {
            return feed;
        }

        try
        {
            var history = await _history.GetAllAsync(cancellationToken);
            var favorites = await _favorites.GetAllAsync(cancellationToken);
            var taste = _workspace is null ? new ProfileTaste() : await _workspace.GetTasteAsync(cancellationToken);
            IReadOnlyDictionary<string, bool> feedback = new Dictionary<string, bool>();
            if (_workspace is not null)
            {
                try
                {
                    feedback = await _workspace.GetFeedbackAsync(cancellationToken);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    _logger.LogDebug(exception, "No se pudieron leer las valoraciones del perfil");
                }
            }

            // The recommender receives a copy whose section list is a new list, so the feed's own
            // list is not handed to it.
            var snapshot = feed with { Sections = feed.Sections.ToList() };
            var section = _recommendations.Build(snapshot, history, favorites, taste, 20, feedback, _timezone.ToLocal(DateTimeOffset.UtcNow), await WatchedKeysAsync(cancellationToken));
            if (section is null || section.Items.Count == 0)
            {
                return feed;
            }

            // The recommendation row goes first; an existing section with the same id is replaced
            // by it.
            var sections = new List<CatalogSection>(feed.Sections.Count + 1) { section };
            var recommendedKeys = section.Items.Select(RecommendationService.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var existing in feed.Sections.Where(other => !other.Id.Equals(section.Id, StringComparison.OrdinalIgnoreCase)))
            {
                // Rows that `HomeRows.IsKeptIntact` accepts keep every item; the others lose items
                // already recommended, matched by `RecommendationService.Key`, and disappear if
                // nothing is left.
                if (HomeRows.IsKeptIntact(existing.Id))
                {
                    sections.Add(existing);
                    continue;
                }

                var remaining = existing.Items.Where(item => !recommendedKeys.Contains(RecommendationService.Key(item))).ToArray();
                if (remaining.Length > 0)
                {
                    sections.Add(existing with { Items = remaining });
                }
            }

            return feed with { Sections = sections };
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogDebug(exception, "No se pudieron calcular las recomendaciones");
            return feed;
        }
    }

    /// <summary>
    /// Builds up to eight home rows from the provider's largest non-adult categories, each from the
    /// first 12 items of page 1. The result is cached for 15 minutes, but an empty result is never
    /// served from cache, so it is recomputed on the next call.
    /// </summary>
    private async Task<IReadOnlyList<CatalogSection>> BuildProviderGenreSectionsAsync(CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            if (_providerGenreSections.Count > 0 && DateTimeOffset.UtcNow - _providerGenreSectionsAt < TimeSpan.FromMinutes(15))
            {
                return _providerGenreSections;
            }
        }

        var categories = await GetVodCategoriesAsync(cancellationToken);
        if (categories.Count == 0)
        {
            return [];
        }

        // Categories need at least 12 items; names are grouped case-insensitively and the biggest
        // of each name is kept, e.g. "Drama" (40) and "drama" (25) leave only the 40 one.
        var picks = categories.Where(category => category.Count >= 12 && !IsAdultCategory(category.Name))
            .GroupBy(category => category.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(group => group.OrderByDescending(category => category.Count).First())
            .OrderByDescending(category => category.Count)
            .Take(8)
            .ToArray();
        var sections = new List<CatalogSection>();
        if (picks.Length == 0)
        {
            return sections;
        }

        var usercode = RequireUsercode();
        var version = await GetVodVersionAsync(cancellationToken);
        foreach (var category in picks)
        {
            try
            {
                // A failure loading one category only skips that row; the rest are still fetched.
                var page = await _api.GetVodCategoryAsync(usercode, version, category.Id, 1, 12, cancellationToken);
                var items = page.Sections.SelectMany(section => section.Items)
                    .Where(item => item.Kind != ContentKind.Channel && !SportsContentFilter.IsSportsItem(item) && !ContentPolicy.IsBlocked(item))
                    .DistinctBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
                    .Take(12)
                    .ToArray();
                // A row needs at least 6 items left after removing channels, sports, blocked items
                // and duplicate ids.
                if (items.Length >= 6)
                {
                    sections.Add(new CatalogSection(
                        "home:genre:" + category.Id,
                        category.Name,
                        ContentKind.Unknown,
                        items));
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.LogDebug(exception, "No se pudo cargar la fila del género {Category}", category.Name);
            }
        }

        lock (_sync)
        {
            _providerGenreSections = sections;
            _providerGenreSectionsAt = DateTimeOffset.UtcNow;
        }

        return sections;
    }

    /// <summary>
    /// Case-insensitive substring tests, so "Adultos" and "Erotica" both count as adult.
    /// </summary>
    private static bool IsAdultCategory(string name)
    {
        return name.Contains("adult", StringComparison.OrdinalIgnoreCase)
            || name.Contains("xxx", StringComparison.OrdinalIgnoreCase)
            || name.Contains("erotic", StringComparison.OrdinalIgnoreCase)
            || name.Contains("porno", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Fetches the VOD version first because the initial sections are cached per version.
    /// </summary>
    private async Task<IReadOnlyList<CatalogSection>> GetCuratedCatalogAsync(CancellationToken cancellationToken)
    {
        var usercode = RequireUsercode();
        var version = await GetVodVersionAsync(cancellationToken);
        return await GetInitialSectionsAsync(usercode, version, cancellationToken);
    }

    /// <summary>
    /// Derives the curated home rows from the initial catalog: a top-10 row, a "new" row, movies,
    /// series, themed rows found by title regex, and one row for the first taste genre. The input
    /// catalog is not modified; an empty catalog yields no rows.
    /// </summary>
    private static IReadOnlyList<CatalogSection> BuildCuratedHomeSections(
        IReadOnlyList<CatalogSection> catalog,
        IReadOnlyList<string>? tasteGenres = null,
        IReadOnlyList<MediaItem>? trending = null)
    {
        if (catalog.Count == 0)
        {
            return [];
        }

        var result = new List<CatalogSection>();
        var allItems = catalog.SelectMany(section => section.Items).Where(item => item != null).ToArray();
        // The "top" section, or else the first non-empty one, is listed ahead of all items so its
        // copy wins when the same title appears in several sections.
        var topSource = FindCuratedSection(catalog, "top")
            ?? catalog.FirstOrDefault(section => section.Items.Count > 0);
        // Channels, sports and blocked items are removed, and items are unique by title key,
        // falling back to id key and then raw id.
        var unique = (topSource?.Items ?? Enumerable.Empty<MediaItem>())
            .Concat(allItems)
            .Where(item => item != null && item.Kind != ContentKind.Channel && !SportsContentFilter.IsSportsItem(item) && !ContentPolicy.IsBlocked(item))
            .GroupBy(item => ItemTitleKey(item) ?? ItemIdKey(item) ?? item.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToArray();

        // Accepts a comma as decimal separator, so "7,4" reads as 7.4; an unparseable or missing
        // rating counts as 0.
        static double RatingValue(MediaItem item)
        {
            return double.TryParse((item.Rating ?? string.Empty).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                ? value
                : 0;
        }

        // Puntuación ponderada por votos: con pocos votos se acerca a 6.8
        static double Score(MediaItem item)
        {
            // Unrated items score 0 and sort last.
            var rating = RatingValue(item);
            if (rating <= 0)
            {
                return 0;
            }

            var votes = VoteCount(item);
            if (votes > 0)
            {
                // With 100 votes and rating 9.0 the score is 0.5 × 9.0 + 0.5 × 6.8 = 7.9; with 900
                // votes it is 0.9 × 9.0 + 0.1 × 6.8 = 8.78.
                return votes / (votes + 100d) * rating + 100d / (votes + 100d) * 6.8;
            }

            // Without votes the raw rating is used, except that 9.9 or more is capped to 8.3.
            return rating >= 9.9 ? 8.3 : rating;
        }

        var ranked = unique
            .OrderByDescending(Score)
            .ThenByDescending(item => !string.IsNullOrWhiteSpace(item.PosterUrl))
            .ToArray();
        // When at least 10 items have votes, only voted items compete for the top row; otherwise
        // all ranked items do.
        var voted = ranked.Where(item => VoteCount(item) > 0).ToArray();
        // Versions of one title are grouped by TMDB id, else title key, else id; the kept copy
        // prefers Spanish audio, then dual, then subtitled, then more votes and a poster. The
        // groups are then re-sorted by score.
        var top = (voted.Length >= 10 ? voted : ranked)
            .GroupBy(item => TmdbKey(item) ?? ItemTitleKey(item) ?? item.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group
                .OrderByDescending(AudioLanguageRank)
                .ThenByDescending(VoteCount)
                .ThenByDescending(item => !string.IsNullOrWhiteSpace(item.PosterUrl))
                .First())
            .OrderByDescending(Score)
            .ToArray();

        // Trending items without a poster are dropped; one copy per title is kept, preferring the
        // best audio language, up to ten.
        var trendingTop = (trending ?? Array.Empty<MediaItem>())
            .Where(item => item != null && item.Kind != ContentKind.Channel && !ContentPolicy.IsBlocked(item) && !string.IsNullOrWhiteSpace(item.PosterUrl))
            .GroupBy(item => TmdbKey(item) ?? ItemTitleKey(item) ?? item.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(AudioLanguageRank).First())
            .Take(10)
            .ToList();
        // Trending leads only when it gives at least six items; it is then padded up to ten with
        // posterless-free top items not already present.
        var useTrending = trendingTop.Count >= 6;
        if (useTrending)
        {
            var taken = trendingTop
                .Select(item => TmdbKey(item) ?? ItemTitleKey(item) ?? item.Id)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            trendingTop.AddRange(top
                .Where(item => !string.IsNullOrWhiteSpace(item.PosterUrl) && !taken.Contains(TmdbKey(item) ?? ItemTitleKey(item) ?? item.Id))
                .Take(10 - trendingTop.Count));
        }

        var topTen = useTrending
            ? trendingTop
            : top.Where(item => !string.IsNullOrWhiteSpace(item.PosterUrl)).Take(10).ToList();
        // Either path may end short of ten; posterless top items then fill the remaining slots.
        if (topTen.Count < 10)
        {
            topTen.AddRange(top.Where(item => string.IsNullOrWhiteSpace(item.PosterUrl)).Take(10 - topTen.Count));
        }

        if (topTen.Count > 0)
        {
            AddSection("home:top10", "Top 10 de la semana", topTen);
        }

        // A section whose title mentions being added, new, recent or a premiere becomes the "new"
        // row, unless it is the same section already used as the top source.
        var newest = FindCuratedSection(catalog, "agregado|nuevo|reciente|estreno|premiere");
        if (newest is not null && !ReferenceEquals(newest, topSource))
        {
            AddSection("home:new", "Nuevo en el catálogo", newest.Items);
        }

        // Movies and series rows take the first 12 matching items from the whole catalog in
        // catalog order.
        AddSection("home:movies", "Películas", allItems.Where(item => item.Kind == ContentKind.Movie), ContentKind.Movie);
        AddSection("home:series", "Series", allItems.Where(item => item.Kind is ContentKind.Series or ContentKind.Episode), ContentKind.Series);
        AddMatching("home:sagas", "Sagas", "saga|coleccion|collection");
        AddMatching("home:family", "Para toda la familia", "familia|familiar|infantil|kids|niños");
        AddMatching("home:animation", "Animación", "animacion|anime");
        AddMatching("home:classics", "Clásicos", "clasico|retro|clásico");

        // Only the first non-blank taste genre gets a row; it matches items whose genres contain
        // it as a substring, case-insensitively, so "Acción" matches "Acción y Aventura".
        var genre = tasteGenres?.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        if (!string.IsNullOrWhiteSpace(genre))
        {
            var genreItems = allItems
                .Where(item => GenresOf(item).Any(value => value.Contains(genre.Trim(), StringComparison.OrdinalIgnoreCase)))
                .Take(12)
                .ToArray();
            if (genreItems.Length > 0)
            {
                result.Add(new CatalogSection(
                    "home:genre:" + genre.Trim().ToLowerInvariant(),
                    "Más de " + genre.Trim(),
                    ContentKind.Unknown,
                    genreItems));
            }
        }

        return result;

        // Keeps at most the first 12 non-null items and adds nothing when none remain.
        void AddSection(string id, string title, IEnumerable<MediaItem> items, ContentKind kind = ContentKind.Unknown)
        {
            var picked = items.Where(item => item != null).Take(12).ToArray();
            if (picked.Length == 0)
            {
                return;
            }

            result.Add(new CatalogSection(id, title, kind, picked));
        }

        void AddMatching(string id, string title, string pattern)
        {
            var match = FindCuratedSection(catalog, pattern);
            if (match is not null)
            {
                AddSection(id, title, match.Items);
            }
        }
    }

    /// <summary>
    /// Returns the first non-empty section whose title contains a match of the pattern,
    /// case-insensitively; "top" therefore matches any title containing those letters.
    /// </summary>
    private static CatalogSection? FindCuratedSection(IReadOnlyList<CatalogSection> catalog, string pattern)
    {
        return catalog.FirstOrDefault(section => section.Items.Count > 0
            && section.Title is not null
            && Regex.IsMatch(section.Title, pattern, RegexOptions.IgnoreCase));
    }

    /// <summary>
    /// Genres come from the "genres" extra, else the "categories" extra, else the category name;
    /// the extras are split on comma, pipe, slash or semicolon, so "Drama / Crimen" gives "Drama"
    /// and "Crimen".
    /// </summary>
    private static IEnumerable<string> GenresOf(MediaItem item)
    {
        if (item.Extra.TryGetValue("genres", out var genres) && !string.IsNullOrWhiteSpace(genres))
        {
            return genres.Split(new[] { ',', '|', '/', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        if (item.Extra.TryGetValue("categories", out var categories) && !string.IsNullOrWhiteSpace(categories))
        {
            return categories.Split(new[] { ',', '|', '/', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        if (!string.IsNullOrWhiteSpace(item.CategoryName))
        {
            return [ item.CategoryName ];
        }

        return [];
    }

    /// <summary>
    /// Removes sections whose title or id looks like sports, strips channels and sports items from
    /// the rest, and drops sections left empty.
    /// </summary>
    private static IReadOnlyList<CatalogSection> FilterForEntertainment(IEnumerable<CatalogSection> sections)
    {
        return sections
            .Where(section => !SportsContentFilter.IsSportsSection(section.Title) && !SportsContentFilter.IsSportsSection(section.Id))
            .Select(section => section with
            {
                Items = section.Items
                    .Where(item => item.Kind != ContentKind.Channel && !SportsContentFilter.IsSportsItem(item))
                    .ToArray()
            })
            .Where(section => section.Items.Count > 0)
            .ToArray();
    }

    /// <summary>
    /// Clears the cached feed so the next `GetBaseHomeAsync` call waits for a full rebuild instead
    /// of serving a stale copy.
    /// </summary>
    public void InvalidateHome()
    {
        lock (_sync)
        {
            _homeFeed = null;
            _homeAt = DateTimeOffset.MinValue;
        }
    }

    /// <summary>
    /// Returns the cached base feed when it is fresh, returns it and starts a background reload
    /// when it is stale, or else rebuilds it behind `_homeGate`. A cached feed is only used for the
    /// same home mode and the same VOD version.
    /// </summary>
    private async Task<SeltaRel.Core.Models.HomeFeed> GetBaseHomeAsync(CancellationToken cancellationToken = default)
    {
        // The mode is resolved first because a feed built for another mode is never reused.
        var mode = await ResolveHomeModeAsync(cancellationToken);

        SeltaRel.Core.Models.HomeFeed? cached;
        TimeSpan age;
        lock (_sync)
        {
            cached = _homeFeed;
            age = cached is null ? TimeSpan.MaxValue : DateTimeOffset.UtcNow - _homeAt;
        }

        var sameMode = string.Equals(_homeMode, mode, StringComparison.OrdinalIgnoreCase);
        if (cached is not null && sameMode)
        {
            // Si el catálogo VOD cambió desde el último cálculo, el inicio guardado deja de valer
            try
            {
                var version = await GetVodVersionAsync(cancellationToken);
                bool changed;
                lock (_sync)
                {
                    // A feed built before any version was known (-1) is not discarded here.
                    // Resetting `_homeAt` makes other callers see it as expired too.
                    changed = _homeVersion >= 0 && version != _homeVersion;
                    if (changed)
                    {
                        _homeAt = DateTimeOffset.MinValue;
                    }
                }

                if (changed)
                {
                    cached = null;
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // If the version check fails, the cached feed is still judged by age alone.
                _logger.LogDebug(exception, "No se pudo comprobar la versión del catálogo");
            }
        }

        if (cached is not null && sameMode && age < HomeFreshWindow)
        {
            return cached;
        }

        if (cached is not null && sameMode && age < HomeStaleWindow)
        {
            // Fire and forget: the caller gets the stale feed immediately and
            // `RefreshHomeInBackgroundAsync` replaces it later.
            _ = RefreshHomeInBackgroundAsync(mode);
            return cached;
        }

        await _homeGate.WaitAsync(cancellationToken);
        try
        {
            lock (_sync)
            {
                // Checked again under the gate because another caller may have finished a rebuild
                // while this one waited.
                if (_homeFeed is not null && string.Equals(_homeMode, mode, StringComparison.OrdinalIgnoreCase)
                    && DateTimeOffset.UtcNow - _homeAt < HomeFreshWindow)
                {
                    return _homeFeed;
                }
            }

            return await LoadHomeAsync(mode, cancellationToken);
        }
        finally
        {
            _homeGate.Release();
        }
    }

    /// <summary>
    /// Ranks the given items with the recommender and returns at most `limit`; returns an empty
    /// list, not the input, when personalization services are missing, the input is empty or
    /// anything fails.
    /// </summary>
    public async Task<IReadOnlyList<MediaItem>> PersonalizeAsync(
        IReadOnlyList<MediaItem> items,
        int limit = 5,
        CancellationToken cancellationToken = default)
    {
        if (_recommendations is null || _history is null || _favorites is null || items.Count == 0)
        {
            return [];
        }

        try
        {
            var history = await _history.GetAllAsync(cancellationToken);
            var favorites = await _favorites.GetAllAsync(cancellationToken);
            var taste = _workspace is null ? new ProfileTaste() : await _workspace.GetTasteAsync(cancellationToken);
            var feedback = _workspace is null
                ? new Dictionary<string, bool>()
                : await _workspace.GetFeedbackAsync(cancellationToken);
            return _recommendations.Rank(items, history, favorites, taste, limit, feedback, _timezone.ToLocal(DateTimeOffset.UtcNow), await WatchedKeysAsync(cancellationToken));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogDebug(exception, "No se pudo personalizar la lista");
            return [];
        }
    }

    /// <summary>
    /// Null means no watched filter is applied; it is returned both when no watched service exists
    /// and when reading fails.
    /// </summary>
    private async Task<IReadOnlySet<string>?> WatchedKeysAsync(CancellationToken cancellationToken)
    {
        if (_watched is null)
        {
            return null;
        }

        try
        {
            return await _watched.GetKeysAsync(cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogDebug(exception, "No se pudo leer lo visto");
            return null;
        }
    }

    /// <summary>
    /// Only a taste whose home mode is "entertainment" in any case selects that mode; everything
    /// else, including a missing workspace or a failed read, means "sports".
    /// </summary>
    private async Task<string> ResolveHomeModeAsync(CancellationToken cancellationToken)
    {
        if (_workspace is null)
        {
            return "sports";
        }

        try
        {
            var taste = await _workspace.GetTasteAsync(cancellationToken);
            return string.Equals(taste.HomeMode, "entertainment", StringComparison.OrdinalIgnoreCase)
                ? "entertainment"
                : "sports";
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogDebug(exception, "No se pudo leer el modo de inicio del perfil");
            return "sports";
        }
    }

    /// <summary>
    /// Loads all home inputs in parallel, interleaves trending, builds curated, personal and
    /// provider genre rows, orders and deduplicates them, and stores the result with its mode and
    /// VOD version. `TryAsync` turns failures of most inputs into empty lists, but the most-viewed
    /// request is not wrapped, so its failure ends the load with an exception.
    /// </summary>
    private async Task<SeltaRel.Core.Models.HomeFeed> LoadHomeAsync(string mode, CancellationToken cancellationToken)
    {
        var entertainmentOnly = string.Equals(mode, "entertainment", StringComparison.OrdinalIgnoreCase);
        var spotlightTask = TryAsync(() => _api.GetSpotlightAsync(cancellationToken), [], "destacados");
        var mostViewedTask = _api.GetMostViewedAsync(_timezone.OffsetLabel, cancellationToken);
        var curatedTask = TryAsync(() => GetCuratedCatalogAsync(cancellationToken), [], "catálogo de inicio");
        var trendMoviesTask = TryAsync(() => GetTrendingAsync("movie", "week", cancellationToken), [], "tendencias de películas");
        var trendSeriesTask = TryAsync(() => GetTrendingAsync("series", "week", cancellationToken), [], "tendencias de series");
        await Task.WhenAll(spotlightTask, mostViewedTask, curatedTask, trendMoviesTask, trendSeriesTask);

        // Tendencias combinadas: películas y series intercaladas
        var trending = new List<MediaItem>();
        // Alternates movie and series trends; with movies [m1, m2, m3] and series [s1] the list is
        // m1, s1, m2, m3.
        for (var index = 0; index < Math.Max(trendMoviesTask.Result.Count, trendSeriesTask.Result.Count); index++)
        {
            if (index < trendMoviesTask.Result.Count) trending.Add(trendMoviesTask.Result[index]);
            if (index < trendSeriesTask.Result.Count) trending.Add(trendSeriesTask.Result[index]);
        }

        // Provider rows are split: "editorial:" rows, fresh rows and the "home:top-rated" row get
        // fixed positions, and discovery rows are removed from the generic remainder.
        var providerSections = mostViewedTask.Result.Sections.Where(section => section.Items.Count > 0).ToArray();
        var editorialSections = providerSections.Where(section => section.Id.StartsWith("editorial:", StringComparison.OrdinalIgnoreCase)).ToArray();
        providerSections = providerSections.Where(section => !section.Id.StartsWith("editorial:", StringComparison.OrdinalIgnoreCase)).ToArray();
        var freshSections = providerSections.Where(section => HomeRows.IsFresh(section.Id)).ToArray();
        var topRatedSections = providerSections.Where(section => section.Id.Equals("home:top-rated", StringComparison.OrdinalIgnoreCase)).ToArray();
        providerSections = providerSections.Where(section => !HomeRows.IsDiscovery(section.Id)).ToArray();
        IReadOnlyList<string> tasteGenres = [];
        if (entertainmentOnly && _workspace is not null)
        {
            try
            {
                var taste = await _workspace.GetTasteAsync(cancellationToken);
                tasteGenres = taste.Genres;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.LogDebug(exception, "No se pudieron leer los géneros del perfil");
            }
        }

        // Curated and "Para ti" rows are both built from the same initial catalog; taste genres
        // are only read in entertainment mode, so the sports mode gets no taste genre row.
        var curatedSections = BuildCuratedHomeSections(curatedTask.Result, tasteGenres, trending);
        var forYouSections = await BuildForYouSectionsAsync(curatedTask.Result.ToArray(), tasteGenres, cancellationToken);
        IReadOnlyList<CatalogSection> becauseSections = [];
        if (_history is not null)
        {
            try
            {
                var progress = await _history.GetAllAsync(cancellationToken);
                // The "Porque viste" row uses the most recently updated non-channel history entry
                // and up to 12 related items that are not sports.
                var last = progress.Where(item => item.KindValue != ContentKind.Channel)
                    .OrderByDescending(item => item.UpdatedAt)
                    .FirstOrDefault();
                if (last is not null && !string.IsNullOrWhiteSpace(last.Id))
                {
                    var related = (await _api.GetRelatedAsync(last.Id, 12, cancellationToken))
                        .Where(item => !SportsContentFilter.IsSportsItem(item))
                        .Take(12)
                        .ToArray();
                    if (related.Length > 0)
                    {
                        becauseSections = [
                            new CatalogSection(
                                "home:because",
                                "Porque viste " + last.Title,
                                ContentKind.Unknown,
                                related ),
                        ];
                    }
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.LogDebug(exception, "No se pudo construir la fila Porque viste");
            }
        }

        var curatedTop = curatedSections.Where(section => section.Id.Equals("home:top10", StringComparison.OrdinalIgnoreCase)).ToArray();
        var otherCurated = curatedSections.Where(section => !section.Id.Equals("home:top10", StringComparison.OrdinalIgnoreCase)).ToArray();
        // Final row order: top 10, editorial, fresh, for you, top rated, provider genres, other
        // curated, because-you-watched, remaining provider rows. `DeduplicateSections` keeps the
        // first row with a given title, so earlier positions win.
        var allSections = curatedTop.Concat(editorialSections).Concat(freshSections).Concat(forYouSections).Concat(topRatedSections);
        var providerGenreSections = await BuildProviderGenreSectionsAsync(cancellationToken);
        var sections = allSections
            .Concat(providerGenreSections)
            .Concat(otherCurated)
            .Concat(becauseSections)
            .Concat(providerSections);
        if (entertainmentOnly)
        {
            sections = FilterForEntertainment(sections);
        }

        var mergedSections = DeduplicateSections(sections);
        // In entertainment mode sports items are also removed from the spotlight; the whole feed
        // then passes `ContentPolicy.Filter`.
        var feed = ContentPolicy.Filter(new SeltaRel.Core.Models.HomeFeed(entertainmentOnly
                ? spotlightTask.Result.Where(item => !SportsContentFilter.IsSportsItem(item)).ToArray()
                : spotlightTask.Result,
            mergedSections));

        lock (_sync)
        {
            _homeFeed = feed;
            _homeAt = DateTimeOffset.UtcNow;
            _homeMode = mode;
            // The feed is stamped with the VOD version known at this moment; `GetBaseHomeAsync`
            // compares it with later versions.
            _homeVersion = _vodVersion;
        }

        return feed;
    }

    /// <summary>
    /// Runs without a caller token so the reload is not cancelled with the request that started it,
    /// and catches every exception because nobody awaits the task.
    /// </summary>
    private async Task RefreshHomeInBackgroundAsync(string mode)
    {
        lock (_sync)
        {
            if (_homeRefreshing)
            {
                return;
            }

            _homeRefreshing = true;
        }

        try
        {
            await LoadHomeAsync(mode, CancellationToken.None);
        }
        catch (Exception exception)
        {
            _logger.LogDebug(exception, "No se pudo refrescar el inicio en segundo plano");
        }
        finally
        {
            lock (_sync)
            {
                _homeRefreshing = false;
            }
        }
    }

    /// <summary>
    /// The kids filter is applied on top of whatever page the core lookup returns, including pages
    /// served from cache.
    /// </summary>
    public async Task<SeltaRel.Core.Models.CatalogPage> GetCatalogPageAsync(
        ContentKind kind,
        string categoryId,
        int page,
        CancellationToken cancellationToken = default,
        bool forceRefresh = false)
    {
        var result = await GetCatalogPageCoreAsync(kind, categoryId, page, cancellationToken, forceRefresh);
        return ApplyKids(result);
    }

    private async Task<SeltaRel.Core.Models.CatalogPage> GetCatalogPageCoreAsync(
        ContentKind kind,
        string categoryId,
        int page,
        CancellationToken cancellationToken = default,
        bool forceRefresh = false)
    {
        // An empty, blank or "all" category id means the whole catalog.
        var isAll = string.IsNullOrWhiteSpace(categoryId) || categoryId.Equals("all", StringComparison.OrdinalIgnoreCase);

        // Con el catálogo ya en memoria se responde sin volver a cargarlo, salvo que se fuerce el refresco
        if (!forceRefresh)
        {
            var cachedSections = GetCachedSections();
            if (cachedSections.Count > 0)
            {
                var filtered = FilterSections(cachedSections, kind);
                if (isAll)
                {
                    // With sections cached, "all" is answered by the paged full-catalog endpoint,
                    // 50 per page; `ContentKind.Unknown` means no kind filter there.
                    return await GetAllCatalogPageAsync(page, 50, kind == ContentKind.Unknown ? null : kind, cancellationToken);
                }

                // "xcat:" ids never match cached sections; they always fall through to a provider
                // request.
                var matched = categoryId.StartsWith("xcat:", StringComparison.OrdinalIgnoreCase)
                    ? []
                    : MatchSections(filtered, categoryId);
                if (matched.Count > 0)
                {
                    return new SeltaRel.Core.Models.CatalogPage(CurrentVersion, 1, false, matched);
                }
            }
        }

        // Reached on a forced refresh, when nothing is cached, or when a non-"xcat:" id matched no
        // cached section; with `forceRefresh` the version and sections are both refetched.
        var usercode = RequireUsercode();
        var version = await GetVodVersionAsync(cancellationToken, forceRefresh);
        var sections = await GetInitialSectionsAsync(usercode, version, cancellationToken, forceRefresh);
        var filteredSections = FilterSections(sections, kind);

        if (isAll)
        {
            // Without a cache, "all" returns the kind-filtered initial sections as page 1, not the
            // paged endpoint.
            return new SeltaRel.Core.Models.CatalogPage(version, 1, false, filteredSections);
        }

        if (page < 1)
        {
            page = 1;
        }

        // Las categorías que no son del catálogo completo se buscan en las secciones ya cargadas
        var inline = categoryId.StartsWith("xcat:", StringComparison.OrdinalIgnoreCase)
            ? []
            : MatchSections(filteredSections, categoryId);
        if (inline.Count > 0)
        {
            return new SeltaRel.Core.Models.CatalogPage(version, 1, false, inline);
        }

        // Una categoría concreta del catálogo completo se pide al proveedor; las demás se filtran localmente
        try
        {
            // Only API errors are caught here; an empty or failed provider answer falls through to
            // the local sections.
            var result = await _api.GetVodCategoryAsync(usercode, version, categoryId, page, _options.CatalogPageSize, cancellationToken);
            var all = FilterSections(result.Sections, kind);
            if (all.Count > 0)
            {
                return result with { Sections = all };
            }
        }
        catch (SeltaRelApiException exception)
        {
            _logger.LogDebug(exception, "La categoría {Category} no está disponible en el servidor; se filtra localmente", categoryId);
        }

        // Fallback: the kind-filtered initial sections, reported with the requested page number.
        return new SeltaRel.Core.Models.CatalogPage(version, page, false, filteredSections);
    }

    /// <summary>
    /// Preloads the version and initial sections so later catalog calls can use the cache; every
    /// failure except cancellation is only logged.
    /// </summary>
    public async Task WarmVodCatalogAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var usercode = RequireUsercode();
            var version = await GetVodVersionAsync(cancellationToken);
            await GetInitialSectionsAsync(usercode, version, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogDebug(exception, "No se pudo precargar el catálogo VOD");
        }
    }

    public async Task<CollectionsResponse> GetCollectionsAsync(string kind, CancellationToken cancellationToken = default)
    {
        try
        {
            return await _api.GetCollectionsAsync(kind, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogDebug(exception, "No se pudieron cargar las colecciones {Kind}", kind);
            return CollectionsResponse.Empty;
        }
    }

    public async Task<IReadOnlyList<MediaItem>> GetCollectionAsync(string kind, string type, string id, CancellationToken cancellationToken = default)
    {
        try
        {
            var items = await _api.GetCollectionAsync(kind, type, id, cancellationToken);
            return ContentPolicy.Filter(items);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogDebug(exception, "No se pudo cargar la colección {Type}/{Id}", type, id);
            return [];
        }
    }

    /// <summary>
    /// Trending lists pass `ContentPolicy.Filter`; a failure gives an empty list, which
    /// `LoadHomeAsync` treats as no trend data.
    /// </summary>
    public async Task<IReadOnlyList<MediaItem>> GetTrendingAsync(string kind, string list, CancellationToken cancellationToken = default)
    {
        try
        {
            var items = await _api.GetTrendingAsync(kind, list, cancellationToken);
            return ContentPolicy.Filter(items);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogDebug(exception, "No se pudieron cargar las tendencias {Kind}/{List}", kind, list);
            return [];
        }
    }

    /// <summary>
    /// A blank channel id returns an empty schedule without calling the API.
    /// </summary>
    public async Task<IReadOnlyList<EpgProgram>> GetChannelScheduleAsync(string channelId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(channelId))
        {
            return [];
        }

        try
        {
            return await _api.GetChannelScheduleAsync(channelId, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogDebug(exception, "No se pudo cargar la programación del canal {Channel}", channelId);
            return [];
        }
    }

    /// <summary>
    /// The cached guide is stored unfiltered; the kids filter runs on every return.
    /// </summary>
    public async Task<LiveCatalog> GetLiveAsync(bool forceRefresh = false, CancellationToken cancellationToken = default)
    {
        var catalog = await GetLiveCoreAsync(forceRefresh, cancellationToken);
        var (kids, max) = KidsContext();
        return kids ? KidsContentPolicy.Filter(catalog, max) : catalog;
    }

    /// <summary>
    /// Serves a guide younger than two minutes from cache; otherwise loads it behind `_liveGate`,
    /// requesting with the guide version when one is available and retrying without it on an API
    /// error. An empty new guide never replaces a non-empty cached one, and on failure a non-empty
    /// cache is returned with a warning before anything is thrown.
    /// </summary>
    private async Task<LiveCatalog> GetLiveCoreAsync(bool forceRefresh = false, CancellationToken cancellationToken = default)
    {
        var usercode = RequireUsercode();
        var monotonicNow = DateTimeOffset.UtcNow;

        // Si la caché tiene menos de 2 minutos, devolverla sin tocar la red
        lock (_sync)
        {
            if (!forceRefresh && _liveCatalog.Channels.Count > 0 && monotonicNow - _liveLoadedAt < TimeSpan.FromMinutes(2))
            {
                return _liveCatalog;
            }
        }

        await _liveGate.WaitAsync(cancellationToken);
        try
        {
            // Reconsultar dentro del semáforo por si dos llamadas pasaron a la vez
            lock (_sync)
            {
                if (!forceRefresh && _liveCatalog.Channels.Count > 0 && DateTimeOffset.UtcNow - _liveLoadedAt < TimeSpan.FromMinutes(2))
                {
                    return _liveCatalog;
                }
            }

            // A failed version request gives null, and the catalog is then requested without a
            // version.
            var version = await TryAsync(() => _api.GetLiveVersionAsync(cancellationToken), null, "versión de la guía");
            lock (_sync)
            {
                if (!forceRefresh && version.HasValue && version == _liveVersion
                    && _liveCatalog.Channels.Count > 0 && DateTimeOffset.UtcNow - _liveLoadedAt < TimeSpan.FromMinutes(2))
                {
                    _liveLoadedAt = DateTimeOffset.UtcNow;
                    return _liveCatalog;
                }
            }

            LiveCatalog catalog;
            try
            {
                var fresh = await _api.GetLiveCatalogAsync(usercode, _timezone.OffsetLabel, version, cancellationToken);
                catalog = ContentPolicy.Filter(fresh);
            }
            catch (SeltaRelApiException)
            {
                // Without a version there is no alternative request, so the error goes to the
                // outer handler, which may still serve the cache.
                if (version is null)
                {
                    throw;
                }

                // Reintento sin versión por si el servidor la rechaza
                var fallback = await _api.GetLiveCatalogAsync(usercode, _timezone.OffsetLabel, null, cancellationToken);
                catalog = ContentPolicy.Filter(fallback);
            }

            // Deduplicar canales por id+categoría conservando el orden original (first wins)
            catalog = DeduplicateLive(catalog);
            lock (_sync)
            {
                // Keeps the previous non-empty guide when the new one has no channels; the
                // timestamp is left unchanged, so the next call tries again.
                if (catalog.Channels.Count == 0 && _liveCatalog.Channels.Count > 0)
                {
                    return _liveCatalog;
                }

                _liveCatalog = catalog;
                _liveVersion = version;
                _liveLoadedAt = DateTimeOffset.UtcNow;
                return catalog;
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            lock (_sync)
            {
                if (_liveCatalog.Channels.Count > 0)
                {
                    _logger.LogWarning(exception, "Se usa la guía en caché por un fallo de red");
                    return _liveCatalog;
                }
            }

            throw;
        }
        finally
        {
            _liveGate.Release();
        }
    }

    /// <summary>
    /// Looks in the current guide first and forces one refresh only when the id is not found; the
    /// id comparison ignores case.
    /// </summary>
    public async Task<LiveChannel?> GetChannelAsync(string channelId, CancellationToken cancellationToken = default)
    {
        var catalog = await GetLiveAsync(false, cancellationToken);
        var channel = catalog.Channels.FirstOrDefault(candidate => candidate.Id.Equals(channelId, StringComparison.OrdinalIgnoreCase));
        if (channel is not null)
        {
            return channel;
        }

        var forced = await GetLiveAsync(true, cancellationToken);
        return forced.Channels.FirstOrDefault(candidate => candidate.Id.Equals(channelId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Blocked items get a bare detail holding only the item; items a kids profile may not watch
    /// get the item without stream URL and with an explanatory description. Only API errors from
    /// the detail call are caught; the input item stands in for missing or untitled details.
    /// </summary>
    public async Task<ContentDetail> GetDetailAsync(MediaItem item, CancellationToken cancellationToken = default)
    {
        if (ContentPolicy.IsBlocked(item))
        {
            _logger.LogWarning("Se bloqueó el detalle de contenido no permitido: {Id}", item.Id);
            return new ContentDetail(item, null, null, null, null, null, null);
        }

        var (kids, max) = KidsContext();
        if (kids && !KidsContentPolicy.IsAllowed(item, max))
        {
            return new ContentDetail(item with { StreamUrl = null, Description = "Contenido no disponible en modo niños." }, null, null, null, null, null, null);
        }

        ContentDetail? detail = null;
        try
        {
            detail = await _api.GetContentDetailAsync(item.Id, item.Kind, cancellationToken);
        }
        catch (SeltaRelApiException exception)
        {
            _logger.LogDebug(exception, "No se pudo cargar el detalle de {Id}", item.Id);
        }

        detail ??= new ContentDetail(item, null, null, null, null, null, null);

        // Garantizar que el detalle siempre refleja el item original cuando el detalle vuelve sin título
        if (string.IsNullOrWhiteSpace(detail.Item.Title) || string.Equals(detail.Item.Title, "Sin título", StringComparison.OrdinalIgnoreCase))
        {
            detail = detail with { Item = item };
        }

        // Related items are fetched separately only when the detail carries none; a failure leaves
        // them empty.
        if (detail.RelatedItems.Count == 0)
        {
            var related = await TryAsync(() => _api.GetRelatedAsync(item.Id, 12, cancellationToken), [], "contenido relacionado");
            detail = detail with { Related = related };
        }

        // Related items pass the content filter, and for kids profiles the age filter as well.
        if (detail.RelatedItems.Count > 0)
        {
            var related = ContentPolicy.Filter(detail.RelatedItems);
            if (kids)
            {
                related = KidsContentPolicy.Filter(related, max);
            }

            detail = detail with { Related = related };
        }

        return detail;
    }

    /// <summary>
    /// Returns null when the series is missing, blocked or not allowed for the kids profile.
    /// Episodes pass the content filter and seasons left without episodes are removed.
    /// </summary>
    public async Task<SeriesDetail?> GetSeriesDetailAsync(string seriesId, CancellationToken cancellationToken = default, int? contentTypeOrder = null)
    {
        var (kidsMode, kidsMaxAge) = KidsContext();
        var usercode = RequireUsercode();
        var detail = await _api.GetSeriesDetailAsync(seriesId, usercode, cancellationToken, contentTypeOrder, false);
        if (detail is null || ContentPolicy.IsBlocked(detail.Series) || (kidsMode && !KidsContentPolicy.IsAllowed(detail.Series, kidsMaxAge)))
        {
            return null;
        }

        var seasons = detail.Seasons
            .Select(season =>
            {
                var episodes = ContentPolicy.Filter(season.Episodes);
                return season with { Episodes = episodes };
            })
            .Where(season => season.Episodes.Count > 0)
            .ToArray();

        return detail with { Seasons = seasons };
    }

    /// <summary>
    /// Channels have no VOD metadata; only API errors are caught, other exceptions propagate.
    /// </summary>
    public async Task<MediaItem?> GetPlaybackMetadataAsync(MediaItem item, CancellationToken cancellationToken = default)
    {
        if (item.Kind == ContentKind.Channel)
        {
            return null;
        }

        try
        {
            var detail = await _api.GetContentDetailAsync(item.Id, item.Kind, cancellationToken);
            return detail?.Item;
        }
        catch (SeltaRelApiException exception)
        {
            _logger.LogDebug(exception, "Sin metadatos de reproducción para {Id}", item.Id);
            return null;
        }
    }

    /// <summary>
    /// The playable link for the Watch page: a cached link while it is fresh (unless forceRefresh),
    /// else a new one from the API (live ticket for channels, VOD ticket otherwise), passed through
    /// the stream proxy and cached for its lifetime. Blocked titles, and titles a kids profile may
    /// not watch, get a non-playable link with the reason. A VOD link that is gone (404/410 or not
    /// playable) is renewed through the series. When the account's playback limit refuses the link,
    /// this device's own lease is released and the request is made once more.
    /// </summary>
    public async Task<StreamLink?> ResolveStreamAsync(MediaItem item, CancellationToken cancellationToken = default, bool forceRefresh = false)
    {
        if (ContentPolicy.IsBlocked(item))
        {
            _logger.LogWarning("Se bloqueó la reproducción de contenido no permitido: {Id}", item.Id);
            return new StreamLink(null, StatusCode: 403, Message: "Este contenido no está disponible.");
        }

        var (kids, max) = KidsContext();
        if (kids && !KidsContentPolicy.IsAllowed(item, max))
        {
            return new StreamLink(null, StatusCode: 403, Message: "Contenido no disponible en modo niños.");
        }

        // The cache key includes the account, kind and id, so a forced refresh still overwrites
        // the same entry.
        var key = StreamKey(item);
        if (!forceRefresh && TryGetCachedStream(key) is { } cached)
        {
            return cached;
        }

        StreamLink? link;
        try
        {
            // A playback-limit refusal triggers exactly one release and retry; a second refusal
            // propagates to the caller.
            link = await RequestStreamAsync(item, cancellationToken);
        }
        catch (SeltaRelApiException exception) when (SyncProviderApiClient.IsPlaybackLimitDenial(exception))
        {
            _logger.LogInformation("Límite de reproducción alcanzado; se libera el enlace anterior de este dispositivo");
            await ReleaseStreamAsync(cancellationToken);
            link = await RequestStreamAsync(item, cancellationToken);
        }

        // Null or non-playable links are returned as they are, without proxying or caching.
        if (link is null || !link.IsPlayable)
        {
            return link;
        }

        var playable = ApplyStreamProxy(link);
        CacheStream(key, playable);
        return playable;
    }

    /// <summary>
    /// Channels go to the live endpoint; VOD goes to the VOD endpoint with renewal through the
    /// series when the link is gone. A null or non-playable VOD link is replaced by a renewed one
    /// when renewal succeeds, else returned unchanged.
    /// </summary>
    private async Task<StreamLink?> RequestStreamAsync(MediaItem item, CancellationToken cancellationToken)
    {
        if (item.Kind == ContentKind.Channel)
        {
            return await _api.GetLiveStreamAsync(RequireUsercode(), item.Id, cancellationToken);
        }

        StreamLink? link;
        try
        {
            link = await _api.GetVodStreamAsync(item.Id, RequireUsercode(), cancellationToken);
        }
        catch (SeltaRelApiException exception) when (exception.StatusCode is 404 or 410)
        {
            // An episode whose id changed is looked up again in its series; otherwise the error stands.
            var renewed = await TryRenewStreamAsync(item, cancellationToken);
            if (renewed is null) throw;
            return renewed;
        }

        return link is not null && link.IsPlayable ? link : await TryRenewStreamAsync(item, cancellationToken) ?? link;
    }

    /// <summary>
    /// Passes straight to the API; unlike `ReleaseStreamAsync`, errors are not caught.
    /// </summary>
    public Task RenewStreamLeaseAsync(CancellationToken cancellationToken = default)
    {
        return _api.RenewPlaybackAsync(cancellationToken);
    }

    /// <summary>
    /// Fills the stream cache for a channel before it is opened, using the direct live endpoint;
    /// nothing happens for non-channels, blank ids or an already cached link, and errors are only
    /// logged.
    /// </summary>
    public async Task PrefetchLiveStreamAsync(MediaItem item, CancellationToken cancellationToken = default)
    {
        if (item.Kind != ContentKind.Channel || string.IsNullOrWhiteSpace(item.Id))
        {
            return;
        }

        var key = StreamKey(item);
        if (TryGetCachedStream(key) is not null)
        {
            return;
        }

        try
        {
            var link = await _api.GetLiveDirectStreamAsync(RequireUsercode(), item.Id, cancellationToken);
            if (link is not null && link.IsPlayable && !string.IsNullOrWhiteSpace(link.Url))
            {
                CacheStream(key, ApplyStreamProxy(link));
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogDebug(exception, "No se pudo precargar el canal {Id}", item.Id);
        }
    }

    /// <summary>
    /// Returns the direct live link as the API gives it, without cache or proxy; non-channels get
    /// null.
    /// </summary>
    public async Task<StreamLink?> GetDirectLiveStreamAsync(MediaItem item, CancellationToken cancellationToken = default)
    {
        if (item.Kind != ContentKind.Channel)
        {
            return null;
        }

        return await _api.GetLiveDirectStreamAsync(RequireUsercode(), item.Id, cancellationToken);
    }

    /// <summary>
    /// Errors are logged and swallowed so callers such as the playback-limit retry can always
    /// continue to the next request.
    /// </summary>
    public async Task ReleaseStreamAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await _api.ReleaseStreamAsync(cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogDebug(exception, "No se pudo liberar el hueco de conexión VOD");
        }
    }

    /// <summary>
    /// Only episodes with a series id are renewed: the series is reloaded and the episode with the
    /// same episode number, and the same season when known, is looked up. A new link is requested
    /// only when that episode now has a different id; otherwise, or on failure, the result is null.
    /// </summary>
    private async Task<StreamLink?> TryRenewStreamAsync(MediaItem item, CancellationToken cancellationToken)
    {
        // Un episodio cuyo id cambió se busca de nuevo en la ficha de su serie
        if (item.Kind == ContentKind.Episode && !string.IsNullOrWhiteSpace(item.SeriesId))
        {
            try
            {
                var seriesDetail = await _api.GetSeriesDetailAsync(
                    item.SeriesId, RequireUsercode(), cancellationToken, null, true);
                var fresh = seriesDetail?.Seasons
                    .SelectMany(season => season.Episodes)
                    .FirstOrDefault(candidate => candidate.EpisodeNumber == item.EpisodeNumber
                        && (item.SeasonNumber is null || candidate.SeasonNumber == item.SeasonNumber));
                if (fresh is not null && !string.Equals(fresh.Id, item.Id, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogInformation("Episodio {OldId} renovado a {NewId} ({Title})", item.Id, fresh.Id, item.Title);
                    return await _api.GetVodStreamAsync(fresh.Id, RequireUsercode(), cancellationToken);
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.LogDebug(exception, "No se pudo renovar el enlace de {Id}", item.Id);
            }
        }

        return null;
    }

    /// <summary>
    /// Without a usercode "-" stands in its place, e.g. "-|Movie|123".
    /// </summary>
    private string StreamKey(MediaItem item) => $"{_session.Usercode ?? "-"}|{item.Kind}|{item.Id}";

    /// <summary>
    /// Expired entries are removed when read, so a hit is always within its lifetime.
    /// </summary>
    private StreamLink? TryGetCachedStream(string key)
    {
        lock (_streamsSync)
        {
            if (!_streamCache.TryGetValue(key, out var entry))
            {
                return null;
            }

            if (entry.Expires <= DateTimeOffset.UtcNow)
            {
                _streamCache.Remove(key);
                return null;
            }

            return entry.Link;
        }
    }

    /// <summary>
    /// Caches a link for the delay `StreamLinkLifetime` derives from its URL, 45 seconds when it
    /// gives none, clamped to 20 seconds–10 minutes: 5 seconds becomes 20 and one hour becomes 10
    /// minutes.
    /// </summary>
    private void CacheStream(string key, StreamLink link)
    {
        var window = StreamLinkLifetime.GetRefreshDelay(link.Url) ?? TimeSpan.FromSeconds(45);
        if (window < TimeSpan.FromSeconds(20))
        {
            window = TimeSpan.FromSeconds(20);
        }
        else if (window > TimeSpan.FromMinutes(10))
        {
            window = TimeSpan.FromMinutes(10);
        }

        lock (_streamsSync)
        {
            // Above 64 entries only expired ones are purged; live entries are never evicted, so
            // the cache can still exceed 64.
            if (_streamCache.Count > 64)
            {
                foreach (var stale in _streamCache.Where(pair => pair.Value.Expires <= DateTimeOffset.UtcNow)
                    .Select(pair => pair.Key).ToArray())
                {
                    _streamCache.Remove(stale);
                }
            }

            _streamCache[key] = (DateTimeOffset.UtcNow.Add(window), link);
        }
    }

    /// <summary>
    /// Rewrites the URL through the stream proxy when a proxy base URL is configured: http links
    /// always, https links only when `ProxyHttpsStreams` is on, other schemes never. Links without
    /// a URL are returned untouched.
    /// </summary>
    private StreamLink ApplyStreamProxy(StreamLink link)
    {
        if (string.IsNullOrWhiteSpace(link.Url))
        {
            return link;
        }

        if (string.IsNullOrWhiteSpace(_options.StreamProxyBaseUrl))
        {
            return link;
        }

        var isHttp = link.Url.StartsWith("http://", StringComparison.OrdinalIgnoreCase);
        var isHttps = link.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        if (!isHttp && (!isHttps || !_options.ProxyHttpsStreams))
        {
            return link;
        }

        var proxiedUrl = _proxyUrls.Build(_options.StreamProxyBaseUrl, link.Url);

        var proxied = link with { Url = proxiedUrl };
        // HLS is detected on the original link, before the URL is rewritten; the proxied copy is
        // then stamped with the HLS format and MIME type.
        if (!IsHlsLink(link))
        {
            return proxied;
        }

        return proxied with { Format = "hls", MimeType = "application/vnd.apple.mpegurl" };
    }

    /// <summary>
    /// A link counts as HLS when its format is hls, m3u8 or m3u, its MIME type contains "mpegurl",
    /// or its URL path contains ".m3u8" or ".m3u".
    /// </summary>
    private static bool IsHlsLink(StreamLink link)
    {
        var format = link.Format?.Trim().ToLowerInvariant();
        if (format is "hls" or "m3u8" or "m3u")
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(link.MimeType) && link.MimeType.Contains("mpegurl", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(link.Url))
        {
            return false;
        }

        var path = Uri.TryCreate(link.Url, UriKind.Absolute, out var uri) ? uri.AbsolutePath : link.Url;
        return path.Contains(".m3u8", StringComparison.OrdinalIgnoreCase)
            || path.Contains(".m3u", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Queries shorter than two characters after trimming return an empty response without calling
    /// the API.
    /// </summary>
    public async Task<SearchResponse> SearchAsync(string query, CancellationToken cancellationToken = default)
    {
        var q = query.Trim();
        if (q.Length < 2)
        {
            return SearchResponse.Empty;
        }

        var response = await _api.SearchAsync(q, cancellationToken);
        return ApplyKids(ContentPolicy.Filter(response));
    }

    /// <summary>
    /// Runs the plain search, flattens its items and section items into one list unique by id, then
    /// filters by kind, category and year and sorts. The result has no sections.
    /// </summary>
    public async Task<SearchResponse> SearchAsync(
        string query,
        SearchFilters filters,
        CancellationToken cancellationToken = default)
    {
        var response = await SearchAsync(query, cancellationToken);
        var items = response.Items.Concat(response.Sections.SelectMany(section => section.Items))
            .GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First());

        if (filters.Kind is { } kind)
        {
            items = items.Where(item => item.Kind == kind);
        }

        if (!string.IsNullOrWhiteSpace(filters.Category))
        {
            items = items.Where(item => string.Equals(item.CategoryName, filters.Category, StringComparison.OrdinalIgnoreCase));
        }

        if (filters.Year is { } year)
        {
            items = items.Where(item => item.Year == year);
        }

        // Year sort treats a missing year as 0, so undated items go last. Rating sort parses with
        // the invariant culture, so "7,5" reads as 0.
        items = filters.Sort switch
        {
            SearchSort.Title => items.OrderBy(item => item.Title, StringComparer.CurrentCultureIgnoreCase),
            SearchSort.Year => items.OrderByDescending(item => item.Year ?? 0).ThenBy(item => item.Title),
            SearchSort.Rating => items.OrderByDescending(item => ParseRating(item.Rating)).ThenBy(item => item.Title),
            _ => items,
        };

        // Removes repeated ids and titles after sorting, so the first copy in the chosen order
        // survives.
        items = DeduplicateItems(items);
        return ApplyKids(ContentPolicy.Filter(new SearchResponse(items.ToArray(), [])));
    }

    /// <summary>
    /// Kids profiles get no suggestions. Results are up to eight distinct, non-blocked strings,
    /// cached for two minutes per trimmed query, ignoring case.
    /// </summary>
    public async Task<IReadOnlyList<string>> SuggestAsync(string query, CancellationToken cancellationToken = default)
    {
        if (KidsContext().Kids)
        {
            return [];
        }

        var trimmed = query.Trim();
        if (trimmed.Length < 2)
        {
            return [];
        }

        lock (_suggestionsSync)
        {
            if (_suggestionsCache.TryGetValue(trimmed, out var entry) && entry.Expires > DateTimeOffset.UtcNow)
            {
                return entry.Items;
            }
        }

        var result = (await _api.SuggestAsync(trimmed, cancellationToken))
            .Where(value => !string.IsNullOrWhiteSpace(value) && !ContentPolicy.IsBlockedText(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(8)
            .ToArray();

        lock (_suggestionsSync)
        {
            _suggestionsCache[trimmed] = (DateTimeOffset.UtcNow.AddMinutes(2), result);
            // The new entry is added before the purge; only expired entries are removed, so the
            // cache may stay above 64.
            if (_suggestionsCache.Count > 64)
            {
                foreach (var stale in _suggestionsCache.Where(entry => entry.Value.Expires <= DateTimeOffset.UtcNow).Select(entry => entry.Key).ToArray())
                {
                    _suggestionsCache.Remove(stale);
                }
            }
        }

        return result;
    }

    private static double ParseRating(string? rating)
    {
        return double.TryParse(rating, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;
    }

    /// <summary>
    /// Null while no VOD version has been fetched.
    /// </summary>
    private long? CurrentVersion
    {
        get
        {
            lock (_sync)
            {
                return _vodVersion < 0 ? null : _vodVersion;
            }
        }
    }

    /// <summary>
    /// Returns the cached list itself; it is only ever replaced whole, so callers can read it
    /// outside the lock.
    /// </summary>
    private IReadOnlyList<CatalogSection> GetCachedSections()
    {
        lock (_sync)
        {
            return _vodSections;
        }
    }

    /// <summary>
    /// A section matches by id, by the slug of its title, or by its title, all ignoring case.
    /// </summary>
    private static IReadOnlyList<CatalogSection> MatchSections(IReadOnlyList<CatalogSection> sections, string categoryId)
    {
        return sections.Where(section => section.Id.Equals(categoryId, StringComparison.OrdinalIgnoreCase)
            || TextUtil.Slugify(section.Title).Equals(categoryId, StringComparison.OrdinalIgnoreCase)
            || section.Title.Equals(categoryId, StringComparison.OrdinalIgnoreCase)).ToArray();
    }

    /// <summary>
    /// The version is cached for two minutes and refreshed behind `_vodVersionGate`. A failed or
    /// empty API answer leaves the cache alone and returns the last known version, or 0 when none
    /// is known.
    /// </summary>
    private async Task<long> GetVodVersionAsync(CancellationToken cancellationToken, bool forceRefresh = false)
    {
        if (!forceRefresh)
        {
            lock (_sync)
            {
                if (_vodVersion >= 0 && DateTimeOffset.UtcNow - _vodVersionAt < TimeSpan.FromMinutes(2))
                {
                    return _vodVersion;
                }
            }
        }

        try
        {
            await _vodVersionGate.WaitAsync(cancellationToken);
            try
            {
                if (!forceRefresh)
                {
                    lock (_sync)
                    {
                        if (_vodVersion >= 0 && DateTimeOffset.UtcNow - _vodVersionAt < TimeSpan.FromMinutes(2))
                        {
                            return _vodVersion;
                        }
                    }
                }

                // A null answer is not stored, so the last known version stays in use.
                var version = await _api.GetVodVersionAsync(cancellationToken);
                if (version is { } present)
                {
                    lock (_sync)
                    {
                        _vodVersion = present;
                        _vodVersionAt = DateTimeOffset.UtcNow;
                    }

                    return present;
                }
            }
            finally
            {
                _vodVersionGate.Release();
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "No se pudo comprobar la versión del catálogo VOD");
        }

        lock (_sync)
        {
            return Math.Max(0, _vodVersion);
        }
    }

    /// <summary>
    /// The initial sections are cached per VOD version for 15 minutes; a different version or
    /// `forceRefresh` triggers a reload behind `_vodGate`. An empty answer does not replace the
    /// cache and the previous sections are returned instead, even if they belong to an older
    /// version.
    /// </summary>
    private async Task<System.Collections.Generic.IReadOnlyList<SeltaRel.Core.Models.CatalogSection>> GetInitialSectionsAsync(string usercode, long version, CancellationToken cancellationToken, bool forceRefresh = false)
    {
        if (!forceRefresh)
        {
            lock (_sync)
            {
                if (_vodSections.Count > 0 && _vodSectionsVersion == version && DateTimeOffset.UtcNow - _vodSectionsAt < TimeSpan.FromMinutes(15))
                {
                    return _vodSections;
                }
            }
        }

        await _vodGate.WaitAsync(cancellationToken);
        try
        {
            if (!forceRefresh)
            {
                lock (_sync)
                {
                    if (_vodSections.Count > 0 && _vodSectionsVersion == version && DateTimeOffset.UtcNow - _vodSectionsAt < TimeSpan.FromMinutes(15))
                    {
                        return _vodSections;
                    }
                }
            }

            var fetched = await _api.GetVodCatalogAsync(usercode, version, _options.InitialCatalogLimit, cancellationToken);
            lock (_sync)
            {
                if (fetched.Sections.Count > 0)
                {
                    _vodSections = fetched.Sections;
                    _vodSectionsAt = DateTimeOffset.UtcNow;
                    _vodSectionsVersion = version;
                }

                return _vodSections.Count > 0 ? _vodSections : fetched.Sections;
            }
        }
        finally
        {
            _vodGate.Release();
        }
    }

    /// <summary>
    /// Drops sections with blocked titles, stamps each kept section with the requested kind, keeps
    /// only matching and unblocked items, drops empty sections, then deduplicates titles and items.
    /// </summary>
    internal static System.Collections.Generic.IReadOnlyList<SeltaRel.Core.Models.CatalogSection> FilterSections(System.Collections.Generic.IEnumerable<SeltaRel.Core.Models.CatalogSection> sections, ContentKind kind)
    {
        return DeduplicateSections(sections
            .Where(section => !ContentPolicy.IsBlockedText(section.Title))
            .Select(section => section with { Kind = kind, Items = section.Items.Where(item => MatchesKind(item.Kind, kind) && !ContentPolicy.IsBlocked(item)).ToArray() })
            .Where(section => section.Items.Count > 0)
            .ToArray());
    }

    /// <summary>
    /// With `Unknown` as the filter, unknown, movie and series items match but episodes and
    /// channels do not; with a specific kind, that kind and unknown items match.
    /// </summary>
    private static bool MatchesKind(ContentKind itemKind, ContentKind kind)
    {
        if (kind == ContentKind.Unknown)
        {
            return itemKind is ContentKind.Unknown or ContentKind.Movie or ContentKind.Series;
        }

        return itemKind == kind || itemKind == ContentKind.Unknown;
    }

    /// <summary>
    /// Runs the operation and returns `fallback` on any failure except cancellation, after a debug
    /// log naming `description`.
    /// </summary>
    private async Task<T> TryAsync<T>(Func<Task<T>> operation, T fallback, string description)
    {
        try
        {
            return await operation();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogDebug(exception, "No se pudo obtener {Description}", description);
            return fallback;
        }
    }

    /// <summary>
    /// Falls back to "sync" when no usercode exists in sync provider mode; otherwise a missing
    /// session throws `InvalidOperationException`.
    /// </summary>
    private string RequireUsercode()
    {
        if (!string.IsNullOrWhiteSpace(_session.Usercode))
        {
            return _session.Usercode;
        }

        if (_options.ProviderMode == SeltaRel.Core.Configuration.ProviderRouting.Sync)
        {
            return "sync";
        }

        throw new InvalidOperationException("La sesión todavía no se ha inicializado. Vuelve a la pantalla de inicio.");
    }

    /// <summary>
    /// Keeps the first section for each normalized title; sections with a blank title are never
    /// merged. Items inside each section are deduplicated, and sections left empty are dropped.
    /// </summary>
    private static IReadOnlyList<CatalogSection> DeduplicateSections(IEnumerable<CatalogSection> sections)
    {
        var titles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<CatalogSection>();
        foreach (var section in sections)
        {
            var normalizedTitle = NormalizeSectionTitle(section.Title);
            if (normalizedTitle.Length > 0 && !titles.Add(normalizedTitle))
            {
                continue;
            }

            var items = DeduplicateItems(section.Items);
            if (items.Count == 0)
            {
                continue;
            }

            result.Add(section with { Items = items });
        }

        return result;
    }

    /// <summary>
    /// Trims, lowers and collapses runs of spaces, so " Top  10 " and "top 10" are the same title.
    /// </summary>
    private static string NormalizeSectionTitle(string? title)
    {
        return string.IsNullOrWhiteSpace(title)
            ? string.Empty
            : string.Join(' ', title.Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Elimina canales duplicados (mismo id del proveedor dentro de la misma categoría)
    /// manteniendo la primera aparición. Los canales sin id o con id '0' se conservan siempre.
    /// </summary>
    internal static LiveCatalog DeduplicateLive(LiveCatalog catalog)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<LiveChannel>(catalog.Channels.Count);
        foreach (var channel in catalog.Channels)
        {
            // Channel "5" in "News" and a second channel "5" in "News" keep only the first; a
            // channel "5" in "Sports" is kept.
            var idKey = (string.IsNullOrWhiteSpace(channel.Id) || channel.Id == "0") ? null : channel.Id + "|" + channel.CategoryName;
            if (idKey != null && !seen.Add(idKey))
            {
                continue; // ya vimos un canal con este id y categoría: omitimos el duplicado
            }

            result.Add(channel);
        }

        return catalog with { Channels = result };
    }

    /// <summary>
    /// Keeps the first channel for each id, ignoring case, and returns the result as a new list.
    /// </summary>
    public static IReadOnlyList<LiveChannel> DistinctById(IEnumerable<LiveChannel> channels)
    {
        var list = new List<LiveChannel>();
        list.AddRange(channels.DistinctBy(channel => channel.Id, StringComparer.OrdinalIgnoreCase));
        return list;
    }


    /// <summary>
    /// An item is skipped when its id key or its title key has already been seen; with "id:1 /
    /// Matrix" kept, a later "id:2 / Matrix" movie is dropped.
    /// </summary>
    private static IReadOnlyList<MediaItem> DeduplicateItems(IEnumerable<MediaItem> items)
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var titles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<MediaItem>();
        foreach (var item in items)
        {
            var idKey = ItemIdKey(item);
            var titleKey = ItemTitleKey(item);
            // The id key is recorded before the title check, so an item skipped for its title
            // still has its id marked as seen.
            if ((idKey is not null && !ids.Add(idKey)) || (titleKey is not null && !titles.Add(titleKey)))
            {
                continue;
            }

            result.Add(item);
        }

        return result;
    }

    /// <summary>
    /// Blank ids and the id "0" give no key, so such items are only deduplicated by title.
    /// </summary>
    private static string? ItemIdKey(MediaItem item)
    {
        if (string.IsNullOrWhiteSpace(item.Id) || item.Id == "0")
        {
            return null;
        }

        return "id:" + item.Id;
    }

    /// <summary>
    /// Episodes are keyed by series, season and episode number, everything else by normalized title
    /// plus kind; a movie and a series titled "Dune" both stay.
    /// </summary>
    private static string? ItemTitleKey(MediaItem item)
    {
        if (item.Kind == ContentKind.Episode)
        {
            return $"episode:{item.SeriesId}|s:{item.SeasonNumber}|e:{item.EpisodeNumber}";
        }

        var normalized = NormalizeKey(item.Title);
        return normalized.Length == 0 ? null : $"title:{normalized}|kind:{item.Kind}";
    }

    /// <summary>
    /// Lowercases, strips accents and turns runs of non-alphanumerics into single spaces without a
    /// leading one; "¡Él, Ella!" becomes "el ella".
    /// </summary>
    private static string NormalizeKey(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var decomposed = value.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        var previousSeparator = false;
        foreach (var character in decomposed)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(character);
            if (category == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            if (char.IsLetterOrDigit(character))
            {
                builder.Append(character);
                previousSeparator = false;
                continue;
            }

            if (!previousSeparator && builder.Length > 0)
            {
                builder.Append(' ');
                previousSeparator = true;
            }
        }

        return builder.ToString().Trim();
    }

    /// <summary>
    /// Reads the "votes" extra as a plain integer; "1,234" or "12.5" do not parse with
    /// `NumberStyles.Integer` and count as 0, as do missing and non-positive values.
    /// </summary>
    internal static double VoteCount(MediaItem item)
    {
        if (item.Extra is null
            || !item.Extra.TryGetValue("votes", out var raw)
            || !double.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var votes)
            || !(votes > 0))
        {
            return 0;
        }

        return votes;
    }

    /// <summary>
    /// Returns the raw "tmdbId" extra, or null when it is missing or blank.
    /// </summary>
    internal static string? TmdbKey(MediaItem item)
    {
        if (item.Extra is null || !item.Extra.TryGetValue("tmdbId", out var value) || string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return value;
    }

    /// <summary>
    /// Exact, case-sensitive match on the "audioLanguage" extra: "Español" 3, "Dual" 2,
    /// "Subtitulado" 1, anything else 0.
    /// </summary>
    internal static int AudioLanguageRank(MediaItem item)
    {
        if (item.Extra is null || !item.Extra.TryGetValue("audioLanguage", out var language))
        {
            return 0;
        }

        return language switch
        {
            "Español" => 3,
            "Dual" => 2,
            "Subtitulado" => 1,
            _ => 0,
        };
    }

    /// <summary>
    /// A discovery mood: lookup key, row title, and primary (3 points) and secondary (1 point)
    /// patterns; an empty primary list marks the surprise mode.
    /// </summary>
    private sealed record DiscoveryMood(string Key, string Title, string[] Primary, string[] Secondary);
}
