/*
 * Describes one event that SportsCalendar exports to iCalendar or Google Calendar.
 */
namespace SeltaRel.Core.Services;

public sealed record CalendarEntry(
    string Uid,
    string Title,
    string Description,
    string? Location,
    DateTimeOffset StartsAt,
    DateTimeOffset EndsAt);
