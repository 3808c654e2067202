/*
 * Holds the library's settings: provider routing mode, sync and HLS endpoints, timeouts, stream
 * and proxy flags, DNS-over-HTTPS providers, request limits, circuit-breaker values, cache sizes
 * and feature flags. Init-only members can be set only in an object initializer, while the others
 * stay mutable after construction. ToBaseUri turns a configured string into an absolute base URI
 * with a trailing slash.
 */
namespace SeltaRel.Core.Configuration;

/// <summary>
/// Bootstrap addresses are kept as strings, and the record compares by value, so two entries with
/// the same name, endpoint and list instance are equal.
/// </summary>
public sealed record DohProviderOptions(string Name, string Endpoint, IReadOnlyList<string> BootstrapAddresses);

public sealed class SeltaRelOptions
{
    public ProviderRouting ProviderMode { get; set; }
    public string SyncApiBaseUrl { get; set; }
    public string? SyncApiInternalUrl { get; set; }
    /// <summary>
    /// Defaults to an empty list rather than null, so callers can enumerate it without a null
    /// check.
    /// </summary>
    public IReadOnlyList<Uri> BaseEndpoints { get; init; } = [];
    public TimeSpan StandardTimeout { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan LightTimeout { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan StreamTimeout { get; init; } = TimeSpan.FromSeconds(15);
    public string UserAgent { get; set; } = "JadaTv/1.0";
    public string ClientVersion { get; set; } = "1.0";
    public bool VodHlsEnabled { get; set; } = true;
    public string? VodHlsApiUrl { get; set; }
    public string? VodHlsPublicBaseUrl { get; set; }
    public string? VodHlsToken { get; set; }
    public bool LiveHlsEnabled { get; set; } = true;
    public string? LiveHlsApiUrl { get; set; }
    public string? LiveHlsToken { get; set; }
    public bool RequestRawVodStreams { get; set; }
    public string? StreamProxyBaseUrl { get; set; }
    public bool ProxyHttpsStreams { get; set; }
    public bool FetchProviderKeyOnLogin { get; set; }
    public bool ValidateAppVersion { get; set; }
    public bool SkipAppUpdates { get; set; }
    public int EpgWindowHours { get; init; } = 12;
    public int CatalogPageSize { get; init; } = 24;
    public int InitialCatalogLimit { get; init; } = 150;
    /// <summary>
    /// The default lists two providers, each with two IPv4 bootstrap addresses; assigning a new
    /// list replaces both of them rather than adding to them.
    /// </summary>
    public IReadOnlyList<DohProviderOptions> DohProviders { get; set; } =
    [
        new(
            "Cloudflare",
            "https://cloudflare-dns.com/dns-query",
            ["1.1.1.1", "1.0.0.1"]),
        new(
            "Google",
            "https://dns.google/dns-query",
            ["8.8.8.8", "8.8.4.4"])
    ];
    public TimeSpan DohCacheDuration { get; init; } = TimeSpan.FromMinutes(10);
    public TimeSpan DohQueryTimeout { get; init; } = TimeSpan.FromSeconds(4);
    public int MaxConcurrentRequests { get; init; } = 4;
    public TimeSpan MaxRetryAfter { get; init; } = TimeSpan.FromSeconds(15);
    public int ResponseCacheMaxEntries { get; init; } = 220;
    /// <summary>
    /// The breaker clamps these: the window to 5–300 s, the break to 5–600 s, and the max break to
    /// between the break and 3600 s.
    /// </summary>
    public int CircuitFailureThreshold { get; init; } = 5;
    public int CircuitFailureWindowSeconds { get; init; } = 30;
    public int CircuitBreakSeconds { get; init; } = 45;
    public int CircuitMaxBreakSeconds { get; init; } = 300;
    /// <summary>
    /// 48 MiB, i.e. 50,331,648 bytes.
    /// </summary>
    public int ImageCacheMaxBytes { get; init; } = 48 * 1024 * 1024;
    public bool DirectImageLoading { get; set; }
    public bool EnableAdvancedSearch { get; set; }
    public bool EnableCatalogVirtualization { get; set; }
    public bool EnableOfflineCatalog { get; set; }

    public static Uri ToBaseUri(string value)
    {
        var trimmed = value.Trim();
        if (!trimmed.EndsWith('/')) trimmed += '/';
        return new Uri(trimmed, UriKind.Absolute);
    }
}
