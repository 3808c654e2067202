namespace SeltaRel.Core.Services;

/// <summary>Builds the URL that routes an upstream stream through a proxy.</summary>
public interface IStreamProxyUrlBuilder
{
    /// <summary>
    /// The proxy base comes with each call rather than from the builder, so one instance can serve
    /// several proxies.
    /// </summary>
    string Build(string proxyBaseUrl, string upstreamUrl);
}
