/*
 * Keeps a per-profile favorites list in memory, loaded lazily from two files per profile: the item
 * list and a sync state of update times and removal tombstones. One semaphore guards the cache and
 * the files, and every method named "Locked" expects it to be held. Local edits (toggle, clear)
 * change the cache, write both files, queue an upsert snapshot or a delete in the optional outbox,
 * and then raise Changed; a toggle also calls the server when a usercode is set. Remote data
 * enters through MergeRemoteAsync, which merges by timestamp into either the cache or another
 * profile's files and queues nothing. A profile switch only flags a reload, which the next locked
 * call performs.
 */
using System.Text.Json;
using SeltaRel.Core.Api;
using SeltaRel.Core.Configuration;
using SeltaRel.Core.Models;
using SeltaRel.Core.Serialization;
using Microsoft.Extensions.Logging;

namespace SeltaRel.Core.Services;

/// <summary>
/// Favorites are saved locally so they survive restarts. When the user is
/// logged into an account, favoriting also syncs with the server.
/// </summary>
public sealed class FavoritesService
{
    private readonly IFileStore _files;
    private readonly ISeltaRelApi _api;
    private readonly SessionState _session;
    private readonly UserProfileService? _profiles;
    private readonly SyncOutboxService? _outbox;
    private readonly SeltaRelOptions? _options;
    private readonly ILogger<FavoritesService> _logger;
    /// <summary>
    /// Serializes all access to the cache and the files. SemaphoreSlim is not reentrant, so code
    /// holding it must not call a public method that waits on it again.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Cached favorites of _loadedProfileId. They count as current only while _loaded is true, no
    /// reload is pending, and that id equals the active profile.
    /// </summary>
    private readonly List<MediaItem> _items = new();
    /// <summary>
    /// Last add or update time per id, compared case-insensitively. Merges use it to decide whether
    /// an incoming copy is newer than the local one.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _updated = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Tombstones: removal time per id. They let a merge reject remote adds that are older than a
    /// local removal. Toggles and merges move an id from one map to the other.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _removed = new(StringComparer.OrdinalIgnoreCase);
    private bool _loaded;
    /// <summary>
    /// The profile the cache belongs to. Writes go to this profile even if another profile became
    /// active after the load.
    /// </summary>
    private string? _loadedProfileId;
    /// <summary>
    /// Volatile because the profile-change handler sets it without taking the gate.
    /// </summary>
    private volatile bool _reloadPending;

    // Items with a "jf:" or "vod:" id, or whose source is Jellyfin, never
    // enter the favorites list.
    private bool IsAllowed(string id)
        => !id.StartsWith("jf:", StringComparison.OrdinalIgnoreCase)
        && !id.StartsWith("vod:", StringComparison.OrdinalIgnoreCase);

    private bool IsAllowed(MediaItem item)
        => IsAllowed(item.Id)
        && !(item.Extra.TryGetValue("source", out var source)
            && string.Equals(source, "jellyfin", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Raised only after the gate is released, so handlers can call back into the service without
    /// blocking on it.
    /// </summary>
    public event Action? Changed;

    public FavoritesService(
        IFileStore files,
        ISeltaRelApi api,
        SessionState session,
        ILogger<FavoritesService> logger,
        UserProfileService? profiles = null,
        SyncOutboxService? outbox = null,
        SeltaRelOptions? options = null)
    {
        _files = files;
        _api = api;
        _session = session;
        _profiles = profiles;
        _outbox = outbox;
        _options = options;
        // A profile change only marks a reload; the reload itself happens inside the next locked
        // call.
        if (_profiles is not null)
            _profiles.Changed += OnProfileChanged;
        _logger = logger;
    }

    private void OnProfileChanged()
    {
        // No lock is taken here. Raising Changed prompts listeners to query again, and that query
        // triggers the reload.
        _reloadPending = true;
        Changed?.Invoke();
    }

    /// <summary>
    /// Without a profile service, all favorites live under the "default" profile.
    /// </summary>
    private string ActiveProfileId => _profiles?.ActiveProfile.Id ?? "default";

    /// <summary>
    /// Each profile has two files: this item list, and the timestamp file from SyncPathFor. They
    /// are always written together.
    /// </summary>
    private static string PathFor(string profileId) => ProfileStoragePaths.State(profileId, "favorites.json");

    private static string SyncPathFor(string profileId) => ProfileStoragePaths.State(profileId, "favorites-sync.json");

    public async Task<IReadOnlyList<MediaItem>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedLockedAsync(cancellationToken);
            // Disallowed items are filtered again because merged or stored data can contain them.
            // Items without a year sort as year 0, so years 2020, null and 2015 come out as 2020,
            // 2015, null. Ties are broken by title.
            return _items
                .Where(IsAllowed)
                .OrderByDescending(item => item.Year ?? 0)
                .ThenBy(item => item.Title)
                .ToArray();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<bool> IsFavoriteAsync(string id, CancellationToken cancellationToken = default)
    {
        // A disallowed id answers false without taking the gate or loading anything.
        if (!IsAllowed(id))
            return false;
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedLockedAsync(cancellationToken);
            return _items.Any(item => item.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<bool> ToggleAsync(MediaItem item, CancellationToken cancellationToken = default)
    {
        // A disallowed item returns false, the same value as "now not a favorite", and nothing is
        // stored or synced.
        if (!IsAllowed(item))
            return false;
        string owningProfileId;
        await _gate.WaitAsync(cancellationToken);
        bool favorite;
        try
        {
            await EnsureLoadedLockedAsync(cancellationToken);
            // Captured under the lock so that the delete queued later targets the profile the
            // change was written to, even if the profile switches after release.
            owningProfileId = _loadedProfileId ?? ActiveProfileId;
            var index = _items.FindIndex(candidate =>
                candidate.Id.Equals(item.Id, StringComparison.OrdinalIgnoreCase));
            // Absent means add. Present means remove the first case-insensitive match.
            favorite = index < 0;
            if (favorite)
                _items.Add(item);
            else
                _items.RemoveAt(index);

            // One timestamp feeds both maps, so the id sits in exactly one of them after the
            // toggle.
            var updatedAt = DateTimeOffset.UtcNow;
            if (favorite)
            {
                _updated[item.Id] = updatedAt;
                _removed.Remove(item.Id);
            }
            else
            {
                _updated.Remove(item.Id);
                // The tombstone keeps a later merge from bringing back a remote copy that was
                // stamped before this removal.
                _removed[item.Id] = updatedAt;
            }

            // Also queues an upsert snapshot of the whole list, including this tombstone.
            await PersistLockedAsync(cancellationToken);
        }
        finally
        {
            _gate.Release();
        }

        // For removals, the outbox receives both the snapshot and a delete entry keyed by the item
        // id.
        if (!favorite)
            await TryQueueDeleteAsync(item.Id, owningProfileId, cancellationToken);

        Changed?.Invoke();

        // The server call runs after the local change is committed and Changed has fired. A
        // failure is only logged and the local state stays. A cancellation propagates even though
        // the local change already happened.
        if (!string.IsNullOrWhiteSpace(_session.Usercode))
        {
            try
            {
                await _api.SetFavoriteAsync(item.Id, _session.Usercode!, favorite, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "No se pudo sincronizar el favorito {Id} con el servidor", item.Id);
            }
        }

        return favorite;
    }

    public async Task RemoveAsync(MediaItem item, CancellationToken cancellationToken = default)
    {
        // Goes through ToggleAsync so a removal gets the same tombstone, persistence, outbox and
        // server handling. The check and the toggle each take the gate separately.
        if (await IsFavoriteAsync(item.Id, cancellationToken))
            await ToggleAsync(item, cancellationToken);
    }

    public async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        string owningProfileId;
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedLockedAsync(cancellationToken);
            owningProfileId = _loadedProfileId ?? ActiveProfileId;
            // Tombstones are cleared too, so the queued snapshot has no removals. The single "all"
            // delete queued after release carries the clear instead. No server call is made here.
            _items.Clear();
            _updated.Clear();
            _removed.Clear();
            await PersistLockedAsync(cancellationToken);
        }
        finally
        {
            _gate.Release();
        }

        await TryQueueDeleteAsync("all", owningProfileId, cancellationToken);
        Changed?.Invoke();
    }

    private async Task EnsureLoadedLockedAsync(CancellationToken cancellationToken)
    {
        // The store follows whichever profile is active: a switch drops the
        // cache and reads that profile's file.
        if (_loaded && !_reloadPending && string.Equals(_loadedProfileId, ActiveProfileId, StringComparison.Ordinal))
            return;
        // The cache is emptied and rebound to the new profile before reading. If a read fails, the
        // result is an empty list for that profile, never stale data from the previous one.
        _items.Clear();
        _updated.Clear();
        _removed.Clear();
        _loaded = false;
        _reloadPending = false;
        var profileId = ActiveProfileId;
        _loadedProfileId = profileId;
        try
        {
            // Each file fails independently and is only logged. Without the sync file every item's
            // timestamp reads as DateTimeOffset.MinValue.
            var json = await _files.ReadTextAsync(StorageArea.Data, PathFor(profileId), cancellationToken);
            if (!string.IsNullOrWhiteSpace(json))
            {
                var stored = JsonSerializer.Deserialize(json, SeltaRelJsonContext.Default.ListMediaItem);
                if (stored is not null)
                    _items.AddRange(stored);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "No se pudo cargar la lista de favoritos");
        }

        try
        {
            var syncJson = await _files.ReadTextAsync(StorageArea.Data, SyncPathFor(profileId), cancellationToken);
            if (!string.IsNullOrWhiteSpace(syncJson))
            {
                var syncState = JsonSerializer.Deserialize(syncJson, SeltaRelJsonContext.Default.FavoriteSyncState);
                if (syncState is not null)
                {
                    foreach (var (id, time) in syncState.Items)
                        _updated[id] = time;
                    foreach (var (id, time) in syncState.Removed)
                        _removed[id] = time;
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "No se pudieron cargar las marcas de favoritos");
        }

        // Set even after read errors, so a bad file is not read again on every call; only a
        // profile switch or ReloadAsync forces a new read.
        _loaded = true;
    }

    /// <summary>
    /// Merges pass enqueue false so that remote data is not queued back to the outbox.
    /// </summary>
    private async Task PersistLockedAsync(CancellationToken cancellationToken, bool enqueue = true)
    {
        // Owned by the profile this state was loaded for. A switch that lands
        // between the caller's state change and this write cannot redirect
        // the data into the newly active profile.
        var profileId = _loadedProfileId ?? ActiveProfileId;
        try
        {
            // Both writes share one try, so a failed list write also skips the sync write. The
            // error is logged, not thrown, and the cache may then differ from disk.
            var json = JsonSerializer.Serialize(_items, SeltaRelJsonContext.Default.ListMediaItem);
            await _files.WriteTextAsync(StorageArea.Data, PathFor(profileId), json, cancellationToken);

            var syncJson = JsonSerializer.Serialize(
                new FavoriteSyncState { Items = new Dictionary<string, DateTimeOffset>(_updated, StringComparer.OrdinalIgnoreCase), Removed = new Dictionary<string, DateTimeOffset>(_removed, StringComparer.OrdinalIgnoreCase) },
                SeltaRelJsonContext.Default.FavoriteSyncState);
            await _files.WriteTextAsync(StorageArea.Data, SyncPathFor(profileId), syncJson, cancellationToken);
            // The outbox entry is the full snapshot keyed by profile id, so each upsert replaces
            // the profile's whole list rather than sending a change.
            if (_outbox is not null && enqueue)
            {
                var payload = JsonSerializer.Serialize(BuildSnapshot(), SeltaRelJsonContext.Default.FavoriteSyncSnapshot);
                try
                {
                    await _outbox.EnqueueAsync("favorites", profileId, "upsert", payload, cancellationToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // An outbox failure is only logged at debug level; both files are already
                    // written.
                    _logger.LogDebug(ex, "No se pudo poner favoritos en la cola de sincronización");
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "No se pudo guardar la lista de favoritos");
        }
    }

    /// <summary>
    /// An item without a stamp is sent as MinValue. On the receiving side it then loses to any
    /// tombstone and to any stamped copy of the same id.
    /// </summary>
    private FavoriteSyncSnapshot BuildSnapshot()
    {
        // Each favorite carries its last update time; a removal is an item
        // absent from Items but present in Removed.
        return new FavoriteSyncSnapshot(
            _items.Select(item => new FavoriteSyncItem(item, TimestampFor(item.Id))).ToList(),
            new Dictionary<string, DateTimeOffset>(_removed, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// MinValue stands for "never stamped", so it compares older than every real time.
    /// </summary>
    private DateTimeOffset TimestampFor(string id)
        => _updated.TryGetValue(id, out var timestamp) ? timestamp : DateTimeOffset.MinValue;

    /// <summary>
    /// The same lookup, applied to maps other than the cache, as used in merges for non-active
    /// profiles.
    /// </summary>
    private static DateTimeOffset TimestampIn(Dictionary<string, DateTimeOffset> updated, string id)
        => updated.TryGetValue(id, out var timestamp) ? timestamp : DateTimeOffset.MinValue;

    public async Task MergeRemoteAsync(
        string payloadJson,
        string? localProfileId = null,
        DateTimeOffset? fallbackUpdatedAt = null,
        CancellationToken ct = default)
    {
        // An empty payload does nothing and raises no Changed.
        if (string.IsNullOrWhiteSpace(payloadJson))
            return;

        FavoriteSyncSnapshot? snapshot = null;
        try
        {
            // A JsonException, for example from an array where an object is expected, falls
            // through to the older format below.
            snapshot = JsonSerializer.Deserialize(payloadJson, SeltaRelJsonContext.Default.FavoriteSyncSnapshot);
        }
        catch (JsonException)
        {
        }

        if (snapshot is null)
        {
            // Rows written by versions before the tombstone snapshot are a
            // bare MediaItem array. Accept them with the row's own timestamp
            // so their additions are never reported as deletions.
            try
            {
                // A null result becomes an empty snapshot, which still rewrites the files and
                // raises Changed.
                var legacy = JsonSerializer.Deserialize(payloadJson, SeltaRelJsonContext.Default.ListMediaItem) ?? [];
                // With no fallback time, legacy items are stamped MinValue. They then lose to any
                // local tombstone and only fill in ids missing locally.
                var stamp = fallbackUpdatedAt ?? DateTimeOffset.MinValue;
                snapshot = new FavoriteSyncSnapshot(
                    legacy
                        .Where(item => !string.IsNullOrWhiteSpace(item.Id))
                        .Select(item => new FavoriteSyncItem(item, stamp))
                        .ToList(),
                    new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase));
            }
            catch (JsonException)
            {
                // A payload that parses in neither format is dropped silently.
                return;
            }
        }

        await _gate.WaitAsync(ct);
        try
        {
            var targetProfileId = string.IsNullOrWhiteSpace(localProfileId) ? ActiveProfileId : localProfileId;
            var isActive = targetProfileId.Equals(ActiveProfileId, StringComparison.OrdinalIgnoreCase);
            List<MediaItem> items;
            Dictionary<string, DateTimeOffset> updated;
            Dictionary<string, DateTimeOffset> removed;
            // The active profile is merged from a copy of the cache, so the cache is untouched
            // until the merge finishes. Other profiles are read from disk, and the cache is left
            // alone.
            if (isActive)
            {
                await EnsureLoadedLockedAsync(ct);
                items = [.. _items];
                updated = new Dictionary<string, DateTimeOffset>(_updated, StringComparer.OrdinalIgnoreCase);
                removed = new Dictionary<string, DateTimeOffset>(_removed, StringComparer.OrdinalIgnoreCase);
            }
            else
            {
                items = await ReadItemsAsync(targetProfileId, ct);
                (updated, removed) = await ReadSyncAsync(targetProfileId, ct);
            }

            // Local items with blank ids are dropped from the merge result.
            var merged = items
                .Where(item => !string.IsNullOrWhiteSpace(item.Id))
                .ToDictionary(item => item.Id, StringComparer.OrdinalIgnoreCase);
            foreach (var incoming in snapshot.Items)
            {
                var id = incoming.Item.Id;
                if (string.IsNullOrWhiteSpace(id))
                    continue;
                // Tombstone ties go to the removal. Example: removed locally at 10:00, so an
                // incoming add at 10:00 or 09:59 is skipped, and one at 10:01 goes on.
                if (removed.TryGetValue(id, out var removedAt) && incoming.UpdatedAt <= removedAt)
                    continue;
                // Update ties go to the incoming copy. Example: local stamp 10:05 and incoming
                // 10:01 keeps the local item; incoming 10:05 replaces it. An id missing locally is
                // always taken.
                if (!merged.ContainsKey(id) || incoming.UpdatedAt >= TimestampIn(updated, id))
                {
                    merged[id] = incoming.Item;
                    updated[id] = incoming.UpdatedAt;
                    removed.Remove(id);
                }
            }

            foreach (var (id, removedAt) in snapshot.Removed)
            {
                // A remote tombstone wins when it is at least as new as the local update. An id
                // never stamped locally compares with MinValue, so its tombstone always applies
                // and is recorded even if the item was never present.
                if (removedAt >= TimestampIn(updated, id))
                {
                    merged.Remove(id);
                    updated.Remove(id);
                    removed[id] = removedAt;
                }
            }

            // Titles sort here case-insensitively and ordinally, while GetAllAsync re-sorts with
            // the default comparer.
            var values = merged.Values
                .OrderByDescending(item => item.Year ?? 0)
                .ThenBy(item => item.Title, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (isActive)
            {
                _items.Clear();
                _items.AddRange(values);
                _updated.Clear();
                foreach (var entry in updated)
                    _updated[entry.Key] = entry.Value;
                _removed.Clear();
                foreach (var entry in removed)
                    _removed[entry.Key] = entry.Value;
                // The cache is refilled in place and written without queueing, so merged remote
                // data is not sent back out.
                await PersistLockedAsync(ct, enqueue: false);
            }
            else
            {
                // Another profile's files are rewritten directly. Changed is still raised even
                // though the active list did not change.
                await WriteStateAsync(targetProfileId, values, updated, removed, ct);
            }
        }
        finally
        {
            _gate.Release();
        }

        Changed?.Invoke();
    }

    public async Task ApplyRemoteDeleteAsync(string contentId, DateTimeOffset removedAt, string? localProfileId = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(contentId))
            return;

        // Wraps the single removal as a one-tombstone snapshot so it follows the merge rules: a
        // delete older than the local update time is ignored.
        var payload = JsonSerializer.Serialize(
            new FavoriteSyncSnapshot(
                [],
                new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase) { [contentId] = removedAt }),
            SeltaRelJsonContext.Default.FavoriteSyncSnapshot);
        await MergeRemoteAsync(payload, localProfileId, removedAt, ct);
    }

    public async Task ClearRemoteAsync(string? localProfileId = null, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var profileId = string.IsNullOrWhiteSpace(localProfileId) ? ActiveProfileId : localProfileId;
            var isActive = profileId.Equals(ActiveProfileId, StringComparison.OrdinalIgnoreCase);
            // Both files are removed, so no tombstones remain and nothing is queued to the outbox.
            await _files.DeleteAsync(StorageArea.Data, PathFor(profileId), ct);
            await _files.DeleteAsync(StorageArea.Data, SyncPathFor(profileId), ct);
            if (isActive)
            {
                // _loaded stays true and the profile binding stays as it is, so the active cache
                // stays empty without re-reading the deleted files.
                _items.Clear();
                _updated.Clear();
                _removed.Clear();
            }
        }
        finally
        {
            _gate.Release();
        }

        Changed?.Invoke();
    }

    private async Task<List<MediaItem>> ReadItemsAsync(string profileId, CancellationToken ct)
    {
        try
        {
            var json = await _files.ReadTextAsync(StorageArea.Data, PathFor(profileId), ct);
            // A missing, blank or null-deserializing file yields an empty list; read or parse
            // errors are logged and also yield empty.
            return string.IsNullOrWhiteSpace(json)
                ? []
                : JsonSerializer.Deserialize(json, SeltaRelJsonContext.Default.ListMediaItem) ?? [];
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "No se pudo leer la lista de favoritos del perfil");
            return [];
        }
    }

    private async Task<(Dictionary<string, DateTimeOffset> Updated, Dictionary<string, DateTimeOffset> Removed)> ReadSyncAsync(string profileId, CancellationToken ct)
    {
        // Case-insensitive like the cache maps. Both are returned empty when the file is missing
        // or unreadable.
        var updated = new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
        var removed = new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var json = await _files.ReadTextAsync(StorageArea.Data, SyncPathFor(profileId), ct);
            if (!string.IsNullOrWhiteSpace(json))
            {
                var state = JsonSerializer.Deserialize(json, SeltaRelJsonContext.Default.FavoriteSyncState);
                if (state is not null)
                {
                    foreach (var (id, timestamp) in state.Items)
                        updated[id] = timestamp;
                    foreach (var (id, timestamp) in state.Removed)
                        removed[id] = timestamp;
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "No se pudieron leer las marcas de favoritos");
        }

        return (updated, removed);
    }

    /// <summary>
    /// Writes the same two files as PersistLockedAsync, but for any profile and with no outbox
    /// entry. A failed list write skips the sync write.
    /// </summary>
    private async Task WriteStateAsync(string profileId, List<MediaItem> items, Dictionary<string, DateTimeOffset> updated, Dictionary<string, DateTimeOffset> removed, CancellationToken ct)
    {
        try
        {
            var json = JsonSerializer.Serialize(items, SeltaRelJsonContext.Default.ListMediaItem);
            await _files.WriteTextAsync(StorageArea.Data, PathFor(profileId), json, ct);

            var syncJson = JsonSerializer.Serialize(
                new FavoriteSyncState { Items = new Dictionary<string, DateTimeOffset>(updated, StringComparer.OrdinalIgnoreCase), Removed = new Dictionary<string, DateTimeOffset>(removed, StringComparer.OrdinalIgnoreCase) },
                SeltaRelJsonContext.Default.FavoriteSyncState);
            await _files.WriteTextAsync(StorageArea.Data, SyncPathFor(profileId), syncJson, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "No se pudieron guardar los favoritos del perfil");
        }
    }

    private async Task TryQueueDeleteAsync(string contentId, string profileId, CancellationToken ct)
    {
        // Without an outbox, or for a blank id, nothing is queued.
        if (_outbox is null || string.IsNullOrWhiteSpace(contentId))
            return;

        try
        {
            // The delete is keyed by the content id ("all" from ClearAsync), and the profile is
            // passed separately. An upsert, by contrast, is keyed by the profile id.
            await _outbox.EnqueueAsync("favorites", contentId, "delete", null, ct, profileId);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "No se pudo poner la eliminación de favorito en la cola");
        }
    }

    public async Task ReloadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Only the list is cleared here. Because _loaded is false, the next locked call also
            // clears the timestamps and re-reads both files of the active profile.
            _items.Clear();
            _loaded = false;
            _reloadPending = false;
        }
        finally
        {
            _gate.Release();
        }

        Changed?.Invoke();
    }
}
