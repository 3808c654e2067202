using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SeltaRel.Core.Models;

namespace SeltaRel.Core.Api;

/// <summary>
/// High-level client for the service API. All methods are cancellable.
/// </summary>
public interface ISeltaRelApi
{
    /// <summary>
    /// The members from here to SuggestAsync have no default body, so every implementation, test
    /// doubles included, must supply them. New members that doubles should not have to stub belong
    /// further down with an empty default.
    /// </summary>
    Task<AppVersionInfo> GetVersionAsync(bool beta, CancellationToken cancellationToken = default);
    Task<LicenseStatus> GetLicenseAsync(string usercode, CancellationToken cancellationToken = default);
    Task<SubscriberInfo> GetSubscriberInfoAsync(string usercode, CancellationToken cancellationToken = default);
    Task UnlinkDeviceAsync(string usercode, CancellationToken cancellationToken = default);

    /// <summary>
    /// The nullable result matches the version parameter of GetLiveCatalogAsync, so it can be
    /// passed through unchanged, null included.
    /// </summary>
    Task<long?> GetLiveVersionAsync(CancellationToken cancellationToken = default);
    Task<LiveCatalog> GetLiveCatalogAsync(string usercode, string timezoneOffset, long? version, CancellationToken cancellationToken = default);
    /// <summary>
    /// Both live stream lookups share one signature, so which one runs is chosen by the method
    /// called, not by an argument.
    /// </summary>
    Task<StreamLink> GetLiveStreamAsync(string usercode, string channelId, CancellationToken cancellationToken = default);
    Task<StreamLink> GetLiveDirectStreamAsync(string usercode, string channelId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the live pair, both VOD catalog calls take a non-null version, so a caller must deal
    /// with a null result here before fetching a VOD catalog or category page.
    /// </summary>
    Task<long?> GetVodVersionAsync(CancellationToken cancellationToken = default);
    Task<CatalogPage> GetVodCatalogAsync(string usercode, long version, int limit, CancellationToken cancellationToken = default);
    Task<CatalogPage> GetVodCategoryAsync(string usercode, long version, string contentType, int page, int limit, CancellationToken cancellationToken = default);
    /// <summary>
    /// Detail document used by the detail page.
    /// </summary>
    Task<ContentDetail> GetContentDetailAsync(string registroId, ContentKind kind, CancellationToken cancellationToken = default);
    /// <summary>
    /// Related titles for the detail page carousel.
    /// </summary>
    Task<IReadOnlyList<MediaItem>> GetRelatedAsync(string registroId, int limit, CancellationToken cancellationToken = default);
    /// <summary>
    /// Resolves a VOD title's stream.
    /// </summary>
    Task<StreamLink> GetVodStreamAsync(string registroId, string usercode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Ends the current playback session.
    /// </summary>
    Task ReleaseStreamAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Season/episode listing for a series, optionally pinned to a content-type order.
    /// Pass <paramref name="forceRefresh"/> to refetch.
    /// </summary>
    Task<SeriesDetail> GetSeriesDetailAsync(string registroId, string usercode, CancellationToken cancellationToken = default, int? contentTypeOrder = null, bool forceRefresh = false);

    /// <summary>
    /// Unlike the other home and catalog calls, this takes no usercode, only the timezone offset,
    /// and returns a whole feed rather than a flat list.
    /// </summary>
    Task<HomeFeed> GetMostViewedAsync(string timezoneOffset, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<MediaItem>> GetSpotlightAsync(CancellationToken cancellationToken = default);

    /// <summary>Adds or removes a title from the remote favorites list.</summary>
    Task SetFavoriteAsync(string registroId, string usercode, bool favorite, CancellationToken cancellationToken = default);
    /// <summary>
    /// Removes a title from continue-watching.
    /// </summary>
    Task RemoveContinueWatchingAsync(string registroId, CancellationToken cancellationToken = default);

    Task<SearchResponse> SearchAsync(string query, CancellationToken cancellationToken = default);
    /// <summary>
    /// Suggestions are plain strings, the same type SearchAsync takes as its query.
    /// </summary>
    Task<IReadOnlyList<string>> SuggestAsync(string query, CancellationToken cancellationToken = default);

    // Kept on the interface as default implementations so test doubles do not break.

    /// <summary>Content categories.</summary>
    public Task<IReadOnlyList<VodCategoryInfo>> GetVodCategoriesAsync(string usercode, CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<VodCategoryInfo>>(System.Array.Empty<VodCategoryInfo>());

    /// <summary>
    /// Catalog page, optionally filtered by content kind.
    /// </summary>
    public Task<CatalogPage> GetAllCatalogAsync(string usercode, int page, int limit, ContentKind? kind = null, CancellationToken cancellationToken = default)
        => Task.FromResult(CatalogPage.Empty);

    /// <summary>
    /// Renews the current playback session.
    /// </summary>
    public Task RenewPlaybackAsync(CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    // Live EPG / collections / trending. All default-implemented and return empty so that
    // test doubles that only stub the core surface keep compiling.

    /// <summary>Programmes for a live channel.</summary>
    public Task<IReadOnlyList<EpgProgram>> GetChannelScheduleAsync(string channelId, CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<EpgProgram>>(System.Array.Empty<EpgProgram>());

    /// <summary>Collection facet lists.</summary>
    public Task<CollectionsResponse> GetCollectionsAsync(string kind, CancellationToken cancellationToken = default)
        => Task.FromResult(CollectionsResponse.Empty);

    /// <summary>Items of one collection facet, addressed by its type/id pair.</summary>
    public Task<IReadOnlyList<MediaItem>> GetCollectionAsync(string kind, string type, string id, CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<MediaItem>>(System.Array.Empty<MediaItem>());

    /// <summary>
    /// Trending list selected by <paramref name="list"/>.
    /// </summary>
    public Task<IReadOnlyList<MediaItem>> GetTrendingAsync(string kind, string list, CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<MediaItem>>(System.Array.Empty<MediaItem>());
}
