/*
 * Picks EPG programs from a catalog that overlap the calendar day of now, from midnight to
 * midnight in now's offset. AllEventsForDay lists every overlapping program, while EventsForDay
 * keeps one program per channel. Both sort by start time and cap the result at maxItems, with a
 * negative cap treated as zero.
 */
using SeltaRel.Core.Models;

namespace SeltaRel.Core.Services;

public sealed record ScheduledEvent(LiveChannel Channel, EpgProgram Program);

public static class EventSchedule
{
    public static IReadOnlyList<ScheduledEvent> AllEventsForDay(LiveCatalog catalog, DateTimeOffset now, int maxItems = 200)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        // For now at 21:30 at +02:00, the window runs from 00:00 to the next 00:00 at +02:00. A
        // program from 23:00 the day before until 01:00 still overlaps and is kept.
        var dayStart = new DateTimeOffset(now.Date, now.Offset);
        var dayEnd = dayStart.AddDays(1);
        return catalog.Channels.SelectMany(channel => channel.Programs
                .Where(program => program.StartsAt is { } start && program.EndsAt is { } end && end > start && start < dayEnd && end > dayStart)
                .Select(program => new ScheduledEvent(channel, program)))
            .OrderBy(entry => entry.Program.StartsAt)
            .Take(Math.Max(0, maxItems))
            .ToArray();
    }

    public static IReadOnlyList<ScheduledEvent> EventsForDay(LiveCatalog catalog, DateTimeOffset now, int maxItems = 24)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        var dayStart = new DateTimeOffset(now.Date, now.Offset);
        var dayEnd = dayStart.AddDays(1);
        return catalog.Channels.Select(channel =>
            {
                var programs = channel.Programs
                    .Where(program => program.StartsAt is { } start && program.EndsAt is { } end && end > start && start < dayEnd && end > dayStart)
                    .OrderBy(program => program.StartsAt)
                    .ToArray();
                // A channel shows its program live at now, else its next one to start, else its
                // earliest one, even if that has ended.
                var selected = programs.FirstOrDefault(program => program.IsLiveAt(now))
                    ?? programs.FirstOrDefault(program => program.StartsAt >= now)
                    ?? programs.FirstOrDefault();
                // A channel with no program that day gives null here and is dropped by the filter
                // below.
                return new ScheduledEvent(channel, selected!);
            })
            .Where(entry => entry.Program is not null)
            .OrderBy(entry => entry.Program.StartsAt)
            .Take(Math.Max(0, maxItems))
            .ToArray();
    }
}
