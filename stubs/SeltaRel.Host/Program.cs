// Stand-in for the MAUI BlazorWebView host on Linux. The Windows head (SeltaRel.App,
// MauiProgram.CreateMauiApp) registers platform services, DeepLinkService, AddSeltaRelCore and the
// scoped InteropService/ToastService, then shows SeltaRel.Shared.Routes in a BlazorWebView. This app
// does the same in the same order, with Linux stand-ins for the platform services (the others fall
// to Core's null services), and renders Routes in interactive server mode. One browser user per
// host process, as one user per desktop app.
using Microsoft.AspNetCore.Components.Server.Circuits;
using SeltaRel.Core;
using SeltaRel.Host.Components;
using SeltaRel.Host.Services;

var builder = WebApplication.CreateBuilder(args);
// SeltaRel.Shared's scripts and stylesheet are served as _content/SeltaRel.Shared/... from the build output in
// any environment, not only in Development.
builder.WebHost.UseStaticWebAssets();

// Same keys as MauiProgram.LoadConfiguration, from the host's own appsettings.json (or the
// environment, e.g. SeltaRel__SyncApiBaseUrl). DataDirectory is the host's own key.
var configuration = builder.Configuration.GetSection("SeltaRel");
var dataDirectory = Path.GetFullPath(
    configuration["DataDirectory"] is { Length: > 0 } configured ? configured : "data",
    builder.Environment.ContentRootPath);
var device = new HostDeviceEnvironment();

builder.Services.AddSingleton<SeltaRel.Core.Services.IKeyValueStore>(new JsonFileKeyValueStore(Path.Combine(dataDirectory, "settings.json")));
builder.Services.AddSingleton<SeltaRel.Core.Services.IFileStore>(new HostFileStore(dataDirectory));
builder.Services.AddSingleton<SeltaRel.Core.Services.DeepLinkService>();
builder.Services.AddSingleton<SeltaRel.Core.Services.IDeviceIdentity>(new HostDeviceIdentity(Path.Combine(dataDirectory, "device-id")));
builder.Services.AddSingleton<SeltaRel.Core.Services.IDeviceEnvironment>(device);
builder.Services.AddSingleton<CircuitServicesAccessor>();
builder.Services.AddScoped<CircuitHandler, CircuitServicesHandler>();
builder.Services.AddSingleton<SeltaRel.Core.Services.IExternalLauncher, HostExternalLauncher>();
builder.Services.AddSingleton<SeltaRel.Core.Services.IEventNotifier, HostEventNotifier>();
builder.Services.AddSingleton<SeltaRel.Core.Services.ICalendarService>(services =>
    new HostCalendarService(Path.Combine(dataDirectory, "cache"), services.GetRequiredService<ILogger<HostCalendarService>>()));

builder.Services.AddSeltaRelCore(options =>
{
    // The Windows head sends "RaltaTec/{version} (WinUI)".
    options.UserAgent = $"RaltaTec/{device.AppVersion} (WinUI)";
    options.ClientVersion = device.AppVersion;
    options.ValidateAppVersion = configuration.GetValue<bool?>("ValidateAppVersion") ?? false;
    options.EnableAdvancedSearch = configuration.GetValue<bool?>("EnableAdvancedSearch") ?? false;
    options.EnableCatalogVirtualization = configuration.GetValue<bool?>("EnableCatalogVirtualization") ?? false;
    options.EnableOfflineCatalog = configuration.GetValue<bool?>("EnableOfflineCatalog") ?? false;
    options.SyncApiBaseUrl = Text("SyncApiBaseUrl")!;
    options.ProviderMode = SeltaRel.Core.Configuration.ProviderRouting.BackendDistributed;
    options.FetchProviderKeyOnLogin = false;
    options.StreamProxyBaseUrl = Text("StreamProxyBaseUrl");
    // Host-only key: the DoH providers point at this machine, never at the fixed public resolvers
    // the options name.
    if (configuration.GetSection("DohProviders").Get<List<SeltaRel.Core.Configuration.DohProviderOptions>>() is { } doh)
        options.DohProviders = doh;
}, ServiceLifetime.Singleton);
builder.Services.AddScoped<SeltaRel.Shared.Services.InteropService>();
builder.Services.AddScoped<SeltaRel.Shared.Services.ToastService>();

builder.Services.AddRazorComponents().AddInteractiveServerComponents();

var app = builder.Build();

app.UseAntiforgery();
app.MapStaticAssets();
// The pages live in SeltaRel.Shared; their routes are mapped so that any address opens the app.
app.MapRazorComponents<App>()
    .AddInteractiveServerRenderMode()
    .AddAdditionalAssemblies(typeof(SeltaRel.Shared.Routes).Assembly);

app.Run();

// As in MauiProgram.ReadString: a missing, null or empty value gives null.
string? Text(string key) => configuration[key] is { Length: > 0 } value ? value : null;
