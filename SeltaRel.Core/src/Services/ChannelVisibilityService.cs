using Microsoft.Extensions.Logging;
using System.Text.Json;
using SeltaRel.Core.Serialization;

namespace SeltaRel.Core.Services;

/// <summary>
/// Canales y grupos en vivo que el usuario ocultó de la guía, por perfil (live-hidden.json),
/// protegido frente a escrituras simultáneas.
/// </summary>
public sealed class ChannelVisibilityService
{
    private readonly IFileStore _files;
    private readonly UserProfileService _profiles;
    private readonly SyncOutboxService? _outbox;
    private readonly IKeyValueStore? _store;
    private readonly ILogger<ChannelVisibilityService> _logger;
    /// <summary>
    /// The sets and _loadedProfileId are only touched while holding this gate. Changed is raised
    /// after it is released.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly HashSet<string> _ids = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _groups = new(StringComparer.OrdinalIgnoreCase);
    private string? _loadedProfileId;

    public ChannelVisibilityService(IFileStore files, UserProfileService profiles, ILogger<ChannelVisibilityService> logger, SyncOutboxService? outbox = null, IKeyValueStore? store = null)
    {
        _files = files;
        _profiles = profiles;
        _outbox = outbox;
        _store = store;
        _logger = logger;
        // The sets reload lazily once the active profile id differs from _loadedProfileId.
        _profiles.Changed += OnProfileChanged;
    }

    /// <summary>Se avisa cuando cambia lo oculto (canal, grupo o todo).</summary>
    public event Action? Changed;

    public async Task<IReadOnlyCollection<string>> GetHiddenIdsAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedLockedAsync(cancellationToken);
            return _ids.ToArray();
        }
        finally { _gate.Release(); }
    }

    public async Task<IReadOnlyCollection<string>> GetHiddenGroupsAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedLockedAsync(cancellationToken);
            return _groups.ToArray();
        }
        finally { _gate.Release(); }
    }

    /// <summary>Oculta el canal si está visible o lo muestra si está oculto; devuelve true si queda oculto.</summary>
    public Task<bool> ToggleChannelAsync(string channelId, CancellationToken cancellationToken = default) =>
        ToggleAsync(_ids, channelId, cancellationToken);

    /// <summary>Oculta o muestra un grupo entero; devuelve true si queda oculto.</summary>
    public Task<bool> ToggleGroupAsync(string group, CancellationToken cancellationToken = default) =>
        ToggleAsync(_groups, group, cancellationToken);

    /// <summary>Vuelve a mostrar todos los canales y grupos.</summary>
    public async Task ShowAllAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedLockedAsync(cancellationToken);
            _ids.Clear();
            _groups.Clear();
            await PersistLockedAsync(cancellationToken);
        }
        finally { _gate.Release(); }
        Changed?.Invoke();
    }

    private async Task<bool> ToggleAsync(HashSet<string> set, string value, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }
        bool hidden;
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedLockedAsync(cancellationToken);
            hidden = set.Add(value.Trim());
            if (!hidden)
            {
                set.Remove(value.Trim());
            }
            await PersistLockedAsync(cancellationToken);
        }
        finally { _gate.Release(); }
        Changed?.Invoke();
        return hidden;
    }

    /// <summary>The same path SyncCoordinator writes remote "channels-hidden" changes to.</summary>
    private static string FilePath(string profileId) => ProfileStoragePaths.State(profileId, "live-hidden.json");

    private static string MarkerKey(string profileId) => "seltarel.channelsHiddenPublished." + profileId;

    private ChannelVisibilitySnapshot Snapshot() =>
        new(_ids.Order(StringComparer.OrdinalIgnoreCase).ToList(), _groups.Order(StringComparer.OrdinalIgnoreCase).ToList());

    /// <summary>
    /// Must be called under the gate. _loadedProfileId is set before reading, so a missing or
    /// unreadable file leaves empty sets that are not re-read on every call.
    /// </summary>
    private async Task EnsureLoadedLockedAsync(CancellationToken cancellationToken)
    {
        var profileId = _profiles.ActiveProfile.Id;
        if (_loadedProfileId == profileId)
        {
            return;
        }
        _ids.Clear();
        _groups.Clear();
        _loadedProfileId = profileId;
        try
        {
            var json = await _files.ReadTextAsync(StorageArea.Data, FilePath(profileId), cancellationToken);
            if (!string.IsNullOrWhiteSpace(json))
            {
                var loaded = JsonSerializer.Deserialize(json, SeltaRelJsonContext.Default.ChannelVisibilitySnapshot);
                _ids.UnionWith((loaded?.Ids ?? []).Where(id => !string.IsNullOrWhiteSpace(id)));
                _groups.UnionWith((loaded?.Groups ?? []).Where(group => !string.IsNullOrWhiteSpace(group)));
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "No se pudo cargar la lista de canales ocultos");
        }
    }

    private void OnProfileChanged() => Changed?.Invoke();

    private async Task PersistLockedAsync(CancellationToken cancellationToken)
    {
        var profileId = _loadedProfileId ?? _profiles.ActiveProfile.Id;
        try
        {
            var json = JsonSerializer.Serialize(Snapshot(), SeltaRelJsonContext.Default.ChannelVisibilitySnapshot);
            await _files.WriteTextAsync(StorageArea.Data, FilePath(profileId), json, cancellationToken);
            // The marker is only ever set, so a list emptied after publishing still syncs.
            if (_ids.Count > 0 || _groups.Count > 0)
            {
                _store?.Set(MarkerKey(profileId), "1");
            }
            if (_outbox is not null)
            {
                // A queue failure is only logged at debug level and does not undo the file write.
                try { await _outbox.EnqueueAsync("channels-hidden", profileId, "upsert", json, cancellationToken); }
                catch (Exception exception) when (exception is not OperationCanceledException) { _logger.LogDebug(exception, "No se pudo poner los canales ocultos en la cola de sincronización"); }
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "No se pudo guardar la lista de canales ocultos");
        }
    }

    /// <summary>Estado actual de lo oculto (JSON, o null si está vacío y nunca se publicó).</summary>
    public async Task<string?> GetSnapshotJsonAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedLockedAsync(cancellationToken);
            var profileId = _loadedProfileId ?? _profiles.ActiveProfile.Id;
            var empty = _ids.Count == 0 && _groups.Count == 0;
            if (empty && _store?.Get(MarkerKey(profileId)) != "1")
            {
                return null;
            }
            if (!empty)
            {
                _store?.Set(MarkerKey(profileId), "1");
            }
            return JsonSerializer.Serialize(Snapshot(), SeltaRelJsonContext.Default.ChannelVisibilitySnapshot);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Vuelve a cargar del disco la copia del perfil activo (tras restaurar un respaldo o un cambio remoto).</summary>
    public async Task ReloadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            _ids.Clear();
            _groups.Clear();
            _loadedProfileId = null;
        }
        finally { _gate.Release(); }
        Changed?.Invoke();
    }
}
