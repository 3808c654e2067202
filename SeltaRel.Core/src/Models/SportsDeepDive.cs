using System.Collections.Generic;

namespace SeltaRel.Core.Models;

/// <summary>One line of the match timeline: a goal, card, or substitution.</summary>
public sealed record SportsKeyEvent(string Minute, string Kind, string Side, string Player);

/// <summary>One player on a team sheet.</summary>
public sealed record SportsLineupPlayer(string Name, string Number, string Position, bool SubbedIn = false);

/// <summary>A team's starting lineup and bench, with its formation.</summary>
public sealed record SportsLineup(
    string Formation,
    IReadOnlyList<SportsLineupPlayer> Starters,
    IReadOnlyList<SportsLineupPlayer> Bench);

/// <summary>One result in a side's recent run of form.</summary>
public sealed record SportsFormGame(string Result, string Score, string Opponent, bool AtHome);

/// <summary>One line of the team leaders table.</summary>
public sealed record SportsLeaderLine(
    string Category,
    string HomePlayer,
    string HomeValue,
    string AwayPlayer,
    string AwayValue);
