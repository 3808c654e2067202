using SeltaRel.Core.Models;

namespace SeltaRel.Core.Services;

/// <summary>
/// Built-in catalogue of the leagues with a standings table, in display order. SportKind uses
/// the sports page keys; EspnPath has the form sport/league-code.
/// </summary>
public static class SportsStandings
{
    public static readonly IReadOnlyList<SportsStandingsLeague> Leagues =
    [
        new("liga-mx", "Liga MX", "soccer", "soccer/mex.1"),
        new("laliga", "LaLiga", "soccer", "soccer/esp.1"),
        new("premier", "Premier League", "soccer", "soccer/eng.1"),
        new("serie-a", "Serie A", "soccer", "soccer/ita.1"),
        new("bundesliga", "Bundesliga", "soccer", "soccer/ger.1"),
        new("champions", "Champions League", "soccer", "soccer/uefa.champions"),
        new("mls", "MLS", "soccer", "soccer/usa.1"),
        new("eredivisie", "Eredivisie", "soccer", "soccer/ned.1"),
        new("primeira-liga", "Primeira Liga", "soccer", "soccer/por.1"),
        new("nba", "NBA", "basketball", "basketball/nba"),
        new("nfl", "NFL", "americanFootball", "football/nfl"),
        new("mlb", "MLB", "baseball", "baseball/mlb"),
        new("nhl", "NHL", "hockey", "hockey/nhl")
    ];
}
