/*
 * Tracks failure state for each account and endpoint group so callers can hold back requests to a
 * failing upstream. A caller calls TryEnter to get a gate key and permission, then reports the
 * outcome through RecordSuccess or RecordFailure with that key. Enough counted failures inside the
 * window open the gate for a break. When the break expires, one probe request is let through, and
 * a failed probe reopens the gate with a doubled break up to a cap. Each Gate is read and changed
 * only while locked on itself.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using SeltaRel.Core.Configuration;
using Microsoft.Extensions.Logging;

namespace SeltaRel.Core.Http;

public sealed class ProviderCircuitBreaker(
    SeltaRelOptions options,
    TimeProvider time,
    ILogger<ProviderCircuitBreaker> logger)
{
    private readonly ConcurrentDictionary<string, Gate> _gates = new(StringComparer.Ordinal);
    private int BaseBreakSeconds => Math.Clamp(options.CircuitBreakSeconds, 5, 600);
    /// <summary>
    /// The maximum is never below the base and never above 3600 s; for example, a base of 30 and a
    /// configured maximum of 10 give 30.
    /// </summary>
    private int MaxBreakSeconds => Math.Clamp(Math.Max(BaseBreakSeconds, options.CircuitMaxBreakSeconds), BaseBreakSeconds, 3600);
    private TimeSpan FailureWindow => TimeSpan.FromSeconds(Math.Clamp(options.CircuitFailureWindowSeconds, 5, 300));

    public bool TryEnter(string accountKey, string path, out string key, out TimeSpan retryAfter)
    {
        key = KeyFor(accountKey, path);
        // A new gate starts closed. RecordSuccess and RecordFailure ignore keys that TryEnter has
        // not created.
        var gate = _gates.GetOrAdd(key, _ => new Gate { WindowStart = time.GetUtcNow(), CurrentBreakSeconds = BaseBreakSeconds });
        lock (gate)
        {
            var now = time.GetUtcNow();
            if (gate.OpenUntil is { } openUntil)
            {
                if (now < openUntil)
                {
                    retryAfter = openUntil - now;
                    return false;
                }
                // Once the break has expired, the first caller becomes the probe, and later
                // callers are told to wait one second.
                if (gate.ProbeInFlight)
                {
                    retryAfter = TimeSpan.FromSeconds(1);
                    return false;
                }
                // OpenUntil stays set, so a failed probe goes down the reopen path in
                // RecordFailure instead of adding to the window count.
                gate.ProbeInFlight = true;
                retryAfter = TimeSpan.Zero;
                return true;
            }
            retryAfter = TimeSpan.Zero;
            return true;
        }
    }

    public void RecordSuccess(string key)
    {
        if (!_gates.TryGetValue(key, out var gate)) return;
        lock (gate)
        {
            gate.Failures = 0;
            gate.OpenUntil = null;
            gate.ProbeInFlight = false;
            gate.CurrentBreakSeconds = BaseBreakSeconds;
            gate.WindowStart = time.GetUtcNow();
        }
    }

    public void RecordFailure(string key, int? statusCode)
    {
        if (!IsCountable(statusCode) || !_gates.TryGetValue(key, out var gate)) return;
        lock (gate)
        {
            var now = time.GetUtcNow();
            gate.LastFailure = now;
            if (gate.OpenUntil is not null)
            {
                gate.ProbeInFlight = false;
                // The break doubles on each failed probe: a base of 30 gives 60, then 120, until
                // it reaches MaxBreakSeconds.
                gate.CurrentBreakSeconds = Math.Min(MaxBreakSeconds, Math.Max(BaseBreakSeconds, gate.CurrentBreakSeconds * 2));
                gate.OpenUntil = now.AddSeconds(gate.CurrentBreakSeconds);
                logger.LogWarning("Proveedor sigue fallando ({Key}); circuito reabierto {Seconds} s", key, gate.CurrentBreakSeconds);
                return;
            }
            // The window is fixed, not sliding. With a 60 s window, a failure 70 s after
            // WindowStart resets the count to 1.
            if (now - gate.WindowStart > FailureWindow)
            {
                gate.Failures = 0;
                gate.WindowStart = now;
            }
            gate.Failures++;
            // A threshold below 1 is treated as 1, so the first counted failure opens the gate.
            if (gate.Failures < Math.Max(1, options.CircuitFailureThreshold)) return;
            gate.CurrentBreakSeconds = BaseBreakSeconds;
            gate.OpenUntil = now.AddSeconds(gate.CurrentBreakSeconds);
            logger.LogWarning("Proveedor caído ({Key}): {Failures} fallos; circuito abierto {Seconds} s", key, gate.Failures, gate.CurrentBreakSeconds);
        }
    }

    public bool IsOpen(string accountKey, string path)
    {
        var key = KeyFor(accountKey, path);
        if (!_gates.TryGetValue(key, out var gate)) return false;
        lock (gate)
        {
            return gate.OpenUntil is { } until && time.GetUtcNow() < until;
        }
    }

    public void ResetAll()
    {
        foreach (var gate in _gates.Values)
        {
            lock (gate)
            {
                gate.Failures = 0;
                gate.OpenUntil = null;
                gate.ProbeInFlight = false;
                gate.CurrentBreakSeconds = BaseBreakSeconds;
                gate.WindowStart = time.GetUtcNow();
            }
        }
    }

    public IReadOnlyList<CircuitSnapshot> Snapshot()
    {
        var now = time.GetUtcNow();
        return [.. _gates
            .Select(pair =>
            {
                lock (pair.Value)
                {
                    var gate = pair.Value;
                    var open = gate.OpenUntil is { } until && now < until;
                    // "half-open" means the break has expired and a probe is still out. An expired
                    // break with no probe is reported as closed.
                    var state = open ? "open" : gate.ProbeInFlight ? "half-open" : "closed";
                    // Remaining seconds are rounded up, so 2.1 s left is reported as 3.
                    var retry = open && gate.OpenUntil is { } openUntil
                        ? Math.Max(0, (int)Math.Ceiling((openUntil - now).TotalSeconds))
                        : 0;
                    return new CircuitSnapshot(pair.Key, state, gate.Failures, retry, gate.LastFailure);
                }
            })
            .OrderBy(item => item.Key, StringComparer.Ordinal)];
    }

    public static string KeyFor(string accountKey, string path)
    {
        // For example, "/vod/stream/123" gives section "vod" and endpoint "stream", which map to
        // "vod:stream". An empty path gives "root".
        var segments = path.TrimStart('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        var section = segments.ElementAtOrDefault(0)?.ToLowerInvariant() ?? "root";
        var endpoint = segments.ElementAtOrDefault(1)?.ToLowerInvariant() ?? string.Empty;
        var group = (section, endpoint) switch
        {
            ("vod", "catalog" or "related" or "category" or "detail" or "series" or "search" or "home") => "vod:content",
            ("vod", "gcmlink" or "stream") => "vod:stream",
            ("vod", "mylist" or "contwatch") => "vod:user",
            ("live", "catalog" or "epg") => "live:catalog",
            ("live", "stream") => "live:stream",
            ("cmd", _) => "cmd",
            _ => section
        };
        // The account part is the first 12 lowercase hex characters of the SHA-256 hash of the
        // account key, and a null key is hashed as "-".
        var account = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(accountKey ?? "-"))).ToLowerInvariant()[..12];
        return $"{account}:{group}";
    }

    private static bool IsCountable(int? statusCode)
        => statusCode is 408 or 425 or 429 || statusCode >= 500;

    private sealed class Gate
    {
        public int Failures;
        public DateTimeOffset WindowStart;
        public DateTimeOffset? OpenUntil;
        public bool ProbeInFlight;
        public int CurrentBreakSeconds;
        public DateTimeOffset? LastFailure;
    }
}

public sealed record CircuitSnapshot(string Key, string State, int Failures, int RetryAfterSeconds, DateTimeOffset? LastFailure);
