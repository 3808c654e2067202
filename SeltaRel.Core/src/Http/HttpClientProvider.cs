using System.Net;
using System.Net.Sockets;
using SeltaRel.Core.Configuration;

namespace SeltaRel.Core.Http;

/// <summary>
/// The app's preconfigured HTTP clients over one connection pool. Every client sends the options'
/// user agent; host names are resolved through <see cref="DnsOverHttpsResolver"/>, so the DoH
/// setting applies to API and image traffic.
/// </summary>
public sealed class HttpClientProvider : IHttpClientProvider, IDisposable
{
    private readonly SocketsHttpHandler _handler;

    public HttpClientProvider(SeltaRelOptions options, DnsOverHttpsResolver resolver)
    {
        _handler = new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
            ConnectTimeout = TimeSpan.FromSeconds(10),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            ConnectCallback = async (context, token) =>
            {
                var addresses = await resolver.ResolveAsync(context.DnsEndPoint.Host, token);
                if (addresses.Count == 0) throw new SocketException((int)SocketError.HostNotFound);
                return await DnsOverHttpsResolver.ConnectAsync([.. addresses], context.DnsEndPoint.Port, token);
            }
        };
        Standard = Create(options, options.StandardTimeout);
        Light = Create(options, options.LightTimeout);
        V3 = Create(options, options.StandardTimeout);
        Images = Create(options, options.StreamTimeout);
        // Downloads can be large, so they end only when the caller cancels.
        Downloads = Create(options, Timeout.InfiniteTimeSpan);
    }

    public HttpClient Standard { get; }
    public HttpClient Light { get; }
    public HttpClient V3 { get; }
    public HttpClient Images { get; }
    public HttpClient Downloads { get; }

    private HttpClient Create(SeltaRelOptions options, TimeSpan timeout)
    {
        var client = new HttpClient(_handler, disposeHandler: false) { Timeout = timeout };
        if (!string.IsNullOrWhiteSpace(options.UserAgent))
            client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", options.UserAgent);
        return client;
    }

    public void Dispose()
    {
        Standard.Dispose();
        Light.Dispose();
        V3.Dispose();
        Images.Dispose();
        Downloads.Dispose();
        _handler.Dispose();
    }
}
