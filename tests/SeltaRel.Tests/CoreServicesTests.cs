/*
 * Checks the core services one area at a time: that AddSeltaRelCore resolves every service the
 * pages and app take, the sports and kids catalogue rules, team favourites with and without a sync
 * server, the connection-test summary, the DNS-over-HTTPS resolver and the API transport. Network
 * tests stand up LoopbackServer instances whose handlers assert on each request and answer with
 * canned replies, so no outside host is involved. The helpers at the end build the resolver and
 * HTTP clients from SeltaRelOptions and write DNS wire-format answers by hand.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SeltaRel.Core;
using SeltaRel.Core.Api;
using SeltaRel.Core.Configuration;
using SeltaRel.Core.Http;
using SeltaRel.Core.Models;
using SeltaRel.Core.Services;
using Xunit;

namespace SeltaRel.Tests;

public class CoreServicesTests
{
    // ---------- AddSeltaRelCore ----------

    [Fact]
    public async Task AddSeltaRelCore_ResolvesWhatPagesAndAppTake()
    {
        // Each run gets its own temporary folder, so the data and cache stores start empty.
        var services = new ServiceCollection();
        var root = Directory.CreateTempSubdirectory("seltarel-di").FullName;
        // The calendar object is kept so the test can later check that the container returns this
        // exact instance.
        var calendar = new TestCalendar();
        // What a head registers before the call (MauiProgram order), logging included.
        services.AddSingleton(typeof(ILogger<>), typeof(NullLogger<>));
        services.AddSingleton<IKeyValueStore>(new MemoryStore());
        services.AddSingleton<IFileStore>(new DirectoryFileStore(Path.Combine(root, "data"), Path.Combine(root, "cache")));
        services.AddSingleton<DeepLinkService>();
        // One TestDevice object is registered under both device interfaces, so both resolve to the
        // same instance.
        var device = new TestDevice();
        services.AddSingleton<IDeviceIdentity>(device);
        services.AddSingleton<IDeviceEnvironment>(device);
        services.AddSingleton<IExternalLauncher, TestLauncher>();
        services.AddSingleton<ICalendarService>(calendar);
        services.AddSeltaRelCore(options =>
        {
            // A loopback address; the test only resolves services and sends no request of its own.
            options.SyncApiBaseUrl = "http://127.0.0.1:9/";
            // With this routing mode the test expects IRemoteSeltaRelApi to be
            // SyncProviderApiClient.
            options.ProviderMode = ProviderRouting.BackendDistributed;
        }, ServiceLifetime.Singleton);

        // ValidateOnBuild makes BuildServiceProvider throw if any registration cannot be built
        // from what is registered, and ValidateScopes rejects scoped services taken from the root
        // provider.
        await using var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });
        Type[] needed =
        [
            // SeltaRel.App
            typeof(BootstrapService), typeof(AppLifecycleService), typeof(ProfileSessionClient), typeof(SyncCoordinator),
            typeof(AppUpdateService), typeof(IAppUpdateInstaller), typeof(IDeviceEnvironment), typeof(IAppSettings), typeof(SeltaRelOptions),
            // SeltaRel.Shared pages and components
            typeof(SessionState), typeof(SyncApiClient), typeof(CatalogService), typeof(ProfileWorkspaceService), typeof(UserProfileService),
            typeof(WatchHistoryService), typeof(FavoritesService), typeof(SportsEventsService), typeof(IExternalLauncher), typeof(WatchedService),
            typeof(NavigationRailState), typeof(AccountSessionService), typeof(TimezoneService), typeof(SyncOutboxService),
            typeof(ImageCacheService), typeof(IKeyValueStore), typeof(EventReminderService), typeof(SportsTeamFavoritesService),
            typeof(UnifiedSearchService), typeof(PresenceReporter), typeof(ISeltaRelApi), typeof(IScreenBrightness), typeof(IShareService),
            typeof(ICalendarService), typeof(IApiTransport), typeof(DnsOverHttpsResolver), typeof(DeepLinkService),
            typeof(ConnectionTestService), typeof(ChannelVisibilityService),
        ];
        // GetRequiredService throws for a missing type, so the loop fails at the first service
        // nobody registered.
        foreach (var type in needed)
            Assert.NotNull(provider.GetRequiredService(type));

        Assert.IsType<SeltaRelApiRouter>(provider.GetRequiredService<ISeltaRelApi>());
        Assert.IsType<SyncProviderApiClient>(provider.GetRequiredService<IRemoteSeltaRelApi>());
        // The head's registration wins: the container hands back the calendar registered before
        // AddSeltaRelCore.
        Assert.Same(calendar, provider.GetRequiredService<ICalendarService>());
        // In this setup the update installer reports that installing is not supported.
        Assert.False(provider.GetRequiredService<IAppUpdateInstaller>().IsSupported);
        Assert.Same(provider.GetRequiredService<SessionState>(), provider.GetRequiredService<SessionState>());
        // GetService returns null, so no bare HttpClient is registered in the container.
        Assert.Null(provider.GetService<HttpClient>());
    }

    // ---------- Sports and kids rules of the catalogue ----------

    [Fact]
    public void SportsRecognition_MatchesWholeWordsAndTheirLongerForms()
    {
        // The channel name carries no sports hint here, so the match must come from the programme
        // title alone.
        var channel = new LiveChannel(new MediaItem { Id = "c1", Title = "Canal 7", Kind = ContentKind.Channel }, []);
        Assert.True(SportsEventMatcher.IsSports(channel, new EpgProgram("NCAA Football: Alabama vs Auburn", null, null)));
        var sportsChannel = new LiveChannel(new MediaItem { Id = "c2", Title = "Fox Sports", Kind = ContentKind.Channel }, []);
        // Here the reverse holds: the title has no sports word, and the channel name "Fox Sports"
        // decides.
        Assert.True(SportsEventMatcher.IsSports(sportsChannel, new EpgProgram("América vs Chivas", null, null)));
        // "serie" alone does not make an item sports, while "Serie A" in a section name does.
        Assert.False(SportsContentFilter.IsSportsItem(new MediaItem { Id = "s1", Title = "La serie animada", Kind = ContentKind.Series }));
        Assert.True(SportsContentFilter.IsSportsSection("Serie A en vivo"));
    }

    [Fact]
    public void KidsPolicy_TvY7IsForSevenAndUp()
    {
        var show = new MediaItem { Id = "k1", Title = "Dibujos", Kind = ContentKind.Series, Rating = "TV-Y7" };
        // A TV-Y7 show is refused to a kids profile capped at 3 and allowed at 7.
        Assert.False(KidsContentPolicy.IsAllowed(show, 3));
        Assert.True(KidsContentPolicy.IsAllowed(show, 7));
    }

    // ---------- SportsTeamFavoritesService ----------

    [Fact]
    public void TeamNames_NormalizeToOneKey()
    {
        // The asserts require case, surrounding spaces, accents and a leading "Club" or "FC" to be
        // ignored, "München" to match "munich", and "PSG" to expand to its full name.
        Assert.Equal(SportsTeamFavoritesService.Normalize("Club América"), SportsTeamFavoritesService.Normalize("  america "));
        Assert.Equal(SportsTeamFavoritesService.Normalize("FC Bayern München"), SportsTeamFavoritesService.Normalize("bayern munich"));
        Assert.Equal("paris saintgermain", SportsTeamFavoritesService.Normalize("PSG"));
        Assert.Equal(string.Empty, SportsTeamFavoritesService.Normalize(null));
    }

    // A profile whose workspace file cannot be read never takes the previous profile's lists, tastes or feedback.
    [Fact]
    public async Task Workspace_UnreadableProfileFile_KeepsThePreviousProfileOut()
    {
        var data = Directory.CreateTempSubdirectory("seltarel-ws").FullName;
        var files = new DirectoryFileStore(data, data);
        var profiles = new UserProfileService(new MemoryStore(), TimeProvider.System);
        var workspace = new ProfileWorkspaceService(files, profiles, TimeProvider.System);
        var ana = profiles.Create("Ana");
        var leo = profiles.Create("Leo");
        // Ana is active while feedback is saved, so her workspace file holds a value that Leo must
        // not see.
        profiles.Activate(ana.Id);
        await workspace.SetFeedbackAsync("film-1", true);

        // Leo's workspace file is overwritten with text that is not valid JSON.
        await files.WriteTextAsync(StorageArea.Data, $"profiles/{leo.Id}/workspace.json", "{roto");
        profiles.Activate(leo.Id);
        await Assert.ThrowsAsync<JsonException>(() => workspace.GetFeedbackAsync());
        // The second read fails as well, so the failed load is not replaced by Ana's data or an
        // empty cache.
        await Assert.ThrowsAsync<JsonException>(() => workspace.GetFeedbackAsync());
    }

    [Fact]
    public async Task TeamToggle_WithoutServer_KeepsLocalCopyAndLimit()
    {
        var store = new MemoryStore();
        // The SyncApiClient is never configured, so every toggle goes only to the local store.
        var service = new SportsTeamFavoritesService(new SyncApiClient(store, new TestDevice()), store);

        // ToggleAsync returns true when it adds a team and false when it removes one; the name is
        // kept trimmed.
        Assert.True(await service.ToggleAsync(new FavoriteTeamInfo(" Club América ", "Liga MX", "soccer")));
        var saved = Assert.Single(await service.GetAsync());
        Assert.Equal("Club América", saved.Name);
        // "America" normalises to the same key as "Club América", so this toggle removes it.
        Assert.False(await service.ToggleAsync(new FavoriteTeamInfo("America")));
        Assert.Empty(await service.GetAsync());
        // A blank name returns false, and the full-list loop below shows it added nothing.
        Assert.False(await service.ToggleAsync(new FavoriteTeamInfo("  ")));

        for (var i = 0; i < SportsTeamFavoritesService.MaxTeams; i++)
            Assert.True(await service.ToggleAsync(new FavoriteTeamInfo("Equipo " + (char)('a' + i))));
        // After MaxTeams distinct teams, one more add throws instead of returning false.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.ToggleAsync(new FavoriteTeamInfo("Uno más")));

        // The list is stored per active profile: switching the profile key to "otro" shows an
        // empty list.
        store.Set("seltarel.activeProfileId", "otro");
        Assert.Empty(await service.GetAsync());
    }

    [Fact]
    public async Task TeamToggle_WithServer_WritesThroughAndPushesOfflineChange()
    {
        var serverTeams = new List<FavoriteTeamInfo> { new("Toluca") };
        var up = true;
        // Every request must hit the favourites path; while up is false the server answers 503,
        // and a PUT replaces the whole server list with the body's "teams".
        await using var server = new LoopbackServer(async request =>
        {
            Assert.Equal("/api/account/sports/favorites", request.Url.AbsolutePath);
            if (!up) return new Reply(503);
            if (request.Method == "PUT")
            {
                using var body = JsonDocument.Parse(request.Body);
                serverTeams = JsonSerializer.Deserialize<List<FavoriteTeamInfo>>(body.RootElement.GetProperty("teams"), JsonSerializerOptions.Web)!;
                return new Reply(204);
            }
            return Reply.Json(JsonSerializer.Serialize(serverTeams, JsonSerializerOptions.Web));
        });
        var store = new MemoryStore();
        var sync = new SyncApiClient(store, new TestDevice());
        sync.Configure(server.BaseUrl, "token");
        var service = new SportsTeamFavoritesService(sync, store);

        // The first read takes the server's list, not the empty local copy.
        Assert.Equal("Toluca", Assert.Single(await service.GetAsync()).Name);
        Assert.True(await service.ToggleAsync(new FavoriteTeamInfo("Pumas", "Liga MX")));
        // The add is written through: the server now holds both teams in order.
        Assert.Equal(new[] { "Toluca", "Pumas" }, serverTeams.Select(team => team.Name));

        up = false;
        // With the server down the removal still succeeds locally and returns false, meaning
        // removed.
        Assert.False(await service.ToggleAsync(new FavoriteTeamInfo("Toluca")));
        Assert.Equal("Pumas", Assert.Single(await service.GetAsync()).Name);
        up = true;
        Assert.Equal("Pumas", Assert.Single(await service.GetAsync()).Name);
        // Once the server is back, the next read pushes the offline removal, so the server also
        // keeps only Pumas.
        Assert.Equal("Pumas", Assert.Single(serverTeams).Name);
    }

    // ---------- ConnectionTestService ----------

    [Fact]
    public void ConnectionTest_LatencyIsMedianAndJitterMeanStep()
    {
        // Latency is the median of the sorted samples 20, 30, 40, 60: (30 + 40) / 2 = 35. Jitter
        // is the mean step in sent order: |20-40| + |60-20| + |30-60| = 90, over 3 steps = 30.
        var (latency, jitter) = ConnectionTestService.Summarize([40, 20, 60, 30]);
        Assert.Equal(35, latency);
        Assert.Equal(30, jitter);
        // One sample gives itself as latency and no jitter; no samples give null for both.
        Assert.Equal(((int?)25, (int?)0), ConnectionTestService.Summarize([25]));
        Assert.Equal(((int?)null, (int?)null), ConnectionTestService.Summarize([]));
    }

    // ---------- DnsOverHttpsResolver ----------

    [Fact]
    public async Task Doh_ParsesAnswerThroughBootstrapAndCaches()
    {
        var queries = 0;
        await using var doh = new LoopbackServer(request =>
        {
            Interlocked.Increment(ref queries);
            // The resolver must ask for the DNS wire format, as RFC 8484 requires.
            Assert.Equal("application/dns-message", request.Headers["Accept"]);
            return Task.FromResult(DohReply(request));
        });
        var port = new Uri(doh.BaseUrl).Port;
        // The provider's host name exists nowhere: only its bootstrap address reaches the server.
        var resolver = Resolver(true, new DohProviderOptions("Local", $"http://doh.invalid:{port}/dns-query", ["127.0.0.1"]));

        var addresses = await resolver.ResolveAsync("tv.example");
        // Two queries, one for A and one for AAAA, give one IPv4 and one IPv6 address.
        Assert.Equal(new[] { IPAddress.Parse("10.1.2.3"), IPAddress.Parse("2001:db8::7") }, addresses);
        Assert.Equal(2, queries);
        // A differently cased name is served from the cache: the query count stays at 2.
        Assert.Equal(addresses, await resolver.ResolveAsync("TV.example"));
        Assert.Equal(2, queries);
        // An IP literal comes back as itself.
        Assert.Equal(new[] { IPAddress.Loopback }, await resolver.ResolveAsync("127.0.0.1"));
    }

    [Fact]
    public async Task Doh_FallsBackToNextProviderThenSystem()
    {
        await using var doh = new LoopbackServer(request => Task.FromResult(DohReply(request)));
        // A port with no server behind it, so this provider fails to connect.
        var closed = $"http://127.0.0.1:{LoopbackServer.FreePort()}/dns-query";
        var resolver = Resolver(true,
            new DohProviderOptions("Caído", closed, ["127.0.0.1"]),
            new DohProviderOptions("Local", doh.BaseUrl + "dns-query", []));
        // The first provider fails and the second one, which has no bootstrap addresses, answers.
        Assert.Contains(IPAddress.Parse("10.1.2.3"), await resolver.ResolveAsync("tv.example"));

        var systemOnly = Resolver(true, new DohProviderOptions("Caído", closed, ["127.0.0.1"]));
        // With every provider failing, the resolver falls back to the system resolver, which gives
        // loopback for "localhost".
        Assert.All(await systemOnly.ResolveAsync("localhost"), address => Assert.True(IPAddress.IsLoopback(address)));
        // With DoH disabled, the system resolver is used even though a working provider is
        // configured.
        var disabled = Resolver(false, new DohProviderOptions("Local", doh.BaseUrl + "dns-query", []));
        Assert.All(await disabled.ResolveAsync("localhost"), address => Assert.True(IPAddress.IsLoopback(address)));
    }

    [Fact]
    public void Doh_AnswerParsing_SkipsOtherRecordsAndFailures()
    {
        // Type 1 is an A query.
        var query = DnsOverHttpsResolver.BuildQuery("tv.example", 1);
        Assert.Equal(new[] { IPAddress.Parse("10.1.2.3") }, DnsOverHttpsResolver.ParseAnswer(Answer(query), 1));
        var nxdomain = (byte[])query.Clone();
        // Setting the response bit and RCODE 3 (name error) turns the query into an NXDOMAIN reply
        // with no answers.
        nxdomain[2] |= 0x80;
        nxdomain[3] = 0x83;
        Assert.Empty(DnsOverHttpsResolver.ParseAnswer(nxdomain, 1));
        // An answer cut short by three bytes must throw rather than return a partial list.
        Assert.ThrowsAny<Exception>(() => DnsOverHttpsResolver.ParseAnswer(Answer(query)[..^3], 1));
    }

    // ---------- ApiTransport ----------

    [Fact]
    public async Task Transport_FailsOverToAnsweringEndpointAndResolvesRelativePaths()
    {
        string? seen = null;
        string? agent = null;
        await using var server = new LoopbackServer(request =>
        {
            seen = request.Method + " " + request.Url.PathAndQuery;
            agent = request.Headers["User-Agent"];
            return Task.FromResult(Reply.Json("{\"ok\":true}"));
        });
        // The dead endpoint comes first, so ActiveBaseUri starts on it and the send has to fail
        // over.
        var down = new Uri($"http://127.0.0.1:{LoopbackServer.FreePort()}/api");
        var up = new Uri(server.BaseUrl + "api");
        using var clients = Clients(down, up);
        var transport = new ApiTransport(clients.Options, clients.Provider);

        Assert.Equal(SeltaRelOptions.ToBaseUri(down.ToString()), transport.ActiveBaseUri);
        var response = await transport.SendAsync(HttpMethod.Post, "api/v3/search", "{}", ApiClientKind.V3, default);
        Assert.Equal("{\"ok\":true}", response.Body);
        // The base's own "api" segment is kept, and the relative path is appended under it.
        Assert.Equal("POST /api/api/v3/search", seen);
        Assert.Equal("RaltaTec/9.9 (test)", agent);
        // After the failover the transport stays on the endpoint that answered.
        Assert.Equal(SeltaRelOptions.ToBaseUri(up.ToString()), transport.ActiveBaseUri);
    }

    [Fact]
    public async Task Transport_MapsFailuresToSeltaRelApiException()
    {
        await using var server = new LoopbackServer(_ => Task.FromResult(Reply.Json("{\"code\":\"not_found\"}", 404)));
        using var clients = Clients(new Uri(server.BaseUrl));
        var notFound = await Assert.ThrowsAsync<SeltaRelApiException>(() =>
            new ApiTransport(clients.Options, clients.Provider).SendAsync(HttpMethod.Get, "vod/detail/1", null, ApiClientKind.Standard, default));
        Assert.Equal(404, notFound.StatusCode);
        Assert.Equal("not_found", notFound.Code);
        Assert.False(notFound.IsNetworkError);
        // A 404 keeps its status and the body's code, is not a network error, and gets a fixed
        // user message.
        Assert.Equal("El contenido no está disponible.", notFound.UserMessage);

        using var offline = Clients(new Uri($"http://127.0.0.1:{LoopbackServer.FreePort()}/"));
        var network = await Assert.ThrowsAsync<SeltaRelApiException>(() =>
            new ApiTransport(offline.Options, offline.Provider).SendAsync(HttpMethod.Get, "get/vodversion/", null, ApiClientKind.Light, default));
        // An unreachable endpoint gives a network error with no status code.
        Assert.True(network.IsNetworkError);
        Assert.Null(network.StatusCode);

        using var none = Clients();
        var empty = new ApiTransport(none.Options, none.Provider);
        Assert.Null(empty.ActiveBaseUri);
        // With no endpoints there is no active base, and a send fails as a network error.
        Assert.True((await Assert.ThrowsAsync<SeltaRelApiException>(() => empty.SendAsync(HttpMethod.Get, "x", null, ApiClientKind.Light, default))).IsNetworkError);
    }

    // ---------- helpers ----------

    private static DnsOverHttpsResolver Resolver(bool enabled, params DohProviderOptions[] providers)
    {
        // A three-second query timeout keeps tests against a dead provider short.
        var options = new SeltaRelOptions { DohProviders = providers, DohQueryTimeout = TimeSpan.FromSeconds(3) };
        var settings = new AppSettings(new MemoryStore(), options) { EnableDoh = enabled };
        return new DnsOverHttpsResolver(options, settings);
    }

    private static TestClients Clients(params Uri[] endpoints)
    {
        // The user agent is set so the transport test can check that it is sent as given.
        var options = new SeltaRelOptions { BaseEndpoints = endpoints, UserAgent = "RaltaTec/9.9 (test)" };
        var resolver = new DnsOverHttpsResolver(options, new AppSettings(new MemoryStore(), options));
        return new TestClients(options, new HttpClientProvider(options, resolver));
    }

    private sealed record TestClients(SeltaRelOptions Options, HttpClientProvider Provider) : IDisposable
    {
        public void Dispose() => Provider.Dispose();
    }

    private static Reply DohReply(Request request)
    {
        // The DNS query arrives as base64url in the "dns" parameter. It is mapped back to standard
        // base64 and padded to a multiple of four: a length of 30 gets (4 - 2) % 4 = 2 '=' signs,
        // and 32 gets 0.
        var query = request.Query("dns")!.Replace('-', '+').Replace('_', '/');
        return new Reply(200, "application/dns-message", Answer(Convert.FromBase64String(query.PadRight(query.Length + (4 - query.Length % 4) % 4, '='))));
    }

    /// <summary>
    /// A reply to the query: a CNAME to the same name (ignored), then for A 10.1.2.3 or for AAAA
    /// 2001:db8::7, each naming the question through a compression pointer.
    /// </summary>
    private static byte[] Answer(byte[] query)
    {
        // The question ends with QTYPE then QCLASS, each two bytes, so this byte is QTYPE's low
        // byte: 1 for A, 28 for AAAA.
        var type = query[^3];
        var reply = new List<byte>(query);
        // Marks the copy as a response with recursion desired and available and RCODE 0, and sets
        // the answer count to 2.
        reply[2] = 0x81;
        reply[3] = 0x80;
        reply[7] = 2;
        // 0xC0 12 is a pointer to offset 12, where the question name starts. The record has type 5
        // (CNAME), class 1, TTL 60 and a 2-byte body that points back to the same name.
        reply.AddRange([0xC0, 12, 0, 5, 0, 1, 0, 0, 0, 60, 0, 2, 0xC0, 12]);
        byte[] data = type == 1 ? [10, 1, 2, 3] : IPAddress.Parse("2001:db8::7").GetAddressBytes();
        // The second record repeats the question's type, with its data length taken from the
        // address bytes.
        reply.AddRange([0xC0, 12, 0, type, 0, 1, 0, 0, 0, 60, 0, (byte)data.Length]);
        reply.AddRange(data);
        return [.. reply];
    }

    /// <summary>
    /// A calendar that reports it is supported and accepts every entry, so the DI test can compare
    /// it by identity.
    /// </summary>
    private sealed class TestCalendar : ICalendarService
    {
        public bool IsSupported => true;
        public Task<bool> AddAsync(CalendarEntry entry, CancellationToken cancellationToken = default) => Task.FromResult(true);
    }
}
