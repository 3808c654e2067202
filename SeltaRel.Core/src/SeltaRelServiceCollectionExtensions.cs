using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SeltaRel.Core.Api;
using SeltaRel.Core.Configuration;
using SeltaRel.Core.Http;
using SeltaRel.Core.Services;

namespace SeltaRel.Core;

public static class SeltaRelServiceCollectionExtensions
{
    /// <summary>
    /// Registers Core's services. The head registers its platform services first
    /// (IKeyValueStore, IFileStore, DeepLinkService, IDeviceIdentity, IDeviceEnvironment,
    /// IExternalLauncher and logging); the platform services it leaves out fall back to Core's inert ones. No bare
    /// HttpClient is registered: the clients that need one create and dispose their own.
    /// </summary>
    public static IServiceCollection AddSeltaRelCore(this IServiceCollection services, Action<SeltaRelOptions> configure, ServiceLifetime lifetime)
    {
        // The options are built and configured once, here. The same instance is registered as a
        // singleton and captured by the factories below.
        var options = new SeltaRelOptions();
        configure(options);
        services.AddSingleton(options);
        // TryAdd leaves an earlier TimeProvider registration in place, such as a test's fake
        // clock.
        services.TryAddSingleton(TimeProvider.System);

        // TryAdd only adds when the service type has no registration yet, which is why the head
        // must register its platform services before calling this.
        services.TryAddSingleton<IEventNotifier, NullEventNotifier>();
        services.TryAddSingleton<IScreenBrightness, NullScreenBrightness>();
        services.TryAddSingleton<IScreenAwake, NullScreenAwake>();
        services.TryAddSingleton<IShareService, NullShareService>();
        services.TryAddSingleton<IExternalVideoPlayer, NullExternalVideoPlayer>();
        services.TryAddSingleton<INativePlaybackService, NullNativePlaybackService>();
        services.TryAddSingleton<IAppUpdateInstaller, NullAppUpdateInstaller>();
        services.TryAddSingleton<ICalendarService, NullCalendarService>();

        // Plain Add, not TryAdd. Calling this method twice registers every service twice, and a
        // single resolve then returns the last registration.
        void Add<TService, TImplementation>() where TImplementation : TService
            => services.Add(ServiceDescriptor.Describe(typeof(TService), typeof(TImplementation), lifetime));
        void AddSelf<T>() => Add<T, T>();

        Add<IAppSettings, AppSettings>();
        AddSelf<SessionState>();
        AddSelf<AppLifecycleService>();
        AddSelf<NavigationRailState>();
        AddSelf<TimezoneService>();
        AddSelf<RecommendationService>();
        AddSelf<SubscriberCodeService>();
        AddSelf<UserProfileService>();
        // The factory builds the cache with constructor injection and applies
        // ResponseCacheMaxEntries before handing it out, so no consumer receives an unconfigured
        // cache.
        services.Add(ServiceDescriptor.Describe(typeof(ResponseCache), provider =>
        {
            var cache = ActivatorUtilities.CreateInstance<ResponseCache>(provider);
            cache.Configure(options.ResponseCacheMaxEntries);
            return cache;
        }, lifetime));
        AddSelf<ProviderCircuitBreaker>();

        AddSelf<SyncApiClient>();
        AddSelf<ProfileSessionClient>();
        AddSelf<SyncOutboxService>();
        AddSelf<AccountSessionService>();
        AddSelf<ProfileWorkspaceService>();
        AddSelf<WatchHistoryService>();
        AddSelf<FavoritesService>();
        AddSelf<WatchedService>();
        AddSelf<ChannelFavoritesService>();
        AddSelf<ChannelNumberingService>();
        AddSelf<ChannelVisibilityService>();
        AddSelf<SyncCoordinator>();
        AddSelf<PresenceReporter>();
        AddSelf<AppUpdateService>();
        AddSelf<EventReminderService>();
        AddSelf<SportsTeamFavoritesService>();
        AddSelf<ConnectionTestService>();

        AddSelf<DnsOverHttpsResolver>();
        Add<IHttpClientProvider, HttpClientProvider>();
        Add<IApiTransport, ApiTransport>();
        AddSelf<ImageCacheService>();

        AddSelf<DemoSeltaRelApi>();
        // The branch runs at resolve time but reads options that configure already fixed, so every
        // resolution picks the same implementation.
        services.Add(ServiceDescriptor.Describe(typeof(IRemoteSeltaRelApi), provider => options.ProviderMode == ProviderRouting.Sync
            ? ActivatorUtilities.CreateInstance<SyncProviderApiClient>(provider)
            : ActivatorUtilities.CreateInstance<SeltaRelApiClient>(provider), lifetime));
        AddSelf<SeltaRelApiRouter>();
        // ISeltaRelApi forwards to the router's registration. Under Singleton or Scoped lifetimes,
        // both service types give the same object within a scope.
        services.Add(ServiceDescriptor.Describe(typeof(ISeltaRelApi), provider => provider.GetRequiredService<SeltaRelApiRouter>(), lifetime));

        AddSelf<CatalogService>();
        AddSelf<UnifiedSearchService>();
        AddSelf<SportsEventsService>();
        AddSelf<BootstrapService>();
        return services;
    }
}
