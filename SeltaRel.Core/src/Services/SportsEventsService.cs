/*
 * Supplies the sports agenda, per-day match lists and match details, preferring the remote sync
 * client and falling back to the local live catalog. Remote reads happen only when the client is
 * configured and holds an access token. Each successful result is cached per day under one shared
 * lock. On a failure other than cancellation, a cached copy from the same calendar date is
 * returned, re-evaluated against the current time and flagged stale. Otherwise events are built
 * from the catalog's schedule: filtered to sports, deduplicated and converted. The agenda can also
 * be turned back into a channel catalog.
 */
using SeltaRel.Core.Models;
using Microsoft.Extensions.Logging;

namespace SeltaRel.Core.Services;

public sealed class SportsEventsService(
    SyncApiClient sync,
    CatalogService catalog,
    TimezoneService timezone,
    ILogger<SportsEventsService> logger)
{
    /// <summary>
    /// Last successful agenda keyed by day count (1 or 2); read and written only under
    /// _lastGoodLock.
    /// </summary>
    private readonly Dictionary<int, SportsAgenda> _lastGood = new();
    private readonly Lock _lastGoodLock = new();
    /// <summary>
    /// Last successful match day keyed by the clamped day (-1, 0 or 1), guarded by the same lock as
    /// _lastGood.
    /// </summary>
    private readonly Dictionary<int, SportsMatchDay> _lastMatches = new();

    public async Task<IReadOnlyList<SportsEventInfo>> GetSportsEventsAsync(CancellationToken ct = default) =>
        (await GetAgendaAsync(false, ct)).Events;

    public async Task<SportsAgenda> GetAgendaAsync(bool includeTomorrow, CancellationToken ct = default)
    {
        // The same value is the remote day count and the cache key: false gives 1, true gives 2.
        int days = includeTomorrow ? 2 : 1;
        if (sync.IsConfigured && sync.HasAccessToken)
        {
            try
            {
                var fresh = await sync.GetSportsEventsAsync(timezone.OffsetLabel, days, ct);
                var now = DateTimeOffset.Now;
                SportsAgenda agenda = new(Prepare(fresh, now), now, false);
                lock (_lastGoodLock) _lastGood[days] = agenda;
                return agenda;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation escapes through the exception filter; any other failure lands here
                // and tries the cache.
                logger.LogDebug(ex, "No se pudo leer el snapshot deportivo");
                SportsAgenda? previous;
                lock (_lastGoodLock) _lastGood.TryGetValue(days, out previous);
                var now = DateTimeOffset.Now;
                // The cached agenda is reused only if it was fetched on the same local date;
                // cached at 23:50 and failing at 00:05 falls through to the local catalog.
                // Re-preparing it drops events that have since ended and recomputes the live
                // flags.
                if (previous is not null && previous.UpdatedAt.Date == now.Date)
                    return previous with { Events = Prepare(previous.Events, now), IsStale = true };
            }
        }
        // The local fallback is reported with IsStale false.
        return new SportsAgenda(await FromLocalCatalogAsync(ct), DateTimeOffset.Now, false);
    }

    public async Task<SportsMatchDay> GetMatchesAsync(int day, CancellationToken ct = default)
    {
        // Limits day to yesterday, today or tomorrow (5 becomes 1, -3 becomes -1), so the match
        // cache holds at most three keys.
        day = Math.Clamp(day, -1, 1);
        if (sync.IsConfigured && sync.HasAccessToken)
        {
            try
            {
                var fresh = await sync.GetSportsAgendaAsync(timezone.OffsetLabel, day, ct);
                var now = DateTimeOffset.Now;
                var result = new SportsMatchDay(day, Refresh(fresh, now), now, false);
                lock (_lastGoodLock) _lastMatches[day] = result;
                return result;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogDebug(ex, "No se pudo leer la agenda de partidos");
                SportsMatchDay? previous;
                lock (_lastGoodLock) _lastMatches.TryGetValue(day, out previous);
                var now = DateTimeOffset.Now;
                if (previous is not null && previous.UpdatedAt.Date == now.Date)
                    return previous with { Matches = Refresh(previous.Matches, now), IsStale = true };
            }
        }
        var localNow = DateTimeOffset.Now;
        // The local catalog only yields matches for today; for -1 or 1 the fallback is an empty
        // list.
        IReadOnlyList<SportsMatch> fallback = day == 0
            ? SportsMatchBuilder.ForDay(SportsMatchBuilder.Group(await FromLocalCatalogAsync(ct), localNow), 0, localNow)
            : Array.Empty<SportsMatch>();
        return new SportsMatchDay(day, fallback, localNow, false);
    }

    public async Task<SportsMatchDetail?> GetMatchDetailAsync(
        SportsMatch match,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(match);
        // Details exist only for matches whose source is "espn" and that have a league key, and
        // only with a usable sync client; any other case returns null instead of throwing.
        if (match.Source != "espn"
            || string.IsNullOrWhiteSpace(match.LeagueKey)
            || !sync.IsConfigured
            || !sync.HasAccessToken)
            return null;
        try
        {
            return await sync.GetSportsMatchDetailAsync(match.Id, match.LeagueKey!, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Failures other than cancellation are logged and reported as null, the same as the
            // unsupported case.
            logger.LogDebug(ex, "No se pudo leer la ficha del partido {MatchId}", match.Id);
            return null;
        }
    }

    /// <summary>
    /// Only matches whose source is "panel" get their state recomputed from their start, end and
    /// now; other sources keep the state they arrived with. Every poster URL passes through
    /// sync.ArtUrl.
    /// </summary>
    private IReadOnlyList<SportsMatch> Refresh(IReadOnlyList<SportsMatch> matches, DateTimeOffset now)
    { var rows = new List<SportsMatch>(); rows.AddRange(matches.Select(item => item with { State = item.Source == "panel" ? SportsMatchBuilder.StateAt(item.StartsAt, item.EndsAt, now) : item.State, PosterUrl = sync.ArtUrl(item.PosterUrl) })); return [.. rows]; }
    /// <summary>
    /// Drops events that ended more than 20 minutes ago: at 21:00 the cutoff is 20:40, so an event
    /// ending 20:45 stays and one ending 20:30 goes. Survivors get a recomputed live flag and
    /// rewritten art URLs.
    /// </summary>
    private IReadOnlyList<SportsEventInfo> Prepare(IReadOnlyList<SportsEventInfo> events, DateTimeOffset now) { var cutoff = now.AddMinutes(-20); return events.Where(item => item.EndsAt >= cutoff).Select(item => item with { IsLive = SportsLiveList.IsLiveAt(item, now), PosterUrl = sync.ArtUrl(item.PosterUrl), BackdropUrl = sync.ArtUrl(item.BackdropUrl) }).ToArray(); }
    private async Task<IReadOnlyList<SportsEventInfo>> FromLocalCatalogAsync(CancellationToken ct)
    {
        var live = await catalog.GetLiveAsync(false, ct);
        var now = DateTimeOffset.Now;
        // Duplicates share channel id, round-trip start time and title, compared ignoring case,
        // and the first is kept. A program with no end time counts as ending now, so it passes the
        // 20-minute cutoff. At most 200 of up to 250 scheduled entries remain.
        return EventSchedule.AllEventsForDay(live, now, maxItems: 250).Where(SportsEventMatcher.IsSports)
            .GroupBy(entry => $"{entry.Channel.Id}|{entry.Program.StartsAt:O}|{entry.Program.Title}", StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .Where(entry => entry.Program.EndsAt.GetValueOrDefault(now) >= now.AddMinutes(-20)).Take(200)
            .Select(entry => { var item = ToInfo(entry, now); return item with { PosterUrl = sync.ArtUrl(item.PosterUrl), BackdropUrl = sync.ArtUrl(item.BackdropUrl) }; }).ToArray();
    }

    public async Task<LiveCatalog> GetEventCatalogAsync(CancellationToken ct = default)
    {
        // Builds from today's agenda only; each event becomes its own channel, so a channel airing
        // two events appears twice.
        var events = await GetSportsEventsAsync(ct);
        if (events.Count == 0)
            return new LiveCatalog(null, Array.Empty<LiveChannel>(), Array.Empty<string>());

        var channels = events.Select(ToLiveChannel).ToArray();
        var categories = channels.Select(channel => channel.CategoryName)
            .OfType<string>()
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return new LiveCatalog(null, channels, categories);
    }

    /// <summary>
    /// A missing start or end falls back to now, and the league is the first non-blank detail line.
    /// Teams come from splitting the title and stay null when it can't be split.
    /// </summary>
    private static SportsEventInfo ToInfo(ScheduledEvent scheduled, DateTimeOffset now)
    {
        var program = scheduled.Program; var channel = scheduled.Channel;
        var teams = SportsPoster.SplitTeams(program.Title);
        var league = program.DetailLines.FirstOrDefault(line => !string.IsNullOrWhiteSpace(line));
        return new SportsEventInfo(channel.Id, SportsChannelNames.Clean(channel.Name),
            channel.Channel.ChannelNumber, channel.CategoryName, program.Title, program.Description,
            program.StartsAt ?? now, program.EndsAt ?? now, league, teams?.Home, teams?.Away,
            program.HomeScore, program.AwayScore, program.HomeTeamLogo, program.AwayTeamLogo,
            program.PosterUrl, program.BackdropUrl,
            program.IsLiveAt(now), SportsKindDetector.ToKey(SportsKindDetector.Detect(program, channel)));
    }

    /// <summary>
    /// Wraps one event as a one-program channel tagged with sports extras. The league becomes the
    /// only detail line, and scores, logos and art are carried over. The live flag and sport key
    /// are not stored.
    /// </summary>
    internal static LiveChannel ToLiveChannel(SportsEventInfo info)
    {
        var channel = new MediaItem
        {
            Id = info.ChannelId,
            Title = info.ChannelName,
            Kind = ContentKind.Channel,
            ChannelNumber = info.ChannelNumber,
            CategoryName = info.Category,
            PosterUrl = info.PosterUrl,
            BackdropUrl = info.BackdropUrl,
            Extra = new Dictionary<string, string>
            {
                ["sports"] = "true",
                ["homeTeam"] = info.HomeTeam,
                ["awayTeam"] = info.AwayTeam
            }
        };

        var program = new EpgProgram(
            info.Title,
            info.StartsAt,
            info.EndsAt,
            info.Description)
        {
            DetailLines = string.IsNullOrWhiteSpace(info.League)
                ? Array.Empty<string>()
                : new[] { info.League! },
            PosterUrl = info.PosterUrl,
            BackdropUrl = info.BackdropUrl,
            HomeTeamLogo = info.HomeTeamLogo,
            AwayTeamLogo = info.AwayTeamLogo,
            HomeScore = info.HomeScore,
            AwayScore = info.AwayScore
        };

        return new LiveChannel(
            channel,
            new[] { program });
    }
}
