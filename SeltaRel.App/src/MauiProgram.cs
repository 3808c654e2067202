/*
 * Builds the app host: it registers platform implementations of the core service interfaces as
 * singletons, then the core services, then the Blazor web view. The core services get options
 * taken partly from the app's version and platform and partly from a packaged JSON settings file.
 * That file is read once, synchronously, before the core registration; each flag it cannot supply
 * falls back to false, and each URL to null. Process-wide web view configuration is applied before
 * the Blazor web view is registered and the host is built.
 */
using System.Text.Json;
using SeltaRel.Core;

namespace SeltaRel.App;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .ConfigureFonts(fonts => fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular"));

        // Unlike the type mappings around it, this store instance is created here, while services
        // are being registered, and that one instance is handed out for every request.
        builder.Services.AddSingleton<SeltaRel.Core.Services.IKeyValueStore>(SeltaRel.App.Services.MauiKeyValueStore.Create());
        builder.Services.AddSingleton<SeltaRel.Core.Services.IFileStore, SeltaRel.App.Services.MauiFileStore>();
        builder.Services.AddSingleton<SeltaRel.Core.Services.DeepLinkService>();
        builder.Services.AddSingleton<SeltaRel.Core.Services.IDeviceIdentity, SeltaRel.App.Services.MauiDeviceIdentity>();
        builder.Services.AddSingleton<SeltaRel.Core.Services.IDeviceEnvironment, SeltaRel.App.Services.MauiDeviceEnvironment>();
        builder.Services.AddSingleton<SeltaRel.Core.Services.IExternalLauncher, SeltaRel.App.Services.MauiExternalLauncher>();
        builder.Services.AddSingleton<SeltaRel.Core.Services.IEventNotifier, SeltaRel.App.Services.MauiEventNotifier>();
        builder.Services.AddSingleton<SeltaRel.Core.Services.IShareService, SeltaRel.App.Services.MauiShareService>();
        builder.Services.AddSingleton<SeltaRel.Core.Services.ICalendarService, SeltaRel.App.Services.MauiCalendarService>();
        builder.Services.AddSingleton<SeltaRel.Core.Services.IScreenAwake, WindowsScreenAwake>();
        builder.Services.AddSingleton<SeltaRel.Core.Services.IExternalVideoPlayer, WindowsExternalVideoPlayer>();
        builder.Services.AddSingleton<SeltaRel.Core.Services.INativePlaybackService, WindowsNativePlaybackService>();

        // Loaded here so the options callback below can copy plain values from it.
        var configuration = LoadConfiguration();
        builder.Services.AddSeltaRelCore(options =>
        {
            // With version 1.2.0 this reads "RaltaTec/1.2.0" followed by the device platform in
            // parentheses.
            options.UserAgent = $"RaltaTec/{Microsoft.Maui.ApplicationModel.AppInfo.Current.VersionString} ({Microsoft.Maui.Devices.DeviceInfo.Platform})";
            // The bare version string, for example "1.2.0", without the platform suffix that the
            // user agent adds.
            options.ClientVersion = Microsoft.Maui.ApplicationModel.AppInfo.Current.VersionString;
            options.ValidateAppVersion = configuration.ValidateAppVersion;
            options.EnableAdvancedSearch = configuration.EnableAdvancedSearch;
            options.EnableCatalogVirtualization = configuration.EnableCatalogVirtualization;
            options.EnableOfflineCatalog = configuration.EnableOfflineCatalog;
            options.SyncApiBaseUrl = configuration.SyncApiBaseUrl;
            // Provider routing and login-time key fetching are fixed here and are not read from
            // the settings file.
            options.ProviderMode = SeltaRel.Core.Configuration.ProviderRouting.BackendDistributed;
            options.FetchProviderKeyOnLogin = false;
            options.StreamProxyBaseUrl = configuration.StreamProxyBaseUrl;
        }, ServiceLifetime.Singleton);
        // Scoped, unlike the singletons above, so each service scope gets its own instance.
        builder.Services.AddScoped<SeltaRel.Shared.Services.InteropService>();
        builder.Services.AddScoped<SeltaRel.Shared.Services.ToastService>();

        WindowsWebViewConfiguration.ApplyToProcess();
        builder.Services.AddMauiBlazorWebView();

        return builder.Build();
    }

    /// <summary>Reads the packaged <c>appsettings.json</c>; any failure
    /// falls back to the defaults.</summary>
    private static AppConfiguration LoadConfiguration()
    {
        // Every flag is false and both URLs are null; these values fill each missing key, and they
        // are the whole result if reading fails.
        var defaults = new AppConfiguration(false, false, false, false);
        try
        {
            // Blocks on the asynchronous package-file open because CreateMauiApp is synchronous.
            using var stream = FileSystem.OpenAppPackageFileAsync("appsettings.json")
                .GetAwaiter().GetResult();
            using var document = JsonDocument.Parse(stream);
            var root = document.RootElement;
            // Keys are read from a "SeltaRel" section when present, otherwise from the top level
            // of the file.
            var seltaRel = root.TryGetProperty("SeltaRel", out var section) ? section : root;
            // Each flag falls back to its default when the key is absent or is not a JSON boolean.
            // For example, "EnableOfflineCatalog": "true" is a string, so ReadBool returns null
            // and the flag stays false.
            return new AppConfiguration(
                ReadBool(seltaRel, nameof(AppConfiguration.ValidateAppVersion)) ?? defaults.ValidateAppVersion,
                ReadBool(seltaRel, nameof(AppConfiguration.EnableAdvancedSearch)) ?? defaults.EnableAdvancedSearch,
                ReadBool(seltaRel, nameof(AppConfiguration.EnableCatalogVirtualization)) ?? defaults.EnableCatalogVirtualization,
                ReadBool(seltaRel, nameof(AppConfiguration.EnableOfflineCatalog)) ?? defaults.EnableOfflineCatalog,
                ReadString(seltaRel, nameof(AppConfiguration.SyncApiBaseUrl)),
                ReadString(seltaRel, nameof(AppConfiguration.StreamProxyBaseUrl)));
        }
        catch
        {
            // A missing file, invalid JSON or any other exception yields the all-default
            // configuration, even when some keys could have been read.
            return defaults;
        }
    }

    /// <summary>
    /// Only a JSON string counts; a number, boolean or null value gives null, the same as a missing
    /// key.
    /// </summary>
    private static string? ReadString(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static bool? ReadBool(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value)
        && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : null;

    /// <summary>
    /// Property names double as JSON keys through nameof, so renaming a property changes which key
    /// LoadConfiguration reads.
    /// </summary>
    private sealed record AppConfiguration(
        bool ValidateAppVersion,
        bool EnableAdvancedSearch,
        bool EnableCatalogVirtualization,
        bool EnableOfflineCatalog,
        string? SyncApiBaseUrl = null,
        string? StreamProxyBaseUrl = null);
}
