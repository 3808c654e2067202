namespace SeltaRel.Core.Services;

/// <summary>
/// Two-way Firestore sync for domain collections. PullAsync first because
/// Firestore is the source of truth; PushAsync then flushes any pending local
/// writes. Both operations are best-effort: failures are logged but do not
/// raise, so the UI thread is never blocked on network failure.
/// </summary>
public interface ISyncService
{
    /// <summary>
    /// Cheap probe that completes once the service knows whether this device
    /// is signed in. Must be awaited before any read.
    /// </summary>
    Task EnsureInitializedAsync(CancellationToken ct = default);

    /// <summary>
    /// Call before PushAsync, so remote changes land before pending local writes go out.
    /// </summary>
    Task<SyncRunResult> PullAsync(CancellationToken ct = default);

    Task<SyncRunResult> PushAsync(CancellationToken ct = default);

    /// <summary>
    /// Per-service auto-load preference. When <c>true</c>, signing in does
    /// NOT automatically pull — the UI is expected to show a confirmation
    /// dialog and call <see cref="PullAsync"/> on user consent. Persists
    /// across launches via the auth state file.
    /// </summary>
    bool AutoSyncDisabled { get; }

    Task SetAutoSyncDisabledAsync(bool disabled, CancellationToken ct = default);
}

/// <summary>
/// Counts for one Pull or Push run. Failed holds the items that did not move, since failures are
/// reported here rather than thrown.
/// </summary>
public sealed record SyncRunResult(
    int Pulled,
    int Pushed,
    int Failed,
    DateTimeOffset CompletedAt);
