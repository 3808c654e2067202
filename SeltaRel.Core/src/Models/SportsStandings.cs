namespace SeltaRel.Core.Models;

/// <summary>A league with a standings table. EspnPath has the form sport/league-code.</summary>
public sealed record SportsStandingsLeague(string Key, string Name, string SportKind, string EspnPath = "");

/// <summary>
/// One team line of a standings table. Soccer tables fill Played, Ties, Difference and Points;
/// other sports fill WinPercent, GamesBehind and Streak.
/// </summary>
public sealed record SportsStandingsRow(
    int Rank,
    string Team,
    string? Abbreviation = null,
    string? LogoUrl = null,
    int? Played = null,
    int? Wins = null,
    int? Ties = null,
    int? Losses = null,
    int? Difference = null,
    int? Points = null,
    string? WinPercent = null,
    string? GamesBehind = null,
    string? Streak = null);
