using System.Globalization;
using System.Text;
using Microsoft.Extensions.Logging;
using SeltaRel.Core.Models;

namespace SeltaRel.Core.Services;

/// <summary>
/// Lista de títulos vistos por el usuario, guardada localmente. Cada título se
/// identifica por su clave de obra, independiente de la calidad o el idioma, de
/// modo que marcarlo en una versión lo marca también en todas las demás.
/// </summary>
public sealed class WatchedService
{
    private const int MaxMarks = 5000;

    private readonly IFileStore _files;
    private readonly ILogger<WatchedService> _logger;
    private readonly UserProfileService? _profiles;
    private readonly WatchHistoryService? _history;
    private string? _loadedProfileId;
    /// <summary>
    /// Set from the profile Changed handler, which runs outside the gate, so it is volatile; the
    /// next gated read or write reloads from disk.
    /// </summary>
    private volatile bool _reloadPending;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Dictionary<string, long> _marks = new(StringComparer.OrdinalIgnoreCase);

    public event Action? Changed;

    public WatchedService(
        IFileStore files,
        ILogger<WatchedService> logger,
        UserProfileService? profiles = null,
        WatchHistoryService? history = null)
    {
        _files = files;
        _logger = logger;
        _profiles = profiles;
        _history = history;

        if (_profiles is not null)
        {
            _profiles.Changed += () =>
            {
                _reloadPending = true;
                Changed?.Invoke();
            };
        }
    }

    /// <summary>
    /// Without a profile service, every mark goes to one shared profile.
    /// </summary>
    private string ActiveProfileId => _profiles?.ActiveProfile.Id ?? "default";

    private static string PathFor(string profileId) => ProfileStoragePaths.State(profileId, "watched.txt");

    /// <summary>La misma clave que usan el historial y el panel "Seguir viendo".</summary>
    public static string KeyOf(MediaItem item)
    {
        var work = ContinueWatching.WorkKey(item);
        // Items without a work key fall back to a per-item key.
        return string.IsNullOrEmpty(work) ? $"id:{item.Id}" : work;
    }

    /// <summary>¿Está este elemento entre lo visto? El que marca agrupa por obra, pero el
    /// historial reconoce también entradas sueltas de antes de esa agrupación.</summary>
    public static bool Contains(IReadOnlySet<string> watched, MediaItem item)
    {
        if (watched.Count == 0) return false;
        return watched.Contains(KeyOf(item)) || watched.Contains($"id:{item.Id}");
    }

    public async Task<IReadOnlySet<string>> GetKeysAsync(CancellationToken cancellationToken = default)
    {
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedLockedAsync(cancellationToken);
            foreach (var key in _marks.Keys) keys.Add(key);
        }
        finally
        {
            _gate.Release();
        }

        // Algo puede terminarse sin que llegue a marcarse: es el propio reproductor
        // quien decide, al final, que ya no merece "seguir viendo". Lo que el historial
        // da por terminado también es visto, así no hay un título que se abre una y otra vez.
        if (_history is not null)
        {
            // The history is read outside the gate. If it fails, the explicit marks are still
            // returned.
            try
            {
                foreach (var key in await _history.GetCompletedKeysAsync(cancellationToken))
                    keys.Add(key);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogDebug(ex, "No se pudo leer lo terminado del historial");
            }
        }

        return keys;
    }

    public async Task<bool> IsWatchedAsync(MediaItem item, CancellationToken cancellationToken = default)
        => Contains(await GetKeysAsync(cancellationToken), item);

    public async Task MarkAsync(IEnumerable<MediaItem> items, CancellationToken cancellationToken = default)
    {
        var list = items.Where(item => !string.IsNullOrWhiteSpace(item.Id)).ToList();
        if (list.Count == 0) return;

        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedLockedAsync(cancellationToken);
            // The whole batch shares one stamp, so Trim treats its items as equally old.
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            foreach (var item in list)
                _marks[KeyOf(item)] = now;

            Trim();
            await PersistLockedAsync(cancellationToken);
        }
        finally
        {
            _gate.Release();
        }

        // Raised after the gate is released, so a handler that calls GetKeysAsync does not wait on
        // the non-reentrant semaphore.
        Changed?.Invoke();
    }

    public Task MarkAsync(MediaItem item, CancellationToken cancellationToken = default)
        => MarkAsync([item], cancellationToken);

    public async Task UnmarkAsync(IEnumerable<MediaItem> items, CancellationToken cancellationToken = default)
    {
        var list = items.Where(item => !string.IsNullOrWhiteSpace(item.Id)).ToList();
        if (list.Count == 0) return;

        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedLockedAsync(cancellationToken);
            foreach (var item in list)
            {
                _marks.Remove(KeyOf(item));
                // Las marcas previas al historial se guardaban por elemento.
                _marks.Remove($"id:{item.Id}");
            }
            await PersistLockedAsync(cancellationToken);
        }
        finally
        {
            _gate.Release();
        }

        // Déjalo también fuera del historial: lo que allí consta como terminado
        // cuenta como visto.
        if (_history is not null)
        {
            foreach (var item in list)
            {
                try
                {
                    // Only finished entries are removed. A partial resume point stays in the
                    // history.
                    var progress = await _history.GetAsync(item.Id, cancellationToken);
                    if (progress is { Completed: true })
                        await _history.RemoveAsync(item.Id, false, cancellationToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogDebug(ex, "No se pudo quitar {Id} del historial", item.Id);
                }
            }
        }

        Changed?.Invoke();
    }

    public Task UnmarkAsync(MediaItem item, CancellationToken cancellationToken = default)
        => UnmarkAsync([item], cancellationToken);

    private void Trim()
    {
        var excess = _marks.Count - MaxMarks;
        if (excess <= 0) return;

        // Drops the oldest marks first. For example, 5003 marks lose the 3 with the smallest
        // stamps.
        foreach (var key in _marks.OrderBy(pair => pair.Value).Take(excess).Select(pair => pair.Key).ToArray())
            _marks.Remove(key);
    }

    private async Task EnsureLoadedLockedAsync(CancellationToken cancellationToken)
    {
        var profileId = ActiveProfileId;
        // Reloads when the active profile differs or a profile change was signalled, even if the
        // id is the same.
        if (_loadedProfileId == profileId && !_reloadPending) return;
        _reloadPending = false;
        _loadedProfileId = profileId;
        // Cleared before reading, so a failed or missing file leaves an empty list rather than the
        // previous profile's marks.
        _marks.Clear();

        try
        {
            var raw = await _files.ReadTextAsync(StorageArea.Data, PathFor(profileId), cancellationToken) ?? string.Empty;
            foreach (var line in raw.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                // Lines without a tab, with an empty key or with a non-numeric stamp are skipped.
                // A repeated key keeps the stamp of its last line.
                var parts = line.TrimEnd('\r').Split('\t', 2);
                if (parts.Length == 2 && parts[1].Length > 0
                    && long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var stamp))
                {
                    _marks[parts[1]] = stamp;
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "No se pudo leer la lista de vistos");
            // Not counted as loaded: the next access reads again and nothing is written over the file.
            _loadedProfileId = null;
        }
    }

    private async Task PersistLockedAsync(CancellationToken cancellationToken)
    {
        if (_loadedProfileId is null) return;

        var builder = new StringBuilder();
        foreach (var (key, stamp) in _marks.OrderByDescending(pair => pair.Value))
            builder.Append(stamp.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(key.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ')).Append('\n');

        // Writes to the profile that was loaded, not whatever is active now, so a profile switch
        // never receives another profile's marks.
        await _files.WriteTextAsync(StorageArea.Data, PathFor(_loadedProfileId), builder.ToString(), cancellationToken);
    }
}
