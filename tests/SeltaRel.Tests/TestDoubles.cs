/*
 * Provides in-memory and fixed-value implementations of Core's platform interfaces, plus a small
 * HTTP server for tests. LoopbackServer accepts connections on a background loop and parses each
 * request into a Request. It passes the Request to the caller's handler and writes the returned
 * Reply back, then closes the connection after that single exchange. Request.Query reads
 * query-string values, and Reply.Json builds UTF-8 JSON replies with a default status of 200.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using SeltaRel.Core.Services;

namespace SeltaRel.Tests;

/// <summary>
/// A head's settings store in memory. As the heads' stores do, a null value removes the key
/// (AppSettings clears a setting so) and an empty one reads as absent.
/// </summary>
internal sealed class MemoryStore : IKeyValueStore
{
    /// <summary>
    /// The ordinal comparer keeps keys that differ only in case apart. Every access locks this
    /// dictionary, because Dictionary is not safe for concurrent use.
    /// </summary>
    private readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);
    /// <summary>
    /// An empty stored value reads as null even though its key remains: Set("k", "") followed by
    /// Get("k") gives null.
    /// </summary>
    public string? Get(string key) { lock (_values) return _values.TryGetValue(key, out var value) && value.Length > 0 ? value : null; }
    public void Set(string key, string? value) { lock (_values) { if (value is null) _values.Remove(key); else _values[key] = value; } }
    /// <summary>
    /// Removal goes through Set with null, so both paths delete the key the same way.
    /// </summary>
    public void Remove(string key) => Set(key, null);
}

/// <summary>A Windows desktop, as the Windows head reports it, with a fixed raw device id.</summary>
internal sealed class TestDevice(string rawId = "test-device") : IDeviceIdentity, IDeviceEnvironment
{
    public string Platform => "windows";
    public Task<string> GetRawDeviceIdAsync(CancellationToken cancellationToken = default) => Task.FromResult(rawId);
    public bool IsTv => false;
    public bool IsDesktop => true;
    public string PlatformName => "Windows";
    public string? DeviceModel => "Test";
    /// <summary>
    /// DeviceName repeats the raw id, so two TestDevice instances built with different ids also
    /// report different names.
    /// </summary>
    public string? DeviceName => rawId;
    public string AppVersion => "1.0.0";
    public string AppBuild => "1";
}

internal sealed class TestLauncher : IExternalLauncher
{
    /// <summary>
    /// Nothing is ever opened, and every call reports false.
    /// </summary>
    public Task<bool> OpenAsync(string url, CancellationToken cancellationToken = default) => Task.FromResult(false);
}

internal sealed record Request(string Method, Uri Url, Dictionary<string, string> Headers, byte[] Body)
{
    /// <summary>
    /// The query string is parsed again on each call, with percent escapes decoded. For
    /// "?kind=Movie&amp;title=Prueba", Query("kind") gives "Movie", and an absent name gives null.
    /// </summary>
    public string? Query(string name) => System.Web.HttpUtility.ParseQueryString(Url.Query)[name];
}

internal sealed record Reply(int Status, string ContentType = "application/json", byte[]? Body = null)
{
    public static Reply Json(string json, int status = 200) => new(status, "application/json", Encoding.UTF8.GetBytes(json));
}

/// <summary>A one-request-per-connection HTTP/1.1 server on 127.0.0.1 that ignores the Host header.</summary>
internal sealed class LoopbackServer : IAsyncDisposable
{
    /// <summary>
    /// Port 0 lets the OS choose a free port, which the constructor reads back after Start to build
    /// BaseUrl.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly Task _loop;

    public LoopbackServer(Func<Request, Task<Reply>> handler)
    {
        _listener.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/";
        // The loop runs until AcceptTcpClientAsync throws, which happens once DisposeAsync stops
        // the listener.
        _loop = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                // Disposing the client after each reply closes the connection, which matches the
                // Connection: close header the reply sends.
                using (client)
                try
                {
                    var stream = client.GetStream();
                    // Latin1 maps each byte to exactly one char. Char counts therefore equal the
                    // byte counts in Content-Length and chunk sizes, and the body turns back into
                    // the same bytes when the Request is built.
                    var reader = new StreamReader(stream, Encoding.Latin1);
                    // Splitting the request line on spaces yields the method in start[0] and the
                    // request target in start[1].
                    var start = (await reader.ReadLineAsync() ?? string.Empty).Split(' ');
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // Header lines are read up to the blank line. The name is the text before the
                    // first colon, the value is the trimmed rest, and a repeated header keeps its
                    // last value. A line without a colon throws, and the outer catch then drops
                    // the connection without a reply.
                    for (var line = await reader.ReadLineAsync(); !string.IsNullOrEmpty(line); line = await reader.ReadLineAsync())
                        headers[line[..line.IndexOf(':')]] = line[(line.IndexOf(':') + 1)..].Trim();
                    var body = new StringBuilder();
                    // A positive Content-Length takes precedence, and chunked decoding is used
                    // only when there is none. ReadBlockAsync waits until the buffer is full or
                    // the stream ends.
                    if (headers.TryGetValue("Content-Length", out var length) && int.Parse(length) > 0)
                    {
                        var buffer = new char[int.Parse(length)];
                        await reader.ReadBlockAsync(buffer);
                        body.Append(buffer);
                    }
                    else if (headers.TryGetValue("Transfer-Encoding", out var encoding) && encoding == "chunked")
                    {
                        // Each chunk-size line is hexadecimal, so "1a" gives 26 chars. The loop
                        // stops at the zero-size chunk, and the extra ReadLineAsync after each
                        // chunk consumes the line break that ends its data.
                        for (var size = Convert.ToInt32(await reader.ReadLineAsync(), 16); size > 0; size = Convert.ToInt32(await reader.ReadLineAsync(), 16))
                        {
                            var buffer = new char[size];
                            await reader.ReadBlockAsync(buffer);
                            body.Append(buffer);
                            await reader.ReadLineAsync();
                        }
                    }
                    Reply reply;
                    try { reply = await handler(new Request(start[0], new Uri(BaseUrl + start[1].TrimStart('/')), headers, Encoding.Latin1.GetBytes(body.ToString()))); }
                    catch (Exception) { reply = new Reply(500); }
                    // A null body is sent as zero bytes, with Content-Length 0.
                    var content = reply.Body ?? [];
                    var head = $"HTTP/1.1 {reply.Status} X\r\nContent-Type: {reply.ContentType}\r\nContent-Length: {content.Length}\r\nConnection: close\r\n\r\n";
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
                    await stream.WriteAsync(content);
                }
                catch (Exception)
                {
                    // The client gave up on this connection (or sent no request line); serve the next.
                }
            }
        });
    }

    public string BaseUrl { get; }

    /// <summary>A loopback port nothing listens on now.</summary>
    public static int FreePort()
    {
        // Binding to port 0 and stopping at once yields a port number that had no listener when
        // this method returned.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public async ValueTask DisposeAsync()
    {
        // Stopping the listener makes the pending accept throw, which ends the loop. Awaiting the
        // loop means dispose cannot finish while a request is still being answered.
        _listener.Stop();
        await _loop;
    }
}
