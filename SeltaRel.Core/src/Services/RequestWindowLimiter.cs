/*
 * Tracks a fixed-window request count per string key and answers each call with an allow or deny
 * decision. Consume validates its arguments, reads the clock, prunes expired windows once the
 * table is large, replaces a missing or ended window, then either counts the call or records a
 * rejection. GetUsage reads the same table without creating or counting anything. All reads and
 * writes of the table and of each Window happen inside the lock on _gate.
 */
using System.Collections.Concurrent;

namespace SeltaRel.Core.Services;

public sealed record RateLimitDecision(
    bool Allowed,
    int Limit,
    int Used,
    int Remaining,
    TimeSpan RetryAfter);

public sealed record RateLimitUsage(
    int Used,
    int Limit,
    int Rejected,
    DateTimeOffset? LastRejectedAt,
    DateTimeOffset? ResetAt);

/// <summary>
/// Ventana fija por origen para primitivas locales publicadas por red. La
/// caducidad de hueco-reserva impide que rachas antiguas consuman el nuevo
/// periodo y que una llamada rechazada invalide la siguiente reutilizacion.
/// </summary>
public sealed class RequestWindowLimiter
{
    /// <summary>
    /// Retencion deliberadamente mayor que cualquier ventana activa.
    /// </summary>
    private static readonly TimeSpan Retention = TimeSpan.FromMinutes(10);

    /// <summary>Una cardinalidad baja no justifica barridos y asignaciones por peticion.</summary>
    private const int PruneThreshold = 512;

    private readonly TimeProvider _clock;
    private readonly object _gate = new();
    private readonly Dictionary<string, Window> _windows = new(StringComparer.Ordinal);

    public RequestWindowLimiter(TimeProvider? clock = null)
    {
        // A supplied TimeProvider is used for every time read; passing null falls back to the
        // system clock.
        _clock = clock ?? TimeProvider.System;
    }

    public RateLimitDecision Consume(string key, int limit, TimeSpan window)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);
        if (window <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(window), "La ventana debe ser positiva.");
        }

        lock (_gate)
        {
            var now = _clock.GetUtcNow();
            Prune(now);
            // An ended window is replaced rather than reset, so Count and Rejected start at zero.
            // For example, a 60s window created at t=0 ends at t=60, and a call at t=60 opens a
            // new window ending at t=120.
            if (!_windows.TryGetValue(key, out var item) || now >= item.EndsAt)
            {
                item = new Window(now + window);
                _windows[key] = item;
            }

            // Rejected calls never raise Count and never move EndsAt. For example, with limit 3, a
            // fourth call at t=40 of a 60s window returns Used 3, Remaining 0 and RetryAfter 20s.
            if (item.Count >= limit)
            {
                item.Rejected++;
                item.LastRejectedAt = now;
                return new RateLimitDecision(false, limit, item.Count, 0, item.EndsAt - now);
            }

            // Count is incremented before the decision is built, so Used includes this call: the
            // first call with limit 3 gives Used 1 and Remaining 2.
            item.Count++;
            return new RateLimitDecision(
                true,
                limit,
                item.Count,
                limit - item.Count,
                TimeSpan.Zero);
        }
    }

    /// <summary>
    /// Gives zeros and null timestamps for an absent or ended window. The limit argument is only
    /// echoed back.
    /// </summary>
    public RateLimitUsage GetUsage(string key, int limit, TimeSpan window)
    {
        lock (_gate)
        {
            var now = _clock.GetUtcNow();
            return _windows.TryGetValue(key, out var item) && now < item.EndsAt
                ? new RateLimitUsage(item.Count, limit, item.Rejected, item.LastRejectedAt, item.EndsAt)
                : new RateLimitUsage(0, limit, 0, null, null);
        }
    }

    private void Prune(DateTimeOffset now)
    {
        // Below 512 keys no scan happens. Above that, only windows whose end lies more than ten
        // minutes in the past are dropped.
        if (_windows.Count < PruneThreshold)
        {
            return;
        }

        foreach (var stale in _windows
            .Where(pair => pair.Value.EndsAt + Retention < now)
            .Select(pair => pair.Key)
            .ToArray())
        {
            _windows.Remove(stale);
        }
    }

    /// <summary>
    /// Mutable per-key state, created with a fixed end time; its counters change only under the
    /// lock in Consume.
    /// </summary>
    private sealed class Window(DateTimeOffset endsAt)
    {
        public DateTimeOffset EndsAt { get; } = endsAt;

        public int Count { get; set; }

        public int Rejected { get; set; }

        public DateTimeOffset? LastRejectedAt { get; set; }
    }
}
