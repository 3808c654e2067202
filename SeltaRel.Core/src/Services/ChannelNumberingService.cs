/*
 * Stores user-chosen channel numbers for the active profile as a case-insensitive map from channel
 * id to a digit string. The map is loaded lazily from the profile's JSON file under a
 * SemaphoreSlim gate. SetNumberAsync normalizes input to at most six digits and moves a number
 * away from any other channel that held it. Each change rewrites the file as a
 * ChannelNumberingSnapshot, sets a published marker when non-empty and queues an upsert of the
 * whole map to the sync outbox. Changed fires outside the gate, on profile switches and after
 * ReloadAsync, which only clears the cache.
 */
using Microsoft.Extensions.Logging;
using System.Text.Json;
using SeltaRel.Core.Serialization;

namespace SeltaRel.Core.Services;

/// <summary>
/// Numeración personal de canales: el usuario asigna números (1,2,3…) en el orden
/// que quiera ponerlos en su guía, y eso prevalece sobre el orden de la lista.
/// Los números se guardan por perfil en el disco, no se escriben en las
/// fuentes ni en la caché del proveedor.
/// </summary>
public sealed class ChannelNumberingService
{
    /// <summary>
    /// Longer digit strings are cut to their first six digits, not rejected.
    /// </summary>
    private const int MaxLength = 6;
    private readonly IFileStore _files;
    private readonly UserProfileService _profiles;
    private readonly SyncOutboxService? _outbox;
    private readonly IKeyValueStore? _store;
    private readonly ILogger<ChannelNumberingService> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Channel ids match regardless of case, so "abc" and "ABC" share one entry.
    /// </summary>
    private readonly Dictionary<string, string> _numbers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Id of the profile whose file _numbers reflects. Null forces a fresh read on the next gated
    /// call.
    /// </summary>
    private string? _loadedProfileId;

    public ChannelNumberingService(IFileStore files, UserProfileService profiles,
        ILogger<ChannelNumberingService> logger, SyncOutboxService? outbox = null, IKeyValueStore? store = null)
    {
        _files = files;
        _profiles = profiles;
        _logger = logger;
        _outbox = outbox;
        _store = store;
        _profiles.Changed += OnProfileChanged;
    }

    /// <summary>Se avisa cuando cambian los números (asignar o borrar uno).</summary>
    public event Action? Changed;

    public async Task<IReadOnlyDictionary<string, string>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedLockedAsync(cancellationToken);
            // A copy with the same comparer, so callers can look ids up ignoring case without
            // holding the gate.
            return new Dictionary<string, string>(_numbers, StringComparer.OrdinalIgnoreCase);
        }
        finally { _gate.Release(); }
    }

    public async Task<string?> GetNumberAsync(string channelId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(channelId))
        {
            return null;
        }
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedLockedAsync(cancellationToken);
            return _numbers.TryGetValue(channelId, out var number) ? number : null;
        }
        finally { _gate.Release(); }
    }

    /// <summary>Asigna un número a un canal; un número vacío lo quita.</summary>
    public async Task<string?> SetNumberAsync(string channelId, string? number, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(channelId))
        {
            return null;
        }
        // Done before taking the gate, since it is pure. A null result means "remove the number".
        var normalized = Normalize(number);
        var profileId = _loadedProfileId ?? _profiles.ActiveProfile.Id;
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedLockedAsync(cancellationToken);
            // Re-read after loading, because the profile may have switched while this call waited
            // on the gate.
            profileId = _loadedProfileId ?? _profiles.ActiveProfile.Id;
            if (normalized is null)
            {
                _numbers.Remove(channelId);
            }
            else
            {
                // Un número, un canal: si otro lo tenía asignado, pierde ese número a favor del nuevo.
                foreach (var stale in _numbers
                    .Where(pair => !pair.Key.Equals(channelId, StringComparison.OrdinalIgnoreCase) && pair.Value == normalized)
                    .Select(pair => pair.Key).ToArray())
                {
                    _numbers.Remove(stale);
                }
                // Numbers are compared as strings, so a channel set to "007" does not take "7"
                // from another channel.
                _numbers[channelId] = normalized;
            }
            await PersistLockedAsync(profileId, cancellationToken);
        }
        finally { _gate.Release(); }
        // Raised even when nothing changed, for example when an id with no number is cleared.
        Changed?.Invoke();
        // The caller gets the stored form. Example: "Ch 12-3" returns "123", and "12345678"
        // returns "123456".
        return normalized;
    }

    /// <summary>Vacía toda la numeración del perfil activo.</summary>
    public async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        var profileId = _loadedProfileId ?? _profiles.ActiveProfile.Id;
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedLockedAsync(cancellationToken);
            profileId = _loadedProfileId ?? _profiles.ActiveProfile.Id;
            _numbers.Clear();
            await PersistLockedAsync(profileId, cancellationToken);
        }
        finally { _gate.Release(); }
        Changed?.Invoke();
    }

    private static string? Normalize(string? number)
    {
        if (string.IsNullOrWhiteSpace(number))
        {
            return null;
        }
        // Every non-digit character is discarded, so input with no digits clears the number just
        // like blank input.
        var digits = new string(number.Where(char.IsDigit).ToArray());
        if (digits.Length == 0)
        {
            return null;
        }
        return digits.Length <= MaxLength ? digits : digits[..MaxLength];
    }

    private static string FilePath(string profileId) => $"profiles/{profileId}/state/live-numbers.json";

    /// <summary>
    /// Marker that records that this profile once had a non-empty map saved or published.
    /// </summary>
    private static string MarkerKey(string profileId) => "seltarel.channelsNumberingPublished." + profileId;

    private async Task EnsureLoadedLockedAsync(CancellationToken cancellationToken)
    {
        var profileId = _profiles.ActiveProfile.Id;
        if (_loadedProfileId == profileId)
        {
            return;
        }
        _numbers.Clear();
        // The id is set before the read, so a failed read counts as a loaded empty map. It is read
        // again only after a profile switch or ReloadAsync.
        _loadedProfileId = profileId;
        try
        {
            var json = await _files.ReadTextAsync(StorageArea.Data, FilePath(profileId), cancellationToken);
            if (!string.IsNullOrWhiteSpace(json))
            {
                // The ?. and the null check below make an empty or null snapshot leave the map
                // empty.
                var loaded = JsonSerializer.Deserialize<ChannelNumberingSnapshot>(json, SeltaRelJsonContext.Default.ChannelNumberingSnapshot)?.Numbers;
                if (loaded is not null)
                {
                    foreach (var pair in loaded)
                    {
                        // Stored values go through the same normalization as new input. Entries
                        // that yield no digits, or that have a blank id, are skipped. Uniqueness
                        // of numbers is only enforced by SetNumberAsync.
                        var number = Normalize(pair.Value);
                        if (number is not null && !string.IsNullOrWhiteSpace(pair.Key))
                        {
                            _numbers[pair.Key] = number;
                        }
                    }
                }
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "No se pudo cargar la numeración personalizada");
        }
    }

    /// <summary>
    /// A profile switch only signals listeners. EnsureLoadedLockedAsync notices the new profile id
    /// and reloads on the next gated call.
    /// </summary>
    private void OnProfileChanged() => Changed?.Invoke();

    /// <summary>
    /// profileId comes from the caller, which reads it under the gate once the list is loaded.
    /// </summary>
    private async Task PersistLockedAsync(string profileId, CancellationToken cancellationToken)
    {
        try
        {
            // The snapshot copies the map, so serialization works on a fixed set of entries.
            var snapshot = new ChannelNumberingSnapshot(
                _numbers.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase));
            var json = JsonSerializer.Serialize(snapshot, SeltaRelJsonContext.Default.ChannelNumberingSnapshot);
            await _files.WriteTextAsync(StorageArea.Data, FilePath(profileId), json, cancellationToken);
            // The marker is only set, never cleared, so a later ClearAsync still counts as
            // published.
            if (_numbers.Count > 0)
            {
                _store?.Set(MarkerKey(profileId), "1");
            }
            if (_outbox is not null)
            {
                // An outbox failure is logged at debug level only, after the file write has
                // already succeeded.
                try { await _outbox.EnqueueAsync("channels-numbering", profileId, "upsert", json, cancellationToken); }
                catch (Exception exception) when (exception is not OperationCanceledException) { _logger.LogDebug(exception, "No se pudo poner la numeración en la cola de sincronización"); }
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "No se pudo guardar la numeración personalizada");
        }
    }

    /// <summary>Estado actual de la numeración (JSON, o null si está vacía y nunca se publicó).</summary>
    public async Task<string?> GetSnapshotJsonAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedLockedAsync(cancellationToken);
            var profileId = _loadedProfileId ?? _profiles.ActiveProfile.Id;
            // With the marker set, an emptied map still yields a JSON snapshot instead of null, so
            // an earlier non-empty map is replaced downstream.
            var published = _store?.Get(MarkerKey(profileId)) == "1";
            if (_numbers.Count == 0 && !published)
            {
                return null;
            }
            if (_numbers.Count > 0)
            {
                // Marks the profile as published whenever a non-empty map is returned, even if it
                // was only loaded from disk.
                _store?.Set(MarkerKey(profileId), "1");
            }
            var snapshot = new ChannelNumberingSnapshot(
                _numbers.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase));
            return JsonSerializer.Serialize(snapshot, SeltaRelJsonContext.Default.ChannelNumberingSnapshot);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Vuelve a cargar del disco la copia del perfil activo (tras restaurar un respaldo).</summary>
    public async Task ReloadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Only clears the cache. The next gated call reads the file again for the active
            // profile.
            _numbers.Clear();
            _loadedProfileId = null;
        }
        finally
        {
            _gate.Release();
        }
        // Listeners are told to refresh, and their next GetAllAsync performs the reload.
        Changed?.Invoke();
    }
}
