/*
 * Immutable records hold one match's detail (stats, events, lineups, recent form, leaders) and
 * league standings split into named groups of rows. The detail record derives flags that tell
 * callers whether lineup or form data is present.
 */
namespace SeltaRel.Core.Models;

public sealed record SportsMatchDetail(
    string MatchId,
    string State,
    string Venue,
    int? Attendance,
    IReadOnlyList<SportsStatLine> Stats,
    IReadOnlyList<SportsKeyEvent> Events,
    SportsLineup? HomeLineup,
    SportsLineup? AwayLineup,
    IReadOnlyList<SportsFormGame> HomeForm,
    IReadOnlyList<SportsFormGame> AwayForm,
    IReadOnlyList<SportsLeaderLine> Leaders)
{
    /// <summary>是否拿到了有效阵容。</summary>
    public bool HasLineups
    {
        get
        {
            var lineups = new List<SportsLineup?> { HomeLineup, AwayLineup };
            foreach (var side in lineups)
            {
                // A null side or null Starters fails the pattern and is skipped. For example, a
                // null home lineup and an away lineup with 11 starters still returns true.
                if (side?.Starters is { Count: > 0 }) return true;
            }
            return false;
        }
    }

    /// <summary>是否有近况。</summary>
    public bool HasForm => HomeForm.Count > 0 || AwayForm.Count > 0;
}

public sealed record SportsStandingsInfo(
    string League,
    string Name,
    string Season,
    string SportKind,
    IReadOnlyList<SportsStandingsGroup> Groups,
    DateTimeOffset UpdatedAt);

public sealed record SportsStandingsGroup(
    string Name,
    IReadOnlyList<SportsStandingsRow> Rows);
