/*
 * Keeps the ordered list of favourite live-channel ids for the active profile in memory, loaded
 * lazily from that profile's JSON file. All reads and changes run under one SemaphoreSlim gate.
 * Each change rewrites the file, sets a per-profile "published" marker when the list is non-empty
 * and queues an upsert of the whole list to the sync outbox. Removals and clears also queue a
 * delete after the gate is released. Changed fires outside the gate, on profile switches and after
 * ReloadAsync, which only drops the cache so the next call re-reads the file.
 */
using Microsoft.Extensions.Logging;
using System.Text.Json;
using SeltaRel.Core.Serialization;

namespace SeltaRel.Core.Services;

/// <summary>Favoritos de canales en vivo por perfil, protegido frente a escrituras simultáneas.</summary>
public sealed class ChannelFavoritesService
{
    private readonly IFileStore _files;
    private readonly UserProfileService _profiles;
    private readonly SyncOutboxService? _outbox;
    private readonly IKeyValueStore? _store;
    private readonly ILogger<ChannelFavoritesService> _logger;
    /// <summary>
    /// One permit, so list, loaded-profile id and file writes are touched by a single caller at a
    /// time. Every method that takes it releases it in a finally.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// The order here is the favourites order that MoveAsync changes and that gets saved.
    /// </summary>
    private readonly List<string> _ids = [];
    /// <summary>
    /// Id of the profile whose file _ids reflects. Null means the next locked call must read the
    /// file again.
    /// </summary>
    private string? _loadedProfileId;

    public ChannelFavoritesService(IFileStore files, UserProfileService profiles, ILogger<ChannelFavoritesService> logger, SyncOutboxService? outbox = null, IKeyValueStore? store = null)
    {
        _files = files;
        _profiles = profiles;
        _outbox = outbox;
        _store = store;
        _logger = logger;
        // A profile switch only raises Changed. The data swap happens lazily, because
        // EnsureLoadedLockedAsync compares this id with the active profile's id.
        _profiles.Changed += OnProfileChanged;
    }

    public event Action? Changed;

    public async Task<IReadOnlyList<string>> GetIdsAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedLockedAsync(cancellationToken);
            // Returns a copy, so callers never see the list change under them after the gate is
            // released.
            return _ids.ToArray();
        }
        finally { _gate.Release(); }
    }

    public async Task<bool> IsFavoriteAsync(string channelId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(channelId))
        {
            return false;
        }
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedLockedAsync(cancellationToken);
            return _ids.Any(id => id.Equals(channelId, StringComparison.OrdinalIgnoreCase));
        }
        finally { _gate.Release(); }
    }

    public async Task<bool> ToggleAsync(string channelId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(channelId))
        {
            return false;
        }
        // Read before the gate as a fallback for the delete after the finally. It is read again
        // once the list is loaded.
        var profileId = _loadedProfileId ?? _profiles.ActiveProfile.Id;
        await _gate.WaitAsync(cancellationToken);
        var favorite = false;
        try
        {
            await EnsureLoadedLockedAsync(cancellationToken);
            profileId = _loadedProfileId ?? _profiles.ActiveProfile.Id;
            var index = _ids.FindIndex(id => id.Equals(channelId, StringComparison.OrdinalIgnoreCase));
            // Toggle rule: an id that is not present is added at the end, and an id that is
            // present is removed. The match ignores case, so "abc" removes a stored "ABC".
            favorite = index < 0;
            if (favorite)
            {
                _ids.Add(channelId);
            }
            else
            {
                _ids.RemoveAt(index);
            }
            await PersistLockedAsync(cancellationToken);
        }
        finally { _gate.Release(); }
        // The delete entry is queued after the gate is released, so the outbox call never holds
        // the lock. The upsert from PersistLockedAsync already went out inside the lock.
        if (!favorite)
        {
            await TryQueueDeleteAsync(channelId, profileId, cancellationToken);
        }
        // Changed fires even when the save failed, because PersistLockedAsync logs failures
        // instead of throwing.
        Changed?.Invoke();
        return favorite;
    }

    public async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        var profileId = _loadedProfileId ?? _profiles.ActiveProfile.Id;
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedLockedAsync(cancellationToken);
            profileId = _loadedProfileId ?? _profiles.ActiveProfile.Id;
            _ids.Clear();
            await PersistLockedAsync(cancellationToken);
        }
        finally { _gate.Release(); }
        // "all" is passed where a channel id normally goes, as one delete entry for the whole
        // cleared list.
        await TryQueueDeleteAsync("all", profileId, cancellationToken);
        Changed?.Invoke();
    }

    public async Task<bool> MoveAsync(string channelId, int delta, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(channelId) || delta == 0)
        {
            return false;
        }
        var moved = false;
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedLockedAsync(cancellationToken);
            var current = _ids.FindIndex(id => id.Equals(channelId, StringComparison.OrdinalIgnoreCase));
            // Only the sign of delta matters, so every move is one step. Example: [a, b, c] with
            // MoveAsync("c", -5) gives current 2 and target 1, producing [a, c, b].
            var target = current + Math.Sign(delta);
            // An unknown id or a move past either end returns false before anything is written.
            // The finally still releases the gate.
            if (current < 0 || target < 0 || target >= _ids.Count)
            {
                return false;
            }
            (_ids[current], _ids[target]) = (_ids[target], _ids[current]);
            await PersistLockedAsync(cancellationToken);
            moved = true;
        }
        finally { _gate.Release(); }
        if (moved)
        {
            Changed?.Invoke();
        }
        return moved;
    }

    private static string FilePath(string profileId) => $"profiles/{profileId}/state/live-favorites.json";

    /// <summary>
    /// Key-value marker that records that this profile has saved or published a non-empty list at
    /// some point.
    /// </summary>
    private static string MarkerKey(string profileId) => "seltarel.channelsFavoritesPublished." + profileId;

    /// <summary>
    /// Must be called under the gate. _loadedProfileId is set once the file is read, so a missing or
    /// unparsable file leaves an empty list that is not re-read on every call, while a failed read
    /// is retried.
    /// </summary>
    private async Task EnsureLoadedLockedAsync(CancellationToken cancellationToken)
    {
        // The active profile is checked on every locked call, so a profile switch triggers a fresh
        // read without any explicit reset.
        var profileId = _profiles.ActiveProfile.Id;
        if (_loadedProfileId == profileId)
        {
            return;
        }
        // Clearing first means a failed read leaves an empty list with the id still null, so
        // PersistLockedAsync skips writing and the next call tries again.
        _ids.Clear();
        _loadedProfileId = null;
        try
        {
            var json = await _files.ReadTextAsync(StorageArea.Data, FilePath(profileId), cancellationToken);
            // Unparsable content counts as an empty list, which the next save replaces.
            _loadedProfileId = profileId;
            if (!string.IsNullOrWhiteSpace(json))
            {
                var loaded = JsonSerializer.Deserialize<List<string>>(json, SeltaRelJsonContext.Default.ListString);
                if (loaded is not null)
                {
                    // Blank ids in the file are dropped. Duplicates are kept as read.
                    _ids.AddRange(loaded.Where(id => !string.IsNullOrWhiteSpace(id)));
                }
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "No se pudo cargar la lista de canales favoritos");
        }
    }

    private void OnProfileChanged() => Changed?.Invoke();

    private async Task PersistLockedAsync(CancellationToken cancellationToken)
    {
        // A list that failed to load is never written, so the file on disk is kept.
        if (_loadedProfileId is null)
        {
            return;
        }
        var profileId = _loadedProfileId;
        try
        {
            // The full list is serialized on every change, and the same JSON is reused for the
            // outbox upsert.
            var json = JsonSerializer.Serialize(_ids, SeltaRelJsonContext.Default.ListString);
            await _files.WriteTextAsync(StorageArea.Data, FilePath(profileId), json, cancellationToken);
            // The marker is only ever set, never cleared, so emptying the list keeps the profile
            // marked as published.
            if (_ids.Count > 0)
            {
                _store?.Set(MarkerKey(profileId), "1");
            }
            if (_outbox is not null)
            {
                // An outbox failure is logged at debug level and does not undo the file write that
                // already happened.
                try { await _outbox.EnqueueAsync("channels", profileId, "upsert", json, cancellationToken); }
                catch (Exception exception) when (exception is not OperationCanceledException) { _logger.LogDebug(exception, "No se pudo poner los canales favoritos en la cola de sincronización"); }
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "No se pudo guardar la lista de canales favoritos");
        }
    }

    private async Task TryQueueDeleteAsync(string channelId, string profileId, CancellationToken ct)
    {
        if (_outbox is null || string.IsNullOrWhiteSpace(channelId))
        {
            return;
        }
        // For deletes the channel id goes where upserts pass the profile id, and the profile id is
        // passed as the last argument.
        try { await _outbox.EnqueueAsync("channels", channelId, "delete", null, ct, profileId); }
        catch (Exception exception) when (exception is not OperationCanceledException) { _logger.LogDebug(exception, "No se pudo poner la eliminación de canal favorito en la cola"); }
    }

    /// <summary>Estado actual de favoritos (JSON de ids, o null si está vacío y nunca se publicó).</summary>
    public async Task<string?> GetSnapshotJsonAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedLockedAsync(cancellationToken);
            var profileId = _loadedProfileId ?? _profiles.ActiveProfile.Id;
            // The marker lets an emptied list still publish "[]" instead of null, so an earlier
            // non-empty list gets overwritten downstream.
            var published = _store?.Get(MarkerKey(profileId)) == "1";
            if (_ids.Count == 0 && !published)
            {
                return null;
            }
            if (_ids.Count > 0)
            {
                // Loading an existing non-empty file also marks the profile as published here, not
                // only saving.
                _store?.Set(MarkerKey(profileId), "1");
            }
            return JsonSerializer.Serialize(_ids, SeltaRelJsonContext.Default.ListString);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Vuelve a cargar del disco la copia del perfil activo (tras restaurar un respaldo).</summary>
    public async Task ReloadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // No disk read happens here. Nulling the id makes the next gated call run
            // EnsureLoadedLockedAsync from scratch.
            _ids.Clear();
            _loadedProfileId = null;
        }
        finally
        {
            _gate.Release();
        }
        Changed?.Invoke();
    }
}
