/*
 * Asks a remote service to prepare an HLS job for a media source and returns the published
 * playlist URL along with the job's progress values. The constructor trims the options, and
 * Enabled is true only when the feature flag, API URL, public base and token are all set;
 * otherwise EnsureAsync returns null at once. Each job is identified by BuildKey, which depends
 * only on the item id and the source host. EnsureAsync posts JSON to {api}/jobs with the token
 * header and reads url, offset, state and generated from the reply.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using SeltaRel.Core.Configuration;

namespace SeltaRel.Core.Services;

public sealed record VodHlsJob(string Url, double Offset, string State, double Generated);

public sealed class VodHlsJobClient
{
    private readonly HttpClient _http;
    private readonly ILogger<VodHlsJobClient>? _logger;
    private readonly string? _apiUrl;
    private readonly string? _publicBase;
    private readonly string? _token;

    public VodHlsJobClient(HttpClient http, SeltaRelOptions options, ILogger<VodHlsJobClient>? logger = null)
    {
        _http = http;
        _logger = logger;
        _apiUrl = options.VodHlsApiUrl?.Trim().TrimEnd('/');
        _publicBase = options.VodHlsPublicBaseUrl?.Trim().TrimEnd('/');
        _token = options.VodHlsToken?.Trim();
        Enabled = options.VodHlsEnabled && !string.IsNullOrWhiteSpace(_apiUrl) && !string.IsNullOrWhiteSpace(_publicBase) && !string.IsNullOrWhiteSpace(_token);

        // This changes the timeout of the HttpClient instance that was passed in, which affects
        // every request sent through it; HttpClient rejects this change once it has started
        // sending requests.
        _http.Timeout = TimeSpan.FromSeconds(75);
    }

    public bool Enabled { get; }

    public string? PublicBaseUrl => _publicBase;

    public string BuildKey(string itemId, string sourceUrl)
    {
        // Host separado de la firma del job: HMAC del host, no de la URL CDN firmada caducable.
        var host = Uri.TryCreate(sourceUrl, UriKind.Absolute, out var uri) ? uri.Host.ToLowerInvariant() : "origen";
        var message = Encoding.UTF8.GetBytes($"{itemId}|{host}");
        // HMAC-SHA256 keyed with the token gives 32 bytes, which is 64 hex characters; only the
        // first 40 are kept, in lowercase.
        return Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(_token ?? "sin-token"), message))[..40].ToLowerInvariant();
    }

    public async Task<VodHlsJob?> EnsureAsync(string itemId, string sourceUrl, double startSeconds, double needSeconds,
        string title, CancellationToken ct = default, bool prewarm = false)
    {
        if (!Enabled || string.IsNullOrWhiteSpace(itemId) || string.IsNullOrWhiteSpace(sourceUrl))
        {
            return null;
        }

        // Start and need are clamped to zero or more, a null title is sent as empty, and wait is 0
        // for prewarm requests and 20 otherwise.
        var body = new
        {
            key = BuildKey(itemId, sourceUrl),
            source = sourceUrl,
            start = Math.Max(0, startSeconds),
            need = Math.Max(0, needSeconds),
            title = title ?? string.Empty,
            wait = prewarm ? 0 : 20,
            prewarm,
        };

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{_apiUrl}/jobs")
            {
                Content = JsonContent.Create(body),
            };
            request.Headers.TryAddWithoutValidation("X-Hls-Token", _token);

            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct);
            var json = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
            {
                _logger?.LogInformation("HLS {Item}: sin listo ({Status})", itemId, (int)response.StatusCode);
                return null;
            }

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("url", out var urlEl) || string.IsNullOrWhiteSpace(urlEl.GetString()))
            {
                return null;
            }

            // Offset and generated default to 0 when absent or not numeric; state defaults to
            // "running" when absent or JSON null. A non-string url or state makes GetString throw,
            // which ends in the general catch.
            var offset = root.TryGetProperty("offset", out var offEl) && offEl.TryGetDouble(out var off) ? off : 0d;
            var state = root.TryGetProperty("state", out var stateEl) ? stateEl.GetString() ?? "running" : "running";
            var generated = root.TryGetProperty("generated", out var genEl) && genEl.TryGetDouble(out var gen) ? gen : 0d;
            return new VodHlsJob(urlEl.GetString()!, offset, state, generated);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "HLS {Item}: no se pudo pedir el trabajo", itemId);
            return null;
        }
    }
}
