/*
 * Fetches remote catalog, licence, subscriber, stream and search data, then maps the JSON into app
 * models through MediaMapper. Most reads go through SendDocumentAsync, which checks the response
 * cache, asks the circuit breaker for permission, calls the transport, stores the raw body and,
 * when offline catalog mode is on, falls back to an expired cached copy if the circuit is open or
 * the failure is recoverable. Command calls (unlink, favourite, remove continue watching) go
 * straight to the transport, so they skip both the cache and the breaker. The session usercode is
 * shared state: it feeds breaker keys, search request bodies and search cache keys.
 */
using System.Net.Http;
using System.Text.Json;
using SeltaRel.Core.Configuration;
using SeltaRel.Core.Http;
using SeltaRel.Core.Json;
using SeltaRel.Core.Models;
using SeltaRel.Core.Services;
using Microsoft.Extensions.Logging;

namespace SeltaRel.Core.Api;

public sealed class SeltaRelApiClient : IRemoteSeltaRelApi
{
    private readonly IApiTransport _transport;
    private readonly SeltaRelOptions _options;
    private readonly IAppSettings _settings;
    private readonly ResponseCache _cache;
    private readonly TimezoneService _timezone;
    private readonly SessionState _session;
    private readonly SubscriberCodeService _subscriberCodes;
    private readonly ProviderCircuitBreaker _breaker;
    private readonly ILogger<SeltaRelApiClient> _logger;

    public SeltaRelApiClient(IApiTransport transport, SeltaRelOptions options, IAppSettings settings, ResponseCache cache, TimezoneService timezone, SessionState session, SubscriberCodeService subscriberCodes, ProviderCircuitBreaker breaker, ILogger<SeltaRelApiClient> logger)
    {
        _transport = transport;
        _options = options;
        _settings = settings;
        _cache = cache;
        _timezone = timezone;
        _session = session;
        _breaker = breaker;
        _subscriberCodes = subscriberCodes;
        _logger = logger;
    }

    public async Task<AppVersionInfo> GetVersionAsync(bool beta, CancellationToken cancellationToken = default)
    {
        // Beta and stable use different paths and different cache keys, so one channel's cached
        // answer is never returned for the other.
        var path = beta ? "info/Android_beta/currentversion" : "info/Android/currentversion";
        using var document = await SendDocumentAsync(HttpMethod.Get, path, null, ApiClientKind.Light, "version:" + (beta ? "beta" : "stable"), TimeSpan.FromMinutes(5), cancellationToken);
        return MediaMapper.MapVersion(document.RootElement);
    }

    public async Task<LicenseStatus> GetLicenseAsync(string usercode, CancellationToken cancellationToken = default)
    {
        using var document = await SendDocumentAsync(HttpMethod.Get, "isvrt/" + Escape(usercode), null, ApiClientKind.Light, CacheKeys.License(usercode), TimeSpan.FromSeconds(60), cancellationToken);
        return MediaMapper.MapLicense(document.RootElement);
    }

    public async Task<SubscriberInfo> GetSubscriberInfoAsync(string usercode, CancellationToken cancellationToken = default)
    {
        // Produces the JSON object {"subscriberCode": usercode}.
        var body = Body(("subscriberCode", usercode));
        using var document = await SendDocumentAsync(HttpMethod.Put, "m_info/", body, ApiClientKind.Standard, CacheKeys.Subscriber(usercode), TimeSpan.FromMinutes(3), cancellationToken);
        var mapped = MediaMapper.MapSubscriberInfo(document.RootElement, _timezone.TimeZone);
        // When the response carries no usercode, the requested one is filled in and the raw JSON
        // is attached. RawJson is set only in this branch. GetRawText runs while the document is
        // still in scope of its using.
        return string.IsNullOrWhiteSpace(mapped.Usercode)
            ? mapped with { Usercode = usercode, RawJson = document.RootElement.GetRawText() }
            : mapped;
    }

    public async Task UnlinkDeviceAsync(string usercode, CancellationToken cancellationToken = default)
    {
        // The response is ignored. Because this goes straight to the transport, failures here are
        // never counted by the circuit breaker.
        await _transport.SendAsync(HttpMethod.Get, "cmd/" + Escape(usercode) + "/unlink", null, ApiClientKind.Light, cancellationToken);
    }

    public async Task<long?> GetLiveVersionAsync(CancellationToken cancellationToken = default)
    {
        using var document = await SendDocumentAsync(HttpMethod.Get, "get/livetvversion", null, ApiClientKind.Light, "live:version", TimeSpan.FromMinutes(2), cancellationToken);
        return ParseVersion(document.RootElement);
    }

    public async Task<LiveCatalog> GetLiveCatalogAsync(string usercode, string timezoneOffset, long? version, CancellationToken cancellationToken = default)
    {
        // A null or zero version asks for the latest catalog by leaving out the version segment.
        // For example, version 7 gives get/live/content/abc/-05%3A00/7.
        var path = version is null or 0
            ? "get/live/content/" + Escape(usercode) + "/" + Escape(timezoneOffset)
            : $"get/live/content/{Escape(usercode)}/{Escape(timezoneOffset)}/{version}";
        // Only a null version gets the five-minute max age; an explicit version, including 0,
        // passes no max age. The key for 0 ends in ":0", not ":latest", so it is cached separately
        // from the null case.
        using var document = await SendDocumentAsync(HttpMethod.Get, path, null, ApiClientKind.Standard, $"live:catalog:{usercode}:{timezoneOffset}:{version?.ToString() ?? "latest"}", version is null ? TimeSpan.FromMinutes(5) : null, cancellationToken);
        return MediaMapper.MapLiveCatalog(document.RootElement, BaseUri, _timezone.TimeZone);
    }

    public async Task<StreamLink> GetLiveStreamAsync(string usercode, string channelId, CancellationToken cancellationToken = default)
    {
        // Stream links pass no cache key, so every call reaches the network and is gated by the
        // breaker.
        using var document = await SendDocumentAsync(HttpMethod.Get, "get/live/lnk/" + Escape(usercode) + "/" + Escape(channelId), null, ApiClientKind.Light, null, null, cancellationToken);
        return MediaMapper.MapStreamLink(document.RootElement);
    }

    /// <summary>
    /// Makes no request and always yields null.
    /// </summary>
    public Task<StreamLink?> GetLiveDirectStreamAsync(string usercode, string channelId, CancellationToken cancellationToken = default)
        => Task.FromResult<StreamLink?>(null);

    public async Task<long?> GetVodVersionAsync(CancellationToken cancellationToken = default)
    {
        using var document = await SendDocumentAsync(HttpMethod.Get, "get/vodversion/", null, ApiClientKind.Light, "vod:version", TimeSpan.FromMinutes(2), cancellationToken);
        return ParseVersion(document.RootElement);
    }

    public async Task<CatalogPage> GetVodCatalogAsync(string usercode, long version, int limit, CancellationToken cancellationToken = default)
    {
        // Version and limit are numbers, so they are interpolated without escaping; only the
        // usercode is escaped.
        var path = $"get/entplus/v2/{Escape(usercode)}/{version}?limit={limit}";
        using var document = await SendDocumentAsync(HttpMethod.Get, path, null, ApiClientKind.Standard, $"vod:catalog:{usercode}:{version}:{limit}", null, cancellationToken);
        var sections = MediaMapper.MapSections(document.RootElement, ContentKind.Movie, BaseUri);
        // Page and HasMore are fixed at 1 and false whatever the response contains.
        return new CatalogPage(Version: version, Page: 1, HasMore: false, Sections: sections);
    }

    public async Task<CatalogPage> GetVodCategoryAsync(string usercode, long version, string contentType, int page, int limit, CancellationToken cancellationToken = default)
    {
        var path = $"get/entplus/v2/{Escape(usercode)}/{version}/category/{Escape(contentType)}?page={page}&limit={limit}";
        using var document = await SendDocumentAsync(HttpMethod.Get, path, null, ApiClientKind.Standard, $"vod:category:{usercode}:{version}:{contentType}:{page}:{limit}", null, cancellationToken);
        var sections = MediaMapper.MapSections(document.RootElement, ContentKind.Movie, BaseUri);
        var root = ApiJson.Unwrap(document.RootElement);
        var total = ApiJson.GetIntDeep(root, "total", "totalItems", "totalCount", "count");
        var totalPages = ApiJson.GetIntDeep(root, "totalPages", "pages", "total_pages");
        // An explicit true flag wins; an explicit false still falls through to the other tests.
        // With a total, for example page 2, limit 20 and total 45, 40 < 45 gives true, while page
        // 3 gives 60 < 45, false. Without a total, page is compared with totalPages. Failing both,
        // a page whose item count reaches the limit is assumed to have more.
        var hasMore = ApiJson.GetBoolDeep(root, "hasMore", "hasNext") == true || (total is int t ? page * limit < t : totalPages is int p ? page < p : sections.Sum(section => section.Items.Count) >= limit);
        return new CatalogPage(Version: version, Page: page, HasMore: hasMore, Sections: sections);
    }

    public async Task<ContentDetail> GetContentDetailAsync(string registroId, ContentKind kind, CancellationToken cancellationToken = default)
    {
        // Uses the same cache key and max age as ResolveContentTypeOrderAsync, so either call
        // warms the cache for the other.
        using var document = await SendDocumentAsync(HttpMethod.Get, "api/v3/content/" + Escape(registroId), null, ApiClientKind.V3, "content:" + registroId, TimeSpan.FromHours(6), cancellationToken);
        return MediaMapper.MapContentDetail(document.RootElement, BaseUri, kind);
    }

    public async Task<IReadOnlyList<MediaItem>> GetRelatedAsync(string registroId, int limit, CancellationToken cancellationToken = default)
    {
        using var document = await SendDocumentAsync(HttpMethod.Get, $"api/v3/content/{Escape(registroId)}/related?limit={limit}", null, ApiClientKind.V3, $"related:{registroId}:{limit}", TimeSpan.FromHours(2), cancellationToken);
        var root = ApiJson.Unwrap(document.RootElement);
        // When none of the named arrays exist, the unwrapped root itself is handed to the mapper.
        var source = ApiJson.FindArray(root, "related", "items", "results", "contents", "content") ?? root;
        return MediaMapper.MapItems(source, ContentKind.Unknown, BaseUri);
    }

    public async Task<StreamLink> GetVodStreamAsync(string registroId, string usercode, CancellationToken cancellationToken = default)
    {
        using var document = await SendDocumentAsync(HttpMethod.Get, "vod/gCmLink/" + Escape(registroId) + "/" + Escape(usercode), null, ApiClientKind.Light, null, null, cancellationToken);
        return MediaMapper.MapStreamLink(document.RootElement);
    }

    public Task ReleaseStreamAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    public async Task<SeriesDetail> GetSeriesDetailAsync(string registroId, string usercode, CancellationToken cancellationToken = default, int? contentTypeOrder = null, bool forceRefresh = false)
    {
        // A caller-supplied order is used only when positive; otherwise one extra metadata request
        // resolves it before the series call.
        var order = contentTypeOrder is > 0 ? contentTypeOrder.Value : await ResolveContentTypeOrderAsync(registroId, cancellationToken);
        // Default serialization keeps the anonymous type's property names, so the body keys are
        // "ContentTypeOrder" and "Usercode".
        var body = JsonSerializer.Serialize(new { ContentTypeOrder = order, Usercode = usercode });
        // With forceRefresh the cache key is null, so the cache is neither read nor updated by
        // this call.
        using var document = await SendDocumentAsync(
            HttpMethod.Put, "api/v3/series/detail", body, ApiClientKind.V3,
            forceRefresh ? null : "series:" + registroId + ":" + usercode, TimeSpan.FromHours(6), cancellationToken);
        return MediaMapper.MapSeriesDetail(document.RootElement, BaseUri);
    }

    private async Task<int> ResolveContentTypeOrderAsync(string registroId, CancellationToken cancellationToken)
    {
        using var meta = await SendDocumentAsync(HttpMethod.Get, "api/v3/content/" + Escape(registroId),
            null, ApiClientKind.V3, "content:" + registroId, TimeSpan.FromHours(6), cancellationToken);
        var order = ApiJson.GetIntDeep(ApiJson.Unwrap(meta.RootElement), "contentType_order", "contentTypeOrder");
        // A missing, zero or negative order stops the series request before any body is sent.
        if (order is null or <= 0)
            throw new SeltaRelApiException("La serie no tiene un identificador de catálogo válido.");
        return order.Value;
    }

    public async Task<HomeFeed> GetMostViewedAsync(string timezoneOffset, CancellationToken cancellationToken = default)
    {
        using var document = await SendDocumentAsync(HttpMethod.Get, "get/home/mostviewed/" + Escape(timezoneOffset), null, ApiClientKind.Standard, "home:mostviewed:" + timezoneOffset, TimeSpan.FromMinutes(5), cancellationToken);
        var sections = MediaMapper.MapSections(document.RootElement, ContentKind.Unknown, BaseUri);
        // The first list of the feed is always empty; all content comes back as sections.
        return new HomeFeed(Array.Empty<MediaItem>(), sections);
    }

    public async Task<IReadOnlyList<MediaItem>> GetSpotlightAsync(CancellationToken cancellationToken = default)
    {
        using var document = await SendDocumentAsync(HttpMethod.Get, "sl/ssp/home_spotlight", null, ApiClientKind.Standard, "home:spotlight", TimeSpan.FromMinutes(5), cancellationToken);
        return MediaMapper.MapSpotlight(document.RootElement, BaseUri);
    }

    public async Task SetFavoriteAsync(string registroId, string usercode, bool favorite, CancellationToken cancellationToken = default)
    {
        var verb = favorite ? "put" : "del";
        // The favourite change is carried by the "put" or "del" path segment of a GET, not by the
        // HTTP method.
        await _transport.SendAsync(HttpMethod.Get, $"vod/mylist/{verb}/{Escape(registroId)}/{Escape(usercode)}", null, ApiClientKind.Light, cancellationToken);
    }

    public async Task RemoveContinueWatchingAsync(string registroId, CancellationToken cancellationToken = default)
    {
        // The usercode comes from the session, not from a parameter, so this depends on a
        // logged-in session.
        var body = JsonSerializer.Serialize(new { contentID = registroId, usercode = SessionUsercode });
        await _transport.SendAsync(HttpMethod.Delete, "vod/contwatch", body, ApiClientKind.Standard, cancellationToken);
    }

    public async Task<SearchResponse> SearchAsync(string query, CancellationToken cancellationToken = default)
    {
        var body = JsonSerializer.Serialize(new { query, deviceId = SessionUsercode, limit = 30, includeRelated = true });
        // The cache key trims and lowercases the query, so "Drama " and "drama" share an entry,
        // while the body still sends the query as typed.
        using var document = await SendDocumentAsync(HttpMethod.Post, "api/v3/search", body, ApiClientKind.V3, "search:" + SessionUsercode + ":" + query.Trim().ToLowerInvariant(), TimeSpan.FromMinutes(10), cancellationToken);
        return MediaMapper.MapSearch(document.RootElement, BaseUri);
    }

    public async Task<IReadOnlyList<string>> SuggestAsync(string query, CancellationToken cancellationToken = default)
    {
        var body = JsonSerializer.Serialize(new { prefix = query, deviceId = SessionUsercode, limit = 10 });
        // Suggestions are never cached.
        using var document = await SendDocumentAsync(HttpMethod.Post, "api/v3/search/suggest", body, ApiClientKind.V3, null, null, cancellationToken);
        return MediaMapper.MapSuggestions(document.RootElement);
    }

    private string SessionUsercode => _session.Usercode;

    /// <summary>
    /// Prefers the transport's active endpoint; it is null only when neither that nor any
    /// configured endpoint exists.
    /// </summary>
    private Uri BaseUri => _transport.ActiveBaseUri ?? _options.BaseEndpoints.FirstOrDefault();

    private async Task<JsonDocument> SendDocumentAsync(HttpMethod method, string path, string? body, ApiClientKind kind, string? cacheKey, TimeSpan? maxAge, CancellationToken cancellationToken)
    {
        // Holds an expired cached body, kept only when offline catalog mode is on, for use as a
        // fallback further down.
        string? stale = null;
        if (cacheKey is not null)
        {
            // The first value is a body still within maxAge; the second is a copy whose age is
            // past that limit.
            var (cached, staleBody) = await _cache.ReadAsync(cacheKey, maxAge, cancellationToken);
            // A cached body that fails to parse is ignored and the request goes to the network.
            if (cached is not null && TryParse(cached) is { } cachedDoc) return cachedDoc;
            if (_settings.EnableOfflineCatalog) stale = staleBody;
        }

        // The breaker is keyed on session usercode and path; circuitKey is kept so the outcome
        // below is recorded against the same entry.
        if (!_breaker.TryEnter(SessionUsercode, path, out var circuitKey, out var retryAfter))
        {
            // With the circuit open, a parseable stale copy is served; otherwise the caller gets a
            // CircuitOpen exception carrying retryAfter.
            if (_settings.EnableOfflineCatalog && stale is not null && TryParse(stale) is { } fallback)
            {
                // The path is redacted against the usercode and subscriber code before it reaches
                // the log.
                _logger.LogWarning("Circuito abierto; se usa la copia local de {Path}", ApiLogSanitizer.RedactPath(path, _session.Usercode, _subscriberCodes.GetState().Code));
                return fallback;
            }
            throw SeltaRelApiException.CircuitOpen(retryAfter);
        }

        try
        {
            var response = await _transport.SendAsync(method, path, body, kind, cancellationToken);
            // Success is recorded as soon as the transport returns, before the body is parsed.
            _breaker.RecordSuccess(circuitKey);
            // An empty or whitespace body becomes "{}", so callers get an empty object instead of
            // a parse failure.
            var raw = string.IsNullOrWhiteSpace(response.Body) ? "{}" : response.Body;
            // The raw text is cached before parsing, so later reads get exactly what the server
            // sent.
            if (cacheKey is not null) await _cache.SetAsync(cacheKey, raw, cancellationToken);
            return JsonDocument.Parse(raw);
        }
        catch (SeltaRelApiException ex)
        {
            // The failure is recorded even when a stale copy ends up being served, so repeated
            // outages still open the circuit.
            _breaker.RecordFailure(circuitKey, ex.StatusCode);
            // Only recoverable failures get the stale copy; a 404, for instance, is rethrown even
            // when a cached body exists.
            if (_settings.EnableOfflineCatalog && stale is not null && IsRecoverable(ex))
            {
                _logger.LogWarning("Sin red; se usa la copia local de {Path} ({Reason})", ApiLogSanitizer.RedactPath(path, _session.Usercode, _subscriberCodes.GetState().Code), ex.Message);
                // If the stale body does not parse, control falls through and the original
                // exception is rethrown.
                if (TryParse(stale) is { } fallback) return fallback;
            }
            throw;
        }
    }

    private static bool IsRecoverable(SeltaRelApiException exception)
        => exception.IsNetworkError || exception.StatusCode is null or >= 500 or 408 or 425 or 429;

    private static JsonDocument? TryParse(string json)
    {
        try { return JsonDocument.Parse(json); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// ToDictionary throws on a repeated name; null values serialize as JSON null.
    /// </summary>
    private static string Body(params (string Name, string? Value)[] values)
        => JsonSerializer.Serialize(values.ToDictionary(pair => pair.Name, pair => pair.Value, StringComparer.Ordinal));

    private static long? ParseVersion(JsonElement root)
    {
        // Accepts a bare number, or a numeric string such as "42" giving 42, before searching the
        // unwrapped object for known version keys.
        if (root.ValueKind == JsonValueKind.Number && root.TryGetInt64(out var number)) return number;
        if (root.ValueKind == JsonValueKind.String && long.TryParse(root.GetString(), out var text)) return text;
        return ApiJson.GetLongDeep(ApiJson.Unwrap(root), "version", "livetvversion", "vodversion", "epgVersion", "value");
    }

    /// <summary>
    /// EscapeDataString also encodes "/", so "a/b" becomes "a%2Fb" and cannot add path segments.
    /// </summary>
    private static string Escape(string value) => Uri.EscapeDataString(value);
}
