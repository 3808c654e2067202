/*
 * Builds a proxy URL by trimming trailing slashes from the base and adding the upstream URL,
 * percent-escaped, as the url query parameter.
 */
namespace SeltaRel.Core.Services;

public sealed class QueryStreamProxyUrlBuilder : IStreamProxyUrlBuilder
{
    public static QueryStreamProxyUrlBuilder Instance { get; } = new();

    public string Build(string proxyBaseUrl, string upstreamUrl)
    {
        return proxyBaseUrl.TrimEnd('/') + "?url=" + Uri.EscapeDataString(upstreamUrl);
    }
}
