/*
 * Runs a manual two-way sync of per-profile state with a remote sync API. SyncNowAsync runs one at
 * a time behind a semaphore. It first matches local profiles to remote ones and replays queued
 * profile operations. It then pulls pages of changes, applies each one to the profile's files
 * through ApplyAsync, and saves the cursor only past changes that applied. Finally it reloads the
 * domain services, queues changed snapshots into the outbox, and flushes the outbox once a profile
 * session is ready. The local-to-remote profile map, the queued profile operations and the
 * last-queued snapshot JSON all live in the key-value store, while State, AuthRequired and
 * LastSyncAt are announced through Changed. The profile create, update and delete methods call the
 * API directly and, when the API is unconfigured or the call fails, queue the operation for the
 * next sync instead.
 */
using System.Net;
using System.Text.Json;
using SeltaRel.Core.Models;
using SeltaRel.Core.Serialization;
using Microsoft.Extensions.Logging;

namespace SeltaRel.Core.Services;

/// <summary>Coordina la sincronización manual con el Sync API.</summary>
public sealed class SyncCoordinator
{
    /// <summary>
    /// Store key for the JSON list of PendingProfileOperation records. QueueProfileOperation writes
    /// it, FlushPendingProfileOperationsAsync drains it, and SyncNowAsync reads it to decide
    /// whether the run ends Synchronized.
    /// </summary>
    private const string PendingProfileOperationsKey = "seltarel.syncApi.pendingProfileOperations";

    private readonly SyncApiClient _api;
    private readonly SyncOutboxService _outbox;
    private readonly UserProfileService _profiles;
    private readonly ProfileSessionClient _sessions;
    private readonly IKeyValueStore _store;
    private readonly IFileStore _files;
    private readonly ProfileWorkspaceService _workspace;
    private readonly WatchHistoryService _history;
    private readonly FavoritesService _favorites;
    private readonly ChannelFavoritesService _channels;
    private readonly ChannelVisibilityService _channelVisibility;
    private readonly ChannelNumberingService _channelNumbering;
    private readonly IAppSettings _settings;
    private readonly ILogger<SyncCoordinator> _logger;
    /// <summary>
    /// Single-slot gate that serialises SyncNowAsync runs. The profile methods and the debounced
    /// snapshot queueing do not take it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Debounce flag for OnSettingsChanged. It is set while a delayed snapshot task is pending and
    /// is cleared in that task's finally.
    /// </summary>
    private bool _enqueueScheduled;

    /// <summary>
    /// Set to Pending, Syncing, Synchronized or Error by the methods below, each time followed by a
    /// Changed call.
    /// </summary>
    public ProfileSyncState State { get; private set; }
    public DateTimeOffset? LastSyncAt { get; private set; }
    /// <summary>
    /// Raised after State, AuthRequired or LastSyncAt change; handlers run on whichever thread made
    /// the change.
    /// </summary>
    public event Action? Changed;

    /// <summary>True cuando la última operación falló por credenciales inválidas y el usuario debe reiniciar sesión.</summary>
    public bool AuthRequired { get; private set; }

    public SyncCoordinator(SyncApiClient api, SyncOutboxService outbox, UserProfileService profiles,
        ProfileSessionClient sessions, IKeyValueStore store, IFileStore files, ProfileWorkspaceService workspace,
        WatchHistoryService history, FavoritesService favorites, ChannelFavoritesService channels,
        ChannelVisibilityService channelVisibility, ChannelNumberingService channelNumbering, IAppSettings settings,
        ILogger<SyncCoordinator> logger)
    {
        _api = api;
        _outbox = outbox;
        _profiles = profiles;
        _sessions = sessions;
        _store = store;
        _files = files;
        _workspace = workspace;
        _history = history;
        _favorites = favorites;
        _channels = channels;
        _channelVisibility = channelVisibility;
        _channelNumbering = channelNumbering;
        _settings = settings;
        _logger = logger;
        // Every settings edit feeds the debounced snapshot queueing in OnSettingsChanged.
        _settings.Changed += OnSettingsChanged;
    }

    /// <summary>
    /// Merges bursts of settings edits into one snapshot pass. The first edit starts a task that
    /// waits two seconds and then queues snapshots; any edit while the flag is set returns at once.
    /// For example, five slider moves within two seconds give one pass that reads the latest
    /// values. The pass only queues work in the outbox and leaves flushing to SyncNowAsync, which
    /// queues snapshots again anyway.
    /// </summary>
    private void OnSettingsChanged()
    {
        if (_enqueueScheduled)
        {
            return;
        }
        _enqueueScheduled = true;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(2));
                await EnqueuePreferenceSnapshotsAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "No se pudo programar la subida de preferencias");
            }
            finally
            {
                // Cleared in finally so that a failed pass does not stop later edits from
                // scheduling a new one.
                _enqueueScheduled = false;
            }
        });
    }

    /// <summary>Marca el siguiente "Sincronizar" para restaurar TODO desde el principio (pull de fullsync + reset de cursor). Se usa tras resetear la cuenta, para descargar su contenido completo en el dispositivo.</summary>
    public void RequestFullRestore()
    {
        // Any non-blank value marks the request. The next SyncNowAsync removes the flag and resets
        // the cursor again before it pulls.
        _store.Set("seltarel.syncApi.fullPullRequested", "1");
        _api.ResetCursor();
    }

    /// <summary>
    /// Returns the counts of pulled, pushed and failed changes plus a timestamp. The force flag is
    /// passed unchanged to the outbox flush.
    /// </summary>
    public async Task<SyncRunResult> SyncNowAsync(CancellationToken ct = default, bool force = false)
    {
        // The wait happens before the try, so the finally only releases the gate after a
        // successful wait. A wait cancelled through ct throws without touching the gate.
        await _gate.WaitAsync(ct);
        try
        {
            // When the API is not configured, the method returns zero counts without contacting
            // anything.
            if (!_api.IsConfigured)
            {
                State = ProfileSyncState.Pending;
                Changed?.Invoke();
                // Not configured at all: benign, leave state pending without an error.
                return new SyncRunResult(0, 0, 0, DateTimeOffset.UtcNow);
            }
            State = ProfileSyncState.Syncing;
            Changed?.Invoke();
            _logger.LogInformation("SyncNowAsync iniciado");

            // Profiles are matched first because ApplyAsync finds each change's local profile
            // through the map this step saves. Changes for profiles that are still unmapped are
            // skipped.
            await SynchronizeProfilesAsync(ct);

            var fullRestore = !string.IsNullOrWhiteSpace(_store.Get("seltarel.syncApi.fullPullRequested"));
            if (fullRestore)
            {
                _store.Remove("seltarel.syncApi.fullPullRequested");
                _api.ResetCursor();
                // Only the count of dropped outbox snapshots is used, and only for logging.
                var dropped = _outbox.DropEmptySnapshots();
                _logger.LogInformation("Restauración completa solicitada: cursor reiniciado y {Dropped} snapshots vacíos descartados", dropped);
            }
            // Passed to ApplyAsync so that changes this device uploaded can be recognised.
            var localDeviceId = await _api.GetDeviceIdAsync(ct);
            var failed = 0;
            var pulled = 0;
            // Reads at most 20 pages per run. With the 500-item full page assumed below, that is
            // at most 10,000 changes; anything further stays for the next run.
            for (var page = 0; page < 20; page++)
            {
                var changes = await _api.PullChangesAsync(ct);
                if (changes.Count == 0)
                {
                    break;
                }
                pulled += changes.Count;
                // Tracks the last change in this page that applied without throwing, so the saved
                // cursor never moves past a failed change. Example: if change 37 of a page fails,
                // the cursor is saved at change 36 and the loop stops. If the first change fails,
                // nothing is saved.
                long? lastApplied = null;
                var pageFailed = false;
                foreach (var change in changes)
                {
                    try
                    {
                        await ApplyAsync(change, localDeviceId, fullRestore, ct);
                        lastApplied = change.ChangeId;
                    }
                    catch (Exception ex) when (!ct.IsCancellationRequested)
                    {
                        _logger.LogWarning(ex, "No se pudo aplicar el cambio {ChangeId}; se reintentará en la próxima sincronización", change.ChangeId);
                        failed++;
                        pageFailed = true;
                        // Stops at the first failure because changes are applied in order and the
                        // cursor must not skip the failed one.
                        break;
                    }
                }
                if (lastApplied.HasValue)
                {
                    _api.SaveCursor(lastApplied.Value);
                }
                // A page with fewer than 500 changes is taken as the last page.
                if (pageFailed || changes.Count < 500)
                {
                    break;
                }
            }

            // ApplyAsync writes most state straight to files, so each service reloads from disk,
            // but only when at least one change was pulled.
            if (pulled > 0)
            {
                await _history.ReloadAsync(ct);
                await _favorites.ReloadAsync(ct);
                await _channels.ReloadAsync(ct);
                await _channelVisibility.ReloadAsync(ct);
                await _channelNumbering.ReloadAsync(ct);
                await _workspace.ReloadAsync(ct);
            }

            // Runs after the reloads, so the snapshots reflect the merged state and pulled data is
            // not pushed back as a local edit.
            await EnqueuePreferenceSnapshotsAsync(ct);
            var pushed = 0;
            try
            {
                await EnsureProfileSessionAsync(ct);
                // The pushed count is capped at the queue length read before the flush. For
                // example, 3 queued items with 5 reported flushed gives 3.
                var queued = _outbox.Items.Count;
                var flushed = await _outbox.FlushAsync(ct, force);
                pushed = Math.Min(queued, flushed);
            }
            catch (ProfileSessionInUseException ex)
            {
                // A busy profile or exhausted account skips only the push. The run still completes
                // and normally ends Pending because the queued items remain.
                _logger.LogInformation("Sincronización parcial: el perfil está ocupado o la cuenta llegó a su límite ({Message})", ex.Message);
            }
            catch (ProfileSessionAuthException ex)
            {
                // A session that needs a new login also skips only the push here, and AuthRequired
                // is still reset below.
                _logger.LogWarning("Sincronización parcial: la cuenta necesita volver a iniciar sesión ({Message})", ex.Message);
            }

            LastSyncAt = DateTimeOffset.UtcNow;
            // Synchronized requires three things: no pulled change failed, no profile operation is
            // queued, and the outbox is empty. Anything else leaves the run Pending.
            State = failed == 0 && LoadPendingProfileOperations().Count == 0 && _outbox.Items.Count == 0
                ? ProfileSyncState.Synchronized
                : ProfileSyncState.Pending;
            // Any run that gets this far clears an earlier authentication flag.
            AuthRequired = false;
            Changed?.Invoke();
            return new SyncRunResult(pulled, pushed, failed, DateTimeOffset.UtcNow);
        }
        catch (SyncApiException e) when (!ct.IsCancellationRequested && e.IsAuthenticationError)
        {
            // The stored account session expired or was invalidated. Force a clean sign-out so the
            // settings page flips back to the login form immediately instead of pretending to be
            // logged in and letting every other action silently fail.
            _logger.LogError(e, "SyncNowAsync falló: sesión de cuenta inválida, forzando cierre de sesión sin afectar perfiles locales");
            // Failures of the session stop and the logout are swallowed so that the original
            // authentication error is the one rethrown.
            try { await _sessions.StopAsync(ct); } catch { }
            try { await _api.LogoutAsync(ct); } catch { }
            State = ProfileSyncState.Error;
            AuthRequired = true;
            Changed?.Invoke();
            throw;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Any other error sets Error and is rethrown. A cancelled run bypasses both handlers,
            // and the finally below turns its Syncing state back into Pending.
            _logger.LogError(ex, "SyncNowAsync falló"); State = ProfileSyncState.Error; Changed?.Invoke(); throw;
        }
        finally
        {
            // Never leave the UI stuck on "syncing" if an unexpected throw escaped the handlers above.
            if (State == ProfileSyncState.Syncing) { State = ProfileSyncState.Pending; Changed?.Invoke(); }
            _gate.Release();
        }
    }

    /// <summary>
    /// Fetches the remote profiles and lets the profile service absorb them. It then walks every
    /// local profile: one whose mapping is missing, or points at a remote id that no longer exists,
    /// is mapped to the first remote profile with the same case-insensitive name, or else created
    /// remotely. The map is saved before queued profile operations are replayed against it.
    /// </summary>
    private async Task SynchronizeProfilesAsync(CancellationToken ct)
    {
        var remote = await _api.GetProfilesAsync(ct);
        _profiles.SyncFromRemote(remote);
        var remoteById = remote.ToDictionary(item => item.ProfileId);
        var map = ProfileRemoteMap.Load(_store);
        foreach (var local in _profiles.Profiles)
        {
            // A local-only share creates a brand-new remote profile. Reuse a remote profile with the
            // same name when the mapping was lost, otherwise repeated shares duplicate profiles.
            if (!map.TryGetValue(local.Id, out var remoteId) || !remoteById.ContainsKey(remoteId))
            {
                var matching = remote.Where(x => x.Name.Equals(local.Name, StringComparison.OrdinalIgnoreCase)).ToArray();
                // Example: a local "Kids" with no mapping plus a remote "kids" maps to the remote
                // one instead of creating a duplicate.
                if (matching.Length > 0) map[local.Id] = matching[0].ProfileId;
                else await CreateRemoteProfileAsync(local, map, ct);
            }
        }
        ProfileRemoteMap.Save(_store, map);
        await FlushPendingProfileOperationsAsync(map, ct);
    }

    /// <summary>
    /// Finds the local profile by searching the map for the change's remote id. A change with no
    /// mapped profile, an unknown entity type, or an echo of this device's own upload returns
    /// without error. Such a change counts as applied, so the cursor moves past it.
    /// </summary>
    private async Task ApplyAsync(SyncChangeDto change, Guid localDeviceId, bool fullRestore, CancellationToken ct)
    {
        var localProfileId = ProfileRemoteMap.Load(_store)
            .FirstOrDefault(item => item.Value == change.ProfileId).Key;
        if (string.IsNullOrWhiteSpace(localProfileId))
        {
            return;
        }

        // The type is lower-cased before matching, so matching ignores case, and each group of
        // synonyms resolves to the same state file.
        var entityType = change.EntityType.ToLowerInvariant();
        var path = entityType switch
        {
            "favorite" or "favorites" => ProfileStoragePaths.State(localProfileId, "favorites.json"),
            "channels" or "channel-favorites" or "channelfavorites" => ProfileStoragePaths.State(localProfileId, "live-favorites.json"),
            "history" or "watchhistory" or "watch-history" => ProfileStoragePaths.State(localProfileId, "watch-history.json"),
            "preferences" => ProfileStoragePaths.State(localProfileId, "preferences.json"),
            "channels-hidden" or "channel-visibility" => ProfileStoragePaths.State(localProfileId, "live-hidden.json"),
            "channel-numbering" or "channels-numbering" => ProfileStoragePaths.State(localProfileId, "live-numbers.json"),
            "workspace" => ProfileStoragePaths.Workspace(localProfileId),
            _ => null,
        };
        if (path is null)
        {
            return;
        }

        // En una restauración completa, los cambios que este propio dispositivo subió (por ejemplo, el vaciado tras
        // un borrado de cuenta) deben aplicarse también: origen lógico y origen físico son conceptos distintos.
        // El historial conserva la guarda: el dispositivo ya lo tiene y reaplicarlo solo devolvería datos viejos.
        if (!fullRestore && change.DeviceId == localDeviceId && entityType is not ("history" or "watchhistory" or "watch-history"))
        {
            return;
        }

        if (entityType is "history" or "watchhistory" or "watch-history")
        {
            await ApplyHistoryAsync(change, path, localProfileId, ct);
            return;
        }

        // El workspace se reconstruye con un ciclo mínimo seguro sobre el estado actual: jamás se restaura
        // a ciegas un snapshot viejo sobre un ciclo más reciente.
        if (entityType == "workspace")
        {
            // A workspace delete removes the file. Any other operation goes to the workspace
            // service's merge, which receives the raw payload even when it is blank.
            if (change.Operation.Equals("delete", StringComparison.OrdinalIgnoreCase))
            {
                await _files.DeleteAsync(StorageArea.Data, path, ct);
            }
            else
            {
                await _workspace.MergeRemoteAsync(change.PayloadJson, localProfileId, ct);
            }
            return;
        }

        // Las listas planas de favoritos (película y canal) se reconcilian contra la copia local en lugar de
        // sobreescribirse: una eliminación de un adelanto entregado fuera de orden jamás puede borrar el favorito
        // editado después en otro dispositivo, y los deshacer recuperan el favorito local sin degradarlo a un
        // "visto". Los tombstones se difieren a un reemplazo total (fullsync): ahí la lista del origen
        // es la verdad completa y restaurarla no debe tomar más tiempo que la edición local que motivó el borrado.
        if (entityType is "favorite" or "favorites")
        {
            // A favorites delete either clears the whole list or removes one id, passing the
            // change time along. An upsert with a blank payload is ignored.
            if (change.Operation.Equals("delete", StringComparison.OrdinalIgnoreCase))
            {
                if (IsEntityClear(change))
                {
                    await _favorites.ClearRemoteAsync(localProfileId, ct);
                }
                else if (!string.IsNullOrWhiteSpace(change.EntityId))
                {
                    await _favorites.ApplyRemoteDeleteAsync(change.EntityId!, change.UpdatedAt, localProfileId, ct);
                }
            }
            else if (!string.IsNullOrWhiteSpace(change.PayloadJson))
            {
                await _favorites.MergeRemoteAsync(change.PayloadJson, localProfileId, change.UpdatedAt, ct);
            }
            return;
        }

        if (IsChannelsEntityType(entityType))
        {
            if (change.Operation.Equals("delete", StringComparison.OrdinalIgnoreCase))
            {
                if (IsEntityClear(change))
                {
                    // El borrado de una cuenta envía entityId=null: vaciar TODOS los canales. Sin esto, canales viejos
                    // elegidos en otro dispositivo reaparecían tras "eliminar mi cuenta".
                    await _files.DeleteAsync(StorageArea.Data, path, ct);
                }
                else
                {
                    // A single channel delete rewrites the list without the id and does not
                    // compare timestamps.
                    await ApplyEntityItemDeleteAsync(path, entityType, change.EntityId, ct);
                }
            }
            else if (!string.IsNullOrWhiteSpace(change.PayloadJson))
            {
                // A channel upsert only adds entries: it forms a union with the local list and
                // never removes anything.
                await MergeEntityListAsync(path, entityType, change.PayloadJson, ct);
            }
            return;
        }

        if (entityType is "channels-hidden" or "channel-visibility")
        {
            if (string.IsNullOrWhiteSpace(change.PayloadJson))
            {
                return;
            }
            // Timestamp guard with two minutes of tolerance. For a change stamped 10:00, a local
            // file written at 10:01:30 is overwritten, while one written at 10:03 is kept.
            var localModified = await _files.GetLastWriteTimeAsync(StorageArea.Data, path, ct);
            if (localModified is not null && localModified.Value.ToUniversalTime() > change.UpdatedAt.ToUniversalTime().AddMinutes(2))
            {
                return;
            }
            // Reloaded right away because this path writes the file directly.
            await _files.WriteTextAsync(StorageArea.Data, path, change.PayloadJson, ct);
            await _channelVisibility.ReloadAsync(ct);
            return;
        }

        if (entityType is "channels-numbering" or "channel-numbering")
        {
            if (string.IsNullOrWhiteSpace(change.PayloadJson))
            {
                return;
            }
            var localModified = await _files.GetLastWriteTimeAsync(StorageArea.Data, path, ct);
            if (localModified is not null && localModified.Value.ToUniversalTime() > change.UpdatedAt.ToUniversalTime().AddMinutes(2))
            {
                return;
            }
            await _files.WriteTextAsync(StorageArea.Data, path, change.PayloadJson, ct);
            await _channelNumbering.ReloadAsync(ct);
            return;
        }

        if (entityType == "preferences")
        {
            if (string.IsNullOrWhiteSpace(change.PayloadJson))
                return;
            // Same two-minute guard as the channel files. Preferences also go to disk for profiles
            // that are not active.
            var localModified = await _files.GetLastWriteTimeAsync(StorageArea.Data, path, ct);
            if (localModified is not null && localModified.Value.ToUniversalTime() > change.UpdatedAt.ToUniversalTime().AddMinutes(2))
                return;
            // For the active profile, settings are applied in memory before the payload is written to disk.
            if (localProfileId == _profiles.ActiveProfile.Id)
                ApplyPreferencesSnapshot(change.PayloadJson);
            await _files.WriteTextAsync(StorageArea.Data, path, change.PayloadJson, ct);
            return;
        }

        if (string.IsNullOrWhiteSpace(change.PayloadJson))
        {
            return;
        }

        // No sobrescribas un cambio local más reciente con un snapshot viejo que ya estaba en cola.
        var lastModified = await _files.GetLastWriteTimeAsync(StorageArea.Data, path, ct);
        if (lastModified is not null && lastModified.Value.ToUniversalTime() > change.UpdatedAt.ToUniversalTime().AddMinutes(2))
        {
            _logger.LogInformation("Cambio {ChangeId} descartado: la copia local es más reciente ({Local:o} > {Remote:o})", change.ChangeId, lastModified.Value, change.UpdatedAt);
            return;
        }

        if (change.Operation.Equals("delete", StringComparison.OrdinalIgnoreCase))
        {
            await _files.DeleteAsync(StorageArea.Data, path, ct);
        }
        else
        {
            await _files.WriteTextAsync(StorageArea.Data, path, change.PayloadJson, ct);
        }
    }

    /// <summary>Borrado total de una entidad: entityId nulo/"all" (o el id del perfil, usado por el borrado de cuenta).</summary>
    private static bool IsEntityClear(SyncChangeDto change) =>
        string.IsNullOrWhiteSpace(change.EntityId)
        || change.EntityId.Equals("all", StringComparison.OrdinalIgnoreCase)
        || change.EntityId.Equals(change.ProfileId.ToString(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Parses the payload twice: once as a JsonDocument to see which properties are present, once
    /// into the snapshot record. The four core fields are always applied. The newer ones are
    /// applied only if their exact camelCase property exists, so payloads without them leave local
    /// values alone. Malformed JSON changes nothing.
    /// </summary>
    private void ApplyPreferencesSnapshot(string payload)
    {
        ProfilePreferencesSnapshot? sync;
        try
        {
            using var document = JsonDocument.Parse(payload);
            sync = JsonSerializer.Deserialize<ProfilePreferencesSnapshot>(payload, SeltaRelJsonContext.Default.ProfilePreferencesSnapshot);
            if (sync is null)
                return;
            var root = document.RootElement;
            // TryGetProperty matches names case-sensitively, so "SubtitleColor" would not count as
            // present.
            bool Has(string name) => root.TryGetProperty(name, out _);
            _settings.SubtitleSize = sync.SubtitleSize;
            _settings.PlayerStartQuality = sync.PlayerStartQuality;
            _settings.AutoplayNext = sync.AutoplayNext;
            _settings.DataSaver = sync.DataSaver;
            // Campos nuevos (payloads de versiones anteriores no los incluyen: conservar los locales).
            if (Has("subtitleColor")) _settings.SubtitleColor = sync.SubtitleColor;
            if (Has("subtitleBackground")) _settings.SubtitleBackground = sync.SubtitleBackground;
            if (Has("subtitleOutline")) _settings.SubtitleOutline = sync.SubtitleOutline;
            if (Has("subtitlePosition")) _settings.SubtitlePosition = sync.SubtitlePosition;
            // A null category becomes an empty string before it is stored in settings.
            if (Has("liveStartCategory")) _settings.LiveStartCategory = sync.LiveStartCategory ?? string.Empty;
        }
        catch (JsonException)
        {
            return;
        }
    }

    private static bool IsChannelsEntityType(string entityType) =>
        entityType is "channels" or "channel-favorites" or "channelfavorites";

    /// <summary>
    /// Removes every entry whose id matches, ignoring case: plain id strings for channel types,
    /// MediaItem ids otherwise. A blank id, an empty file, or no match leaves the file untouched
    /// and unwritten.
    /// </summary>
    private async Task ApplyEntityItemDeleteAsync(string path, string entityType, string? entityId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(entityId))
        {
            return;
        }

        var existing = await _files.ReadTextAsync(StorageArea.Data, path, ct);
        if (string.IsNullOrWhiteSpace(existing))
        {
            return;
        }

        if (IsChannelsEntityType(entityType))
        {
            var ids = JsonSerializer.Deserialize(existing, SeltaRelJsonContext.Default.ListString) ?? new List<string>();
            var trimmed = ids.Where(id => !id.Equals(entityId, StringComparison.OrdinalIgnoreCase)).ToList();
            if (trimmed.Count == ids.Count)
            {
                return;
            }

            await _files.WriteTextAsync(StorageArea.Data, path, JsonSerializer.Serialize(trimmed, SeltaRelJsonContext.Default.ListString), ct);
            return;
        }

        var items = JsonSerializer.Deserialize(existing, SeltaRelJsonContext.Default.ListMediaItem) ?? new List<MediaItem>();
        var filtered = items.Where(item => !item.Id.Equals(entityId, StringComparison.OrdinalIgnoreCase)).ToList();
        if (filtered.Count == items.Count)
        {
            return;
        }

        await _files.WriteTextAsync(StorageArea.Data, path, JsonSerializer.Serialize(filtered, SeltaRelJsonContext.Default.ListMediaItem), ct);
    }

    /// <summary>
    /// Merges without deleting anything. For channels, incoming ids come first, then local ones,
    /// with blank ids dropped and case-insensitive duplicates keeping their first position;
    /// incoming [B, A] with local [a, C] gives [B, A, C]. For MediaItems, local items are loaded by
    /// id and remote items overwrite them, so the remote item wins when ids clash and items with
    /// blank ids are dropped.
    /// </summary>
    private async Task MergeEntityListAsync(string path, string entityType, string payloadJson, CancellationToken ct)
    {
        var existing = await _files.ReadTextAsync(StorageArea.Data, path, ct);
        if (IsChannelsEntityType(entityType))
        {
            var localIds = string.IsNullOrWhiteSpace(existing)
                ? new List<string>()
                : JsonSerializer.Deserialize(existing, SeltaRelJsonContext.Default.ListString) ?? new List<string>();
            var incoming = JsonSerializer.Deserialize(payloadJson, SeltaRelJsonContext.Default.ListString) ?? new List<string>();
            var merged = incoming.Concat(localIds).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            await _files.WriteTextAsync(StorageArea.Data, path, JsonSerializer.Serialize(merged, SeltaRelJsonContext.Default.ListString), ct);
            return;
        }

        var localItems = string.IsNullOrWhiteSpace(existing)
            ? new List<MediaItem>()
            : JsonSerializer.Deserialize(existing, SeltaRelJsonContext.Default.ListMediaItem) ?? new List<MediaItem>();
        var remoteItems = JsonSerializer.Deserialize(payloadJson, SeltaRelJsonContext.Default.ListMediaItem) ?? new List<MediaItem>();
        var byId = new Dictionary<string, MediaItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in localItems)
        {
            if (!string.IsNullOrWhiteSpace(item.Id)) byId[item.Id] = item;
        }
        foreach (var item in remoteItems)
        {
            if (!string.IsNullOrWhiteSpace(item.Id)) byId[item.Id] = item;
        }
        await _files.WriteTextAsync(StorageArea.Data, path, JsonSerializer.Serialize(byId.Values.ToList(), SeltaRelJsonContext.Default.ListMediaItem), ct);
    }

    /// <summary>Fusiona el historial entrante con la copia local intercalada. No usa la marca de cambio local de archivo,
    /// porque esa se actualiza incluso si el dia de hoy se escribió ayer y la reproducción local aún no terminó de sincronizarse.</summary>
    private async Task ApplyHistoryAsync(SyncChangeDto change, string path, string localProfileId, CancellationToken ct)
    {
        // El lock compartido con WatchHistoryService serializa la lectura-fusión-escritura: sin él un registro guardado durante
        // la descarga se perdía en silencio.
        using var lease = await ProfileStateLock.AcquireAsync("history:" + localProfileId, ct);
        // Read under the lock. An unreadable file yields an empty list, so a later merge writes
        // only the incoming entries.
        var local = await ReadHistoryAsync(path, ct);
        if (change.Operation.Equals("delete", StringComparison.OrdinalIgnoreCase))
        {
            // A clear is a blank id, "all", or the profile id, the same rule as IsEntityClear.
            if (IsHistoryClear(change))
            {
                await _files.DeleteAsync(StorageArea.Data, path, ct);
                // Sin el tombstone, el siguiente snapshot masivo (o un minuto antes del borrado en otro dispositivo, vía delta)
                // trae los registros recién borrados y los restaura.
                await HistoryTombstone.MarkAsync(_files, localProfileId, change.UpdatedAt, ct);
                _history.NotifyRemoved();
                return;
            }
            // A local entry updated more than two minutes after the delete survives. A delete for
            // an id that is not present locally records no tombstone.
            var removed = local.FirstOrDefault(entry => entry.Id.Equals(change.EntityId, StringComparison.OrdinalIgnoreCase));
            if (removed is not null && removed.UpdatedAt.ToUniversalTime() > change.UpdatedAt.ToUniversalTime().AddMinutes(2))
            {
                return;
            }
            // Recordar también el borrado INDIVIDUAL: un adelanto entregado fuera de orden podía recuperar un registro borrado
            // electivamente en otro dispositivo.
            if (removed is not null)
            {
                local.Remove(removed);
                await HistoryTombstone.MarkItemsAsync(_files, localProfileId, new[] { removed.Id }, change.UpdatedAt, ct);
                await WriteHistoryAsync(path, local, ct);
                _history.NotifyRemoved();
            }
            return;
        }

        if (string.IsNullOrWhiteSpace(change.PayloadJson))
        {
            return;
        }
        // Both a JSON array and a single object are accepted. A null result means the payload was
        // unusable and it is ignored.
        var incoming = DeserializeHistory(change.PayloadJson);
        if (incoming is null)
        {
            return;
        }
        if (incoming.Count == 0)
        {
            // Un snapshot vacío es un "Borrar todo" subido (una copia sin registros, p. ej. el borrado completo en modo offline al reanudar).
            // Tratarlo como no-op dejaría el historial intacto en todos los dispositivos conectados.
            await WriteHistoryAsync(path, new List<WatchProgress>(), ct);
            // Materializar el watermark del borrado total.
            await HistoryTombstone.MarkAsync(_files, localProfileId, change.UpdatedAt, ct);
            _history.NotifyRemoved();
            return;
        }
        // Incoming entries are first filtered by the whole-history clear watermark, then by the
        // per-item tombstones. If nothing survives, the local file is not rewritten.
        var clearedAt = await HistoryTombstone.ReadAsync(_files, localProfileId, ct);
        var fresh = HistoryTombstone.Filter(incoming, clearedAt);
        // Los borrados individuales también liman los entrantes: un adelanto entregado fuera de orden podía recuperar
        // un registro borrado electivamente en otro dispositivo.
        var removedItems = await HistoryTombstone.ReadItemsAsync(_files, localProfileId, ct);
        fresh = HistoryTombstone.FilterItems(fresh, removedItems);
        if (fresh.Count == 0)
        {
            return;
        }
        await WriteHistoryAsync(path, WatchHistoryMerge.Merge(local, fresh), ct);
    }

    /// <summary>
    /// Returns an empty list for a missing, blank or unreadable file. Cancellation is not caught
    /// and still propagates.
    /// </summary>
    private async Task<List<WatchProgress>> ReadHistoryAsync(string path, CancellationToken ct)
    {
        try
        {
            var existing = await _files.ReadTextAsync(StorageArea.Data, path, ct);
            return string.IsNullOrWhiteSpace(existing)
                ? new List<WatchProgress>()
                : JsonSerializer.Deserialize(existing, SeltaRelJsonContext.Default.ListWatchProgress) ?? new List<WatchProgress>();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "No se pudo leer el historial local para sincronizar");
            return new List<WatchProgress>();
        }
    }

    private Task WriteHistoryAsync(string path, List<WatchProgress> items, CancellationToken ct)
    {
        var serialized = JsonSerializer.Serialize(items, SeltaRelJsonContext.Default.ListWatchProgress);
        return _files.WriteTextAsync(StorageArea.Data, path, serialized, ct);
    }

    /// <summary>
    /// Returns null for malformed JSON or a root that is neither an array nor an object, for
    /// example "42" or "null". Those payloads are ignored, whereas "[]" gives an empty list, which
    /// the caller treats as clear-all.
    /// </summary>
    private static List<WatchProgress>? DeserializeHistory(string payload)
    {
        try
        {
            using var document = JsonDocument.Parse(payload);
            if (document.RootElement.ValueKind == JsonValueKind.Array)
            {
                return JsonSerializer.Deserialize(payload, SeltaRelJsonContext.Default.ListWatchProgress) ?? new List<WatchProgress>();
            }
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                var item = JsonSerializer.Deserialize(payload, SeltaRelJsonContext.Default.WatchProgress);
                return item is null ? new List<WatchProgress>() : new List<WatchProgress> { item };
            }
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static bool IsHistoryClear(SyncChangeDto change) =>
        string.IsNullOrWhiteSpace(change.EntityId)
        || change.EntityId.Equals("all", StringComparison.OrdinalIgnoreCase)
        || change.EntityId.Equals(change.ProfileId.ToString(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Validates the current profile session if there is one; otherwise it starts one for the
    /// active profile. The session exceptions it can raise are caught in SyncNowAsync, so only the
    /// push is skipped.
    /// </summary>
    private async Task EnsureProfileSessionAsync(CancellationToken ct)
    {
        if (!_api.IsConfigured)
        {
            _logger.LogInformation("EnsureProfileSessionAsync: SyncApi no está configurada");
            return;
        }

        if (_sessions.Current is not null)
        {
            _logger.LogInformation("EnsureProfileSessionAsync: validando sesión {SessionId} para perfil remoto {ProfileId}", _sessions.Current.SessionId, _sessions.Current.ProfileId);
            await _sessions.EnsureValidAsync(ct);
            return;
        }

        _logger.LogInformation("EnsureProfileSessionAsync: iniciando sesión para perfil local {LocalProfileId}", _profiles.ActiveProfile.Id);
        await _sessions.StartForActiveProfileAsync(ct);
        _logger.LogInformation("EnsureProfileSessionAsync: sesión iniciada {SessionId} para perfil remoto {ProfileId}", _sessions.Current?.SessionId, _sessions.Current?.ProfileId);
    }

    /// <summary>Crea el perfil en la nube antes de cambiar el local; si no hay red lo deja en cola pendiente.</summary>
    public async Task<bool> EnsureRemoteProfileAsync(UserProfile profile, CancellationToken ct = default)
    {
        if (!_api.IsConfigured)
        {
            State = ProfileSyncState.Pending;
            Changed?.Invoke();
            return false;
        }
        var map = ProfileRemoteMap.Load(_store);
        if (map.ContainsKey(profile.Id))
        {
            return true;
        }
        try
        {
            await CreateRemoteProfileAsync(profile, map, ct);
            ProfileRemoteMap.Save(_store, map);
            State = ProfileSyncState.Synchronized;
            LastSyncAt = DateTimeOffset.UtcNow;
            Changed?.Invoke();
            return true;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            QueueProfileOperation("upsert", profile);
            State = ProfileSyncState.Pending;
            Changed?.Invoke();
            return false;
        }
    }

    /// <summary>
    /// An unmapped profile or an unconfigured API queues an upsert. Replaying it creates the remote
    /// profile if the profile is still unmapped, and updates it otherwise.
    /// </summary>
    public async Task QueueProfileUpdateAsync(UserProfile profile, CancellationToken ct = default)
    {
        var map = ProfileRemoteMap.Load(_store);
        if (!_api.IsConfigured || !map.TryGetValue(profile.Id, out var remoteId))
        {
            QueueProfileOperation("upsert", profile);
            State = ProfileSyncState.Pending;
            Changed?.Invoke();
            return;
        }
        try
        {
            await _api.UpdateProfileAsync(remoteId, profile, ct);
            State = ProfileSyncState.Synchronized;
            LastSyncAt = DateTimeOffset.UtcNow;
            Changed?.Invoke();
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            QueueProfileOperation("upsert", profile);
            State = ProfileSyncState.Pending;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// The mapping is removed only after the remote delete succeeds. An unmapped or failed delete
    /// is queued, and replay deletes remotely only if a mapping exists by then.
    /// </summary>
    public async Task QueueProfileDeleteAsync(UserProfile profile, CancellationToken ct = default)
    {
        var map = ProfileRemoteMap.Load(_store);
        if (!_api.IsConfigured || !map.TryGetValue(profile.Id, out var remoteId))
        {
            QueueProfileOperation("delete", profile);
            State = ProfileSyncState.Pending;
            Changed?.Invoke();
            return;
        }
        try
        {
            await _api.DeleteProfileAsync(remoteId, ct);
            map.Remove(profile.Id);
            ProfileRemoteMap.Save(_store, map);
            State = ProfileSyncState.Synchronized;
            LastSyncAt = DateTimeOffset.UtcNow;
            Changed?.Invoke();
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            QueueProfileOperation("delete", profile);
            State = ProfileSyncState.Pending;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Adds to the caller's map, and the caller saves it. On HTTP 409 Conflict it refetches the
    /// remote list and maps to the first profile with the same case-insensitive name. If none
    /// exists it rethrows, and other failures propagate unchanged.
    /// </summary>
    private async Task CreateRemoteProfileAsync(UserProfile profile, Dictionary<string, Guid> map, CancellationToken ct)
    {
        try
        {
            var remote = await _api.CreateProfileAsync(profile, ct);
            map[profile.Id] = remote.ProfileId;
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Conflict)
        {
            var remote = (await _api.GetProfilesAsync(ct)).FirstOrDefault(x => x.Name.Equals(profile.Name, StringComparison.OrdinalIgnoreCase));
            if (remote is not null) map[profile.Id] = remote.ProfileId;
            else throw;
        }
    }

    /// <summary>
    /// Loops over a copy so that finished operations can be removed from pending during the loop. A
    /// failed operation stays queued. The map and the remaining queue are saved after the loop,
    /// unless a cancellation escapes first.
    /// </summary>
    private async Task FlushPendingProfileOperationsAsync(Dictionary<string, Guid> map, CancellationToken ct)
    {
        var pending = LoadPendingProfileOperations();
        foreach (var operation in pending.ToArray())
        {
            var profile = operation.Profile;
            try
            {
                // A delete for a profile that has no mapping matches neither branch and is dropped
                // as done, without any API call.
                if (operation.Operation == "delete" && map.TryGetValue(profile.Id, out var remoteId))
                {
                    await _api.DeleteProfileAsync(remoteId, ct);
                    map.Remove(profile.Id);
                }
                else if (operation.Operation == "upsert")
                {
                    if (map.TryGetValue(profile.Id, out remoteId))
                        await _api.UpdateProfileAsync(remoteId, profile, ct);
                    else
                        await CreateRemoteProfileAsync(profile, map, ct);
                }
                pending.Remove(operation);
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                // Session/keyspace not ready yet; the op stays queued and is retried on the next
                // sync run, after the profile session/headers have recovered.
            }
        }
        ProfileRemoteMap.Save(_store, map);
        SavePendingProfileOperations(pending);
    }

    /// <summary>
    /// Builds five snapshots for the active profile (preferences, recent searches, channel
    /// favorites, hidden channels and channel numbering), each in its own try. A failure in one is
    /// logged and does not stop the rest. Blank channel snapshots are not queued.
    /// </summary>
    private async Task EnqueuePreferenceSnapshotsAsync(CancellationToken ct)
    {
        var profileId = _profiles.ActiveProfile.Id;
        try
        {
            // Theme, language and the null field are fixed values here, so only the
            // settings-backed fields vary between snapshots.
            var prefs = new ProfilePreferencesSnapshot(
                "system",
                "es-ES",
                _settings.SubtitleSize,
                null,
                _settings.PlayerStartQuality,
                _settings.AutoplayNext,
                _settings.DataSaver,
                _settings.SubtitleColor,
                _settings.SubtitleBackground,
                _settings.SubtitleOutline,
                _settings.SubtitlePosition,
                _settings.LiveStartCategory);
            var prefsJson = JsonSerializer.Serialize(prefs, SeltaRelJsonContext.Default.ProfilePreferencesSnapshot);
            // Writes preferences.json only when the JSON differs from the last queued snapshot.
            // Each write moves the file's last-write time, which ApplyAsync compares with incoming
            // preference changes.
            if (!string.Equals(_store.Get("seltarel.syncApi.snapshot.preferences." + profileId), prefsJson, StringComparison.Ordinal))
            {
                // También preferencias a disco (sin tocar nada): así restauran tras un restore desde la nube igual que el resto del estado.
                try { await _files.WriteTextAsync(StorageArea.Data, ProfileStoragePaths.State(profileId, "preferences.json"), prefsJson, ct); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogDebug(ex, "No se pudo guardar la copia local de preferencias");
                }
                await EnqueueSnapshotIfChangedAsync("preferences", profileId, prefsJson, ct);
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "No se pudo encolar preferencias para sincronizar");
        }

        try
        {
            // Blank or null recent searches become "[]" and produce an empty list.
            var recent = JsonSerializer.Deserialize<List<string>>(_settings.RecentSearchesJson ?? "[]") ?? new List<string>();
            var payload = new ProfileSearchesSnapshot(recent);
            var searchesJson = JsonSerializer.Serialize(payload);
            await EnqueueSnapshotIfChangedAsync("searches", _profiles.ActiveProfile.Id, searchesJson, ct);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "No se pudo encolar búsquedas recientes para sincronizar");
        }

        try
        {
            var channelsJson = await _channels.GetSnapshotJsonAsync(ct);
            if (!string.IsNullOrWhiteSpace(channelsJson))
            {
                await EnqueueSnapshotIfChangedAsync("channels", _profiles.ActiveProfile.Id, channelsJson, ct);
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "No se pudo encolar canales favoritos para sincronizar");
        }

        try
        {
            var hiddenJson = await _channelVisibility.GetSnapshotJsonAsync(ct);
            if (!string.IsNullOrWhiteSpace(hiddenJson))
            {
                await EnqueueSnapshotIfChangedAsync("channels-hidden", profileId, hiddenJson, ct);
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "No se pudo encolar canales ocultos para sincronizar");
        }

        try
        {
            var numberingJson = await _channelNumbering.GetSnapshotJsonAsync(ct);
            if (!string.IsNullOrWhiteSpace(numberingJson))
            {
                await EnqueueSnapshotIfChangedAsync("channels-numbering", profileId, numberingJson, ct);
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "No se pudo encolar la numeración de canales");
        }

    }

    /// <summary>
    /// Keeps one store key per entity type and profile holding the last JSON queued. Comparison is
    /// ordinal, so any textual difference queues again. The key is updated only after EnqueueAsync
    /// succeeds, so a failed enqueue is retried on the next pass.
    /// </summary>
    private async Task EnqueueSnapshotIfChangedAsync(string entityType, string localProfileId, string json, CancellationToken ct)
    {
        var key = "seltarel.syncApi.snapshot." + entityType + "." + localProfileId;
        if (string.Equals(_store.Get(key), json, StringComparison.Ordinal))
            return;
        await _outbox.EnqueueAsync(entityType, localProfileId, "upsert", json, ct);
        _store.Set(key, json);
    }

    /// <summary>
    /// Keeps one queued operation per profile, and the latest wins. For example, an upsert followed
    /// by a delete leaves only the delete.
    /// </summary>
    private void QueueProfileOperation(string operation, UserProfile profile)
    {
        var operations = LoadPendingProfileOperations();
        operations.RemoveAll(item => item.Profile.Id == profile.Id);
        operations.Add(new PendingProfileOperation(operation, profile));
        SavePendingProfileOperations(operations);
    }

    /// <summary>
    /// Stored JSON that cannot be parsed is read as an empty queue, and the next save overwrites
    /// it.
    /// </summary>
    private List<PendingProfileOperation> LoadPendingProfileOperations()
    {
        try
        {
            var json = _store.Get(PendingProfileOperationsKey) ?? "[]";
            return JsonSerializer.Deserialize<List<PendingProfileOperation>>(json) ?? new List<PendingProfileOperation>();
        }
        catch (JsonException)
        {
            return new List<PendingProfileOperation>();
        }
    }

    private void SavePendingProfileOperations(List<PendingProfileOperation> operations)
        => _store.Set(PendingProfileOperationsKey, JsonSerializer.Serialize(operations));

    /// <summary>
    /// Stored as JSON in the key-value store; Operation is "upsert" or "delete".
    /// </summary>
    private sealed record PendingProfileOperation(string Operation, UserProfile Profile);
}
