/*
 * Merges panel entries (SportsEventInfo) with SportsEspnGame records into SportsMatch values, then
 * picks which matches to show. Build links each entry to a game through FindGame, sends unlinked
 * entries to IsReplay, and clusters what remains through Group and SameMatch. FromGame and
 * FromPanel build the match records, and Channels builds each match's ordered channel list. The
 * state strings "pre", "in" and "post" come from ResolveEspnState for games and from StateAt for
 * panel groups, both measured against the same now. ForDay and Featured then filter the merged
 * list.
 */
using SeltaRel.Core.Models;

namespace SeltaRel.Core.Services;

/// <summary>Builds merged sports matches and selects the daily matches to show.</summary>
public static class SportsMatchBuilder
{
    /// <summary>Two entries of the same game start at most this far apart.</summary>
    public static readonly TimeSpan MatchWindow = TimeSpan.FromHours(3);

    /// <summary>Links panel entries to ESPN games, groups the remaining entries and keeps replay groups separate.</summary>
    public static IReadOnlyList<SportsMatch> Build(IReadOnlyList<SportsEspnGame> games,
        IReadOnlyList<SportsEventInfo> events, DateTimeOffset now)
    {
        // Holds the entries for each game, keyed by game Id with ordinal comparison, so ids
        // differing only in case stay separate.
        Dictionary<string, List<SportsEventInfo>> linked = new(StringComparer.Ordinal);
        List<SportsEventInfo> unmatched = [];
        List<SportsEventInfo> replays = [];
        foreach (SportsEventInfo item in events)
        {
            // A null result means the entry lacks a team name or no game of its pair fits the time
            // rules; IsReplay then decides between the replay and unmatched lists.
            SportsEspnGame? game = FindGame(games, item, now);
            if (game is null)
            {
                (IsReplay(games, item) ? replays : unmatched).Add(item);
            }
            else
            {
                // The new list is assigned to both the dictionary and items, so the Add below
                // writes into the stored list.
                if (!linked.TryGetValue(game.Id, out List<SportsEventInfo>? items))
                {
                    linked[game.Id] = items = [];
                }

                items.Add(item);
            }
        }

        // Replays are not counted in the capacity, so the list may grow past it.
        List<SportsMatch> result = new(games.Count + unmatched.Count);
        // Every distinct game becomes a match even with no linked entries, and its channel list is
        // then empty; for duplicate Ids the first game wins.
        foreach (SportsEspnGame game in games.DistinctBy(item => item.Id))
        {
            // When the lookup fails, panel stays null and is replaced by an empty list.
            linked.TryGetValue(game.Id, out List<SportsEventInfo>? panel);
            result.Add(FromGame(game, panel ?? [], now));
        }

        // Replays are grouped on their own, so they never merge with live or unmatched entries of
        // the same teams.
        result.AddRange(Group(unmatched, now));
        // The record copy keeps every field of the group and changes only Title and Detail.
        result.AddRange(Group(replays, now).Select(match => match with
        {
            Title = match.Title + " (Repetición)",
            Detail = "Repetición"
        }));
        List<SportsMatch> ordered = [];
        // OrderBy is stable, so matches with equal start and title keep their insertion order
        // (ESPN games first, then panel groups, then replays).
        ordered.AddRange(result.OrderBy(item => item.StartsAt).ThenBy(item => item.Title, StringComparer.CurrentCultureIgnoreCase));
        return ordered;
    }

    /// <summary>Groups panel entries that describe the same match under different channel names.</summary>
    public static IReadOnlyList<SportsMatch> Group(IReadOnlyList<SportsEventInfo> events, DateTimeOffset now)
    {
        // Greedy clustering where entries are sorted by start and each is compared only with the
        // first, earliest member of each group. Example: entries of one pair at 18:00, 20:30 and
        // 22:00 give two groups, because 22:00 is 4 h from 18:00, even though it is 1.5 h from
        // 20:30.
        List<List<SportsEventInfo>> groups = [];
        foreach (SportsEventInfo item in events.OrderBy(entry => entry.StartsAt))
        {
            // When several groups fit, the entry joins the one created first.
            List<SportsEventInfo>? group = groups.FirstOrDefault(candidate => SameMatch(candidate[0], item));
            if (group is null)
            {
                groups.Add([item]);
            }
            else
            {
                group.Add(item);
            }
        }

        List<SportsMatch> result = new();
        // Each group holds at least one entry, which FromPanel needs for group[0].
        result.AddRange(groups.Select(group => FromPanel(group, now)));
        return result;
    }

    /// <summary>Returns matches of the given day: one midnight-to-midnight period in now's timezone; today also keeps earlier matches that are still live.</summary>
    public static IReadOnlyList<SportsMatch> ForDay(IReadOnlyList<SportsMatch> matches, int day, DateTimeOffset now)
    {
        // now.Date is the calendar date in now's own offset; day 0 is today, 1 tomorrow and
        // negative values are past days.
        DateTime target = now.Date.AddDays(day);
        List<SportsMatch> result = new();
        result.AddRange(matches.Where(item =>
        {
            // The start is shifted into now's offset before taking the date. Example: 23:30 UTC
            // seen with now at +02:00 becomes 01:30, so it counts for the next day.
            DateTime local = item.StartsAt.ToOffset(now.Offset).Date;
            // Only today keeps matches dated earlier, and only while IsLive, such as a game that
            // began late yesterday.
            return local == target || (day == 0 && local < target && item.IsLive);
        }));
        return result;
    }

    /// <summary>Most relevant matches for the static home screen (capped at the visible shortcut grid).</summary>
    public static IReadOnlyList<SportsMatch> Featured(IReadOnlyList<SportsMatch> matches, DateTimeOffset now,
        Func<SportsMatch, bool>? isFavorite = null, int max = 6)
    {
        // Without a predicate no match counts as favorite, so ordering falls to popularity.
        isFavorite ??= _ => false;
        DateTimeOffset horizon = now.AddHours(12);
        // Tiers in order: live with signal, pre within 12 h with signal, live without signal from
        // espn, pre within 12 h without signal from espn, pre beyond 12 h, then finished with the
        // latest first. Live or soon matches without a signal appear only when Source is "espn".
        IEnumerable<SportsMatch> selected = Ranked(matches.Where(item => item.IsLive && item.HasSignal), isFavorite)
            .Concat(Ranked(matches.Where(item => item.State == "pre" && item.HasSignal && item.StartsAt <= horizon),
                isFavorite))
            .Concat(Ranked(matches.Where(item => item.IsLive && !item.HasSignal && item.Source == "espn"), isFavorite))
            .Concat(Ranked(matches.Where(item => item.State == "pre" && item.StartsAt <= horizon && !item.HasSignal && item.Source == "espn"),
                isFavorite))
            .Concat(Ranked(matches.Where(item => item.State == "pre" && item.StartsAt > horizon), isFavorite))
            .Concat(Ranked(matches.Where(item => item.IsFinished), isFavorite, latestFirst: true));
        List<SportsMatch> result = new();
        // DistinctBy runs before Take, so a match hit by several tiers keeps its earliest slot and
        // uses only one of the max places.
        result.AddRange(selected.DistinctBy(item => item.Id).Take(max));
        return result;
    }

    /// <summary>Converts a merged match into the channel format used by the category screen.</summary>
    public static SportsEventInfo ToEventInfo(SportsMatch match)
    {
        ArgumentNullException.ThrowIfNull(match);
        // Takes the first channel, which for lists built by Channels is the best by language and
        // quality.
        SportsMatchChannel? channel = match.Channels.Count > 0 ? match.Channels[0] : null;
        // Without a channel, the match Id serves as channel id and the name is empty.
        return new SportsEventInfo(channel?.ChannelId ?? match.Id, channel?.ChannelName ?? string.Empty,
            channel?.ChannelNumber, channel?.Category, match.Title, null, match.StartsAt, match.EndsAt, match.League,
            match.HomeTeam, match.AwayTeam, match.HomeScore, match.AwayScore, match.HomeTeamLogo, match.AwayTeamLogo,
            match.PosterUrl, match.PosterUrl, match.IsLive, match.SportKind, null, false);
    }

    /// <summary>State of an entry without a confirmed source, derived from its time window.</summary>
    public static string StateAt(DateTimeOffset start, DateTimeOffset end, DateTimeOffset now)
    {
        // The window is half-open: now equal to start gives "in", and now equal to end gives
        // "post".
        return now < start ? "pre" : now < end ? "in" : "post";
    }

    /// <summary>Typical full duration of a match of the given sport, used when a window is unknown.</summary>
    public static TimeSpan DefaultDuration(string sportKind)
    {
        // Any other or unknown sport kind gets 2 hours.
        return sportKind switch
        {
            "basketball" or "hockey" => TimeSpan.FromHours(2.5),
            "baseball" => TimeSpan.FromHours(3),
            "americanFootball" => TimeSpan.FromHours(3.5),
            _ => TimeSpan.FromHours(2)
        };
    }

    /// <summary>A replay entry names two teams that are presently playing other opponents.</summary>
    private static bool IsReplay(IReadOnlyList<SportsEspnGame> games, SportsEventInfo item)
    {
        // Both team names are required, and a category containing "evento" in any case never
        // counts as a replay; a null category passes.
        if (string.IsNullOrWhiteSpace(item.HomeTeam) || string.IsNullOrWhiteSpace(item.AwayTeam) ||
            (item.Category?.Contains("evento", StringComparison.OrdinalIgnoreCase) ?? false))
        {
            return false;
        }

        string home = SportsTeamNames.Normalize(item.HomeTeam);
        string away = SportsTeamNames.Normalize(item.AwayTeam);
        // Names that normalize to empty cannot be matched, so the entry is not a replay.
        if (home.Length == 0 || away.Length == 0)
        {
            return false;
        }

        // If any game has this exact pair, the entry belongs to that fixture (it only missed the
        // time rules) and goes to the unmatched list.
        foreach (IGrouping<string, SportsEspnGame> league in games.GroupBy(game => game.LeagueKey))
        {
            if (league.Any(game => SportsTeamNames.SamePair(item.HomeTeam, item.AwayTeam, game.HomeTeam, game.AwayTeam)))
            {
                return false;
            }
        }

        // A replay needs one league where some game matches the home team and some game matches
        // the away team; game start times play no part here.
        return games.GroupBy(game => game.LeagueKey)
            .Any(league => league.Any(game => Match(home, game)) && league.Any(game => Match(away, game)));
    }

    /// <summary>Finds an ESPN game for an entry by team pair: for guessed start times the live, next or latest game in a wide range, otherwise the closest within the match window.</summary>
    private static SportsEspnGame? FindGame(IReadOnlyList<SportsEspnGame> games, SportsEventInfo item, DateTimeOffset now)
    {
        // Linking works only on team pairs, so entries missing a team never link.
        if (string.IsNullOrWhiteSpace(item.HomeTeam) || string.IsNullOrWhiteSpace(item.AwayTeam))
        {
            return null;
        }

        // A guessed start is not trusted, so the search spans 30 h before to 36 h after now
        // instead of the entry's own time.
        if (item.StartIsGuess)
        {
            List<SportsEspnGame> candidates = games.Where(game => game.StartsAt >= now.AddHours(-30) &&
                game.StartsAt <= now.AddHours(36) && SportsTeamNames.SamePair(item.HomeTeam, item.AwayTeam, game.HomeTeam, game.AwayTeam)).ToList();
            // The raw State is used: the first "in" game in list order, else the earliest game not
            // in "post", else the most recent one.
            return candidates.FirstOrDefault(game => game.State == "in") ??
                candidates.Where(game => game.State != "post").OrderBy(game => game.StartsAt).FirstOrDefault() ??
                candidates.OrderByDescending(game => game.StartsAt).FirstOrDefault();
        }

        // Otherwise the closest start within 3 h wins. Example: entry at 20:00 with games of its
        // pair at 18:30 and 22:00 gives diffs of 1.5 h and 2 h, so 18:30; on a tie the earlier
        // listed game wins.
        return games.Where(game => (game.StartsAt - item.StartsAt).Duration() <= MatchWindow &&
                SportsTeamNames.SamePair(item.HomeTeam, item.AwayTeam, game.HomeTeam, game.AwayTeam))
            .OrderBy(game => (game.StartsAt - item.StartsAt).Duration()).FirstOrDefault();
    }

    /// <summary>Whether two panel entries describe the same match closely enough to be grouped.</summary>
    private static bool SameMatch(SportsEventInfo first, SportsEventInfo second)
    {
        // The 3 h window applies to both the team test and the title test.
        if ((first.StartsAt - second.StartsAt).Duration() > MatchWindow)
        {
            return false;
        }

        // When both entries carry both teams, the team pair alone decides, and titles are ignored.
        if (!string.IsNullOrWhiteSpace(first.HomeTeam) && !string.IsNullOrWhiteSpace(first.AwayTeam) &&
            !string.IsNullOrWhiteSpace(second.HomeTeam) && !string.IsNullOrWhiteSpace(second.AwayTeam))
        {
            return SportsTeamNames.SamePair(first.HomeTeam, first.AwayTeam, second.HomeTeam, second.AwayTeam);
        }

        // Entries lacking teams need a tighter 30-minute gap plus equal normalized titles.
        return (first.StartsAt - second.StartsAt).Duration() <= TimeSpan.FromMinutes(30) &&
            string.Equals(SportsTeamNames.Normalize(first.Title), SportsTeamNames.Normalize(second.Title), StringComparison.Ordinal);
    }

    /// <summary>Longest play time before a game still reported as live is considered finished.</summary>
    public static TimeSpan MaxLiveDuration(string sportKind)
    {
        // Measured from the game start in ResolveEspnState; other kinds get 3.5 hours.
        return sportKind switch
        {
            "tennis" or "racing" or "golf" => TimeSpan.FromHours(9),
            "basketball" or "hockey" => TimeSpan.FromHours(4),
            "baseball" => TimeSpan.FromHours(5),
            "americanFootball" => TimeSpan.FromHours(5.5),
            _ => TimeSpan.FromHours(3.5)
        };
    }

    /// <summary>Whether a detail text says the game is paused rather than over.</summary>
    private static bool IsPausedDetail(string? detail)
    {
        // Blank or null detail counts as not paused; otherwise any listed stem found anywhere in
        // the text, ignoring case, counts.
        return !string.IsNullOrWhiteSpace(detail) && (detail.Contains("delay", StringComparison.OrdinalIgnoreCase) ||
            detail.Contains("suspend", StringComparison.OrdinalIgnoreCase) || detail.Contains("rain", StringComparison.OrdinalIgnoreCase) ||
            detail.Contains("weather", StringComparison.OrdinalIgnoreCase) || detail.Contains("postpon", StringComparison.OrdinalIgnoreCase) ||
            detail.Contains("aplaz", StringComparison.OrdinalIgnoreCase) || detail.Contains("suspend", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Resolves the lifecycle state of a game: "in" games far past their longest plausible play time become "post" (ESPN keeps stale in-play data), paused games keep a longer window.
    /// </summary>
    public static string ResolveEspnState(SportsEspnGame game, DateTimeOffset end, DateTimeOffset now)
    {
        // State strings other than the three known ones fall back to the time window.
        if (game.State is not ("pre" or "in" or "post"))
        {
            return StateAt(game.StartsAt, end, now);
        }

        // Only "in" is corrected; "pre" and "post" are returned as reported.
        if (game.State == "in")
        {
            TimeSpan grace = MaxLiveDuration(game.SportKind);
            if (IsPausedDetail(game.Detail))
            {
                grace += TimeSpan.FromHours(3);
            }

            // Example: a default-kind game started 4 h ago gives 4 > 3.5, so "post"; with "delay"
            // in its detail the grace is 6.5 h and it stays "in".
            if (now - game.StartsAt > grace)
            {
                return "post";
            }
        }

        return game.State;
    }

    /// <summary>Whether a normalized team name matches either side of a game.</summary>
    internal static bool Match(string team, SportsEspnGame game)
    {
        // The caller passes team already normalized; only the game's names are normalized here.
        return SportsTeamNames.Match(team, SportsTeamNames.Normalize(game.HomeTeam)) || SportsTeamNames.Match(team, SportsTeamNames.Normalize(game.AwayTeam));
    }

    /// <summary>Merged match built from an ESPN game and every panel entry linked to it.</summary>
    private static SportsMatch FromGame(SportsEspnGame game, IReadOnlyList<SportsEventInfo> linked, DateTimeOffset now)
    {
        // Entries with guessed starts give no end time but still add channels and images below.
        List<SportsEventInfo> timed = linked.Where(item => !item.StartIsGuess).ToList();
        // The end is the latest end among timed entries, or start plus the sport's default
        // duration.
        DateTimeOffset end = timed.Count > 0 ? timed.Max(item => item.EndsAt) : game.StartsAt + DefaultDuration(game.SportKind);
        // Timed entries that end at or before the game start would give an empty window, so the
        // default is used instead.
        if (end <= game.StartsAt)
        {
            end = game.StartsAt + DefaultDuration(game.SportKind);
        }

        // The "espn-" prefix keeps these Ids apart from panel Ids starting with "p-"; game logos
        // take precedence over panel logos, and the poster comes only from panel entries.
        return new SportsMatch("espn-" + game.Id, game.HomeTeam + " vs " + game.AwayTeam, game.LeagueName,
            game.SportKind, game.StartsAt, end, ResolveEspnState(game, end, now), game.Detail,
            game.HomeTeam, game.AwayTeam,
            game.HomeTeamLogo ?? linked.Select(item => item.HomeTeamLogo).FirstOrDefault(IsSet),
            game.AwayTeamLogo ?? linked.Select(item => item.AwayTeamLogo).FirstOrDefault(IsSet),
            game.HomeScore, game.AwayScore, linked.Select(item => item.PosterUrl).FirstOrDefault(IsSet), Channels(linked), "espn",
            Popularity: null, LeagueKey: game.LeagueKey);
    }

    /// <summary>Match built from panel entries that have no ESPN game.</summary>
    private static SportsMatch FromPanel(IReadOnlyList<SportsEventInfo> group, DateTimeOffset now)
    {
        // Group sorts entries by start, so first is the earliest entry and supplies title, teams,
        // sport and Id.
        SportsEventInfo first = group[0];
        // The window spans all entries, from the earliest start to the latest end.
        DateTimeOffset start = group.Min(item => item.StartsAt);
        DateTimeOffset end = group.Max(item => item.EndsAt);
        if (end <= start)
        {
            end = start + DefaultDuration(first.SportKind);
        }

        // Scores and images take the first entry that has a value, in group order.
        return new SportsMatch($"p-{first.ChannelId}-{first.StartsAt.ToUnixTimeSeconds()}", first.Title,
            group.Select(item => item.League).FirstOrDefault(IsSet), first.SportKind, start, end, StateAt(start, end, now),
            null, first.HomeTeam, first.AwayTeam,
            group.Select(item => item.HomeTeamLogo).FirstOrDefault(IsSet),
            group.Select(item => item.AwayTeamLogo).FirstOrDefault(IsSet),
            group.Select(item => item.HomeScore).FirstOrDefault(score => score.HasValue),
            group.Select(item => item.AwayScore).FirstOrDefault(score => score.HasValue),
            group.Select(item => item.PosterUrl).FirstOrDefault(IsSet), Channels(group), "panel");
    }

    /// <summary>Channel list of a match: one entry per distinct channel name, ordered by language, then quality, then name.</summary>
    private static IReadOnlyList<SportsMatchChannel> Channels(IEnumerable<SportsEventInfo> events)
    {
        // One entry per channel name, trimmed and ignoring case, falling back to ChannelId when
        // the name is blank; the first occurrence is kept. The list is ordered ES, EN, PT, then
        // other languages, then by QualityRank, then by name.
        List<(SportsEventInfo Item, SportsEventName? Parsed, string Quality, string? Language)> ordered = events
            .DistinctBy(item => string.IsNullOrWhiteSpace(item.ChannelName) ? item.ChannelId : item.ChannelName.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(item => (Item: item, Parsed: SportsEventNames.Parse(item.ChannelName), Quality: SportsEventNames.Parse(item.ChannelName)?.Quality ?? SportsEventNames.QualityOfName(item.ChannelName), Language: item.Language ?? SportsEventNames.Parse(item.ChannelName)?.Language))
            .OrderBy(entry => entry.Language == "ES" ? 0 : entry.Language == "EN" ? 1 : entry.Language == "PT" ? 2 : 3)
            .ThenBy(entry => QualityRank(entry.Quality)).ThenBy(entry => entry.Item.ChannelName, StringComparer.CurrentCultureIgnoreCase).ToList();
        // Numbers the parsed channels that have no signal name, in final order, as Señal 1, Señal
        // 2 and so on; unparsed channels keep their raw name.
        int signal = 0;
        List<SportsMatchChannel> channels = new(ordered.Count);
        foreach ((SportsEventInfo item, SportsEventName? parsed, string? quality, string? language) in ordered)
        {
            string label = parsed is null ? item.ChannelName : !string.IsNullOrWhiteSpace(parsed.Signal) ? parsed.Signal : $"Señal {++signal}";
            channels.Add(new SportsMatchChannel(item.ChannelId, item.ChannelName, item.ChannelNumber, item.Category,
                item.StartsAt, item.EndsAt, language, label, quality));
        }

        return channels;
    }

    /// <summary>
    /// Exact, case-sensitive labels; a null quality ranks ahead of any unrecognized label.
    /// </summary>
    private static int QualityRank(string? quality)
    {
        return quality switch
        {
            "4K" or "UHD" => 0,
            "FHD" or "1080P" => 1,
            "HD" or "720P" => 2,
            null => 3,
            _ => 4
        };
    }

    /// <summary>
    /// Without latestFirst, ties after favorite and popularity (null as 0) go to more channels,
    /// then the earlier start.
    /// </summary>
    private static IEnumerable<SportsMatch> Ranked(IEnumerable<SportsMatch> group, Func<SportsMatch, bool> isFavorite,
        bool latestFirst = false)
    {
        // Favorites always lead their group; among them (and otherwise) popularity decides.
        if (!latestFirst)
        {
            return group.OrderByDescending(isFavorite).ThenByDescending(item => item.Popularity ?? 0)
                .ThenByDescending(item => item.Channels.Count).ThenBy(item => item.StartsAt);
        }

        // Finished matches skip popularity and channel count: favorites first, then the most
        // recent start.
        return group.OrderByDescending(isFavorite).ThenByDescending(item => item.StartsAt);
    }

    /// <summary>
    /// Used with FirstOrDefault to pick the first non-blank string among entries.
    /// </summary>
    private static bool IsSet(string? value)
    {
        return !string.IsNullOrWhiteSpace(value);
    }
}
