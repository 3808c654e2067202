using System.Text.Json;
using SeltaRel.Core.Models;
using SeltaRel.Core.Serialization;

namespace SeltaRel.Core.Services;

/// <summary>
/// One scheduled start the user asked to be reminded about.
/// </summary>
public sealed record EventReminder(string ChannelId, string ChannelName, string Title, DateTimeOffset StartsAt);

/// <summary>Persists the user's event reminders and keeps the OS schedule in step with them.</summary>
public sealed class EventReminderService
{
    private const string StoreKey = "events.reminders";

    private readonly IKeyValueStore _store;
    private readonly IEventNotifier _notifier;
    private readonly TimeProvider _clock;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// This is loaded lazily by Load and replaced by Save. It is only read or written while holding
    /// _gate.
    /// </summary>
    private List<EventReminder>? _reminders;

    public EventReminderService(IKeyValueStore store, IEventNotifier notifier, TimeProvider clock)
    {
        _store = store;
        _notifier = notifier;
        _clock = clock;
    }

    /// <summary>Whether this platform can honor a reminder at all.</summary>
    public bool IsSupported => _notifier.IsSupported;

    /// <summary>Every reminder still worth keeping, soonest first; starts already past are dropped.</summary>
    public async Task<IReadOnlyList<EventReminder>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // The array is a copy, so callers never hold the cached list that later calls mutate.
            return Load().OrderBy(item => item.StartsAt).ToArray();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Flips the reminder for one scheduled start, identified by the channel and its start time.
    /// The same event reached from the Events screen and from Channels carries the same key, so
    /// the two surfaces always agree.
    /// </summary>
    public async Task<ReminderChange> ToggleAsync(string channelId, string channelName, EpgProgram program, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(program);
        if (!_notifier.IsSupported)
            return ReminderChange.NotSupported;
        // A programme with no start time cannot be scheduled and is reported as TooLate.
        if (program.StartsAt is not { } startsAt)
            return ReminderChange.TooLate;

        var now = _clock.GetUtcNow();
        var title = string.IsNullOrWhiteSpace(program.Title) ? channelName : program.Title;

        await _gate.WaitAsync(cancellationToken);
        try
        {
            var reminders = Load();
            // Load has already pruned past starts, so a match is always upcoming. Removing it is
            // allowed right up to the start.
            var existing = reminders.FindIndex(reminder => Matches(reminder, channelId, startsAt));
            if (existing >= 0)
            {
                reminders.RemoveAt(existing);
                Save(reminders);
                // The store is updated first. If CancelAsync throws, the reminder is already gone
                // from the list.
                await _notifier.CancelAsync(NotificationIdFor(channelId, startsAt), cancellationToken);
                return ReminderChange.Removed;
            }
            if (startsAt <= now)
                return ReminderChange.TooLate;
        }
        finally
        {
            _gate.Release();
        }

        // The permission prompt and the schedule call both leave the process; holding the store
        // gate across them would stall every other reminder read behind a dialog the user is
        // still looking at.
        if (!await _notifier.EnsurePermissionAsync(cancellationToken))
            return ReminderChange.PermissionDenied;

        try
        {
            await _notifier.ScheduleAsync(
                NotificationIdFor(channelId, startsAt),
                title,
                $"{channelName} · {startsAt.ToLocalTime():HH:mm}",
                startsAt,
                cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The store stays untouched, so the list never shows a reminder the OS was not given.
            // Cancellation still propagates.
            return ReminderChange.Failed;
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Recheck: the user may have toggled the same reminder off and back on meanwhile.
            var reminders = Load();
            // Removing before adding keeps at most one entry per channel and start, even if a
            // concurrent toggle saved one.
            reminders.RemoveAll(reminder => Matches(reminder, channelId, startsAt));
            reminders.Add(new EventReminder(channelId, channelName, title, startsAt));
            Save(reminders);
        }
        finally
        {
            _gate.Release();
        }
        return ReminderChange.Added;
    }

    /// <summary>
    /// The id the platform needs for one reminder, derived the same way on every platform and in
    /// tests so a notification can always be found again. FNV-1a rather than
    /// <see cref="string.GetHashCode()"/>, which is seeded per process on .NET and would hand back
    /// a different id after every restart — exactly when this id has to still work.
    /// </summary>
    public static int NotificationIdFor(string channelId, DateTimeOffset startsAt)
    {
        // UtcTicks gives the same key for one instant written with different offsets, matching the
        // comparison in Matches.
        var key = $"{channelId}|{startsAt.UtcTicks}";
        unchecked
        {
            var hash = (uint)2166136261;
            foreach (var character in key)
            {
                // Each UTF-16 char is mixed in whole rather than byte by byte, and the multiply
                // wraps inside unchecked.
                hash = (hash ^ character) * 16777619;
            }
            // Clearing the sign bit keeps ids within 0..int.MaxValue. Distinct keys can still
            // collide.
            return (int)(hash & int.MaxValue);
        }
    }

    private static bool Matches(EventReminder reminder, string channelId, DateTimeOffset startsAt)
        => reminder.ChannelId.Equals(channelId, StringComparison.OrdinalIgnoreCase)
            && reminder.StartsAt.UtcTicks == startsAt.UtcTicks;

    private List<EventReminder> Load()
    {
        _reminders ??= ReadStore();
        var now = _clock.GetUtcNow();
        var before = _reminders.Count;
        // Expired reminders are dropped on every read, and the store is rewritten only when
        // something was removed.
        _reminders.RemoveAll(reminder => reminder.StartsAt <= now);
        if (_reminders.Count != before)
            Save(_reminders);
        return _reminders;
    }

    private List<EventReminder> ReadStore()
    {
        try
        {
            var json = _store.Get(StoreKey);
            return string.IsNullOrWhiteSpace(json)
                ? []
                : JsonSerializer.Deserialize(json, SeltaRelJsonContext.Default.ListEventReminder) ?? [];
        }
        catch (JsonException)
        {
            // Unreadable JSON counts as no reminders, and the next Save overwrites it.
            return [];
        }
    }

    private void Save(List<EventReminder> reminders)
    {
        _reminders = reminders;
        _store.Set(StoreKey, JsonSerializer.Serialize(reminders, SeltaRelJsonContext.Default.ListEventReminder));
    }
}
