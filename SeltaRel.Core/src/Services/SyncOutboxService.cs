using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace SeltaRel.Core.Services;

/// <summary>
/// One change waiting to be delivered.
/// <para>
/// <see cref="LocalProfileId"/> and <see cref="NextAttemptAt"/> are nullable and optional in the
/// constructor, so persisted records that lack them still load.
/// </para>
/// </summary>
public sealed record PendingSyncChange(
    string Id,
    SyncChangeInput Change,
    DateTimeOffset CreatedAt,
    int Attempts,
    string? LastError,
    string? LocalProfileId = null,
    DateTimeOffset? NextAttemptAt = null);

public sealed partial class SyncOutboxService
{
    public const string StorageKey = "seltarel.syncApi.outbox";
    private const int MaxItems = 200;
    private readonly IKeyValueStore _store;
    private readonly SyncApiClient _sync;
    private readonly UserProfileService _profiles;
    private readonly ProfileSessionClient _sessions;
    private readonly ILogger<SyncOutboxService> _logger;
    private List<PendingSyncChange> _items;
    private readonly object _gate = new();
    private readonly SemaphoreSlim _flushGate = new(1, 1);
    private DateTimeOffset _lastAutoFlushAt = DateTimeOffset.MinValue;

    /// <summary>Backoff ceiling; past this, an unreachable record is retried at this rate.</summary>
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(30);

    private const int MaxAttempts = 20;

    public SyncOutboxService(IKeyValueStore store, SyncApiClient sync, UserProfileService profiles, ProfileSessionClient sessions, ILogger<SyncOutboxService> logger) { _store = store; _sync = sync; _profiles = profiles; _sessions = sessions; _logger = logger; }
    public IReadOnlyList<PendingSyncChange> Items { get { lock (_gate) { EnsureLoaded(); return _items.ToArray(); } } }
    public void Clear() { lock (_gate) { _items = new(); Save(); } }

    /// <summary>
    /// Descarta de la cola pendiente los snapshots vacíos (historial, favoritos o workspace sin
    /// contenido). Esos registros no tienen valor para el usuario y, si llegan a eliminar el
    /// historial remoto, hacen perder datos entre dispositivos.
    /// </summary>
    public int DropEmptySnapshots() { lock (_gate) { EnsureLoaded(); int removed = _items.RemoveAll(item => IsEmptySnapshot(item.Change)); if (removed > 0) { Save(); } return removed; } }

    /// <summary>
    /// Descarta únicamente los snapshots vacíos de historial. No incluye favoritos ni
    /// workspace, que sí pueden tener una forma legítima vacía.
    /// </summary>
    public int DropEmptyHistorySnapshots() { lock (_gate) { EnsureLoaded(); int removed = _items.RemoveAll(item => item.Change.EntityType.Equals("history", StringComparison.OrdinalIgnoreCase) && IsEmptySnapshot(item.Change)); if (removed > 0) { Save(); } return removed; } }

    /// <summary>
    /// Descarta los snapshots de historial (con o sin entradas) de un perfil específico.
    /// Se usa al importar/mezclar historial localmente: el estado resultante se vuelve a encolar
    /// en un unico snapshot correcto, eliminando el riesgo de que un snapshot viejo pendiente se
    /// envíe después y revierta la importación en el servidor. Se eliminan los registros
    /// de <paramref name="localProfileId"/> y los que no tienen perfil local asignado.
    /// </summary>
    public int DropPendingHistoryUpserts(string localProfileId)
    {
        lock (_gate)
        {
            EnsureLoaded();
            int removed = _items.RemoveAll(item =>
                item.Change.EntityType.Equals("history", StringComparison.OrdinalIgnoreCase) &&
                item.Change.Operation.Equals("upsert", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(item.LocalProfileId ?? localProfileId, localProfileId, StringComparison.Ordinal));
            if (removed > 0) { Save(); }
            return removed;
        }
    }

    private static bool IsEmptySnapshot(SyncChangeInput change)
    {
        // Only upserts with a non-blank payload can count as empty; deletes are never dropped
        // here.
        if (!change.Operation.Equals("upsert", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(change.PayloadJson)) { return false; }
        try
        {
            using var document = JsonDocument.Parse(change.PayloadJson);
            var root = document.RootElement;
            return change.EntityType.ToLowerInvariant() switch
            {
                "history" or "watchhistory" or "watch-history" => root.ValueKind == JsonValueKind.Array && root.GetArrayLength() == 0,
                "favorite" or "favorites" => root.ValueKind == JsonValueKind.Array && root.GetArrayLength() == 0,
                "workspace" => root.ValueKind == JsonValueKind.Object && !HasItems(root, "Lists") && !HasItems(root, "Bookmarks") && !HasPositiveStatistics(root),
                _ => false
            };
        }
        catch (JsonException) { }
        // A payload that is not valid JSON is not treated as empty and stays queued.
        return false;
    }

    /// <summary>
    /// A missing or non-array property counts as having no items.
    /// </summary>
    private static bool HasItems(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array && value.GetArrayLength() > 0;

    private static bool HasPositiveStatistics(JsonElement root)
    {
        if (!root.TryGetProperty("Statistics", out var stats) || stats.ValueKind != JsonValueKind.Object) { return false; }
        foreach (var name in new[] { "WatchedSeconds", "StartedItems", "CompletedItems" })
        {
            // Values that are not integers, such as strings or fractions, do not count as
            // positive.
            if (stats.TryGetProperty(name, out var value) && value.TryGetInt64(out var number) && number > 0) { return true; }
        }
        return false;
    }
    public async Task EnqueueAsync(string entityType, string entityId, string operation, string payloadJson, CancellationToken ct = default, string? localProfileId = null)
    {
        var device = await _sync.GetDeviceIdAsync(ct);
        // The profile these changes belong to, captured while that profile is still active.
        // Stored on the record so a later flush can recover after a profile re-bootstrap.
        var currentSession = _sessions.Current;
        // The local profile comes from the explicit argument if one is given. Otherwise it is
        // entityId when that names an existing profile (a profile-level change), and failing that
        // the active profile.
        localProfileId = string.IsNullOrWhiteSpace(localProfileId)
            ? (!string.IsNullOrWhiteSpace(entityId) && _profiles.Profiles.Any(profile => profile.Id.Equals(entityId, StringComparison.OrdinalIgnoreCase))
                ? entityId
                : _profiles.ActiveProfile.Id)
            : localProfileId;
        // Derive the remote profile id from the local profile mapping; only when no mapping
        // exists fall back to the profile of the current session.
        var remoteProfileId = ProfileRemoteMap.Load(_store).TryGetValue(localProfileId, out var mapped)
            ? mapped
            : (currentSession?.ProfileId ?? Guid.Empty);
        // The current session id is attached only when that session belongs to the resolved remote
        // profile; otherwise Guid.Empty is stored.
        var sessionId = currentSession is not null && currentSession.ProfileId == remoteProfileId
            ? currentSession.SessionId
            : Guid.Empty;
        // Replaces any queued record for the same entity, local profile and remote profile, so
        // repeated captures collapse into one record carrying the latest payload. Past MaxItems,
        // the oldest records by CreatedAt are dropped; the record just added is the newest, so it
        // is never the one dropped.
        lock (_gate) { EnsureLoaded(); _items.RemoveAll(item => string.Equals(item.Change.EntityType, entityType, StringComparison.OrdinalIgnoreCase) && string.Equals(item.Change.EntityId, entityId, StringComparison.OrdinalIgnoreCase) && string.Equals(item.LocalProfileId, localProfileId, StringComparison.OrdinalIgnoreCase) && item.Change.ProfileId == remoteProfileId); _items.Add(new(Guid.NewGuid().ToString("N"), new(remoteProfileId, device, sessionId, entityType, entityId, operation, payloadJson, DateTimeOffset.UtcNow), DateTimeOffset.UtcNow, 0, null, LocalProfileId: localProfileId)); if (_items.Count > MaxItems) { var removable = _items.OrderBy(item => item.CreatedAt).Take(_items.Count - MaxItems).Select(item => item.Id).ToHashSet(StringComparer.Ordinal); _items.RemoveAll(item => removable.Contains(item.Id)); } Save(); }
    }
    public async Task<int> FlushIfDueAsync(TimeSpan minInterval, CancellationToken ct = default)
    {
        if (DateTimeOffset.UtcNow - _lastAutoFlushAt < minInterval) { return 0; }
        return await FlushAsync(ct);
    }

    /// <param name="force">
    /// Ignora <see cref="PendingSyncChange.NextAttemptAt"/>. Solo para acciones del
    /// usuario que pidieron sincronizar a mano: en la sincronización automática se respeta
    /// el backoff, si no el botón periódico convertiría el backoff en un reintento fijo.
    /// </param>
    public async Task<int> FlushAsync(CancellationToken ct = default, bool force = false)
    {
        // A zero timeout means a second caller returns 0 at once instead of waiting for the
        // running flush.
        if (!await _flushGate.WaitAsync(0, ct)) { return 0; }
        // Manual and forced flushes also reset this timestamp, so FlushIfDueAsync measures its
        // interval from any flush. It starts at MinValue, so the first call always runs.
        try { _lastAutoFlushAt = DateTimeOffset.UtcNow; return await FlushCoreAsync(ct, force); }
        finally { _flushGate.Release(); }
    }

    private async Task<int> FlushCoreAsync(CancellationToken ct, bool force)
    {
        if (!_sync.IsConfigured) { _logger.LogInformation("Outbox no puede enviar: SyncApi no está configurada"); return 0; }
        if (_sessions.Current is null) { _logger.LogInformation("Outbox no puede enviar: no hay sesión de perfil activa"); return 0; }

        var sent = 0;
        var current = _sessions.Current;
        if (current is null) { return 0; }

        _logger.LogInformation("Outbox flush iniciado: {Count} cambios pendientes, sesión {SessionId}, perfil remoto {ProfileId}, perfil local activo {LocalProfileId}",
            Items.Count, current.SessionId, current.ProfileId, _profiles.ActiveProfile.Id);

        var deviceId = await _sync.GetDeviceIdAsync(ct);

        // Both cleanups run before Items is read, so purged and empty records are never sent.
        PurgeStale();
        DropEmptyHistorySnapshots();
        // Items returns a copy, so removing sent records inside the loop does not disturb the
        // enumeration.
        foreach (var pending in Items)
        {
            // The session is read again for each record because a send with session recovery can
            // replace or end it.
            var session = _sessions.Current;
            if (session is null) { _logger.LogInformation("Outbox flush detenido: no hay sesión de perfil activa"); break; }

            if (!force && pending.NextAttemptAt is { } due && due > DateTimeOffset.UtcNow)
            {
                continue;
            }

            // The remote profile this change was created for, recorded at capture time; records
            // without one are addressed to the session's profile.
            var targetProfile = pending.Change.ProfileId != Guid.Empty ? pending.Change.ProfileId : session.ProfileId;

            _logger.LogDebug("Procesando cambio pendiente {PendingId}: entidad {EntityType}/{EntityId}, op {Operation}, perfil remoto almacenado {StoredProfileId}, target {TargetProfileId}, intentos {Attempts}, último error {LastError}",
                pending.Id, pending.Change.EntityType, pending.Change.EntityId, pending.Change.Operation, pending.Change.ProfileId, targetProfile, pending.Attempts, pending.LastError ?? "(ninguno)");

            // A record for another remote profile cannot be sent with this session; keep it for
            // a later session of that profile instead of delivering it to the wrong one.
            if (targetProfile != session.ProfileId) { _logger.LogInformation("Cambio {PendingId} omitido: target {TargetProfileId} no coincide con la sesión actual {SessionProfileId}", pending.Id, targetProfile, session.ProfileId); continue; }

            // The device and session are always taken from the moment of sending, not from capture
            // time.
            var change = pending.Change with { ProfileId = targetProfile, DeviceId = deviceId, SessionId = session.SessionId };
            var result = await TrySendWithSessionRecoveryAsync(change, pending.Id, ct);

            if (result.Kind == SendResultKind.Success)
            {
                // The record is removed by Id because the list may have changed while the send was
                // awaited.
                lock (_gate) { EnsureLoaded(); _items.RemoveAll(item => item.Id == pending.Id); Save(); sent++; }
                _logger.LogDebug("Cambio {PendingId} enviado correctamente", pending.Id);
            }
            else if (result.Kind == SendResultKind.AuthFailed)
            {
                // An auth failure ends the whole flush, since the following records would fail the
                // same way; other failures move on to the next record.
                RecordFailure(pending, result);
                _logger.LogWarning("Outbox flush detenido: la sesión de cuenta ya no es válida");
                break;
            }
            else
            {
                RecordFailure(pending, result);
            }
        }

        _logger.LogInformation("Outbox flush finalizado: {Sent} enviados", sent);
        return sent;
    }

    /// <summary>
    /// Records the failed delivery and schedules the next attempt with an expanding backoff.
    /// High-frequency captures already collapse into one record per entity, so this only
    /// spaces out retries of a record we could not deliver — it never delays a new capture.
    /// </summary>
    private void RecordFailure(PendingSyncChange pending, SendResult result)
    {
        lock (_gate)
        {
            EnsureLoaded();
            var index = _items.FindIndex(item => item.Id == pending.Id);
            // The record may have been replaced by a newer capture or dropped while the send was
            // awaited; in that case nothing is recorded.
            if (index < 0) { return; }
            var attempts = pending.Attempts + 1;
            _items[index] = pending with { Attempts = attempts, LastError = result.Error, NextAttemptAt = NextAttempt(attempts) };
            Save();
        }
    }

    private static DateTimeOffset NextAttempt(int attempts)
    {
        // Delay is 15 × 2^attempts seconds, capped at MaxBackoff: 1 → 30s, 2 → 60s, 6 → 960s, 7 →
        // 1920s capped to 1800s. Clamping the exponent at 10 keeps Pow bounded.
        var seconds = Math.Min(MaxBackoff.TotalSeconds, Math.Pow(2, Math.Min(attempts, 10)) * 15);
        return DateTimeOffset.UtcNow.AddSeconds(seconds);
    }

    /// <summary>
    /// Drops records that can no longer be delivered and will only ever spam the log. Two cases:
    /// records addressed to a local profile that no longer exists, and records that have failed
    /// too many times.
    /// </summary>
    private void PurgeStale()
    {
        HashSet<string> known;
        // If the profile list throws, nothing is purged, not even records over MaxAttempts.
        try { known = _profiles.Profiles.Select(profile => profile.Id).ToHashSet(StringComparer.OrdinalIgnoreCase); }
        catch (Exception) { return; } // Profile store not readable: do not guess and discard anything.

        lock (_gate)
        {
            EnsureLoaded();
            // An empty profile set never removes anything by profile, and records without a
            // LocalProfileId are kept whatever profiles exist.
            var removed = _items.RemoveAll(item => item.Attempts >= MaxAttempts || item.LocalProfileId is not null && known.Count > 0 && !known.Contains(item.LocalProfileId));
            if (removed > 0)
            {
                Save();
                _logger.LogInformation("Outbox: {Count} cambios descartados por perfil inexistente o reintentos agotados", removed);
            }
        }
    }

    private sealed record SendResult(SendResultKind Kind, string? Error = null)
    {
        public static SendResult Success { get; } = new(SendResultKind.Success);
        public static SendResult AuthFailed(string error) => new(SendResultKind.AuthFailed, error);
        public static SendResult Failed(string error) => new(SendResultKind.Failed, error);
    }

    private enum SendResultKind
    {
        Success,
        AuthFailed,
        Failed
    }

    /// <summary>
    /// Callers must hold _gate. A missing key loads as an empty list, and unreadable JSON also
    /// yields an empty list, which the next Save writes over.
    /// </summary>
    private void EnsureLoaded() { if (_items is not null) { return; } try { _items = JsonSerializer.Deserialize<List<PendingSyncChange>>(_store.Get(StorageKey) ?? "[]") ?? []; } catch (JsonException) { _items = []; } }
    /// <summary>
    /// The whole list is rewritten on every change.
    /// </summary>
    private void Save() => _store.Set(StorageKey, JsonSerializer.Serialize(_items));
}
