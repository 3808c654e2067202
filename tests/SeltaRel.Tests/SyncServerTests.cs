using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SeltaRel.Core;
using SeltaRel.Core.Configuration;
using SeltaRel.Core.Models;
using SeltaRel.Core.Services;
using SyncServer;
using Xunit;

namespace SeltaRel.Tests;

/// <summary>
/// The program's own Core services against the sync-server stand-in, started in-process on a free
/// loopback port with a data file of the test's own (an account whose expiry lies in the future).
/// </summary>
public sealed class SyncServerTests : IAsyncLifetime
{
    private const string Username = "prueba";
    private const string Password = "clave-segura-1";
    private WebApplication? _server;
    private string _url = "";
    private string _root = "";

    public async Task InitializeAsync()
    {
        _root = Directory.CreateTempSubdirectory("seltarel-syncserver").FullName;
        var dataPath = Path.Combine(_root, "data.json");
        var data = new
        {
            accounts = new[]
            {
                new
                {
                    username = Username,
                    password = Password,
                    displayName = "Cuenta de prueba",
                    expiresAt = DateTimeOffset.UtcNow.AddDays(30),
                    maxConnections = 1,
                    profiles = new[] { new { name = "Principal" }, new { name = "Invitados" } }
                }
            },
            sports = new
            {
                utcOffset = "UTC",
                leagues = new[] { new { key = "liga-prueba", name = "Liga de Prueba", sportKind = "soccer" } },
                matches = new[]
                {
                    new { id = "liga-prueba-1", leagueKey = "liga-prueba", startsAt = DateTimeOffset.UtcNow.AddMinutes(-30), durationMinutes = 110,
                          homeTeam = "Locales", awayTeam = "Visitantes", homeScore = 1, awayScore = 0,
                          channels = new[] { new { channelId = "c1", channelName = "Canal 1", channelNumber = "1" } } }
                },
                standings = new[]
                {
                    new { league = "liga-prueba", season = "2026", groups = new[] { new { name = "General", teams = new[]
                    {
                        new { team = "Visitantes", wins = 1, ties = 0, losses = 1, goalsFor = 2, goalsAgainst = 2 },
                        new { team = "Locales", wins = 2, ties = 0, losses = 0, goalsFor = 4, goalsAgainst = 1 }
                    } } } }
                }
            }
        };
        await File.WriteAllTextAsync(dataPath, JsonSerializer.Serialize(data));

        _server = SyncServerApp.Build(["--urls", "http://127.0.0.1:0", "--data", dataPath]);
        await _server.StartAsync();
        _url = _server.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
    }

    public async Task DisposeAsync()
    {
        if (_server is not null)
        {
            await _server.StopAsync();
            await _server.DisposeAsync();
        }
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public async Task SignIn_ThenBoot_EndsRefusedAtTheLicence()
    {
        await using var device = Device("pc-salon");
        var login = await device.Get<AccountSessionService>().LoginAsync(Username, Password);
        Assert.True(login.Success, login.Message);
        Assert.Equal(AccountStatus.Active, device.Get<AccountSessionService>().GetState().Status);

        var boot = await device.Get<BootstrapService>().BootAsync(forceRefresh: true);

        Assert.Equal(BootStatus.NeedsLogin, boot.Status);
        Assert.Equal("El proveedor no ha habilitado el contenido para esta cuenta. Contacta con tu distribuidor.", boot.ErrorMessage);
        Assert.Null(boot.License);
        Assert.Equal(SubscriberCodeStatus.Rejected, boot.CodeStatus);
        Assert.False(device.Get<SessionState>().IsActivated);
    }

    [Fact]
    public async Task SignIn_WrongPassword_ShowsTheServersRefusal()
    {
        await using var device = Device("pc-salon");
        var login = await device.Get<AccountSessionService>().LoginAsync(Username, "otra-clave-9");
        Assert.False(login.Success);
        Assert.Equal("invalid_credentials", login.ErrorCode);
        Assert.Equal("Usuario o contraseña incorrectos.", login.Message);
    }

    [Fact]
    public async Task Devices_AreListedAndRevoked()
    {
        await using var first = Device("pc-salon");
        await using var second = Device("pc-cuarto");
        Assert.True((await first.Get<AccountSessionService>().LoginAsync(Username, Password)).Success);
        Assert.True((await second.Get<AccountSessionService>().LoginAsync(Username, Password)).Success);
        var api = first.Get<SyncApiClient>();
        var firstId = await api.GetDeviceIdAsync();
        var secondId = await second.Get<SyncApiClient>().GetDeviceIdAsync();

        var devices = await api.GetDevicesAsync();
        Assert.Equal(2, devices.Count);
        Assert.True(devices.Single(item => item.DeviceId == firstId).IsCurrent);
        Assert.All(devices, item => Assert.True(item.IsActive));

        await api.RevokeDeviceAsync(secondId);

        var revoked = (await api.GetDevicesAsync()).Single(item => item.DeviceId == secondId);
        Assert.False(revoked.IsActive);
        Assert.NotNull(revoked.RevokedAt);
        // The revoked device's tokens no longer open the account, and its refresh is refused too.
        var state = await second.Get<AccountSessionService>().RefreshAsync();
        Assert.Equal(AccountStatus.Rejected, state.Status);
        Assert.Equal(0, await api.RevokeOtherDevicesAsync(firstId));
    }

    [Fact]
    public async Task ConnectionLimit_RefusesASecondProfileSession()
    {
        await using var first = Device("pc-salon");
        await using var second = Device("pc-cuarto");
        Assert.True((await first.Get<AccountSessionService>().LoginAsync(Username, Password)).Success);
        Assert.True((await second.Get<AccountSessionService>().LoginAsync(Username, Password)).Success);
        var profiles = second.Get<UserProfileService>();
        Assert.True(profiles.Activate(profiles.Profiles.Single(profile => profile.Name == "Invitados").Id));

        var opened = await first.Get<ProfileSessionClient>().StartForActiveProfileAsync();
        Assert.Equal(await first.Get<SyncApiClient>().GetDeviceIdAsync(), opened.DeviceId);

        var refused = await Assert.ThrowsAsync<ProfileSessionInUseException>(
            () => second.Get<ProfileSessionClient>().StartForActiveProfileAsync());
        Assert.Equal("account_connection_limit", refused.Code);
        Assert.Equal(1, refused.Limit);

        // Once the first device closes its session, the connection is free again.
        await first.Get<ProfileSessionClient>().StopAsync();
        var reopened = await second.Get<ProfileSessionClient>().StartForActiveProfileAsync();
        Assert.Equal(await second.Get<SyncApiClient>().GetDeviceIdAsync(), reopened.DeviceId);
    }

    [Fact]
    public async Task Job23_BackgroundSync_ProfileAndFavouriteMadeOnOneDeviceArriveOnTheOther()
    {
        await using var first = Device("pc-salon");
        await using var second = Device("pc-cuarto");
        Assert.True((await first.Get<AccountSessionService>().LoginAsync(Username, Password)).Success);
        Assert.True((await second.Get<AccountSessionService>().LoginAsync(Username, Password)).Success);

        // A profile made locally reaches the server on the next sync.
        first.Get<UserProfileService>().Create("Cocina");
        var item = new MediaItem { Id = "pelicula-1", Title = "Película de prueba", Kind = ContentKind.Movie };
        Assert.True(await first.Get<FavoritesService>().ToggleAsync(item));
        Assert.NotEmpty(first.Get<SyncOutboxService>().Items);
        var pushed = await first.Get<SyncCoordinator>().SyncNowAsync();
        Assert.True(pushed.Pushed > 0);
        Assert.Empty(first.Get<SyncOutboxService>().Items);

        // The other device's pull brings both back.
        await second.Get<SyncCoordinator>().SyncNowAsync();
        Assert.Contains(second.Get<UserProfileService>().Profiles, profile => profile.Name == "Cocina");
        Assert.Contains(await second.Get<FavoritesService>().GetAllAsync(), favourite => favourite.Id == "pelicula-1");
    }

    [Fact]
    public async Task SportsAgendaAndStandings_ComeFromTheServer()
    {
        await using var device = Device("pc-salon");
        Assert.True((await device.Get<AccountSessionService>().LoginAsync(Username, Password)).Success);

        var today = await device.Get<SportsEventsService>().GetMatchesAsync(0);
        var match = Assert.Single(today.Matches);
        Assert.Equal("Locales vs Visitantes", match.Title);
        Assert.True(match.IsLive);
        Assert.Equal(1, match.HomeScore);

        var api = device.Get<SyncApiClient>();
        Assert.Equal("liga-prueba", Assert.Single(await api.GetSportsStandingsLeaguesAsync()).Key);
        var table = await api.GetSportsStandingsAsync("liga-prueba");
        Assert.NotNull(table);
        var rows = Assert.Single(table.Groups).Rows;
        Assert.Equal(["Locales", "Visitantes"], rows.Select(row => row.Team));
        Assert.Equal(6, rows[0].Points);
    }

    private TestDevice Device(string rawId) => new(_url, Path.Combine(_root, rawId), rawId);

    /// <summary>One installation of the program: its own store, files and device id, wired as the heads wire it.</summary>
    private sealed class TestDevice : IAsyncDisposable
    {
        private readonly ServiceProvider _provider;

        public TestDevice(string serverUrl, string root, string rawId)
        {
            var services = new ServiceCollection();
            services.AddSingleton(typeof(ILogger<>), typeof(NullLogger<>));
            services.AddSingleton<IKeyValueStore>(new MemoryStore());
            services.AddSingleton<IFileStore>(new DirectoryFileStore(Path.Combine(root, "data"), Path.Combine(root, "cache")));
            var identity = new TestIdentity(rawId);
            services.AddSingleton<IDeviceIdentity>(identity);
            services.AddSingleton<IDeviceEnvironment>(identity);
            services.AddSingleton<IExternalLauncher, TestLauncher>();
            services.AddSeltaRelCore(options =>
            {
                options.SyncApiBaseUrl = serverUrl;
                options.ProviderMode = ProviderRouting.BackendDistributed;
                options.FetchProviderKeyOnLogin = false;
            }, ServiceLifetime.Singleton);
            _provider = services.BuildServiceProvider();
        }

        public T Get<T>() where T : notnull => _provider.GetRequiredService<T>();

        public ValueTask DisposeAsync() => _provider.DisposeAsync();
    }

    private sealed class MemoryStore : IKeyValueStore
    {
        private readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);
        public string? Get(string key) { lock (_values) return _values.TryGetValue(key, out var value) ? value : null; }
        // As the heads' stores do, setting null or an empty value removes the key.
        public void Set(string key, string? value) { lock (_values) { if (string.IsNullOrEmpty(value)) _values.Remove(key); else _values[key] = value; } }
        public void Remove(string key) { lock (_values) _values.Remove(key); }
    }

    private sealed class TestIdentity(string rawId) : IDeviceIdentity, IDeviceEnvironment
    {
        public string Platform => "windows";
        public Task<string> GetRawDeviceIdAsync(CancellationToken cancellationToken = default) => Task.FromResult(rawId);
        public bool IsTv => false;
        public bool IsDesktop => true;
        public string PlatformName => "Windows";
        public string? DeviceModel => "Test";
        public string? DeviceName => rawId;
        public string AppVersion => "1.2.0";
        public string AppBuild => "1";
    }

    private sealed class TestLauncher : IExternalLauncher
    {
        public Task<bool> OpenAsync(string url, CancellationToken cancellationToken = default) => Task.FromResult(false);
    }
}
