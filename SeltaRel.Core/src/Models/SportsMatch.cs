namespace SeltaRel.Core.Models;

/// <summary>
/// One sports event, flattened from the live feed (an event and its
/// competition). Shared by every layer: the pack's fetch handler, the
/// <c>sports_matches_json</c> Lua bridge, and the UI.
/// <para/>
/// Two sources are merged into one pool (matched on the canonical
/// <see cref="Id"/>): the ESPN public API (metadata + scoreboard) and the
/// now.com guide (<c>source = "panel"</c>). ESPN owns the score/state whenever
/// both sources cover the same game. A match with no channel has no signal
/// (see <see cref="HasSignal"/>).
/// </summary>
public sealed record SportsMatch
{
    /// <summary>
    /// States compare ordinally with ==, so any value other than these three, or one in different
    /// case, counts as neither live nor finished.
    /// </summary>
    public const string StatePre = "pre";
    public const string StateLive = "in";
    public const string StatePost = "post";

    /// <summary>Merge source: ESPN public API (metadata + scoreboard; status/score source, never a channel).</summary>
    public const string SourceEspn = "espn";
    /// <summary>Merge source: now.com panel (<c>PopularSport/list</c> + per-event <c>programSchedules</c> channels).</summary>
    public const string SourcePanel = "panel";

    /// <summary>Replay program marker from now.com's <c>programCategory</c>.</summary>
    public const string ReplayDetail = "Repetición";

    /// <summary>
    /// Popularity and LeagueKey are optional and default to null, so positional calls may stop
    /// after Source.
    /// </summary>
    public SportsMatch(
        string Id,
        string Title,
        string League,
        string SportKind,
        DateTimeOffset StartsAt,
        DateTimeOffset EndsAt,
        string State,
        string Detail,
        string HomeTeam,
        string AwayTeam,
        string HomeTeamLogo,
        string AwayTeamLogo,
        int? HomeScore,
        int? AwayScore,
        string PosterUrl,
        IReadOnlyList<SportsMatchChannel> Channels,
        string Source,
        int? Popularity = null,
        string? LeagueKey = null)
    {
        this.Id = Id;
        this.Title = Title;
        this.League = League;
        this.SportKind = SportKind;
        this.StartsAt = StartsAt;
        this.EndsAt = EndsAt;
        this.State = State;
        this.Detail = Detail;
        this.HomeTeam = HomeTeam;
        this.AwayTeam = AwayTeam;
        this.HomeTeamLogo = HomeTeamLogo;
        this.AwayTeamLogo = AwayTeamLogo;
        this.HomeScore = HomeScore;
        this.AwayScore = AwayScore;
        this.PosterUrl = PosterUrl;
        this.Channels = Channels;
        this.Source = Source;
        this.Popularity = Popularity;
        this.LeagueKey = LeagueKey;
    }

    /// <summary>
    /// Canonical "<c>{leagueKey}-{eventId}</c>" — ESPN's package id + the
    /// feed's own <c>eventId</c>.
    /// </summary>
    public string Id { get; init; }
    public string Title { get; init; }
    public string League { get; init; }
    public string SportKind { get; init; }
    public DateTimeOffset StartsAt { get; init; }
    public DateTimeOffset EndsAt { get; init; }
    public string State { get; init; }
    public string Detail { get; init; }
    public string HomeTeam { get; init; }
    public string AwayTeam { get; init; }
    public string HomeTeamLogo { get; init; }
    public string AwayTeamLogo { get; init; }
    public int? HomeScore { get; init; }
    public int? AwayScore { get; init; }
    public string PosterUrl { get; init; }
    /// <summary>
    /// Record equality compares this list with its own Equals, which for arrays and List&lt;T&gt;
    /// is by reference. Two records with equal channel contents in separate lists are therefore
    /// unequal.
    /// </summary>
    public IReadOnlyList<SportsMatchChannel> Channels { get; init; }
    public string Source { get; init; }

    /// <summary>
    /// Popularity signal for within-league sub-ordering. now.com events: the
    /// numeric id of the first program — its internal promotion order, so
    /// lower = more promoted. ESPN games: null.
    /// </summary>
    public int? Popularity { get; init; }

    /// <summary>
    /// ESPN <c>packageKey</c> of the league ("wnba-game"): tie-breaker for
    /// same-league games when there is no popularity. Null for now.com-only
    /// games (they have <see cref="Popularity"/>).
    /// </summary>
    public string? LeagueKey { get; init; }

    /// <summary>
    /// Exact ordinal match: a detail that differs in case or accent form (a decomposed "ó", for
    /// instance) is not treated as a replay.
    /// </summary>
    public bool IsReplay => string.Equals(Detail, ReplayDetail, StringComparison.Ordinal);
    public bool IsLive => State == StateLive;
    public bool IsFinished => State == StatePost;
    /// <summary>
    /// Channels must be non-null, since the constructor stores it unchecked; an empty list means no
    /// signal.
    /// </summary>
    public bool HasSignal => Channels.Count > 0;

    /// <summary>
    /// Out parameters follow the constructor's order. A property added to one must go into the same
    /// position in the other, or positional deconstruction shifts every later value.
    /// </summary>
    public void Deconstruct(
        out string Id,
        out string Title,
        out string League,
        out string SportKind,
        out DateTimeOffset StartsAt,
        out DateTimeOffset EndsAt,
        out string State,
        out string Detail,
        out string HomeTeam,
        out string AwayTeam,
        out string HomeTeamLogo,
        out string AwayTeamLogo,
        out int? HomeScore,
        out int? AwayScore,
        out string PosterUrl,
        out IReadOnlyList<SportsMatchChannel> Channels,
        out string Source,
        out int? Popularity,
        out string? LeagueKey)
    {
        Id = this.Id;
        Title = this.Title;
        League = this.League;
        SportKind = this.SportKind;
        StartsAt = this.StartsAt;
        EndsAt = this.EndsAt;
        State = this.State;
        Detail = this.Detail;
        HomeTeam = this.HomeTeam;
        AwayTeam = this.AwayTeam;
        HomeTeamLogo = this.HomeTeamLogo;
        AwayTeamLogo = this.AwayTeamLogo;
        HomeScore = this.HomeScore;
        AwayScore = this.AwayScore;
        PosterUrl = this.PosterUrl;
        Channels = this.Channels;
        Source = this.Source;
        Popularity = this.Popularity;
        LeagueKey = this.LeagueKey;
    }
}
