/*
 * Keeps a per-profile list of watch progress in memory, loads it lazily from a JSON file and
 * writes it back after each change. Every public read or write first takes one in-instance gate,
 * then loads through EnsureLoadedLockedAsync, so the list always belongs to the profile that is
 * active at that moment. Writes go through PersistLockedAsync, which merges with the file on disk
 * under a profile-keyed lock before saving, and then queues the history for sync through the
 * optional outbox. Removals record tombstones before the file is rewritten and queue per-id
 * deletes. Calls to the server are made only after the gate has been released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SeltaRel.Core.Api;
using SeltaRel.Core.Configuration;
using SeltaRel.Core.Models;
using SeltaRel.Core.Serialization;
using Microsoft.Extensions.Logging;

namespace SeltaRel.Core.Services;

/// <summary>
/// Persists recent watch progress locally for offline continue-watching and queues it for sync.
/// </summary>
public sealed class WatchHistoryService
{
    /// <summary>
    /// Upper bound on stored entries. When a save pushes the count past it, the entries with the
    /// oldest UpdatedAt are dropped.
    /// </summary>
    private const int MaxEntries = 50;
    private readonly IFileStore _files;
    private readonly ISeltaRelApi _api;
    private readonly ILogger<WatchHistoryService> _logger;
    private readonly UserProfileService? _profiles;
    private readonly SyncOutboxService? _outbox;
    private readonly SeltaRelOptions? _options;
    /// <summary>
    /// Serializes all access to _items, _loaded and _loadedProfileId within this instance. The file
    /// itself is also guarded by ProfileStateLock, which is keyed by profile.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly List<WatchProgress> _items = new();
    /// <summary>
    /// True once a load attempt has finished for _loadedProfileId, even when that load failed and
    /// left the list empty.
    /// </summary>
    private bool _loaded;
    private string? _loadedProfileId;
    /// <summary>
    /// Volatile because OnProfileChanged sets it without taking the gate, and the next gated call
    /// must still see the new value.
    /// </summary>
    private volatile bool _reloadPending;

    public WatchHistoryService(
        IFileStore files,
        ISeltaRelApi api,
        ILogger<WatchHistoryService> logger,
        UserProfileService? profiles = null,
        SyncOutboxService? outbox = null,
        SeltaRelOptions? options = null)
    {
        _files = files;
        _api = api;
        _profiles = profiles;
        _outbox = outbox;
        // The constructor subscribes to profile switches only when a profile service is supplied.
        // Without one, the history always uses the "default" profile.
        if (_profiles is not null)
        {
            _profiles.Changed += OnProfileChanged;
        }

        _logger = logger;
        _options = options;
    }

    /// <summary>Fires after the history changes.</summary>
    public event Action? Changed;

    /// <summary>Fires after entries are removed.</summary>
    public event Action? Removed;

    /// <summary>
    /// Returns false for jf:/vod: ids, which are kept out of the history.
    /// </summary>
    private bool IsAllowed(string id) =>
        !id.StartsWith("jf:", StringComparison.OrdinalIgnoreCase) &&
        !id.StartsWith("vod:", StringComparison.OrdinalIgnoreCase);

    /// <summary>Reloads history for newly active profile even if service was loaded for another profile.</summary>
    private void OnProfileChanged()
    {
        // The flag forces a reload on the next gated access even if the profile id read back is
        // unchanged. Raising Changed prompts listeners to query again, which performs that reload.
        _reloadPending = true;
        Changed?.Invoke();
    }

    /// <summary>
    /// Falls back to "default" when no profile service exists, so single-profile setups still get a
    /// stable file path and lock key.
    /// </summary>
    private string ActiveProfileId => _profiles?.ActiveProfile.Id ?? "default";

    /// <summary>
    /// Each profile gets its own file, so switching profiles never mixes histories.
    /// </summary>
    private static string PathFor(string profileId) => ProfileStoragePaths.State(profileId, "watch-history.json");

    /// <summary>
    /// Continue Watching is item based for movies but series based for episodes.
    /// This projection keeps the newest resumable item/episode per series.
    /// </summary>
    public async Task<IReadOnlyList<WatchProgress>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        // The same gate-then-load pattern opens every public accessor. The loaded list is always
        // read under the gate.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureLoadedLockedAsync(cancellationToken).ConfigureAwait(false);
            var series = new Dictionary<string, WatchProgress>(StringComparer.OrdinalIgnoreCase);
            var movies = new List<WatchProgress>();
            // Items are visited newest first, so the first item seen for a series is its most
            // recent one. Later items can replace it only through the completed-versus-unfinished
            // rule below.
            foreach (var item in _items.Where(item => IsAllowed(item.Id)).OrderByDescending(item => item.UpdatedAt))
            {
                // A null series key marks a standalone item such as a movie. Each such item is
                // kept separately.
                var seriesKey = ContinueWatching.SeriesKey(item);
                if (seriesKey is null)
                {
                    movies.Add(item);
                    continue;
                }

                // Example: episode 5 completed at 10:00 is seen first, and then episode 4,
                // unfinished at 9:00, replaces it. An even older unfinished episode 3 does not
                // displace episode 4, because episode 4 is not completed.
                if (!series.TryGetValue(seriesKey, out var existing))
                {
                    series[seriesKey] = item;
                }
                else if (existing.Completed && !item.Completed)
                {
                    // Prefer an unfinished episode over a completed one.
                    series[seriesKey] = item;
                }
            }

            // Movies and series representatives are merged and sorted newest first again, because
            // the dictionary does not keep visit order.
            return movies.Concat(series.Values).OrderByDescending(item => item.UpdatedAt).ToArray();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Work keys (and id fallback) for completed progress.
    /// </summary>
    public async Task<IReadOnlySet<string>> GetCompletedKeysAsync(CancellationToken cancellationToken = default)
    {
        // Builds a case-insensitive set that callers can probe by either form of key.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureLoadedLockedAsync(cancellationToken).ConfigureAwait(false);
            var completed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in _items.Where(item => item.Completed && IsAllowed(item.Id)))
            {
                // Ids carry the "id:" prefix (id abc becomes "id:abc"), so they cannot clash with
                // work keys that are added without a prefix.
                completed.Add($"id:{item.Id}");
                // Stored id and work key can differ — index both.
                var workKey = ContinueWatching.WorkKey(item);
                if (workKey is { Length: > 0 })
                {
                    completed.Add(workKey);
                }
            }

            return completed;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Returns saved progress by media id.</summary>
    public async Task<WatchProgress?> GetAsync(string id, CancellationToken cancellationToken = default)
    {
        // Filtered ids are rejected before the gate is taken. They are never stored by SaveAsync,
        // so there would be nothing to find.
        if (!IsAllowed(id))
        {
            return null;
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureLoadedLockedAsync(cancellationToken).ConfigureAwait(false);
            return _items.FirstOrDefault(item => item.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Saves playback progress and trims old entries to keep the startup payload small.</summary>
    public async Task SaveAsync(MediaItem item, double positionSeconds, double durationSeconds, CancellationToken cancellationToken = default, bool allowShort = false)
    {
        if (!IsAllowed(item.Id))
        {
            return;
        }

        // A missing or invalid player duration falls back to the duration parsed from the media
        // item's metadata.
        if (durationSeconds <= 0 || double.IsNaN(durationSeconds) || double.IsInfinity(durationSeconds))
        {
            durationSeconds = ContinueWatching.ParseDurationSeconds(item.Duration);
        }

        // If neither source gives a positive finite duration, or the position is negative or not
        // finite, nothing is saved, because the ratio would be meaningless.
        if (durationSeconds <= 0 || double.IsNaN(durationSeconds) || double.IsInfinity(durationSeconds) ||
            positionSeconds < 0 || double.IsNaN(positionSeconds) || double.IsInfinity(positionSeconds))
        {
            return;
        }

        // Example: a position of 1800 s over 3600 s gives a ratio of 0.5.
        // ContinueWatching.IsCompleted decides from that ratio whether the item counts as
        // finished.
        var ratio = positionSeconds / durationSeconds;
        var completed = ContinueWatching.IsCompleted(ratio);
        // Example: 15 s into an unfinished item is skipped unless allowShort is set. A completed
        // item is saved at any position.
        if (!completed && positionSeconds < 20 && !allowShort)
        {
            // Short sessions are not persisted unless explicitly allowed.
            return;
        }

        var changed = false;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureLoadedLockedAsync(cancellationToken).ConfigureAwait(false);
            // Ids match case-insensitively, so one media item updates a single entry and never
            // creates duplicates.
            var entry = _items.FirstOrDefault(entry => entry.Id.Equals(item.Id, StringComparison.OrdinalIgnoreCase));
            if (entry is null)
            {
                entry = new WatchProgress { Id = item.Id };
                _items.Add(entry);
            }

            entry.Kind = item.Kind.ToString();
            entry.WorkKey = ContinueWatching.WorkKey(item);
            entry.Title = item.Title;
            entry.Subtitle = item.Subtitle ?? item.SeriesTitle;
            entry.PosterUrl = item.PosterUrl;
            entry.SeriesId = item.SeriesId;
            entry.SeriesTitle = item.SeriesTitle;
            entry.SeasonNumber = item.SeasonNumber;
            entry.EpisodeNumber = item.EpisodeNumber;
            entry.Completed = completed;
            // A completed entry is pinned to its full duration, so it reads as fully watched
            // rather than at the last reported position.
            entry.PositionSeconds = completed ? durationSeconds : positionSeconds;
            entry.DurationSeconds = durationSeconds;
            entry.UpdatedAt = DateTimeOffset.UtcNow;

            // The entry just written has the newest UpdatedAt, so trimming removes other entries.
            // Example: 51 entries gives an extra of 1, and the single oldest entry is removed.
            var extra = _items.Count - MaxEntries;
            if (extra > 0)
            {
                // The result is copied into an array first because _items is modified while the
                // loop runs.
                foreach (var old in _items.OrderBy(entry => entry.UpdatedAt).Take(extra).ToArray())
                {
                    _items.Remove(old);
                }
            }

            // Set before persisting, so listeners are notified once the in-memory state has
            // changed. PersistLockedAsync logs disk failures rather than throwing them.
            changed = true;
            await PersistLockedAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
            // Listeners are notified after the gate is released, so a handler that calls back into
            // this service does not deadlock.
            if (changed)
            {
                // Raise even if the disk write failed.
                Changed?.Invoke();
            }
        }
    }

    /// <summary>Remembers the current live channel, skipping repeated writes within five minutes.</summary>
    public async Task SaveLiveAsync(MediaItem item, string? nowPlaying = null, CancellationToken cancellationToken = default)
    {
        if (item.Kind != ContentKind.Channel)
        {
            return;
        }

        var changed = false;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureLoadedLockedAsync(cancellationToken).ConfigureAwait(false);
            var entry = _items.FirstOrDefault(entry => entry.Id.Equals(item.Id, StringComparison.OrdinalIgnoreCase));
            var hadEntry = entry is not null;
            if (entry is null)
            {
                entry = new WatchProgress { Id = item.Id };
                _items.Add(entry);
            }

            // Only the first line of the now-playing text is kept, trimmed. Blank text falls back
            // to the item's subtitle.
            var nowPlayingTitle = string.IsNullOrWhiteSpace(nowPlaying)
                ? item.Subtitle
                : nowPlaying.Split('\n', 2, StringSplitOptions.None)[0].Trim();
            if (nowPlayingTitle is { Length: > 140 })
            {
                // The title is cut to 140 characters so long programme descriptions do not grow
                // the stored entry.
                nowPlayingTitle = nowPlayingTitle[..140];
            }

            // Repeats are skipped when the same channel, title and now-playing text were saved
            // less than five minutes ago. UpdatedAt is left untouched, so the window is counted
            // from the last real write.
            if (hadEntry &&
                entry.Kind.Equals(nameof(ContentKind.Channel), StringComparison.OrdinalIgnoreCase) &&
                entry.Title == item.Title &&
                entry.Subtitle == nowPlayingTitle &&
                DateTimeOffset.UtcNow - entry.UpdatedAt < TimeSpan.FromMinutes(5))
            {
                // The early return happens inside try, so finally still releases the gate, and
                // because changed is false no event fires.
                return;
            }

            // Episode fields and positions are cleared so that an id stored earlier as another
            // kind is fully rewritten as a channel.
            entry.Kind = nameof(ContentKind.Channel);
            entry.Title = item.Title;
            entry.Subtitle = nowPlayingTitle;
            entry.PosterUrl = item.PosterUrl;
            entry.SeriesId = null;
            entry.SeriesTitle = null;
            entry.SeasonNumber = null;
            entry.EpisodeNumber = null;
            entry.PositionSeconds = 0;
            entry.DurationSeconds = 0;
            entry.UpdatedAt = DateTimeOffset.UtcNow;

            // Same trimming rule as in SaveAsync. The entry just written is the newest, so it
            // survives.
            var extra = _items.Count - MaxEntries;
            if (extra > 0)
            {
                foreach (var old in _items.OrderBy(entry => entry.UpdatedAt).Take(extra).ToArray())
                {
                    _items.Remove(old);
                }
            }

            changed = true;
            // Local-only: live channels are persisted but not queued for sync.
            await PersistLockedAsync(cancellationToken, enqueue: false).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
            if (changed)
            {
                Changed?.Invoke();
            }
        }
    }

    /// <summary>Removes local progress, queues a delete for sync and optionally removes it from the server.</summary>
    public async Task RemoveAsync(string id, bool removeFromServer, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureLoadedLockedAsync(cancellationToken).ConfigureAwait(false);
            // The tombstone, file write and queued delete run only when something was actually
            // removed. The events below still fire either way.
            if (_items.RemoveAll(entry => entry.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) > 0)
            {
                // Uses the profile the list was loaded for, so the tombstone and the file belong
                // to the same profile as the removed entry.
                var profileId = _loadedProfileId ?? ActiveProfileId;
                // Deletion must be durable before the UI update.
                await HistoryTombstone.MarkItemsAsync(_files, profileId, [id], DateTimeOffset.UtcNow, cancellationToken).ConfigureAwait(false);
                // removedIds strips the id from the merged result as well, so the copy on disk
                // cannot bring it back.
                await PersistLockedAsync(cancellationToken, enqueue: false, removedIds: [id]).ConfigureAwait(false);
                await TryQueueDeleteAsync(id, profileId, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }

        // The server call happens outside the gate, so a slow network does not block other history
        // access. Failures are logged and the local removal stands, but cancellation propagates.
        if (removeFromServer)
        {
            try
            {
                await _api.RemoveContinueWatchingAsync(id, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.LogDebug(exception, "No se pudo eliminar {Id} del historial remoto", id);
            }
        }

        Removed?.Invoke();
        Changed?.Invoke();
    }

    /// <summary>
    /// Removes every saved item that belongs to the series represented by <paramref name="id"/>.
    /// </summary>
    public async Task RemoveSeriesAsync(string id, bool removeFromServer, CancellationToken cancellationToken = default)
    {
        var removedIds = new List<string>();
        // This early value is replaced once the history is loaded. It only matters if the method
        // returns before that point.
        var profileId = ActiveProfileId;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureLoadedLockedAsync(cancellationToken).ConfigureAwait(false);
            var target = _items.FirstOrDefault(item => item.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
            if (target is null)
            {
                // An unknown id returns with no events raised, unlike RemoveAsync, which always
                // raises them.
                return;
            }

            var seriesKey = ContinueWatching.SeriesKey(target);
            // Title matching applies only when the target is an episode. For other kinds,
            // seriesTitle stays empty and that branch never matches.
            var isEpisode = target.KindValue == ContentKind.Episode;
            var seriesTitle = isEpisode
                ? ContinueWatching.NormalizeTitle(target.SeriesTitle ?? target.Title)
                : string.Empty;
            // An item is removed when it is the target itself, when it shares the target's series
            // key, or when it is an episode whose normalized series title (or its title if that is
            // missing) equals the target's.
            removedIds = _items
                .Where(item =>
                    item.Id.Equals(id, StringComparison.OrdinalIgnoreCase) ||
                    (seriesKey is not null &&
                        string.Equals(ContinueWatching.SeriesKey(item), seriesKey, StringComparison.OrdinalIgnoreCase)) ||
                    // Episodes of the same series are also matched by normalized series title.
                    (isEpisode &&
                        !string.IsNullOrEmpty(seriesTitle) &&
                        item.KindValue == ContentKind.Episode &&
                        string.Equals(
                            ContinueWatching.NormalizeTitle(item.SeriesTitle ?? item.Title),
                            seriesTitle,
                            StringComparison.Ordinal)))
                .Select(item => item.Id)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (removedIds.Count == 0)
            {
                return;
            }

            // Removal uses the same case-insensitive comparison as the matching step, so ids that
            // differ only in case are all dropped.
            _items.RemoveAll(item => removedIds.Contains(item.Id, StringComparer.OrdinalIgnoreCase));
            profileId = _loadedProfileId ?? ActiveProfileId;
            // Do not persist a visible deletion before its delete tombstone is safely on disk.
            await HistoryTombstone.MarkItemsAsync(_files, profileId, removedIds, DateTimeOffset.UtcNow, cancellationToken).ConfigureAwait(false);
            await PersistLockedAsync(cancellationToken, enqueue: false, removedIds: removedIds).ConfigureAwait(false);
            // One delete is queued per removed id, so the outbox receives individual deletes
            // rather than a single batch.
            foreach (var removedId in removedIds)
            {
                await TryQueueDeleteAsync(removedId, profileId, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }

        if (removeFromServer)
        {
            // Each id is removed from the server separately, so one failure does not stop the
            // rest.
            foreach (var removedId in removedIds)
            {
                try
                {
                    await _api.RemoveContinueWatchingAsync(removedId, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    _logger.LogDebug(exception, "No se pudo eliminar {Id} del historial remoto", removedId);
                }
            }
        }

        Removed?.Invoke();
        Changed?.Invoke();
    }

    /// <summary>Clears all locally saved continue-watching progress.</summary>
    public async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureLoadedLockedAsync(cancellationToken).ConfigureAwait(false);
            _items.Clear();
            // The tombstone and the queued delete are tied to the profile the cleared list was
            // loaded for.
            var profileId = _loadedProfileId ?? ActiveProfileId;
            // Mark the clear, drop pending history upserts and write the empty history without merging the disk copy,
            // then queue a single delete of all entries.
            await HistoryTombstone.MarkAsync(_files, profileId, DateTimeOffset.UtcNow, cancellationToken).ConfigureAwait(false);
            // Pending upserts are dropped so that a queued upsert of the old list cannot restore
            // what the clear removed.
            _outbox?.DropPendingHistoryUpserts(profileId);
            // mergeWithDisk is false because merging would pull every cleared entry back in from
            // the file.
            await PersistLockedAsync(cancellationToken, enqueue: false, mergeWithDisk: false).ConfigureAwait(false);
            // Queues a single delete using the id "all" instead of one per entry.
            await TryQueueDeleteAsync("all", profileId, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }

        Removed?.Invoke();
        Changed?.Invoke();
    }

    private async Task EnsureLoadedLockedAsync(CancellationToken cancellationToken)
    {
        // A reload is needed when nothing has been loaded yet, when a profile switch was
        // signalled, or when the active profile differs from the one loaded.
        if (_loaded && !_reloadPending && string.Equals(_loadedProfileId, ActiveProfileId, StringComparison.Ordinal))
        {
            return;
        }

        // State is reset before reading. If the read is cancelled, _loaded stays false and the
        // next call retries.
        _items.Clear();
        _loaded = false;
        _reloadPending = false;
        var profileId = ActiveProfileId;
        // Recorded before the read, so later persists and tombstones target this profile even if
        // the active profile changes in the meantime.
        _loadedProfileId = profileId;
        try
        {
            // The history key for this profile is shared with PersistLockedAsync, so a load never
            // reads a file that is half written.
            using var stateLock = await ProfileStateLock.AcquireAsync("history:" + profileId, cancellationToken).ConfigureAwait(false);
            var json = await _files.ReadTextAsync(StorageArea.Data, PathFor(profileId), cancellationToken).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(json))
            {
                var loaded = JsonSerializer.Deserialize<List<WatchProgress>>(json, SeltaRelJsonContext.Default.ListWatchProgress);
                if (loaded is not null)
                {
                    _items.AddRange(loaded);
                }
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A corrupt or unreadable file is logged and the history starts empty instead of
            // failing the caller.
            _logger.LogWarning(exception, "No se pudo cargar el historial de reproducción");
        }

        // Marked loaded even after a failed read, so the bad file is not re-read on every call
        // until a reload or profile switch.
        _loaded = true;
    }

    private async Task PersistLockedAsync(CancellationToken cancellationToken, bool enqueue = true, bool mergeWithDisk = true, IReadOnlyCollection<string>? removedIds = null)
    {
        var profileId = _loadedProfileId ?? ActiveProfileId;
        // Starts as the live list itself. ReferenceEquals later shows whether merging or filtering
        // produced a new list.
        var itemsToPersist = _items;
        try
        {
            using (await ProfileStateLock.AcquireAsync("history:" + profileId, cancellationToken).ConfigureAwait(false))
            {
                if (mergeWithDisk)
                {
                    // Merge the on-disk copy into ours under the shared profile lock so concurrent writers
                    // do not lose each other's progress.
                    var existingJson = await _files.ReadTextAsync(StorageArea.Data, PathFor(profileId), cancellationToken).ConfigureAwait(false);
                    if (!string.IsNullOrWhiteSpace(existingJson))
                    {
                        try
                        {
                            var existing = JsonSerializer.Deserialize<List<WatchProgress>>(existingJson, SeltaRelJsonContext.Default.ListWatchProgress);
                            if (existing is { Count: > 0 })
                            {
                                // WatchHistoryMerge.Merge combines the disk copy with the
                                // in-memory list. An empty or missing disk copy skips the merge.
                                itemsToPersist = WatchHistoryMerge.Merge(existing, _items);
                            }
                        }
                        catch (JsonException)
                        {
                            // Corrupt disk copy; overwrite with the in-memory history.
                        }
                    }
                }

                // Applied after the merge, so removed ids are dropped even if the disk copy still
                // contains them.
                if (removedIds is { Count: > 0 })
                {
                    itemsToPersist = itemsToPersist
                        .Where(item => !removedIds.Contains(item.Id, StringComparer.OrdinalIgnoreCase))
                        .ToList();
                }

                var json = JsonSerializer.Serialize(itemsToPersist, SeltaRelJsonContext.Default.ListWatchProgress);
                await _files.WriteTextAsync(StorageArea.Data, PathFor(profileId), json, cancellationToken).ConfigureAwait(false);
            }

            // When merging or filtering produced a new list, the in-memory history takes that
            // result, so memory matches what was written.
            if (!ReferenceEquals(itemsToPersist, _items))
            {
                _items.Clear();
                _items.AddRange(itemsToPersist);
            }

            // Upserts are only queued when an outbox exists and the caller allows it. Removal
            // paths pass false and queue their own deletes instead.
            if (_outbox is not null && enqueue)
            {
                // Channels stay local and are not queued for sync.
                var profileSafeForServer = _items.Where(item => item.KindValue != ContentKind.Channel).ToList();
                var payload = JsonSerializer.Serialize(profileSafeForServer, SeltaRelJsonContext.Default.ListWatchProgress);
                // Each upsert carries the whole non-channel history as one JSON payload, not just
                // the entry that changed.
                await TryQueueAsync("upsert", payload, cancellationToken, profileId).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Disk and queue failures are logged and swallowed so the in-memory change stands.
            // Cancellation still propagates.
            _logger.LogWarning(exception, "No se pudo guardar el historial de reproducción");
        }
    }

    private async Task TryQueueAsync(string operation, string payload, CancellationToken ct, string? profileId = null)
    {
        try
        {
            // The null-forgiving operator is used because the only caller checks _outbox before
            // calling this method.
            await _outbox!.EnqueueAsync("history", profileId ?? ActiveProfileId, operation, payload, ct).ConfigureAwait(false);
            // Requests a flush only after a successful enqueue. An enqueue failure is logged at
            // debug level and skips the flush.
            RequestFlush();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogDebug(exception, "No se pudo poner el historial en la cola de sincronización");
        }
    }

    private async Task TryQueueDeleteAsync(string contentId, string profileId, CancellationToken ct)
    {
        // Blank ids are ignored, so every queued delete targets a real id or the "all" marker.
        if (_outbox is null || string.IsNullOrWhiteSpace(contentId))
        {
            return;
        }

        try
        {
            await _outbox.EnqueueAsync("history", contentId, "delete", null, ct, profileId).ConfigureAwait(false);
            RequestFlush();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogDebug(exception, "No se pudo poner la eliminación de historial en la cola");
        }
    }

    /// <summary>
    /// Drops the in-memory history so it is read again from disk on next access.
    /// </summary>
    public async Task ReloadAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Clearing under the gate with _loaded false makes the next gated accessor read the
            // file again.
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

    /// <summary>
    /// Raises <see cref="Removed"/>.
    /// </summary>
    public void NotifyRemoved() => Removed?.Invoke();

    private void RequestFlush()
    {
        if (_outbox is null)
        {
            return;
        }

        // Runs as fire-and-forget with CancellationToken.None, so the caller neither waits for the
        // flush nor cancels it. Errors are logged at debug level.
        _ = Task.Run(async () =>
        {
            try
            {
                // Asks the outbox to flush if one is due, passing 15 seconds as the interval
                // argument.
                await _outbox.FlushIfDueAsync(TimeSpan.FromSeconds(15), CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.LogDebug(exception, "No se pudo enviar el historial en segundo plano");
            }
        });
    }
}
