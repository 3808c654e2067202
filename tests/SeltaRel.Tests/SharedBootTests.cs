using System.Net;
using System.Net.Sockets;
using System.Text;
using Bunit;
using Bunit.TestDoubles;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SeltaRel.Core;
using SeltaRel.Core.Configuration;
using SeltaRel.Core.Services;
using SeltaRel.Shared;
using SeltaRel.Shared.Services;
using Xunit;

namespace SeltaRel.Tests;

/// <summary>
/// Renders the app's root (Routes) over the services AddSeltaRelCore registers, with the platform
/// services a head supplies, and follows where the boot sends the user.
/// </summary>
public class SharedBootTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    [Fact]
    public async Task Job01_Start_WithNoAccountBootsToActivation()
    {
        await using var ctx = Create();
        var cut = RenderAt(ctx, "/");
        cut.WaitForAssertion(() => Assert.EndsWith("/activation", Nav(ctx).Uri), Wait);
        cut.WaitForAssertion(() => Assert.Contains("activation-screen", cut.Markup), Wait);
    }

    [Fact]
    public async Task Root_InDemoMode_ReachesHome()
    {
        await using var ctx = Create(arrange: services => services.GetRequiredService<IAppSettings>().DemoMode = true);
        var cut = RenderAt(ctx, "/");
        cut.WaitForAssertion(() => Assert.EndsWith("/home", Nav(ctx).Uri), Wait);
        cut.WaitForAssertion(() => Assert.Contains("nav-rail", cut.Markup), Wait);
        Assert.True(ctx.Services.GetRequiredService<SessionState>().IsDemo);
    }

    [Fact]
    public async Task UnknownAddress_ShowsNotFoundPage()
    {
        await using var ctx = Create(arrange: services => Apply(services, BootStatus.Ready));
        var cut = RenderAt(ctx, "/no-such-page");
        cut.WaitForAssertion(() => Assert.Contains("not-found", cut.Markup), Wait);
        Assert.EndsWith("/no-such-page", Nav(ctx).Uri);
    }

    [Fact]
    public async Task MyList_RendersItsMarkup()
    {
        await using var ctx = Create(arrange: services => Apply(services, BootStatus.Ready));
        var cut = RenderAt(ctx, "/mylist");
        // The empty state lives in MyList.razor and shows once MyList.cs has loaded both lists.
        cut.WaitForAssertion(() => Assert.Contains("Tu lista está vacía", cut.Markup), Wait);
    }

    // Splash: a required update (the server offers a newer version) goes to /update.
    [Fact]
    public async Task Root_WithNewerVersion_GoesToUpdate()
    {
        await using var server = new Loopback(path => path.StartsWith("/api/provider/version")
            ? (200, "{\"version\":\"99.0.0\",\"downloadUrl\":\"http://127.0.0.1/app.msix\"}")
            : (429, "{}"));
        await using var ctx = Create(options => { options.SyncApiBaseUrl = server.BaseUrl; options.ValidateAppVersion = true; }, SignedIn);
        var cut = RenderAt(ctx, "/");
        cut.WaitForAssertion(() => Assert.EndsWith("/update", Nav(ctx).Uri), Wait);
    }

    // Splash: a licence the provider refuses sends the signed-in account back to /activation.
    [Fact]
    public async Task Root_WithRefusedLicence_GoesToActivation()
    {
        await using var server = new Loopback(path => path.StartsWith("/api/provider/license")
            ? (403, "{\"code\":\"license_refused\"}")
            : (429, "{}"));
        await using var ctx = Create(options => options.SyncApiBaseUrl = server.BaseUrl, SignedIn);
        var cut = RenderAt(ctx, "/");
        cut.WaitForAssertion(() => Assert.EndsWith("/activation", Nav(ctx).Uri), Wait);
        var session = ctx.Services.GetRequiredService<SessionState>();
        Assert.Equal(BootStatus.NeedsLogin, session.Status);
        Assert.False(session.IsActivated);
    }

    // Splash: a boot error stays on / and shows the error panel.
    [Fact]
    public async Task Root_WhenLicenceCheckFails_ShowsErrorPanel()
    {
        await using var server = new Loopback(path => path.StartsWith("/api/provider/license") ? (500, "fallo") : (429, "{}"));
        await using var ctx = Create(options => options.SyncApiBaseUrl = server.BaseUrl, SignedIn);
        var cut = RenderAt(ctx, "/");
        cut.WaitForAssertion(() => Assert.Contains("error-panel", cut.Markup), Wait);
        Assert.Equal(BootStatus.Error, ctx.Services.GetRequiredService<SessionState>().Status);
        Assert.Equal("/", new Uri(Nav(ctx).Uri).AbsolutePath);
    }

    // MainLayout: a session that is not started (back to the splash, which then boots), needs login
    // or needs an update leaves the page.
    [Theory]
    [InlineData(BootStatus.NotStarted, "/")]
    [InlineData(BootStatus.NeedsLogin, "/activation")]
    [InlineData(BootStatus.UpdateRequired, "/update")]
    public async Task Layout_RoutesOnSessionStatus(BootStatus status, string expected)
    {
        await using var ctx = Create(arrange: services => { if (status != BootStatus.NotStarted) Apply(services, status); });
        var cut = RenderAt(ctx, "/activity");
        var nav = (BunitNavigationManager)Nav(ctx);
        cut.WaitForAssertion(() => Assert.Contains(nav.History, entry => entry.Uri == expected), Wait);
    }

    private static void SignedIn(IServiceProvider services)
    {
        services.GetRequiredService<IAppSettings>().AccountUsername = "cliente";
        services.GetRequiredService<IKeyValueStore>().Set("seltarel.syncApi.accessToken", "token");
    }

    private static void Apply(IServiceProvider services, BootStatus status) =>
        services.GetRequiredService<SessionState>().Apply(new BootResult(status, null, null, null, null, false));

    private static NavigationManager Nav(BunitContext ctx) => ctx.Services.GetRequiredService<NavigationManager>();

    private static IRenderedComponent<Routes> RenderAt(BunitContext ctx, string path)
    {
        Nav(ctx).NavigateTo(path);
        return ctx.Render<Routes>();
    }

    /// <summary>Registers what a head registers before AddSeltaRelCore, then Core, then the 002 services.</summary>
    private static BunitContext Create(Action<SeltaRelOptions>? configure = null, Action<IServiceProvider>? arrange = null)
    {
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        // bUnit registers a placeholder HttpClient; the heads register none (the clients own theirs).
        ctx.Services.RemoveAll<HttpClient>();
        var root = Directory.CreateTempSubdirectory("seltarel-shared").FullName;
        ctx.Services.AddSingleton(typeof(ILogger<>), typeof(NullLogger<>));
        ctx.Services.AddSingleton<IKeyValueStore>(new MemoryStore());
        ctx.Services.AddSingleton<IFileStore>(new DirectoryFileStore(Path.Combine(root, "data"), Path.Combine(root, "cache")));
        ctx.Services.AddSingleton<IDeviceIdentity, TestIdentity>();
        ctx.Services.AddSingleton<IDeviceEnvironment, TestEnvironment>();
        ctx.Services.AddSingleton<IExternalLauncher, TestLauncher>();
        ctx.Services.AddSeltaRelCore(options =>
        {
            options.ProviderMode = ProviderRouting.Sync;
            options.SkipAppUpdates = true;
            options.ValidateAppVersion = false;
            configure?.Invoke(options);
        }, ServiceLifetime.Singleton);
        ctx.Services.AddScoped<InteropService>();
        ctx.Services.AddScoped<ToastService>();
        arrange?.Invoke(ctx.Services);
        return ctx;
    }

    /// <summary>An HTTP server on 127.0.0.1 answering each path with a status and a JSON body.</summary>
    private sealed class Loopback : IAsyncDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly Task _loop;

        public Loopback(Func<string, (int Status, string Body)> answer)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            _loop = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    var (status, body) = answer(context.Request.Url!.PathAndQuery);
                    var bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "application/json";
                    try { await context.Response.OutputStream.WriteAsync(bytes); context.Response.Close(); }
                    catch (Exception) { }
                }
            });
        }

        public string BaseUrl { get; }

        public async ValueTask DisposeAsync()
        {
            _listener.Stop();
            await _loop;
            _listener.Close();
        }
    }

    private sealed class MemoryStore : IKeyValueStore
    {
        private readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);
        public string? Get(string key) { lock (_values) return _values.TryGetValue(key, out var value) && value.Length > 0 ? value : null; }
        public void Set(string key, string value) { lock (_values) _values[key] = value; }
        public void Remove(string key) { lock (_values) _values.Remove(key); }
    }

    private sealed class TestIdentity : IDeviceIdentity
    {
        public string Platform => "windows";
        public Task<string> GetRawDeviceIdAsync(CancellationToken cancellationToken = default) => Task.FromResult("test-device");
    }

    private sealed class TestEnvironment : IDeviceEnvironment
    {
        public bool IsTv => false;
        public bool IsDesktop => true;
        public string PlatformName => "Windows";
        public string? DeviceModel => "Test";
        public string? DeviceName => "Test";
        public string AppVersion => "1.0.0";
        public string AppBuild => "1";
    }

    private sealed class TestLauncher : IExternalLauncher
    {
        public Task<bool> OpenAsync(string url, CancellationToken cancellationToken = default) => Task.FromResult(false);
    }
}
