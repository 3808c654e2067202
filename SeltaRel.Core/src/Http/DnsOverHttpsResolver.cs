/*
 * Turns host names into IP addresses, either through DNS-over-HTTPS providers or through the
 * operating system's resolver. ResolveAsync returns literal addresses at once. When the setting
 * allows, it serves a cached result or queries each provider in turn, asking for A and AAAA
 * records in parallel. BuildQuery makes the binary query, QueryAsync sends it as a GET and
 * ParseAnswer reads the reply. Non-empty results are cached per host for DohCacheDuration, and
 * each provider gets one long-lived HttpClient that connects to its bootstrap addresses; Dispose
 * releases them.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using SeltaRel.Core.Configuration;
using SeltaRel.Core.Services;

namespace SeltaRel.Core.Http;

/// <summary>
/// Resuelve nombres con DNS sobre HTTPS (RFC 8484, formato binario) a través de los proveedores de
/// las opciones cuando el ajuste EnableDoh está activo; si no, o si ningún proveedor responde, con
/// el resolvedor del sistema.
/// </summary>
public sealed class DnsOverHttpsResolver : IDisposable
{
    private const ushort TypeA = 1;
    private const ushort TypeAaaa = 28;
    private readonly SeltaRelOptions _options;
    private readonly IAppSettings _settings;
    private readonly TimeProvider _time;
    private readonly ILogger<DnsOverHttpsResolver>? _logger;
    /// <summary>
    /// Maps a host to its addresses and expiry time, compared ignoring case. The expiry comes from
    /// DohCacheDuration, not from the records' TTL, which ParseAnswer never reads.
    /// </summary>
    private readonly ConcurrentDictionary<string, (IReadOnlyList<IPAddress> Addresses, DateTimeOffset Expires)> _cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One HttpClient per provider endpoint string, created on first use by ClientFor and released
    /// by Dispose.
    /// </summary>
    private readonly ConcurrentDictionary<string, HttpClient> _clients = new(StringComparer.Ordinal);

    public DnsOverHttpsResolver(SeltaRelOptions options, IAppSettings settings, TimeProvider? time = null, ILogger<DnsOverHttpsResolver>? logger = null)
    {
        _options = options;
        _settings = settings;
        _time = time ?? TimeProvider.System;
        _logger = logger;
    }

    public async Task<IReadOnlyList<IPAddress>> ResolveAsync(string host, CancellationToken cancellationToken = default)
    {
        // Brackets are trimmed so that a URI-style IPv6 literal such as [::1] is recognised and
        // returned without any lookup.
        if (IPAddress.TryParse(host.Trim('[', ']'), out var literal)) return [literal];
        if (_settings.EnableDoh)
        {
            var now = _time.GetUtcNow();
            // Expiry is checked against the injected TimeProvider, so tests can move time forward.
            // An expired entry stays in place until the next successful lookup overwrites it.
            if (_cache.TryGetValue(host, out var cached) && cached.Expires > now) return cached.Addresses;
            foreach (var provider in _options.DohProviders)
            {
                try
                {
                    // Task.WhenAll rethrows if either query fails. One failing record type
                    // therefore makes the whole provider count as failed, and the next provider is
                    // tried.
                    var queries = await Task.WhenAll(
                        QueryAsync(provider, host, TypeA, cancellationToken),
                        QueryAsync(provider, host, TypeAaaa, cancellationToken));
                    IReadOnlyList<IPAddress> addresses = [.. queries[0], .. queries[1]];
                    // An empty answer moves on to the next provider without logging or caching. A
                    // name that no provider resolves ends up at the system resolver.
                    if (addresses.Count == 0) continue;
                    _cache[host] = (addresses, now + _options.DohCacheDuration);
                    return addresses;
                }
                catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
                {
                    // After logging, the loop continues with the next provider. The filter means a
                    // caller who cancelled gets the exception instead of a fallback to the system
                    // resolver.
                    _logger?.LogWarning("DoH {Provider} no resolvió {Host}: {Reason}", provider.Name, host, exception.Message);
                }
            }
        }
        // Reached when DoH is off, when no provider is configured, or when every provider failed
        // or returned nothing.
        return await Dns.GetHostAddressesAsync(host, cancellationToken);
    }

    private async Task<IReadOnlyList<IPAddress>> QueryAsync(DohProviderOptions provider, string host, ushort type, CancellationToken cancellationToken)
    {
        // RFC 8484 GET requests carry the message in base64url without padding, hence the trimmed
        // '=' and the '+' and '/' replacements.
        var query = Convert.ToBase64String(BuildQuery(host, type)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // An endpoint that already has a query string gets '&', so its own parameters are kept.
        var separator = provider.Endpoint.Contains('?') ? '&' : '?';
        using var request = new HttpRequestMessage(HttpMethod.Get, provider.Endpoint + separator + "dns=" + query);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/dns-message"));
        using var response = await ClientFor(provider).SendAsync(request, cancellationToken);
        // A non-success status throws HttpRequestException here, which ResolveAsync catches and
        // logs as a provider failure.
        response.EnsureSuccessStatusCode();
        return ParseAnswer(await response.Content.ReadAsByteArrayAsync(cancellationToken), type);
    }

    /// <summary>A standard recursive query for one name and type, with id 0 as RFC 8484 advises.</summary>
    internal static byte[] BuildQuery(string host, ushort type)
    {
        // The 12-byte header: id 0, then flags 0x0100, which set only the recursion-desired bit.
        // After that come one question and zero answer, authority and additional records.
        var message = new List<byte> { 0, 0, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0 };
        // A trailing dot is dropped, so a fully qualified name gives the same labels. Each label
        // is converted to its ASCII IDN form and written after a one-byte length, so labels "ab"
        // and "c" give 2 a b 1 c.
        foreach (var label in host.TrimEnd('.').Split('.'))
        {
            var bytes = System.Text.Encoding.ASCII.GetBytes(new IdnMapping().GetAscii(label));
            if (bytes.Length is 0 or > 63) throw new ArgumentException("Nombre de host no válido.", nameof(host));
            message.Add((byte)bytes.Length);
            message.AddRange(bytes);
        }
        // A zero byte ends the name. The type follows big-endian, then class 1 (IN).
        message.AddRange([0, (byte)(type >> 8), (byte)type, 0, 1]);
        return [.. message];
    }

    /// <summary>
    /// The addresses of the given type in the answer section. A failure code (e.g. NXDOMAIN) gives
    /// none; a truncated or malformed message throws.
    /// </summary>
    internal static IReadOnlyList<IPAddress> ParseAnswer(ReadOnlySpan<byte> message, ushort type)
    {
        if (message.Length < 12) throw new FormatException("Respuesta DNS incompleta.");
        // The low four bits of byte 3 are the response code. Any non-zero code, such as NXDOMAIN,
        // yields an empty list rather than an error.
        if ((message[3] & 0x0F) != 0) return [];
        int questions = BinaryPrimitives.ReadUInt16BigEndian(message[4..]);
        int answers = BinaryPrimitives.ReadUInt16BigEndian(message[6..]);
        var offset = 12;
        // Each question is a name followed by 4 bytes of type and class.
        for (var i = 0; i < questions; i++) offset = SkipName(message, offset) + 4;
        var result = new List<IPAddress>();
        for (var i = 0; i < answers; i++)
        {
            offset = SkipName(message, offset);
            var recordType = BinaryPrimitives.ReadUInt16BigEndian(message[offset..]);
            // After the name come type (2 bytes), class (2), TTL (4) and data length (2), so the
            // data starts 10 bytes past the name. Reading past the end of the span throws, which
            // is how a truncated message fails.
            int length = BinaryPrimitives.ReadUInt16BigEndian(message[(offset + 8)..]);
            var data = message.Slice(offset + 10, length);
            // Records of other types, such as CNAME entries before the addresses, are not added,
            // and neither are records whose length doesn't fit the type. The offset step below
            // moves past them either way.
            if (recordType == type && (type, length) is (TypeA, 4) or (TypeAaaa, 16))
                result.Add(new IPAddress(data));
            offset += 10 + length;
        }
        return result;
    }

    private static int SkipName(ReadOnlySpan<byte> message, int offset)
    {
        while (true)
        {
            var length = message[offset];
            // A byte with both top bits set starts a two-byte compression pointer, which ends the
            // name where it stands. A zero byte is the root label. For a name made of the label 3
            // "www" and then 0, the result is offset + 5.
            if ((length & 0xC0) == 0xC0) return offset + 2;
            if (length == 0) return offset + 1;
            offset += length + 1;
        }
    }

    /// <summary>
    /// One client per provider. It connects to the provider's bootstrap addresses, so looking up
    /// the provider itself never goes through the system resolver.
    /// </summary>
    private HttpClient ClientFor(DohProviderOptions provider) => _clients.GetOrAdd(provider.Endpoint, _ =>
    {
        // Entries that are not IP addresses are dropped without notice. With none left, no
        // callback is set and the handler looks up the provider host through normal DNS.
        var bootstrap = provider.BootstrapAddresses
            .Select(value => IPAddress.TryParse(value, out var address) ? address : null)
            .OfType<IPAddress>()
            .ToArray();
        // Pooled connections are replaced every five minutes instead of staying open for the
        // client's whole lifetime.
        var handler = new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) };
        if (bootstrap.Length > 0)
        {
            // The callback supplies only the TCP stream. The handler still performs TLS with the
            // endpoint's host name, so the certificate is checked against the provider's name
            // while name lookup is skipped.
            handler.ConnectCallback = (context, token) => ConnectAsync(bootstrap, context.DnsEndPoint.Port, token);
        }
        // The timeout applies to every query. When it expires, the TaskCanceledException reaches
        // ResolveAsync while the caller's token is still live, and it counts as a provider
        // failure.
        return new HttpClient(handler) { Timeout = _options.DohQueryTimeout };
    });

    /// <summary>A TCP stream to the first of the addresses that answers on the port.</summary>
    internal static async ValueTask<Stream> ConnectAsync(IPAddress[] addresses, int port, CancellationToken cancellationToken)
    {
        // This constructor creates a dual-mode socket where IPv6 is supported, so IPv4 and IPv6
        // bootstrap addresses can both be tried.
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            // Addresses are tried in order until one connects. If none does, the call throws.
            await socket.ConnectAsync(addresses, port, cancellationToken);
            // The stream owns the socket, so disposing the stream closes it. When the connect
            // fails no stream exists, hence the explicit Dispose below.
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        // Disposing each client also disposes its handler and pooled connections.
        foreach (var client in _clients.Values) client.Dispose();
    }
}
