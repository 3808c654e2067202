/*
 * Talks to an external live HLS service over HTTP and keeps per-channel knowledge in process-wide
 * caches. Callers first derive a key with BuildKey, then either probe the source or start a
 * session with EnsureAsync, which returns the playlist URL. Probing can be awaited through
 * ProbeAsync, or started through ProbeInBackground, which skips keys that are cached, recently
 * failed or already in flight. Successful probes and started sessions both store codecs through
 * Remember, and TryGetCached serves them until they expire. The dictionaries are static, so every
 * instance in the process shares them.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using SeltaRel.Core.Configuration;

namespace SeltaRel.Core.Services;

// Cliente del procesador HLS en directo: POST /probe comprueba el origen y
// POST /jobs arranca la sesión del canal, siempre con la cabecera X-Hls-Token
// (la del VOD salvo que se configure una propia).
public sealed class LiveHlsJobClient
{
    private readonly HttpClient _http;
    private readonly ILogger<LiveHlsJobClient> _logger;
    private readonly string _apiUrl;
    private readonly string _token;

    public LiveHlsJobClient(HttpClient http, SeltaRelOptions options, ILogger<LiveHlsJobClient>? logger = null)
    {
        _http = http;
        _logger = logger!;
        _apiUrl = options.LiveHlsApiUrl?.Trim().TrimEnd('/') ?? "";
        // The VOD token is used only when LiveHlsToken is null; a blank LiveHlsToken ends up as an
        // empty token and, through the check below, disables the client.
        _token = (options.LiveHlsToken ?? options.VodHlsToken)?.Trim() ?? "";
        // When this is false, ProbeInBackground, ProbeAsync and EnsureAsync return at once without
        // any HTTP call.
        Enabled = options.LiveHlsEnabled
                  && !string.IsNullOrWhiteSpace(_apiUrl)
                  && !string.IsNullOrWhiteSpace(_token);
        // A request that exceeds this surfaces as a cancellation the caller did not request, which
        // ProbeAsync and EnsureAsync log and turn into null.
        _http.Timeout = TimeSpan.FromSeconds(70);
    }

    public bool Enabled { get; }

    // Los probes fallidos se recuerdan 30 min para no repetirlos; los que
    // están en curso se registran para no lanzar dos a la vez por clave.
    private static readonly ConcurrentDictionary<string, DateTimeOffset> FailedProbes = new(StringComparer.Ordinal);
    /// <summary>
    /// Only the key matters here; TryAdd on this set is the atomic claim that lets a single
    /// background probe run per key.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> ProbesInFlight = new(StringComparer.Ordinal);

    // Cache de codecs por clave, válida 12 h.
    private static readonly ConcurrentDictionary<string, (LiveHlsInfo Info, DateTimeOffset ExpiresUtc)>
        Codecs = new(StringComparer.Ordinal);

    public LiveHlsInfo? TryGetCached(string key)
    {
        // Expired entries are dropped only when they are looked up here.
        if (Codecs.TryGetValue(key, out var entry))
        {
            if (entry.ExpiresUtc > DateTimeOffset.UtcNow)
            {
                return entry.Info;
            }

            Codecs.TryRemove(key, out _);
        }

        return null;
    }

    public void Remember(string key, LiveHlsInfo info)
    {
        // Overwrites any existing entry for the key and restarts its 12-hour lifetime.
        Codecs[key] = (info, DateTimeOffset.UtcNow.AddHours(12));
    }

    // Lanza el probe para una clave desconocida SIN esperarlo.
    public void ProbeInBackground(string key, string sourceUrl)
    {
        if (!Enabled || string.IsNullOrWhiteSpace(sourceUrl) || TryGetCached(key) is not null)
        {
            return;
        }

        if (FailedProbes.TryGetValue(key, out var expiresUtc))
        {
            if (expiresUtc > DateTimeOffset.UtcNow)
            {
                return;
            }

            // An expired backoff entry is cleared so the key can be probed again.
            FailedProbes.TryRemove(key, out _);
        }

        // TryAdd returns false while another caller holds the key, so concurrent calls for the
        // same key start one probe.
        if (!ProbesInFlight.TryAdd(key, 0))
        {
            return;
        }

        // The task is discarded, so the caller sees neither result nor exception; success is
        // stored by ProbeAsync's own Remember call and failure through FailedProbes.
        _ = Task.Run(async () =>
        {
            try
            {
                if (await ProbeAsync(key, sourceUrl) is null)
                {
                    // A null result, whether from an error status, a swallowed exception or a
                    // reply without codecs, starts the same 30-minute backoff as an exception.
                    FailedProbes[key] = DateTimeOffset.UtcNow.AddMinutes(30);
                }
            }
            catch
            {
                FailedProbes[key] = DateTimeOffset.UtcNow.AddMinutes(30);
            }
            finally
            {
                // Running in finally means a failed or faulted probe never leaves the key blocked
                // for later probes.
                ProbesInFlight.TryRemove(key, out _);
            }
        });
    }

    // Clave estable derivada del canal y del host del origen, firmada con
    // HMAC del token.
    public string BuildKey(string channelId, string sourceUrl)
    {
        var canal = (channelId ?? string.Empty).Trim();
        // Prefixes are stripped case-insensitively, so "live:42" and "XTREAM:42" both give "42";
        // the remainder keeps its case, so "Abc" and "abc" give different keys.
        if (canal.StartsWith("xtream:", StringComparison.OrdinalIgnoreCase))
        {
            canal = canal[7..];
        }
        else if (canal.StartsWith("live:", StringComparison.OrdinalIgnoreCase))
        {
            canal = canal[5..];
        }
        // Only the host enters the key, so URLs differing in path or query on one host share a
        // key; a non-absolute URL uses the fixed placeholder host instead.
        var host = Uri.TryCreate(sourceUrl, UriKind.Absolute, out var uri)
            ? uri.Host.ToLowerInvariant()
            : "origen";
        var payload = System.Text.Encoding.UTF8.GetBytes("live|" + canal + "|" + host);
        var firma = Convert.ToHexString(System.Security.Cryptography.HMACSHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(_token ?? "sin-token"), payload));
        return firma[..40].ToLowerInvariant();
    }

    // Comprueba que el origen responde y qué codecs salen, sin arrancar la
    // sesión. Devuelve null si el origen no está operativo.
    public async Task<LiveHlsInfo?> ProbeAsync(string key, string sourceUrl, CancellationToken ct = default)
    {
        if (!Enabled || string.IsNullOrWhiteSpace(sourceUrl))
        {
            return null;
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _apiUrl + "/probe");
            request.Content = JsonContent.Create(new { key, source = sourceUrl });
            request.Headers.TryAddWithoutValidation("X-Hls-Token", _token);
            using var response = await _http.SendAsync(request, ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
            {
                _logger?.LogInformation("Live probe {Key}: HTTP {Status}", key, (int)response.StatusCode);
                return null;
            }
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            var root = doc.RootElement;
            // A missing field or JSON null becomes an empty string; a non-string value makes
            // GetString throw, which the general catch turns into null.
            var vcodec = root.TryGetProperty("vcodec", out var vc) ? vc.GetString() ?? "" : "";
            var acodec = root.TryGetProperty("acodec", out var ac) ? ac.GetString() ?? "" : "";
            var mode = root.TryGetProperty("mode", out var md) ? md.GetString() ?? "" : "";
            // Only a JSON true counts; a string "true" or a missing field leaves compatible false.
            var compatible = root.TryGetProperty("compatible", out var cp)
                             && cp.ValueKind == System.Text.Json.JsonValueKind.True;
            // Returning here skips Remember, so nothing is cached and ProbeInBackground applies
            // its 30-minute backoff to the key.
            if (string.IsNullOrWhiteSpace(vcodec) && string.IsNullOrWhiteSpace(acodec))
            {
                // Sin codecs no sirve.
                return null;
            }

            var info = new LiveHlsInfo(vcodec, acodec, mode, compatible);
            Remember(key, info);
            return info;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only a cancellation the caller asked for propagates; one raised by the client
            // timeout falls through to the handler below.
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Live probe {Key}: error", key);
            return null;
        }
    }

    // Crea (o recicla) la sesión HLS para un canal y devuelve la URL del
    // playlist. Null significa "no hay HLS para este canal".
    public async Task<string?> EnsureAsync(string key, string sourceUrl, string title, CancellationToken ct = default)
    {
        // Unlike ProbeAsync, a blank key also yields null here.
        if (!Enabled || string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(sourceUrl))
        {
            return null;
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _apiUrl + "/jobs");
            request.Content = JsonContent.Create(new { key, source = sourceUrl, title = title ?? string.Empty, wait = 20 });
            request.Headers.TryAddWithoutValidation("X-Hls-Token", _token);
            using var response = await _http.SendAsync(request, ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
            {
                _logger?.LogInformation("Live {Key}: sin sesión ({Status})", key, (int)response.StatusCode);
                return null;
            }
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            var root = doc.RootElement;
            // A success status without a non-blank url string is still treated as no session.
            if (!root.TryGetProperty("url", out var urlEl) || string.IsNullOrWhiteSpace(urlEl.GetString()))
            {
                return null;
            }
            // Guardamos los codecs con los que arrancó la sesión.
            var jobVideo = root.TryGetProperty("video", out var jv) ? jv.GetString() ?? "" : "";
            var jobAudio = root.TryGetProperty("audio", out var ja) ? ja.GetString() ?? "" : "";
            var jobMode = root.TryGetProperty("mode", out var jm) ? jm.GetString() ?? "" : "";
            // The job reply names codecs video and audio, not the probe's vcodec and acodec; this
            // entry is stored with compatible false and replaces any probe result for the key,
            // including a compatible value of true.
            if (!string.IsNullOrWhiteSpace(jobVideo) || !string.IsNullOrWhiteSpace(jobAudio))
            {
                Remember(key, new LiveHlsInfo(jobVideo, jobAudio, jobMode, false));
            }
            return urlEl.GetString();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Live {Key}: no se pudo crear la sesión", key);
            return null;
        }
    }
}
