// Stand-in for the sync/account server: the sports agenda, match details and standings, worked out
// from the matches and team records in the data file, the requester's time zone and the clock.
using System.Globalization;

namespace SyncServer;

public static class SportsEndpoints
{
    public static void Map(WebApplication app)
    {
        // Events on channels for today (and the next days when days > 1), in the requester's zone.
        app.MapGet("/api/sports/events", (HttpContext context, ServerState state) =>
        {
            var offset = Api.ParseOffset(context.Request.Query["timezoneOffset"]);
            var days = int.TryParse(context.Request.Query["days"], out var d) ? Math.Clamp(d, 1, 7) : 1;
            lock (state.Gate)
            {
                if (!Api.TryAuthenticate(context, state, out _)) return Api.Unauthorized();
                var now = state.Now;
                var events = Placed(state.Data, offset, now)
                    .Where(item => item.Day >= 0 && item.Day < days)
                    .SelectMany(item => item.Match.Channels.Select(channel => EventDto(state.Data, item, channel, now)))
                    .ToArray();
                return Results.Json(events);
            }
        });

        // Matches of one day (-1 yesterday, 0 today, 1 tomorrow, …) in the requester's zone.
        app.MapGet("/api/sports/agenda", (HttpContext context, ServerState state) =>
        {
            var offset = Api.ParseOffset(context.Request.Query["timezoneOffset"]);
            var day = int.TryParse(context.Request.Query["day"], out var value) ? value : 0;
            lock (state.Gate)
            {
                if (!Api.TryAuthenticate(context, state, out _)) return Api.Unauthorized();
                var now = state.Now;
                var matches = Placed(state.Data, offset, now)
                    .Where(item => item.Day == day)
                    .Select(item => MatchDto(state.Data, item, now, offset))
                    .ToArray();
                return Results.Json(matches);
            }
        });

        app.MapGet("/api/sports/match/{matchId}/detail", (string matchId, HttpContext context, ServerState state) =>
        {
            var league = context.Request.Query["league"].ToString();
            lock (state.Gate)
            {
                if (!Api.TryAuthenticate(context, state, out _)) return Api.Unauthorized();
                var match = state.Data.Sports.Matches.FirstOrDefault(item =>
                    ("espn-" + item.Id).Equals(matchId, StringComparison.OrdinalIgnoreCase)
                    && (league.Length == 0 || item.LeagueKey.Equals(league, StringComparison.OrdinalIgnoreCase)));
                if (match?.Detail is not { } detail)
                    return Api.Error(404, "match_not_found", "No hay ficha de ese partido.");
                var now = state.Now;
                if (Placed(state.Data, TimeSpan.Zero, now).FirstOrDefault(item => item.Match == match) is not { } placed)
                    return Api.Error(404, "match_not_found", "No hay ficha de ese partido.");
                return Results.Json(new
                {
                    matchId = match.Id,
                    state = State(placed, now),
                    venue = detail.Venue,
                    attendance = detail.Attendance,
                    stats = detail.Stats,
                    events = detail.Events,
                    homeLineup = detail.HomeLineup,
                    awayLineup = detail.AwayLineup,
                    homeForm = detail.HomeForm,
                    awayForm = detail.AwayForm,
                    leaders = detail.Leaders
                });
            }
        });

        // Without a query: the leagues that have a table. With league (key) or eventLeague (name): that table.
        app.MapGet("/api/sports/standings", (HttpContext context, ServerState state) =>
        {
            var key = context.Request.Query["league"].ToString();
            var name = context.Request.Query["eventLeague"].ToString();
            lock (state.Gate)
            {
                if (!Api.TryAuthenticate(context, state, out _)) return Api.Unauthorized();
                var sports = state.Data.Sports;
                if (key.Length == 0 && name.Length == 0)
                {
                    var leagues = sports.Leagues
                        .Where(league => sports.Standings.Any(table => table.League.Equals(league.Key, StringComparison.OrdinalIgnoreCase)))
                        .Select(league => new { key = league.Key, name = league.Name, sportKind = league.SportKind, espnPath = league.EspnPath })
                        .ToArray();
                    return Results.Json(new { leagues });
                }
                var found = key.Length > 0
                    ? sports.Leagues.FirstOrDefault(league => league.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
                    : sports.Leagues.FirstOrDefault(league => league.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                var standings = found is null ? null
                    : sports.Standings.FirstOrDefault(table => table.League.Equals(found.Key, StringComparison.OrdinalIgnoreCase));
                if (found is null || standings is null)
                    return Api.Error(404, "standings_not_found", "No hay clasificación de esa liga.");
                return Results.Json(new
                {
                    league = found.Key,
                    name = found.Name,
                    season = standings.Season,
                    sportKind = found.SportKind,
                    groups = standings.Groups.Select(group => new { name = group.Name, rows = Rows(found.SportKind, group.Teams) }).ToArray(),
                    updatedAt = state.Data.UpdatedAt
                });
            }
        });
    }

    private sealed record PlacedMatch(MatchData Match, DateTimeOffset StartsAt, DateTimeOffset EndsAt, int Day);

    /// <summary>
    /// Places every match in time: at its StartsAt, or on its Day (from today) at its Time, both
    /// read in the data file's zone (sports.utcOffset). Day is then counted from the requester's
    /// today in the requester's zone.
    /// </summary>
    private static IEnumerable<PlacedMatch> Placed(DataFile data, TimeSpan offset, DateTimeOffset now)
    {
        var dataOffset = Api.ParseOffset(data.Sports.UtcOffset);
        var dataToday = now.ToOffset(dataOffset).Date;
        var today = now.ToOffset(offset).Date;
        foreach (var match in data.Sports.Matches)
        {
            DateTimeOffset startsAt;
            if (match.StartsAt is { } fixedStart)
                startsAt = fixedStart;
            else if (TimeSpan.TryParseExact(match.Time ?? "00:00", @"hh\:mm", CultureInfo.InvariantCulture, out var time))
                startsAt = new DateTimeOffset(dataToday.AddDays(match.Day) + time, dataOffset);
            else
                continue;
            var day = (int)(startsAt.ToOffset(offset).Date - today).TotalDays;
            yield return new PlacedMatch(match, startsAt, startsAt.AddMinutes(Math.Max(1, match.DurationMinutes)), day);
        }
    }

    private static string State(PlacedMatch item, DateTimeOffset now)
        => now < item.StartsAt ? "pre" : now < item.EndsAt ? "in" : "post";

    private static LeagueData? League(DataFile data, MatchData match)
        => data.Sports.Leagues.FirstOrDefault(league => league.Key.Equals(match.LeagueKey, StringComparison.OrdinalIgnoreCase));

    private static string Title(MatchData match)
        => string.IsNullOrWhiteSpace(match.Title) ? $"{match.HomeTeam} vs {match.AwayTeam}" : match.Title;

    private static object MatchDto(DataFile data, PlacedMatch item, DateTimeOffset now, TimeSpan offset)
    {
        var match = item.Match;
        var state = State(item, now);
        var league = League(data, match);
        var started = state != "pre";
        var minute = (int)(now - item.StartsAt).TotalMinutes;
        return new
        {
            // The client finds a match by id only in its own forms: "espn-" + game id, or "p-" for panel matches.
            id = (match.Source == "espn" ? "espn-" : "p-") + match.Id,
            title = Title(match),
            league = league?.Name ?? match.LeagueKey,
            sportKind = league?.SportKind ?? "soccer",
            startsAt = item.StartsAt,
            endsAt = item.EndsAt,
            state,
            detail = state switch
            {
                "pre" => item.StartsAt.ToOffset(offset).ToString("HH:mm", CultureInfo.InvariantCulture),
                "in" => $"En juego · {minute}'",
                _ => "Final"
            },
            homeTeam = match.HomeTeam,
            awayTeam = match.AwayTeam,
            homeTeamLogo = match.HomeTeamLogo ?? string.Empty,
            awayTeamLogo = match.AwayTeamLogo ?? string.Empty,
            homeScore = started ? match.HomeScore : null,
            awayScore = started ? match.AwayScore : null,
            posterUrl = match.PosterUrl ?? string.Empty,
            channels = match.Channels.Select(channel => new
            {
                channelId = channel.ChannelId,
                channelName = channel.ChannelName,
                channelNumber = channel.ChannelNumber,
                category = channel.Category,
                startsAt = item.StartsAt,
                endsAt = item.EndsAt,
                language = channel.Language,
                signal = channel.Signal,
                quality = channel.Quality
            }).ToArray(),
            source = match.Source,
            popularity = match.Popularity,
            leagueKey = match.Source == "espn" ? match.LeagueKey : null
        };
    }

    private static object EventDto(DataFile data, PlacedMatch item, ChannelData channel, DateTimeOffset now)
    {
        var match = item.Match;
        var league = League(data, match);
        var started = now >= item.StartsAt;
        return new
        {
            channelId = channel.ChannelId,
            channelName = channel.ChannelName,
            channelNumber = channel.ChannelNumber,
            category = channel.Category,
            title = Title(match),
            description = league?.Name,
            startsAt = item.StartsAt,
            endsAt = item.EndsAt,
            league = league?.Name ?? match.LeagueKey,
            homeTeam = match.HomeTeam,
            awayTeam = match.AwayTeam,
            homeScore = started ? match.HomeScore : null,
            awayScore = started ? match.AwayScore : null,
            homeTeamLogo = match.HomeTeamLogo,
            awayTeamLogo = match.AwayTeamLogo,
            posterUrl = match.PosterUrl,
            backdropUrl = (string?)null,
            isLive = State(item, now) == "in",
            sportKind = league?.SportKind,
            language = channel.Language,
            startIsGuess = false
        };
    }

    /// <summary>
    /// Soccer tables rank by points (3 a win, 1 a draw), then goal difference and goals scored;
    /// other sports by win percentage, with games behind the leader.
    /// </summary>
    private static object[] Rows(string sportKind, List<StandingsTeamData> teams)
    {
        if (sportKind.Equals("soccer", StringComparison.OrdinalIgnoreCase))
        {
            return teams
                .OrderByDescending(team => team.Wins * 3 + team.Ties)
                .ThenByDescending(team => team.GoalsFor - team.GoalsAgainst)
                .ThenByDescending(team => team.GoalsFor)
                .ThenBy(team => team.Team, StringComparer.OrdinalIgnoreCase)
                .Select((team, index) => (object)new
                {
                    rank = index + 1,
                    team = team.Team,
                    abbreviation = team.Abbreviation,
                    logoUrl = team.LogoUrl,
                    played = team.Wins + team.Ties + team.Losses,
                    wins = team.Wins,
                    ties = team.Ties,
                    losses = team.Losses,
                    difference = team.GoalsFor - team.GoalsAgainst,
                    points = team.Wins * 3 + team.Ties,
                    streak = team.Streak
                })
                .ToArray();
        }

        static double Percent(StandingsTeamData team) => team.Wins + team.Losses == 0 ? 0 : (double)team.Wins / (team.Wins + team.Losses);
        var ordered = teams.OrderByDescending(Percent).ThenByDescending(team => team.Wins)
            .ThenBy(team => team.Team, StringComparer.OrdinalIgnoreCase).ToArray();
        var leader = ordered.FirstOrDefault();
        return ordered.Select((team, index) =>
        {
            var behind = leader is null ? 0 : ((leader.Wins - team.Wins) + (team.Losses - leader.Losses)) / 2.0;
            return (object)new
            {
                rank = index + 1,
                team = team.Team,
                abbreviation = team.Abbreviation,
                logoUrl = team.LogoUrl,
                played = team.Wins + team.Losses,
                wins = team.Wins,
                losses = team.Losses,
                winPercent = Percent(team).ToString(".000", CultureInfo.InvariantCulture),
                gamesBehind = behind <= 0 ? "-" : behind.ToString("0.#", CultureInfo.InvariantCulture),
                streak = team.Streak
            };
        }).ToArray();
    }
}
