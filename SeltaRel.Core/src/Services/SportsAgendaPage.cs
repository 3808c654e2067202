/*
 * Records that hold sports event and match lists with their update time and a staleness flag. The
 * agenda filters its events by calendar day in the caller's offset.
 */
namespace SeltaRel.Core.Services;

public sealed record SportsAgenda(
    IReadOnlyList<SeltaRel.Core.Models.SportsEventInfo> Events,
    DateTimeOffset UpdatedAt,
    bool IsStale)
{
    public static SportsAgenda Empty(DateTimeOffset now) => new([], now, false);

    public IReadOnlyList<SeltaRel.Core.Models.SportsEventInfo> For(SportsAgendaDay day, DateTimeOffset now)
    {
        var today = now.Date;
        // Tomorrow keeps only the next calendar day. Any other choice keeps every event dated
        // today or earlier, so events from past days stay in the list.
        return day == SportsAgendaDay.Tomorrow
            ? [.. Events.Where(item => item.StartsAt.ToOffset(now.Offset).Date == today.AddDays(1))]
            : [.. Events.Where(item => item.StartsAt.ToOffset(now.Offset).Date <= today)];
    }
}

public sealed record SportsMatchDay(
    int Day,
    IReadOnlyList<SeltaRel.Core.Models.SportsMatch> Matches,
    DateTimeOffset UpdatedAt,
    bool IsStale);
