/*
 * Maps the app's remote API interface onto the sync server's provider and playback endpoints over
 * HTTP. Most public calls build a path with escaped query values and go through SendAsync or
 * SendVoidAsync into SendCoreAsync. SendCoreAsync sends through the shared sync client, refreshes
 * the token and retries once on a 409 whose code is session_required, and turns transport failures
 * and non-2xx replies into SeltaRelApiException. ReadJsonAsync then deserializes the body with one
 * shared set of JSON options, rejecting empty and malformed payloads. The live catalog is the only
 * stateful call: it keeps the last catalog and its ETag for one timezone offset under a lock, so a
 * 304 reply can reuse them.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using SeltaRel.Core.Configuration;
using SeltaRel.Core.Http;
using SeltaRel.Core.Models;
using SeltaRel.Core.Services;
using Microsoft.Extensions.Logging;

namespace SeltaRel.Core.Api;

/// <summary>
/// Implementación de <see cref="ISeltaRelApi"/> sobre la <c>SyncApi</c> para <c>provider=sync</c>.
/// Usa los endpoints <c>/api/provider/*</c> y <c>/api/play/*</c>.
/// </summary>
public sealed class SyncProviderApiClient : IRemoteSeltaRelApi
{
    /// <summary>
    /// Built once and shared by every deserialization in this class, so all endpoints read enums
    /// and property names the same way.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();
    private readonly SyncApiClient _sync;
    private readonly TimezoneService _timezone;
    private readonly SeltaRelOptions _options;
    private readonly ILogger<SyncProviderApiClient> _logger;

    public SyncProviderApiClient(
        SyncApiClient sync,
        TimezoneService timezone,
        SeltaRelOptions options,
        ILogger<SyncProviderApiClient> logger)
    {
        _sync = sync;
        _timezone = timezone;
        _options = options;
        _logger = logger;
    }

    public Task<AppVersionInfo> GetVersionAsync(bool beta, CancellationToken cancellationToken = default) =>
        SendAsync<AppVersionInfo>(HttpMethod.Get, $"/api/provider/version?beta={(beta ? "true" : "false")}", null, cancellationToken);

    public Task<LicenseStatus> GetLicenseAsync(string usercode, CancellationToken cancellationToken = default) =>
        SendAsync<LicenseStatus>(HttpMethod.Get, "/api/provider/license", null, cancellationToken);

    /// <summary>
    /// The offset label is escaped because it can contain characters such as '+' or ':', which
    /// would otherwise be misread in the query string.
    /// </summary>
    public Task<SubscriberInfo> GetSubscriberInfoAsync(string usercode, CancellationToken cancellationToken = default) =>
        SendAsync<SubscriberInfo>(
            HttpMethod.Get,
            "/api/provider/subscriber?timezoneOffset=" + Uri.EscapeDataString(_timezone.OffsetLabel),
            null,
            cancellationToken);

    public async Task UnlinkDeviceAsync(string usercode, CancellationToken cancellationToken = default)
    {
        await SendVoidAsync(HttpMethod.Post, "/api/provider/unlink", null, cancellationToken);
    }

    public async Task<long?> GetLiveVersionAsync(CancellationToken cancellationToken = default)
    {
        var payload = await SendAsync<VersionResponse>(HttpMethod.Get, "/api/provider/version/live", null, cancellationToken);
        return payload.Version;
    }

    public async Task<CollectionsResponse> GetCollectionsAsync(string kind, CancellationToken cancellationToken = default)
    {
        var payload = await SendAsync<CollectionsResponse>(
            HttpMethod.Get,
            "/api/provider/collections?kind=" + Uri.EscapeDataString(kind),
            null,
            cancellationToken);
        return payload ?? CollectionsResponse.Empty;
    }

    public async Task<IReadOnlyList<MediaItem>> GetCollectionAsync(
        string kind,
        string type,
        string id,
        CancellationToken cancellationToken = default)
    {
        var payload = await SendAsync<List<MediaItem>>(
            HttpMethod.Get,
            $"/api/provider/collection?kind={Uri.EscapeDataString(kind)}&type={Uri.EscapeDataString(type)}&id={Uri.EscapeDataString(id)}",
            null,
            cancellationToken);
        return payload ?? [];
    }

    public async Task<IReadOnlyList<MediaItem>> GetTrendingAsync(string kind, string list, CancellationToken cancellationToken = default)
    {
        var payload = await SendAsync<TrendingResponse>(
            HttpMethod.Get,
            "/api/provider/trending?kind=" + Uri.EscapeDataString(kind) + "&list=" + Uri.EscapeDataString(list),
            null,
            cancellationToken);
        return payload?.Items ?? [];
    }

    public async Task<IReadOnlyList<EpgProgram>> GetChannelScheduleAsync(string channelId, CancellationToken cancellationToken = default)
    {
        var payload = await SendAsync<List<EpgProgram>>(
            HttpMethod.Get,
            "/api/provider/live/schedule?id=" + Uri.EscapeDataString(channelId),
            null,
            cancellationToken);
        return payload;
    }

    /// <summary>
    /// Guards _liveCache only; the lock is held just to read or replace the tuple and never across
    /// an await.
    /// </summary>
    private readonly object _liveCacheGate = new();
    /// <summary>
    /// Holds a single entry: the timezone offset it was fetched for, the server's ETag and the
    /// parsed catalog. It is null until the first response that carries an ETag.
    /// </summary>
    private (string Offset, string ETag, LiveCatalog Catalog)? _liveCache;

    public Task<LiveCatalog> GetLiveCatalogAsync(
        string usercode,
        string timezoneOffset,
        long? version,
        CancellationToken cancellationToken = default)
    {
        var path = "/api/provider/live/catalog?timezoneOffset=" + Uri.EscapeDataString(timezoneOffset);
        // The version is appended only when given, so a null version asks for the catalog without
        // pinning it.
        if (version is not null) path += $"&version={version.Value}";
        return GetLiveCatalogWithETagAsync(path, timezoneOffset, cancellationToken);
    }

    /// <summary>
    /// The cache is keyed by offset alone, so two paths that differ only in version share one
    /// entry. For example, a catalog cached for "+02:00" is offered again for a request with a
    /// different version, and the server's ETag decides whether it still applies.
    /// </summary>
    private async Task<LiveCatalog> GetLiveCatalogWithETagAsync(string path, string timezoneOffset, CancellationToken cancellationToken)
    {
        (string Offset, string ETag, LiveCatalog Catalog)? cached;
        lock (_liveCacheGate)
        {
            // A snapshot is taken under the lock, so a concurrent update after this point does not
            // change which ETag this request sends.
            cached = _liveCache is { Offset: var off } c && string.Equals(off, timezoneOffset, StringComparison.Ordinal) ? c : null;
        }

        using var response = await SendCoreAsync(HttpMethod.Get, path, null, cancellationToken, cached?.ETag);

        if (response.StatusCode == HttpStatusCode.NotModified && cached is not null)
        {
            return cached.Value.Catalog;
        }

        // A 304 with nothing cached means there is no catalog to return, so the request is
        // repeated without If-None-Match. The refetched catalog is returned without being stored
        // in the cache.
        if (response.StatusCode == HttpStatusCode.NotModified)
        {
            // 304 sin caché en memoria: no hay cuerpo que deserializar.
            // Reintenta sin ETag para obtener el catálogo completo.
            using var refetched = await SendCoreAsync(HttpMethod.Get, path, null, cancellationToken, null);
            return await ReadJsonAsync<LiveCatalog>(refetched, path, cancellationToken);
        }

        var catalog = await ReadJsonAsync<LiveCatalog>(response, path, cancellationToken);
        var etag = response.Headers.ETag?.ToString();
        lock (_liveCacheGate)
        {
            // A response without an ETag clears the cache instead of keeping an entry that could
            // never be revalidated.
            _liveCache = string.IsNullOrWhiteSpace(etag) ? null : (timezoneOffset, etag, catalog);
        }

        return catalog;
    }

    public async Task<StreamLink> GetLiveStreamAsync(string usercode, string channelId, CancellationToken cancellationToken = default)
    {
        var ticket = await SendAsync<PlaybackTicket>(
            HttpMethod.Post,
            "/api/play/live/" + Uri.EscapeDataString(channelId),
            null,
            cancellationToken);
        return ToStreamLink(ticket);
    }

    /// <summary>
    /// Treats only a 409 whose error code is profile_playing or account_connection_limit as a
    /// playback-limit refusal. A 409 with any other code, or with no code, returns false.
    /// </summary>
    public static bool IsPlaybackLimitDenial(SeltaRelApiException exception) =>
        exception.StatusCode == (int)HttpStatusCode.Conflict &&
        exception.Code is "profile_playing" or "account_connection_limit";

    public async Task<long?> GetVodVersionAsync(CancellationToken cancellationToken = default)
    {
        var payload = await SendAsync<VersionResponse>(HttpMethod.Get, "/api/provider/version/vod", null, cancellationToken);
        return payload.Version;
    }

    public Task<CatalogPage> GetVodCatalogAsync(string usercode, long version, int limit, CancellationToken cancellationToken = default) =>
        SendAsync<CatalogPage>(HttpMethod.Get, $"/api/provider/vod/catalog?version={version}&limit={limit}", null, cancellationToken);

    public Task<CatalogPage> GetVodCategoryAsync(string usercode, long version, string contentType, int page, int limit, CancellationToken cancellationToken = default) =>
        SendAsync<CatalogPage>(HttpMethod.Get, $"/api/provider/vod/category?version={version}&contentType={Uri.EscapeDataString(contentType)}&page={page}&limit={limit}", null, cancellationToken);

    public Task<IReadOnlyList<VodCategoryInfo>> GetVodCategoriesAsync(string usercode, CancellationToken cancellationToken = default) =>
        SendAsync<IReadOnlyList<VodCategoryInfo>>(HttpMethod.Get, "/api/provider/vod/categories", null, cancellationToken);

    public Task<CatalogPage> GetAllCatalogAsync(string usercode, int page, int limit, ContentKind? kind = null, CancellationToken cancellationToken = default)
    {
        // Movie adds kind=movies and Series adds kind=series. A null kind or any other value sends
        // no kind filter, so the server receives an unfiltered page request.
        var kindParam = kind switch { ContentKind.Movie => "&kind=movies", ContentKind.Series => "&kind=series", _ => string.Empty };
        return SendAsync<CatalogPage>(HttpMethod.Get, $"/api/provider/vod/all?page={page}&limit={limit}{kindParam}", null, cancellationToken);
    }

    /// <summary>
    /// The content kind is sent as the enum's integer value, not as its name.
    /// </summary>
    public Task<ContentDetail> GetContentDetailAsync(string registroId, ContentKind kind, CancellationToken cancellationToken = default) =>
        SendAsync<ContentDetail>(HttpMethod.Get, $"/api/provider/content/{Uri.EscapeDataString(registroId)}?kind={(int)kind}", null, cancellationToken);

    public async Task<IReadOnlyList<MediaItem>> GetRelatedAsync(string registroId, int limit, CancellationToken cancellationToken = default)
    {
        var payload = await SendAsync<List<MediaItem>>(
            HttpMethod.Get,
            $"/api/provider/content/{Uri.EscapeDataString(registroId)}/related?limit={limit}",
            null,
            cancellationToken);
        return payload;
    }

    /// <summary>
    /// The sync server hands out live links only as leased playback tickets (GetLiveStreamAsync),
    /// so there is no lease-free direct link to prefetch: null, as for the direct API client.
    /// </summary>
    public Task<StreamLink?> GetLiveDirectStreamAsync(string usercode, string channelId, CancellationToken cancellationToken = default)
        => Task.FromResult<StreamLink?>(null);

    public async Task<StreamLink> GetVodStreamAsync(string registroId, string usercode, CancellationToken cancellationToken = default)
    {
        var path = "/api/play/vod/" + Uri.EscapeDataString(registroId);
        // With the raw option set, the ticket is requested with hls=false; otherwise the server's
        // default format applies.
        if (_options.RequestRawVodStreams)
        {
            path += "?hls=false";
        }

        var ticket = await SendAsync<PlaybackTicket>(
            HttpMethod.Post,
            path,
            null,
            cancellationToken);
        return ToStreamLink(ticket);
    }

    public Task ReleaseStreamAsync(CancellationToken cancellationToken = default) =>
        SendVoidAsync(HttpMethod.Post, "/api/play/release", null, cancellationToken);

    public Task<SeriesDetail?> GetSeriesDetailAsync(string registroId, string usercode, CancellationToken cancellationToken = default, int? contentTypeOrder = null, bool forceRefresh = false)
    {
        var qs = new List<string>();
        // Only a positive order is sent. For example, contentTypeOrder 2 with forceRefresh gives
        // "?contentTypeOrder=2&refresh=true". Null or 0 without refresh gives a bare path with no
        // '?'.
        if (contentTypeOrder.HasValue && contentTypeOrder.Value > 0) qs.Add($"contentTypeOrder={contentTypeOrder.Value}");
        if (forceRefresh) qs.Add("refresh=true");
        var path = "/api/provider/series/" + Uri.EscapeDataString(registroId) + (qs.Count > 0 ? "?" + string.Join("&", qs) : string.Empty);
        return SendAsync<SeriesDetail?>(HttpMethod.Get, path, null, cancellationToken);
    }

    public Task<HomeFeed> GetMostViewedAsync(string timezoneOffset, CancellationToken cancellationToken = default) =>
        SendAsync<HomeFeed>(HttpMethod.Get, "/api/provider/home/mostviewed?timezoneOffset=" + Uri.EscapeDataString(timezoneOffset), null, cancellationToken);

    public async Task<IReadOnlyList<MediaItem>> GetSpotlightAsync(CancellationToken cancellationToken = default)
    {
        return await SendAsync<List<MediaItem>>(HttpMethod.Get, "/api/provider/home/spotlight", null, cancellationToken);
    }

    public Task SetFavoriteAsync(string registroId, string usercode, bool favorite, CancellationToken cancellationToken = default) =>
        SendVoidAsync(
            HttpMethod.Post,
            "/api/provider/favorites/" + Uri.EscapeDataString(registroId) + "?favorite=" + (favorite ? "true" : "false"),
            null,
            cancellationToken);

    public Task RenewPlaybackAsync(CancellationToken cancellationToken = default) =>
        SendVoidAsync(HttpMethod.Post, "/api/play/renew", null, cancellationToken);

    public Task RemoveContinueWatchingAsync(string registroId, CancellationToken cancellationToken = default) =>
        SendVoidAsync(HttpMethod.Delete, "/api/provider/continue-watching/" + Uri.EscapeDataString(registroId), null, cancellationToken);

    public Task<SearchResponse> SearchAsync(string query, CancellationToken cancellationToken = default) =>
        SendAsync<SearchResponse>(HttpMethod.Get, "/api/provider/search?q=" + Uri.EscapeDataString(query), null, cancellationToken);

    public async Task<IReadOnlyList<string>> SuggestAsync(string query, CancellationToken cancellationToken = default)
    {
        return await SendAsync<List<string>>(HttpMethod.Get, "/api/provider/search/suggest?q=" + Uri.EscapeDataString(query), null, cancellationToken);
    }

    /// <summary>
    /// Disposes the response once the JSON has been read, so callers receive only the deserialized
    /// value.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        using var response = await SendCoreAsync(method, path, body, cancellationToken);
        return await ReadJsonAsync<T>(response, path, cancellationToken);
    }

    private async Task<T> ReadJsonAsync<T>(HttpResponseMessage response, string path, CancellationToken cancellationToken)
    {
        // A 204 has no body to parse, so it fails as an empty response instead of reaching the
        // deserializer.
        if (response.StatusCode == HttpStatusCode.NoContent)
        {
            throw new SeltaRelApiException("El servicio devolvió una respuesta vacía.", (int)response.StatusCode, Endpoint(path));
        }

        try
        {
            var payload = await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken);
            // A body that is the JSON literal null also counts as empty and throws. For a
            // successful read, the result is therefore never null.
            return payload ?? throw new SeltaRelApiException("El servicio devolvió una respuesta vacía.", (int)response.StatusCode, Endpoint(path));
        }
        catch (JsonException exception)
        {
            // Malformed JSON keeps the response's status code and the JsonException as the inner
            // exception, so a 200 with a broken body can be told apart from a server refusal.
            throw new SeltaRelApiException("El servicio devolvió una respuesta no válida.", (int)response.StatusCode, Endpoint(path), false, exception);
        }
    }

    /// <summary>
    /// The body is ignored and the response is disposed at once. Failures still surface, because
    /// SendCoreAsync throws before returning.
    /// </summary>
    private async Task SendVoidAsync(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        using var _ = await SendCoreAsync(method, path, body, cancellationToken);
    }

    private async Task<HttpResponseMessage> SendCoreAsync(HttpMethod method, string path, object? body, CancellationToken cancellationToken, string? ifNoneMatch = null)
    {
        HttpResponseMessage response;
        try
        {
            // ifNoneMatch is forwarded on both the first attempt and the retry, so a retried
            // live-catalog request can still receive a 304.
            response = await _sync.SendAuthorizedAsync(method, path, body, cancellationToken, ifNoneMatch);

            // Un CONFLICT con session_required: refresca el token y reintenta una vez.
            if (response.StatusCode == HttpStatusCode.Conflict &&
                ReadCode(await SafePeekAsync(response, cancellationToken)) == "session_required")
            {
                // The first response is disposed before the retry replaces it. Its body was
                // already buffered by SafePeekAsync only to read the code.
                response.Dispose();
                await _sync.RefreshAccessTokenAsync(cancellationToken);
                // The retry is not checked again for session_required. A second 409 falls through
                // to the generic error handling below, which limits the refresh to one attempt per
                // call.
                response = await _sync.SendAuthorizedAsync(method, path, body, cancellationToken, ifNoneMatch);
            }
        }
        catch (HttpRequestException exception)
        {
            // Transport failures, such as DNS or connection errors, are wrapped as network errors
            // carrying the absolute endpoint when it can be built.
            throw SeltaRelApiException.Network(Endpoint(path), exception);
        }
        catch (InvalidOperationException exception)
        {
            // Any InvalidOperationException raised while sending or refreshing is reported as a
            // 503 with the "accounts service not configured" message.
            throw new SeltaRelApiException("El servicio de cuentas no está configurado en este dispositivo.", (int)HttpStatusCode.ServiceUnavailable, Endpoint(path), false, exception);
        }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            // A TaskCanceledException while the caller's token is still active is treated as a
            // timeout and becomes a 408. If the caller cancelled, the exception passes through
            // unchanged.
            throw new SeltaRelApiException("El servicio tardó demasiado en responder.", (int)HttpStatusCode.RequestTimeout, Endpoint(path), false, exception);
        }

        // A 304 counts as success here, so the ETag path gets the response back. All other non-2xx
        // responses are turned into SeltaRelApiException after the response is disposed.
        if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.NotModified)
        {
            // In the 409 path this is a second read of the body, which works because SafePeekAsync
            // buffered it.
            var detail = await SafeReadAsync(response, cancellationToken);
            _logger.LogWarning("SyncApi rechazó {Method} {Path}: HTTP {Status}", method, path, (int)response.StatusCode);
            // The message is the first 300 characters of the body, or "HTTP <status>" when the
            // body is blank. The error code is parsed from that shortened text, so a JSON body
            // longer than 300 characters fails to parse and the exception carries no code.
            var exception = new SeltaRelApiException(string.IsNullOrWhiteSpace(detail) ? $"HTTP {(int)response.StatusCode}" : detail, (int)response.StatusCode, Endpoint(path), false, null, false, ReadCode(detail));
            response.Dispose();
            throw exception;
        }

        return response;
    }

    /// <summary>
    /// A ticket without a URL becomes a 404-style link with an explanatory message instead of an
    /// exception; a ticket with a URL becomes a 200.
    /// </summary>
    private static StreamLink ToStreamLink(PlaybackTicket ticket) =>
        new(
            ticket.Url,
            ticket.Format,
            StatusCode: ticket.Url is null ? 404 : 200,
            Message: ticket.Url is null ? "El contenido no tiene un enlace de reproducción disponible." : null);

    /// <summary>
    /// Trailing slashes on the base are removed, so a base ending in "/" joined with
    /// "/api/play/release" has a single slash between them. A null base leaves only the relative
    /// path, which is not absolute, so the result is null.
    /// </summary>
    private Uri? Endpoint(string path) =>
        Uri.TryCreate((_sync.BaseUrl ?? string.Empty).TrimEnd('/') + path, UriKind.Absolute, out var uri) ? uri : null;

    /// <summary>
    /// Never throws: a failed read returns null, and the caller then falls back to the status code
    /// as the message.
    /// </summary>
    private static async Task<string?> SafeReadAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            // The text is cut to 300 characters, so a large error page does not end up in the
            // exception message.
            return content.Length <= 300 ? content : content[..300];
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Starts from the web defaults, which read camelCase property names case-insensitively. Enums
    /// are accepted either as camelCase strings or as raw integers.
    /// </summary>
    private static JsonSerializerOptions CreateJsonOptions() => new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) }
    };

    // Lee el campo "code" de un cuerpo de error JSON.
    internal static string? ReadCode(string? detail)
    {
        // Bodies that do not start with '{' after leading whitespace are skipped without parsing,
        // so plain-text or HTML error pages return null cheaply.
        if (string.IsNullOrWhiteSpace(detail) || !detail.TrimStart().StartsWith('{')) return null;
        try
        {
            using var document = JsonDocument.Parse(detail);
            // Only a string-valued "code" property counts. A numeric code, or a code nested deeper
            // in the object, yields null.
            return document.RootElement.TryGetProperty("code", out var code) && code.ValueKind == JsonValueKind.String
                ? code.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // Vuelca el cuerpo al buffer y lo lee sin dispose: quien llama decide si dispone la respuesta.
    private static async Task<string?> SafePeekAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // Buffering first lets the same content be read again later; without it, the later
        // SafeReadAsync on this response might find the stream already consumed.
        try
        {
            await response.Content.LoadIntoBufferAsync(ct);
            return await response.Content.ReadAsStringAsync(ct);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>
    /// Items may be null in the payload; GetTrendingAsync turns a null list into an empty one.
    /// </summary>
    private sealed record TrendingResponse(bool Configured, List<MediaItem>? Items);

    /// <summary>
    /// Version is nullable, so the live and VOD version calls can return null when the server sends
    /// no version.
    /// </summary>
    public sealed record VersionResponse(long? Version);
}
