using Bunit;
using Xunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SeltaRel.Core;
using SeltaRel.Core.Configuration;
using SeltaRel.Core.Services;
using SeltaRel.Host.Services;
using SeltaRel.Shared;
using SeltaRel.Shared.Services;

namespace SeltaRel.Tests;

/// <summary>
/// The app as the Linux host joins it: the host's platform services over a temp data folder,
/// AddSeltaRelCore, the scoped SeltaRel.Shared services, and Routes rendered with bUnit at an address.
/// </summary>
internal static class Ui
{
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    public static BunitContext Create(Action<SeltaRelOptions>? configure = null)
    {
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        // As in a browser, images wait for their visibility callback instead of loading at once.
        var interop = ctx.JSInterop.SetupModule(InteropService.ModulePath);
        interop.Mode = JSRuntimeMode.Loose;
        interop.Setup<bool>("observeVisible", _ => true).SetResult(true);
        // bUnit offers a placeholder HttpClient; a head registers none, so Core's clients make their own.
        ctx.Services.RemoveAll<HttpClient>();
        var data = Directory.CreateTempSubdirectory("seltarel-ui").FullName;
        ctx.Services.AddSingleton(typeof(ILogger<>), typeof(NullLogger<>));
        ctx.Services.AddSingleton<IKeyValueStore>(new JsonFileKeyValueStore(Path.Combine(data, "settings.json")));
        ctx.Services.AddSingleton<IFileStore>(new HostFileStore(data));
        ctx.Services.AddSingleton<DeepLinkService>();
        ctx.Services.AddSingleton<IDeviceIdentity>(new HostDeviceIdentity(Path.Combine(data, "device-id")));
        ctx.Services.AddSingleton<IDeviceEnvironment>(new HostDeviceEnvironment());
        ctx.Services.AddSingleton<CircuitServicesAccessor>();
        ctx.Services.AddSingleton<IExternalLauncher, HostExternalLauncher>();
        ctx.Services.AddSingleton<IEventNotifier, HostEventNotifier>();
        ctx.Services.AddSingleton<ICalendarService>(new HostCalendarService(Path.Combine(data, "cache"), NullLogger<HostCalendarService>.Instance));
        ctx.Services.AddSeltaRelCore(options =>
        {
            options.ProviderMode = ProviderRouting.BackendDistributed;
            options.FetchProviderKeyOnLogin = false;
            options.ValidateAppVersion = false;
            options.SyncApiBaseUrl = "http://127.0.0.1:9/";
            configure?.Invoke(options);
        }, ServiceLifetime.Singleton);
        ctx.Services.AddScoped<InteropService>();
        ctx.Services.AddScoped<ToastService>();
        return ctx;
    }

    /// <summary>Demo mode as Splash's "Probar modo demostración" enters it: both flags, then the boot.</summary>
    public static async Task<BunitContext> DemoAsync(Action<IServiceProvider>? arrange = null)
    {
        var ctx = Create();
        var settings = ctx.Services.GetRequiredService<IAppSettings>();
        settings.DemoMode = true;
        settings.DemoLicenseValid = true;
        arrange?.Invoke(ctx.Services);
        await ctx.Services.GetRequiredService<BootstrapService>().BootAsync();
        return ctx;
    }

    public static IRenderedComponent<Routes> Open(this BunitContext ctx, string path)
    {
        ctx.Services.GetRequiredService<NavigationManager>().NavigateTo(path);
        return ctx.Render<Routes>();
    }

    public static string At(this BunitContext ctx) =>
        new Uri(ctx.Services.GetRequiredService<NavigationManager>().Uri).PathAndQuery;

    public static T Get<T>(this BunitContext ctx) where T : notnull => ctx.Services.GetRequiredService<T>();

    /// <summary>Waits for an element matching the selector and, when text is given, holding it.</summary>
    public static AngleSharp.Dom.IElement Find(this IRenderedComponent<Routes> cut, string selector, string text)
    {
        AngleSharp.Dom.IElement? found = null;
        cut.WaitForAssertion(() =>
        {
            found = cut.FindAll(selector).FirstOrDefault(e => e.TextContent.Contains(text, StringComparison.Ordinal));
            Assert.NotNull(found);
        }, Wait);
        return found!;
    }

    /// <summary>
    /// Waits for the element, then finds and clicks it on the renderer's context, so a background
    /// render cannot replace its handler in between.
    /// </summary>
    public static async Task ClickAsync(this IRenderedComponent<Routes> cut, string selector, string text)
    {
        cut.Find(selector, text);
        await cut.InvokeAsync(() => cut.Find(selector, text).ClickAsync(new Microsoft.AspNetCore.Components.Web.MouseEventArgs()));
    }

    /// <summary>
    /// Signs in to the sync server stand-in as a user does on /activation. The licence check stays
    /// in force (the stand-in refuses it), so the session state behind it is applied here.
    /// </summary>
    public static async Task<BunitContext> SignedInAsync(SyncStandIn server)
    {
        var ctx = Create(options => { options.SyncApiBaseUrl = server.Url; options.ValidateAppVersion = server.ValidateVersion; });
        var login = await ctx.Get<AccountSessionService>().LoginAsync(SyncStandIn.User, SyncStandIn.Password);
        Assert.True(login.Success, login.Message);
        ctx.Get<SessionState>().Apply(new BootResult(BootStatus.Ready, null, null, null, null, false, Account: ctx.Get<AccountSessionService>().GetState()));
        return ctx;
    }
}

/// <summary>The sync/account server stand-in (stubs/SyncServer) on a free 127.0.0.1 port, over a data file of the test's own.</summary>
internal sealed class SyncStandIn : IAsyncDisposable
{
    public const string User = "ana";
    public const string Password = "clave-ana";
    private readonly Microsoft.AspNetCore.Builder.WebApplication _app;

    private SyncStandIn(Microsoft.AspNetCore.Builder.WebApplication app, string url, bool validateVersion)
    {
        _app = app;
        Url = url;
        ValidateVersion = validateVersion;
    }

    public string Url { get; }
    public bool ValidateVersion { get; }
    public SyncServer.ServerState State => _app.Services.GetRequiredService<SyncServer.ServerState>();

    /// <summary>
    /// ana: runs a year more, two connections, two profiles (Peques with a PIN); luis: has run out;
    /// eva: runs a month more, one connection. A notice, a sports agenda with one live match, one in
    /// three hours and a league table, and, when given, a newer Windows release. On a free port unless a URL is given.
    /// </summary>
    public static async Task<SyncStandIn> StartAsync(string? newerVersion = null, string? url = null)
    {
        var release = newerVersion is null ? "" :
            $$"""{ "platform": "windows", "version": "{{newerVersion}}", "downloadUrl": "/download/windows/app-{{newerVersion}}.zip", "notes": "Mejoras." }""";
        var provider = newerVersion is null ? "" : $$"""{ "version": "{{newerVersion}}", "downloadUrl": "/download/windows/app-{{newerVersion}}.zip", "notes": "Mejoras." }""";
        var now = DateTimeOffset.UtcNow;
        var data = Path.Combine(Directory.CreateTempSubdirectory("seltarel-sync").FullName, "data.json");
        await File.WriteAllTextAsync(data, $$"""
            { "accounts": [ { "username": "{{User}}", "password": "{{Password}}", "displayName": "Ana", "expiresAt": "{{now.AddYears(1):O}}",
                "maxConnections": 2, "profiles": [ { "name": "Principal" }, { "name": "Peques", "isKids": true, "pin": "2468" } ] },
                { "username": "luis", "password": "clave-luis", "displayName": "Luis", "expiresAt": "2025-01-31T23:59:59Z", "maxConnections": 1, "profiles": [ { "name": "Principal" } ] },
                { "username": "eva", "password": "clave-eva", "displayName": "Eva", "expiresAt": "{{now.AddDays(30):O}}", "maxConnections": 1,
                  "profiles": [ { "name": "Principal" }, { "name": "Invitados" } ] } ],
              "announcements": [ { "id": "aviso", "title": "Mantenimiento", "message": "Esta noche habrá cortes breves.", "kind": "info" } ],
              "sports": { "utcOffset": "UTC", "leagues": [ { "key": "liga-prueba", "name": "Liga de Prueba", "sportKind": "soccer" } ],
                "matches": [ { "id": "liga-prueba-1", "leagueKey": "liga-prueba", "startsAt": "{{now.AddMinutes(-30):O}}", "durationMinutes": 110,
                  "homeTeam": "Locales", "awayTeam": "Visitantes", "homeScore": 1, "awayScore": 0,
                  "channels": [ { "channelId": "c1", "channelName": "Canal 1", "channelNumber": "1" } ] },
                  { "id": "liga-prueba-2", "leagueKey": "liga-prueba", "startsAt": "{{now.AddHours(3):O}}", "durationMinutes": 110,
                  "homeTeam": "Norte", "awayTeam": "Sur", "channels": [ { "channelId": "c2", "channelName": "Canal 2", "channelNumber": "2" } ] } ],
                "standings": [ { "league": "liga-prueba", "season": "2026", "groups": [ { "name": "General", "teams": [
                  { "team": "Visitantes", "wins": 1, "ties": 0, "losses": 1, "goalsFor": 2, "goalsAgainst": 2 },
                  { "team": "Locales", "wins": 2, "ties": 0, "losses": 0, "goalsFor": 4, "goalsAgainst": 1 } ] } ] } ] },
              "releases": [ {{release}} ], "providerVersions": [ {{provider}} ] }
            """);
        var app = SyncServer.SyncServerApp.Build(["--urls", url?.TrimEnd('/') ?? "http://127.0.0.1:0", "--data", data]);
        await app.StartAsync();
        var bound = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
            .Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()!.Addresses.First();
        return new SyncStandIn(app, bound.TrimEnd('/') + "/", newerVersion is not null);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
