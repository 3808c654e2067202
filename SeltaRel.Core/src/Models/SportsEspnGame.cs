namespace SeltaRel.Core.Models;

/// <summary>
/// One game entry from ESPN's public API (<c>merge:espn:fetch</c>'s payload
/// unit, flattened by <c>packs/merge/lua/sports_espn.lua</c>). The canonical
/// Id is <c>{leagueKey}-{Id}</c> — identical to the panel (now.com)
/// collector's, so both sources merge into one card.
/// </summary>
public sealed record SportsEspnGame(
    string Id,
    string LeagueKey,
    string LeagueName,
    string SportKind,
    DateTimeOffset StartsAt,
    string HomeTeam,
    string AwayTeam,
    string HomeTeamLogo,
    string AwayTeamLogo,
    string State,
    string Detail,
    int? HomeScore,
    int? AwayScore);
