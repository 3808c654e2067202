using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using SeltaRel.Core.Configuration;

namespace SeltaRel.Core.Services;

/// <summary>
/// Checks the cloud's published client build for a platform and decides whether it's newer than the
/// running one.
/// </summary>
public sealed class AppUpdateService
{
    /// <summary>
    /// Web defaults match camelCase JSON properties case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly SyncApiClient _sync;
    private readonly SeltaRelOptions _options;
    private readonly TimeProvider _time;
    private readonly HttpClient _http;
    private readonly bool _ownsHttpClient;

    // Short negative/positive cache: the host may call this very often (e.g. once per page load)
    // and polling the endpoint on every call would be wasteful.
    private string? _cachedPlatform;
    private string? _cachedInstalled;
    private DateTimeOffset _cachedUntil;
    private AppUpdateInfo? _cachedResult;
    private readonly object _cacheLock = new();

    public TimeSpan CacheDuration { get; init; } = TimeSpan.FromMinutes(5);

    public AppUpdateService(SyncApiClient sync, SeltaRelOptions options, TimeProvider time, HttpClient? http = null)
    {
        _sync = sync;
        _options = options;
        _time = time;
        _ownsHttpClient = http is null;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    }

    /// <summary>
    /// Diagnóstico: si se instancia, cada paso importante reporta su marca por aquí.
    /// </summary>
    public Action<string>? StepMark { get; set; }

    /// <summary>
    /// Canonical lowercase platform name for the <c>/api/app/releases/{platform}</c> route from a
    /// MAUI-style name (e.g. <c>"Android TV"</c> → <c>android-tv</c>). Null if unrecognized.
    /// </summary>
    public static string? ResolvePlatform(string? platformName) => platformName?.Trim().ToLowerInvariant() switch
    {
        "android" => "android",
        "android tv" or "android-tv" or "tv" => "android-tv",
        "windows" => "windows",
        "ios" => "ios",
        "macos" or "maccatalyst" => "macos",
        _ => null,
    };

    /// <summary>
    /// Pure decision helper. A release only counts as an update when its version is strictly newer
    /// than <paramref name="installedVersion"/>; it is mandatory when its minimum supported version
    /// (or, lacking one, its own version if flagged mandatory) is also newer than what's running.
    /// </summary>
    public static AppUpdateInfo Evaluate(string? installedVersion, AppRelease release)
    {
        var hasUpdate = AppVersionComparer.IsNewer(release.Version, installedVersion);
        // A non-blank MinimumVersion wins over the Mandatory flag. With neither set, the floor is
        // null, so IsNewer returns false and the update is never mandatory.
        var requiredFloor = string.IsNullOrWhiteSpace(release.MinimumVersion)
            ? (release.Mandatory ? release.Version : null)
            : release.MinimumVersion;
        // Example: installed 1.2.0, release 1.5.0. A minimum of 1.3.0 makes it mandatory; a
        // minimum of 1.2.0 leaves it optional.
        var isMandatory = hasUpdate && AppVersionComparer.IsNewer(requiredFloor, installedVersion);
        return new AppUpdateInfo(release, hasUpdate, isMandatory);
    }

    /// <summary>
    /// <paramref name="platformName"/> and <paramref name="installedVersion"/> are intentionally
    /// plain parameters (not anything MAUI-specific) so a native host already knows its own
    /// version/platform — no new indirection just to ask "is there something newer?".
    /// </summary>
    public async Task<AppUpdateInfo?> CheckAsync(
        string? platformName,
        string? installedVersion,
        bool forceRefresh = false,
        CancellationToken cancellationToken = default)
    {
        var platform = ResolvePlatform(platformName);
        // Unknown platforms return before any request and leave the cache untouched.
        if (platform is null) return null;

        // A cached null is returned as-is, so a 404 or an empty answer suppresses further requests
        // until the entry expires.
        if (TryGetCached(platform, installedVersion, forceRefresh, out var cached))
            return cached;

        var baseUrl = ResolveBaseUrl();
        if (baseUrl is null) return null;

        var endpoint = $"{baseUrl}/api/app/releases/{Uri.EscapeDataString(platform)}";
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
            request.Headers.Accept.ParseAdd("application/json");

            using var response = await _http.SendAsync(request, cancellationToken);
            StepMark?.Invoke("actualizacion-respuesta");
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                Store(platform, installedVersion, null);
                return null;
            }
            // Other failure statuses are not cached, so the next call asks the cloud again.
            if (!response.IsSuccessStatusCode) return null;

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            var release = await JsonSerializer.DeserializeAsync<AppReleaseDto>(stream, JsonOptions, cancellationToken);
            if (release is null || string.IsNullOrWhiteSpace(release.Version))
            {
                Store(platform, installedVersion, null);
                return null;
            }

            // Only links that pass IsDirectDownload are exposed; any other published link becomes
            // a null DownloadUrl.
            var directUrl = IsDirectDownload(release.DownloadUrl) ? release.DownloadUrl : null;
            var info = Evaluate(installedVersion, ToRelease(directUrl, release, platform));

            // Si hay actualización, se pide al servidor un enlace de descarga reciente y se prefiere ese.
            if (info.HasUpdate)
            {
                // The extra round-trip happens only when there is something to download. The
                // version is unchanged, so re-evaluating only swaps the link.
                var fresh = await _sync.GetAppDownloadUrlAsync(platform, cancellationToken);
                if (!string.IsNullOrWhiteSpace(fresh))
                    info = Evaluate(installedVersion, ToRelease(fresh, release, platform));
            }

            Store(platform, installedVersion, info);
            return info;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Network or JSON failures yield null and are not cached. Cancellation propagates,
            // including an HttpClient timeout, which surfaces as TaskCanceledException.
            return null;
        }
    }

    /// <summary>
    /// A URL counts as a direct download when it points at a download path, a signed (<c>?e=</c>)
    /// <c>/vod/public/</c> path or an <c>.apk</c>/<c>.zip</c> file; an unsigned <c>/vod/public/</c>
    /// link does not.
    /// </summary>
    private static bool IsDirectDownload(string? url) =>
        !string.IsNullOrWhiteSpace(url)
        && !(url.Contains("/vod/public/", StringComparison.OrdinalIgnoreCase)
            && !url.Contains("?e=", StringComparison.OrdinalIgnoreCase))
        && (url.Contains("/download/", StringComparison.OrdinalIgnoreCase)
            || url.Contains("/vod/public/", StringComparison.OrdinalIgnoreCase)
            || url.EndsWith(".apk", StringComparison.OrdinalIgnoreCase)
            || url.EndsWith(".zip", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The cloud base URL (<see cref="SeltaRelOptions.SyncApiBaseUrl"/> or
    /// <see cref="SyncApiClient.BaseUrl"/>) without a trailing slash; the route adds its own
    /// <c>/api/...</c> prefix.
    /// </summary>
    private string? ResolveBaseUrl()
    {
        // Only a null option falls back to the client's URL; a blank option makes the whole check
        // return null.
        var raw = _options.SyncApiBaseUrl ?? _sync.BaseUrl;
        if (string.IsNullOrWhiteSpace(raw) || !Uri.TryCreate(raw, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https"))
            return null;

        return uri.ToString().TrimEnd('/');
    }

    private bool TryGetCached(string platform, string? installedVersion, bool forceRefresh, out AppUpdateInfo? result)
    {
        lock (_cacheLock)
        {
            // Platform must match exactly but the installed version only case-insensitively.
            // forceRefresh skips the read, yet Store still overwrites the entry.
            if (!forceRefresh
                && _cachedPlatform == platform
                && string.Equals(_cachedInstalled, installedVersion, StringComparison.OrdinalIgnoreCase)
                && _time.GetUtcNow() < _cachedUntil)
            {
                result = _cachedResult;
                return true;
            }
        }
        result = null;
        return false;
    }

    private void Store(string platform, string? installedVersion, AppUpdateInfo? result)
    {
        lock (_cacheLock)
        {
            _cachedPlatform = platform;
            _cachedInstalled = installedVersion;
            _cachedResult = result;
            // Expiry is fixed at store time, so changing CacheDuration affects only later entries.
            _cachedUntil = _time.GetUtcNow() + CacheDuration;
        }
    }

    /// <summary>
    /// The platform falls back to the requested one when the payload omits it, and the version is
    /// trimmed before comparison.
    /// </summary>
    private static AppRelease ToRelease(string? downloadUrl, AppReleaseDto dto, string platform) => new(
        dto.Platform ?? platform,
        (dto.Version ?? string.Empty).Trim(),
        downloadUrl,
        dto.Notes,
        dto.Mandatory,
        dto.MinimumVersion,
        dto.PublishedAt);

    private sealed record AppReleaseDto(
        string? Platform,
        string? Version,
        string? DownloadUrl,
        string? Notes,
        bool Mandatory,
        string? MinimumVersion,
        DateTimeOffset? PublishedAt);
}
