// Profile workspace service: single async gate around per-profile storage.
using System.Linq;
using System.Text.Json;

namespace SeltaRel.Core.Services;

/// <summary>
/// Holds one profile's workspace (lists, bookmarks, notifications, statistics, taste and feedback)
/// in memory and persists it as JSON. Each public method takes the gate, loads the state on demand
/// through EnsureLoadedAsync, changes it, writes it back through SaveAsync and then raises Changed.
/// </summary>
public sealed class ProfileWorkspaceService
{
    private readonly IFileStore _files;
    private readonly UserProfileService _profiles;
    private readonly TimeProvider _time;
    private readonly SyncOutboxService? _outbox;
    /// <summary>
    /// Cached workspace for the profile named in _loadedProfileId; null forces the next
    /// EnsureLoadedAsync to read the file again.
    /// </summary>
    private State? _state;
    private string? _loadedProfileId;
    /// <summary>
    /// Initial and maximum count of 1, so only one operation at a time reads or changes _state. The
    /// private helpers do not take the gate themselves and assume the caller already holds it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ProfileWorkspaceService(IFileStore files, UserProfileService profiles, TimeProvider time, SyncOutboxService? outbox = null)
    {
        _files = files;
        _profiles = profiles;
        _time = time;
        _outbox = outbox;
        // Reset only re-raises Changed. The cached state is swapped lazily, because
        // EnsureLoadedAsync notices that the active profile id no longer matches _loadedProfileId.
        _profiles.Changed += Reset;
    }

    public UserProfile ActiveProfile => _profiles.ActiveProfile;

    public async Task MarkNotificationReadAsync(string id, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            await EnsureLoadedAsync(ct);
            var index = _state!.Notifications.FindIndex(item => item.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
            // An unknown id or an already-read notification returns without writing the file or
            // raising Changed.
            if (index < 0 || _state.Notifications[index].IsRead) return;
            // The entry is replaced at the same index with a copy, so list order and every other
            // field stay as they were.
            _state.Notifications[index] = _state.Notifications[index] with { IsRead = true };
            await SaveAsync(ct);
            Changed?.Invoke();
        }
        finally { _gate.Release(); }
    }

    public event Action? Changed;
    public event Action? TasteChanged;

    public async Task<IReadOnlyList<ProfileList>> GetListsAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        // The array is a snapshot, so callers never see later additions or removals made to the
        // stored list.
        try { await EnsureLoadedAsync(ct); return _state!.Lists.ToArray(); }
        finally { _gate.Release(); }
    }

    public async Task<ProfileList> CreateListAsync(string name, string? description = null, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            await EnsureLoadedAsync(ct);
            // The id is a GUID in "N" format (32 hex digits, no hyphens). The name is trimmed and
            // so must not be null; a null description stays null.
            var list = new ProfileList(Guid.NewGuid().ToString("N"), name.Trim(), description?.Trim(), Array.Empty<string>(), _time.GetUtcNow());
            _state!.Lists.Add(list);
            await SaveAsync(ct);
            Changed?.Invoke();
            return list;
        }
        finally { _gate.Release(); }
    }

    public async Task<bool> AddToListAsync(string listId, string contentId, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            await EnsureLoadedAsync(ct);
            // List ids are matched with ordinal, case-sensitive equality, while content ids inside
            // a list are compared ignoring case.
            var index = _state!.Lists.FindIndex(item => item.Id == listId);
            if (index < 0) return false;
            var list = _state.Lists[index];
            // A content id already present in any casing returns false without saving, so a list
            // holds each id only once.
            if (list.ContentIds.Contains(contentId, StringComparer.OrdinalIgnoreCase)) return false;
            // Stamping UpdatedAt matters beyond display: MergeWorkspace uses it to decide whether
            // a remote copy of the list replaces this one.
            _state.Lists[index] = list with { ContentIds = list.ContentIds.Append(contentId).ToArray(), UpdatedAt = _time.GetUtcNow() };
            await SaveAsync(ct);
            Changed?.Invoke();
            return true;
        }
        finally { _gate.Release(); }
    }

    public async Task<bool> RemoveFromListAsync(string listId, string contentId, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            await EnsureLoadedAsync(ct);
            var index = _state!.Lists.FindIndex(item => item.Id == listId);
            if (index < 0) return false;
            var list = _state.Lists[index];
            // Every case-insensitive match is dropped. For example, ["A","b"] minus "a" leaves
            // ["b"]; the length falls from 2 to 1, so the change is saved.
            var remaining = list.ContentIds.Where(id => !id.Equals(contentId, StringComparison.OrdinalIgnoreCase)).ToArray();
            // Equal lengths mean nothing matched, so the method returns false and neither writes
            // nor raises Changed.
            if (remaining.Length == list.ContentIds.Count) return false;
            _state.Lists[index] = list with { ContentIds = remaining, UpdatedAt = _time.GetUtcNow() };
            await SaveAsync(ct);
            Changed?.Invoke();
            return true;
        }
        finally { _gate.Release(); }
    }

    public async Task<ProfileBookmark> AddBookmarkAsync(string contentId, double positionSeconds, string? label = null, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            await EnsureLoadedAsync(ct);
            // Negative positions are clamped to 0 (for example, -3.5 becomes 0). A null label
            // stays null and other labels are trimmed.
            var bookmark = new ProfileBookmark(Guid.NewGuid().ToString("N"), contentId, Math.Max(0, positionSeconds), label?.Trim(), _time.GetUtcNow());
            _state!.Bookmarks.Add(bookmark);
            await SaveAsync(ct);
            Changed?.Invoke();
            return bookmark;
        }
        finally { _gate.Release(); }
    }

    public async Task<IReadOnlyList<ProfileBookmark>> GetBookmarksAsync(string? contentId = null, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        // A null contentId returns every bookmark; otherwise the filter uses ordinal,
        // case-sensitive equality.
        try { await EnsureLoadedAsync(ct); return _state!.Bookmarks.Where(item => contentId is null || item.ContentId == contentId).ToArray(); }
        finally { _gate.Release(); }
    }

    public async Task RecordWatchAsync(long seconds, bool started, bool completed, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            await EnsureLoadedAsync(ct);
            var stats = _state!.Statistics;
            // The seconds value may be negative, but the total never drops below 0: 100 plus -150
            // stores 0. Each flag adds exactly 1 to its counter.
            _state.Statistics = stats with { WatchedSeconds = Math.Max(0, stats.WatchedSeconds + seconds), StartedItems = stats.StartedItems + (started ? 1 : 0), CompletedItems = stats.CompletedItems + (completed ? 1 : 0) };
            await SaveAsync(ct);
            Changed?.Invoke();
        }
        finally { _gate.Release(); }
    }

    public async Task<IReadOnlyList<ProfileNotification>> GetNotificationsAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        // Sorted newest first by CreatedAt, without changing the stored order.
        try { await EnsureLoadedAsync(ct); return _state!.Notifications.OrderByDescending(item => item.CreatedAt).ToArray(); }
        finally { _gate.Release(); }
    }

    public async Task AddNotificationAsync(string type, string title, string? body = null, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            await EnsureLoadedAsync(ct);
            // A notification counts as a duplicate when its type matches ignoring case and its
            // title and body match exactly (a null body matches only null). Duplicates are dropped
            // silently without saving.
            if (_state!.Notifications.Any(item => item.Type.Equals(type, StringComparison.OrdinalIgnoreCase) && item.Title.Equals(title, StringComparison.Ordinal) && string.Equals(item.Body, body, StringComparison.Ordinal))) return;
            _state.Notifications.Add(new ProfileNotification(Guid.NewGuid().ToString("N"), type, title, body, false, _time.GetUtcNow()));
            await SaveAsync(ct);
            Changed?.Invoke();
        }
        finally { _gate.Release(); }
    }

    public async Task<ProfileStatistics> GetStatisticsAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try { await EnsureLoadedAsync(ct); return _state!.Statistics; }
        finally { _gate.Release(); }
    }

    public async Task<ProfileTaste> GetTasteAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try { await EnsureLoadedAsync(ct); return GetTasteCore(); }
        finally { _gate.Release(); }
    }

    public async Task<ProfileTaste> SaveTasteAsync(
        IEnumerable<string> genres,
        IEnumerable<string> contentKinds,
        string? homeMode = null,
        bool onboardingCompleted = true,
        IEnumerable<string>? lovedGenres = null,
        IEnumerable<string>? dislikedGenres = null,
        IEnumerable<TasteSeed>? seeds = null,
        CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            await EnsureLoadedAsync(ct);
            var current = _state!.Taste;
            // NormalizeGenres returns null only for a null argument, so passing null keeps the
            // current values while an empty sequence clears them. The caps are 20 genres, 5 loved,
            // 20 disliked and 6 content kinds.
            var normalizedGenres = NormalizeGenres(genres, 20) ?? [.. current.Genres];
            var normalizedLoved = NormalizeGenres(lovedGenres, 5) ?? [.. current.LovedGenres];
            var normalizedDisliked = NormalizeGenres(dislikedGenres, 20) ?? [.. current.DislikedGenres];
            var normalizedKinds = NormalizeGenres(contentKinds, 6) ?? [.. current.ContentKinds];
            // Seeds with blank ids are dropped, duplicate ids are removed ignoring case (the first
            // one is kept), and at most 5 remain.
            var normalizedSeeds = seeds is null ? [.. current.Seeds] : seeds
                .Where(seed => !string.IsNullOrWhiteSpace(seed.Id))
                .DistinctBy(seed => seed.Id, StringComparer.OrdinalIgnoreCase)
                .Take(5)
                .ToList();

            // Business rules: loved/disliked win on overlap with the generic list.
            var dislikedSet = normalizedDisliked.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Disliked is applied first, so it beats loved as well. For example, genres [Drama,
            // Comedy, Horror], loved [Comedy, Horror] and disliked [Horror] leave loved [Comedy]
            // and genres [Drama].
            normalizedLoved.RemoveAll(genre => dislikedSet.Contains(genre));
            normalizedGenres.RemoveAll(genre => dislikedSet.Contains(genre));
            var lovedSet = normalizedLoved.ToHashSet(StringComparer.OrdinalIgnoreCase);
            normalizedGenres.RemoveAll(genre => lovedSet.Contains(genre));

            // A null homeMode keeps the stored mode. onboardingCompleted defaults to true, so any
            // save that does not pass it marks onboarding as done.
            _state.Taste = new ProfileTaste
            {
                Genres = normalizedGenres,
                LovedGenres = normalizedLoved,
                DislikedGenres = normalizedDisliked,
                ContentKinds = normalizedKinds,
                Seeds = normalizedSeeds,
                HomeMode = NormalizeHomeMode(homeMode ?? current.HomeMode),
                OnboardingCompleted = onboardingCompleted,
                UpdatedAt = _time.GetUtcNow()
            };
            await SaveAsync(ct);
            Changed?.Invoke();
            TasteChanged?.Invoke();
            // Returns a copy through GetTasteCore, so the caller cannot change the stored lists.
            return GetTasteCore();
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Builds fresh lists from the stored taste and normalizes HomeMode on read as well. It needs
    /// the gate held and the state loaded.
    /// </summary>
    private ProfileTaste GetTasteCore()
    {
        var taste = _state!.Taste;
        return new ProfileTaste
        {
            Genres = [.. taste.Genres],
            LovedGenres = [.. taste.LovedGenres],
            DislikedGenres = [.. taste.DislikedGenres],
            ContentKinds = [.. taste.ContentKinds],
            Seeds = [.. taste.Seeds],
            HomeMode = NormalizeHomeMode(taste.HomeMode),
            OnboardingCompleted = taste.OnboardingCompleted,
            UpdatedAt = taste.UpdatedAt
        };
    }

    /// <summary>
    /// Trims each value, treats null as empty, drops empty entries, removes duplicates ignoring
    /// case (keeping the first spelling) and then applies the cap. For example, [" Drama ",
    /// "drama", "", "Comedy"] gives ["Drama", "Comedy"].
    /// </summary>
    private static List<string>? NormalizeGenres(IEnumerable<string>? values, int limit = 20)
    {
        if (values is null) return null;
        return values
            .Select(value => value?.Trim() ?? string.Empty)
            .Where(value => value.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(limit)
            .ToList();
    }

    /// <summary>
    /// Returns at once while the cache belongs to the active profile, compared with ordinal
    /// equality. Blank file content, or JSON that is literally null, yields an empty State.
    /// Malformed JSON makes JsonSerializer throw JsonException, which reaches the caller.
    /// </summary>
    private async Task EnsureLoadedAsync(CancellationToken ct)
    {
        var profileId = _profiles.ActiveProfile.Id;
        if (_state is not null && _loadedProfileId == profileId) return;
        var content = await _files.ReadTextAsync(StorageArea.Data, Path(profileId), ct);
        _state = string.IsNullOrWhiteSpace(content) ? new State() : JsonSerializer.Deserialize<State>(content) ?? new State();
        _loadedProfileId = profileId;
    }

    private async Task SaveAsync(CancellationToken ct, bool enqueue = true)
    {
        // Writes to the profile the state was loaded for rather than the current active profile,
        // so state loaded for one profile is never written into another profile's file.
        var profileId = _loadedProfileId ?? _profiles.ActiveProfile.Id;
        var json = JsonSerializer.Serialize(_state);
        await _files.WriteTextAsync(StorageArea.Data, Path(profileId), json, ct);
        // Merge paths pass enqueue false, so data that arrived from remote is stored locally
        // without being queued for upload again.
        if (enqueue && _outbox is not null)
        {
            try
            {
                // The outbox receives the same JSON that was just written to the file. The
                // exception filter lets cancellation still reach the caller.
                await _outbox.EnqueueAsync("workspace", profileId, "upsert", json, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Local save already succeeded; outbox failures must not lose the in-memory state.
            }
        }
    }

    public async Task<IReadOnlyDictionary<string, bool>> GetFeedbackAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        // Returns a copy with a case-insensitive comparer, so lookups on the result ignore case
        // whatever comparer the stored dictionary uses.
        try { await EnsureLoadedAsync(ct); return new Dictionary<string, bool>(_state!.Feedback.Items, StringComparer.OrdinalIgnoreCase); }
        finally { _gate.Release(); }
    }

    public async Task SetFeedbackAsync(string contentId, bool? liked, CancellationToken ct = default)
    {
        // Blank ids return before the gate is taken; other ids are trimmed before use.
        if (string.IsNullOrWhiteSpace(contentId)) return;
        await _gate.WaitAsync(ct);
        try
        {
            await EnsureLoadedAsync(ct);
            var id = contentId.Trim();
            var now = _time.GetUtcNow();
            var state = _state!;
            // A null liked value clears the vote and records the removal time in Removed.
            // MergeWorkspace compares that time against per-id Updated times, so a removal can
            // beat an older remote vote.
            if (liked is null)
            {
                state.Feedback.Items.Remove(id);
                state.Feedback.Updated.Remove(id);
                state.Feedback.Removed[id] = now;
            }
            else
            {
                // Setting a vote clears any earlier removal entry, so the id appears in only one
                // of the two dictionaries.
                state.Feedback.Items[id] = liked.Value;
                state.Feedback.Updated[id] = now;
                state.Feedback.Removed.Remove(id);
            }
            state.Feedback.UpdatedAt = now;
            await SaveAsync(ct);
            Changed?.Invoke();
        }
        finally { _gate.Release(); }
    }

    public async Task MergeRemoteAsync(string payloadJson, string? localProfileId = null, CancellationToken ct = default)
    {
        // The payload is parsed before the gate is taken. Blank text, malformed JSON or a literal
        // null ends the call without any effect.
        if (string.IsNullOrWhiteSpace(payloadJson)) return;
        State? remote;
        try
        {
            remote = JsonSerializer.Deserialize<State>(payloadJson);
        }
        catch (JsonException)
        {
            return;
        }
        if (remote is null) return;

        await _gate.WaitAsync(ct);
        try
        {
            // When no profile id is given, the active profile is used. The id is compared with the
            // active one ignoring case.
            var targetProfileId = string.IsNullOrWhiteSpace(localProfileId) ? _profiles.ActiveProfile.Id : localProfileId;
            var isActiveProfile = targetProfileId.Equals(_profiles.ActiveProfile.Id, StringComparison.OrdinalIgnoreCase);
            State local;
            if (isActiveProfile)
            {
                await EnsureLoadedAsync(ct);
                local = _state!;
            }
            else
            {
                // Other profiles are read straight from their files and never enter the cache.
                // Malformed JSON in that file is not caught here.
                var content = await _files.ReadTextAsync(StorageArea.Data, Path(targetProfileId), ct);
                local = string.IsNullOrWhiteSpace(content) ? new State() : JsonSerializer.Deserialize<State>(content) ?? new State();
            }
            MergeWorkspace(local, remote);
            if (isActiveProfile)
            {
                _state = local;
                // EnsureLoadedAsync has just loaded the active profile, so SaveAsync writes to
                // this same target file.
                await SaveAsync(ct, enqueue: false);
            }
            else
            {
                // This write goes directly to the file, bypassing SaveAsync, so nothing is queued
                // in the outbox for non-active profiles.
                await _files.WriteTextAsync(StorageArea.Data, Path(targetProfileId), JsonSerializer.Serialize(local), ct);
            }
        }
        finally { _gate.Release(); }
        // Both events are raised after the gate is released, and they fire even when the merge
        // targeted a non-active profile.
        Changed?.Invoke();
        TasteChanged?.Invoke();
    }

    /// <summary>
    /// Mutates local in place with last-writer-wins rules for each section. Nothing present only in
    /// local is ever deleted, except feedback, which remote removal entries can clear.
    /// </summary>
    private static void MergeWorkspace(State local, State remote)
    {
        // ToDictionary throws when two local lists share an id ignoring case, so local list ids
        // must be unique in that sense.
        var lists = local.Lists.ToDictionary(list => list.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var list in remote.Lists)
        {
            if (string.IsNullOrWhiteSpace(list.Id)) continue;
            if (!lists.TryGetValue(list.Id, out var current))
            {
                lists[list.Id] = list;
                continue;
            }
            // A missing UpdatedAt counts as DateTimeOffset.MinValue, so a remote list with a
            // timestamp always beats a local one without.
            var currentUpdated = current.UpdatedAt ?? DateTimeOffset.MinValue;
            var remoteUpdated = list.UpdatedAt ?? DateTimeOffset.MinValue;
            if (remoteUpdated > currentUpdated)
            {
                lists[list.Id] = list;
            }
            else if (remoteUpdated == currentUpdated)
            {
                // On an exact tie, the local name and fields are kept and the content ids are
                // unioned, local first. For example, local [a, b] and remote [B, c] give [a, b,
                // c]. An older remote list is ignored.
                lists[list.Id] = current with { ContentIds = current.ContentIds.Concat(list.ContentIds).Distinct(StringComparer.OrdinalIgnoreCase).ToArray() };
            }
        }
        // The merged lists are re-sorted by name ignoring case, so creation order is lost after a
        // merge.
        local.Lists = lists.Values.OrderBy(list => list.Name, StringComparer.OrdinalIgnoreCase).ToList();
        // For ids present on both sides, the remote record replaces the local one entirely,
        // including a notification's IsRead flag.
        local.Bookmarks = MergeById(local.Bookmarks, remote.Bookmarks, bookmark => bookmark.Id);
        local.Notifications = MergeById(local.Notifications, remote.Notifications, notification => notification.Id);

        // Feedback merge: the version with the newer timestamp wins per content
        // id; an explicit removal is stored as `Removed[id] = updatedAt` so a
        // re-add on one device does not resurrect stale local state.
        foreach (var (id, value) in remote.Feedback.Items)
        {
            // Falls back to the feedback-wide UpdatedAt and then to MinValue. The strict < test
            // means a tie goes to the remote vote.
            var remoteUpdated = remote.Feedback.Updated.TryGetValue(id, out var ru) ? ru : (remote.Feedback.UpdatedAt ?? DateTimeOffset.MinValue);
            var localUpdated = local.Feedback.Updated.TryGetValue(id, out var lu) ? lu : (local.Feedback.UpdatedAt ?? DateTimeOffset.MinValue);
            if (remoteUpdated < localUpdated) continue;
            local.Feedback.Items[id] = value;
            local.Feedback.Updated[id] = remoteUpdated;
            local.Feedback.Removed.Remove(id);
        }
        foreach (var (id, removedAt) in remote.Feedback.Removed)
        {
            // A remote removal is compared only with the local per-id time, with no fallback. A
            // removal at 10:05 beats a local vote at 10:00, and a tie also removes.
            var localUpdated = local.Feedback.Updated.TryGetValue(id, out var lu) ? lu : DateTimeOffset.MinValue;
            if (removedAt < localUpdated) continue;
            local.Feedback.Items.Remove(id);
            local.Feedback.Updated.Remove(id);
            local.Feedback.Removed[id] = removedAt;
        }
        // Keeps the later of the two feedback-wide timestamps.
        if (remote.Feedback.UpdatedAt is { } feedbackAt &&
            (local.Feedback.UpdatedAt is null || feedbackAt > local.Feedback.UpdatedAt))
        {
            local.Feedback.UpdatedAt = feedbackAt;
        }

        // Taste is replaced whole, and only when remote onboarding is completed and either local
        // was never stamped or remote is strictly newer. A remote taste without UpdatedAt never
        // beats a stamped local one.
        if (remote.Taste.OnboardingCompleted && (local.Taste.UpdatedAt is null ||
            (remote.Taste.UpdatedAt is { } tasteUpdated && tasteUpdated > local.Taste.UpdatedAt)))
        {
            local.Taste = remote.Taste;
        }
        // Each counter takes the larger of the two values rather than their sum, so merging the
        // same payload twice does not double the totals.
        local.Statistics = new ProfileStatistics(
            Math.Max(local.Statistics.WatchedSeconds, remote.Statistics.WatchedSeconds),
            Math.Max(local.Statistics.StartedItems, remote.Statistics.StartedItems),
            Math.Max(local.Statistics.CompletedItems, remote.Statistics.CompletedItems));
    }

    /// <summary>
    /// Local items go in first and remote items then overwrite them by id, ignoring case. Blank ids
    /// are dropped, and the result order follows the dictionary's enumeration.
    /// </summary>
    private static List<T> MergeById<T>(List<T> local, List<T> remote, Func<T, string> id)
    {
        var map = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in local) { var key = id(item); if (!string.IsNullOrWhiteSpace(key)) map[key] = item; }
        foreach (var item in remote) { var key = id(item); if (!string.IsNullOrWhiteSpace(key)) map[key] = item; }
        return map.Values.ToList();
    }

    /// <summary>
    /// Merges a remote taste payload pulled from the cloud. The remote payload
    /// only applies when it carries a completed onboarding and is newer than the
    /// local state (or local taste is empty). The home layout is applied
    /// independently of genre/kind content: if only homeMode changed, only that
    /// setting moves; if content and layout both changed, both land together.
    /// </summary>
    public async Task MergeRemoteTasteAsync(string payloadJson, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(payloadJson)) return;
        ProfileTaste? remote;
        try
        {
            // The payload must contain a "Taste" object property; the property-name match is
            // case-sensitive. Anything else returns without changes.
            using var document = System.Text.Json.JsonDocument.Parse(payloadJson);
            if (!document.RootElement.TryGetProperty("Taste", out var tasteElement) ||
                tasteElement.ValueKind != System.Text.Json.JsonValueKind.Object) return;
            remote = System.Text.Json.JsonSerializer.Deserialize<ProfileTaste>(tasteElement);
        }
        catch (System.Text.Json.JsonException)
        {
            return;
        }
        // A remote taste whose onboarding is incomplete is never applied, not even its home mode.
        if (remote is null || !remote.OnboardingCompleted) return;

        await _gate.WaitAsync(ct);
        try
        {
            await EnsureLoadedAsync(ct);
            var local = _state!.Taste;

            // Home layout is a preference: a newer remote value applies on its own,
            // even if everything else in the taste payload is the same.
            var remoteNewer = remote.UpdatedAt is { } remoteAt && (local.UpdatedAt is null || remoteAt > local.UpdatedAt);
            // The home mode is normalized and compared before it is stored. This path saves
            // without raising TasteChanged or Changed.
            if (remoteNewer && !string.IsNullOrWhiteSpace(remote.HomeMode))
            {
                var normalizedHome = NormalizeHomeMode(remote.HomeMode);
                if (!string.Equals(local.HomeMode, normalizedHome, StringComparison.Ordinal))
                {
                    local.HomeMode = normalizedHome;
                    await SaveAsync(ct, enqueue: false);
                }
            }

            // Local onboarding is authoritative once it exists: do not let an
            // older/empty cloud row wipe the taste chosen in this session.
            if (local.Genres.Count > 0 && local.OnboardingCompleted && local.UpdatedAt is { } localAt && remote.UpdatedAt is { } ru && localAt >= ru) return;
            // A remote taste with every collection empty cannot erase local genres.
            if (remote.Genres.Count == 0 && remote.LovedGenres.Count == 0 && remote.DislikedGenres.Count == 0 &&
                remote.ContentKinds.Count == 0 && remote.Seeds.Count == 0 && local.Genres.Count > 0) return;

            // The remote lists are copied without the caps and overlap rules applied by
            // SaveTasteAsync; only HomeMode is normalized.
            _state!.Taste = new ProfileTaste
            {
                Genres = [.. remote.Genres],
                LovedGenres = [.. remote.LovedGenres],
                DislikedGenres = [.. remote.DislikedGenres],
                ContentKinds = [.. remote.ContentKinds],
                Seeds = [.. remote.Seeds],
                HomeMode = NormalizeHomeMode(remote.HomeMode),
                OnboardingCompleted = remote.OnboardingCompleted,
                UpdatedAt = remote.UpdatedAt
            };
            await SaveAsync(ct, enqueue: false);
            // Only TasteChanged is raised here, not Changed.
            TasteChanged?.Invoke();
        }
        catch (OperationCanceledException)
        {
            // Caller-driven cancellation; nothing to recover.
        }
        catch (Exception)
        {
            // Corrupt or partial remote payloads must never crash the pull loop.
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Drops the cache, so the next call reads the file of the active profile again. Changed is
    /// raised after the gate is released.
    /// </summary>
    public async Task ReloadAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try { _state = null; _loadedProfileId = null; }
        finally { _gate.Release(); }
        Changed?.Invoke();
    }

    /// <summary>
    /// The profile id is inserted unchanged, giving one file per profile under the Data area.
    /// </summary>
    private static string Path(string profileId) => $"profiles/{profileId}/workspace.json";
    /// <summary>
    /// Trims and lower-cases the value, then maps the listed aliases to "entertainment" and
    /// anything else, including null or empty, to "sports". For example, "  Movies " becomes
    /// "entertainment".
    /// </summary>
    private static string NormalizeHomeMode(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "entertainment" or "movies" or "series" or "content" or "peliculas" or "películas" or "cine" => "entertainment",
        _ => "sports"
    };

    private void Reset() => Changed?.Invoke();

    /// <summary>
    /// The serialized shape of a workspace. Properties missing from the JSON keep these
    /// initializers, so older files still load with empty sections.
    /// </summary>
    private sealed class State
    {
        public List<ProfileList> Lists { get; set; } = [];
        public List<ProfileBookmark> Bookmarks { get; set; } = [];
        public List<ProfileNotification> Notifications { get; set; } = [];
        public ProfileStatistics Statistics { get; set; } = new(0, 0, 0);
        public ProfileTaste Taste { get; set; } = new();
        public ProfileFeedback Feedback { get; set; } = new();
    }
}
