/*
 * Sends each catalog, licensing, playback and search request to one of two implementations, chosen
 * again on every call from the user's demo-mode setting. Each public method forwards its arguments
 * unchanged to the implementation returned by the private Active property and returns that call's
 * task, so results, exceptions and cancellation come straight from the chosen backend. The only
 * shared state is the settings object, read anew each time, so switching demo mode takes effect on
 * the next call without rebuilding the router. WithFallbackAsync wraps a caller-supplied operation
 * and swaps a network failure for a substitute value.
 */
using SeltaRel.Core.Http;
using SeltaRel.Core.Models;
using SeltaRel.Core.Services;
using Microsoft.Extensions.Logging;

namespace SeltaRel.Core.Api;

/// <summary>
/// Resuelve la implementación activa en cada llamada:
/// <list type="bullet">
/// <item>Modo demo activado por el usuario → catálogo local.</item>
/// <item>Caso contrario → API remota.</item>
/// </list>
/// </summary>
public sealed class SeltaRelApiRouter : ISeltaRelApi
{
    /// <summary>
    /// Remote backend, used whenever demo mode is off.
    /// </summary>
    private readonly IRemoteSeltaRelApi _remote;
    /// <summary>
    /// Local demo implementation, used whenever demo mode is on.
    /// </summary>
    private readonly DemoSeltaRelApi _demo;
    /// <summary>
    /// Read on every call through IsDemo; its DemoMode value alone decides which backend answers.
    /// </summary>
    private readonly IAppSettings _settings;
    /// <summary>
    /// Used only by WithFallbackAsync to record network failures that were replaced by a fallback
    /// value.
    /// </summary>
    private readonly ILogger<SeltaRelApiRouter> _logger;

    /// <summary>
    /// Stores the four dependencies without checking them; both backends are held for the router's
    /// lifetime, so a mode switch only changes which one Active returns.
    /// </summary>
    public SeltaRelApiRouter(
        IRemoteSeltaRelApi remote,
        DemoSeltaRelApi demo,
        IAppSettings settings,
        ILogger<SeltaRelApiRouter> logger)
    {
        _remote = remote;
        _demo = demo;
        _settings = settings;
        _logger = logger;
    }

    /// <summary>
    /// Not cached: every read goes back to the settings, so it always reflects the current DemoMode
    /// value.
    /// </summary>
    public bool IsDemo => _settings.DemoMode;

    /// <summary>
    /// Evaluated once per forwarded call, at the moment the call starts, so a request already in
    /// flight stays on the backend it began with even if demo mode changes before it completes.
    /// Paired calls follow the mode at the time of each call; for example, a stream opened with
    /// GetVodStreamAsync while demo mode is off and released with ReleaseStreamAsync after it is
    /// switched on reaches the demo implementation.
    /// </summary>
    private ISeltaRelApi Active => IsDemo ? _demo : _remote;

    /// <summary>
    /// Like every forwarding member below, this returns the backend's task directly rather than
    /// awaiting it, so any exception surfaces when the caller awaits the returned task.
    /// </summary>
    public Task<AppVersionInfo> GetVersionAsync(bool beta, CancellationToken cancellationToken = default)
        => Active.GetVersionAsync(beta, cancellationToken);

    public Task<LicenseStatus> GetLicenseAsync(string usercode, CancellationToken cancellationToken = default)
        => Active.GetLicenseAsync(usercode, cancellationToken);

    public Task<SubscriberInfo> GetSubscriberInfoAsync(string usercode, CancellationToken cancellationToken = default)
        => Active.GetSubscriberInfoAsync(usercode, cancellationToken);

    public Task UnlinkDeviceAsync(string usercode, CancellationToken cancellationToken = default)
        => Active.UnlinkDeviceAsync(usercode, cancellationToken);

    public Task<long?> GetLiveVersionAsync(CancellationToken cancellationToken = default)
        => Active.GetLiveVersionAsync(cancellationToken);

    public Task<CollectionsResponse> GetCollectionsAsync(string kind, CancellationToken cancellationToken = default)
        => Active.GetCollectionsAsync(kind, cancellationToken);

    public Task<IReadOnlyList<MediaItem>> GetCollectionAsync(
        string kind, string type, string id, CancellationToken cancellationToken = default)
        => Active.GetCollectionAsync(kind, type, id, cancellationToken);

    public Task<IReadOnlyList<MediaItem>> GetTrendingAsync(
        string kind, string list, CancellationToken cancellationToken = default)
        => Active.GetTrendingAsync(kind, list, cancellationToken);

    public Task<IReadOnlyList<EpgProgram>> GetChannelScheduleAsync(
        string channelId, CancellationToken cancellationToken = default)
        => Active.GetChannelScheduleAsync(channelId, cancellationToken);

    public Task<LiveCatalog> GetLiveCatalogAsync(string usercode, string timezoneOffset, long? version,
        CancellationToken cancellationToken = default)
        => Active.GetLiveCatalogAsync(usercode, timezoneOffset, version, cancellationToken);

    public Task<StreamLink> GetLiveStreamAsync(
        string usercode, string channelId, CancellationToken cancellationToken = default)
        => Active.GetLiveStreamAsync(usercode, channelId, cancellationToken);

    public Task<StreamLink> GetLiveDirectStreamAsync(
        string usercode, string channelId, CancellationToken cancellationToken = default)
        => Active.GetLiveDirectStreamAsync(usercode, channelId, cancellationToken);

    public Task<long?> GetVodVersionAsync(CancellationToken cancellationToken = default)
        => Active.GetVodVersionAsync(cancellationToken);

    public Task<CatalogPage> GetVodCatalogAsync(
        string usercode, long version, int limit, CancellationToken cancellationToken = default)
        => Active.GetVodCatalogAsync(usercode, version, limit, cancellationToken);

    public Task<CatalogPage> GetVodCategoryAsync(
        string usercode, long version, string contentType, int page, int limit,
        CancellationToken cancellationToken = default)
        => Active.GetVodCategoryAsync(usercode, version, contentType, page, limit, cancellationToken);

    public Task<IReadOnlyList<VodCategoryInfo>> GetVodCategoriesAsync(
        string usercode, CancellationToken cancellationToken = default)
        => Active.GetVodCategoriesAsync(usercode, cancellationToken);

    public Task<CatalogPage> GetAllCatalogAsync(
        string usercode, int page, int limit, ContentKind? kind = null,
        CancellationToken cancellationToken = default)
        => Active.GetAllCatalogAsync(usercode, page, limit, kind, cancellationToken);

    public Task<ContentDetail> GetContentDetailAsync(
        string registroId, ContentKind kind, CancellationToken cancellationToken = default)
        => Active.GetContentDetailAsync(registroId, kind, cancellationToken);

    public Task<IReadOnlyList<MediaItem>> GetRelatedAsync(
        string registroId, int limit, CancellationToken cancellationToken = default)
        => Active.GetRelatedAsync(registroId, limit, cancellationToken);

    public Task<StreamLink> GetVodStreamAsync(
        string registroId, string usercode, CancellationToken cancellationToken = default)
        => Active.GetVodStreamAsync(registroId, usercode, cancellationToken);

    /// <summary>
    /// Takes no identifier, so it acts on whatever stream state the backend active at this moment
    /// holds.
    /// </summary>
    public Task ReleaseStreamAsync(CancellationToken cancellationToken = default)
        => Active.ReleaseStreamAsync(cancellationToken);

    /// <summary>
    /// The cancellation token comes before the optional parameters here, and the call passes them
    /// in that same order.
    /// </summary>
    public Task<SeriesDetail> GetSeriesDetailAsync(string registroId, string usercode,
        CancellationToken cancellationToken = default, int? contentTypeOrder = null,
        bool forceRefresh = false)
        => Active.GetSeriesDetailAsync(registroId, usercode, cancellationToken, contentTypeOrder, forceRefresh);

    public Task<HomeFeed> GetMostViewedAsync(string timezoneOffset, CancellationToken cancellationToken = default)
        => Active.GetMostViewedAsync(timezoneOffset, cancellationToken);

    public Task<IReadOnlyList<MediaItem>> GetSpotlightAsync(CancellationToken cancellationToken = default)
        => Active.GetSpotlightAsync(cancellationToken);

    public Task SetFavoriteAsync(string registroId, string usercode, bool favorite,
        CancellationToken cancellationToken = default)
        => Active.SetFavoriteAsync(registroId, usercode, favorite, cancellationToken);

    public Task RenewPlaybackAsync(CancellationToken cancellationToken = default)
        => Active.RenewPlaybackAsync(cancellationToken);

    public Task RemoveContinueWatchingAsync(string registroId, CancellationToken cancellationToken = default)
        => Active.RemoveContinueWatchingAsync(registroId, cancellationToken);

    public Task<SearchResponse> SearchAsync(string query, CancellationToken cancellationToken = default)
        => Active.SearchAsync(query, cancellationToken);

    public Task<IReadOnlyList<string>> SuggestAsync(string query, CancellationToken cancellationToken = default)
        => Active.SuggestAsync(query, cancellationToken);

    /// <summary>
    /// Si falla por red, devuelve el <paramref name="fallback"/> de la demo en
    /// lugar de romper la pantalla.
    /// </summary>
    public async Task<T> WithFallbackAsync<T>(
        Func<ISeltaRelApi, Task<T>> operation,
        Func<T> fallback,
        CancellationToken cancellationToken = default)
    {
        // Only failures flagged as network errors are caught; any other SeltaRelApiException, and
        // any other exception type, propagates to the caller unchanged.
        try
        {
            // The operation receives the backend active at this moment, so in demo mode it runs
            // against the demo implementation, and a network error raised there is handled the
            // same way.
            return await operation(Active);
        }
        catch (SeltaRelApiException ex) when (ex.IsNetworkError)
        {
            // The exception is logged as a warning along with its details, so a failure masked by
            // the fallback stays visible in the logs.
            _logger.LogWarning(ex, "Operación sin red; se usa el catálogo de demostración");
            // The fallback is invoked only after a network failure, so it is never computed on
            // success; an exception it throws is not caught here.
            return fallback();
        }
    }
}
