/*
 * Builds sports posters and backdrops as SVG, returned as base64 data URIs, unless the program
 * already carries a poster or backdrop URL, which is passed through unchanged. Generated images
 * are memoised in one static concurrent dictionary shared by both image kinds and keyed by the
 * fields that feed the drawing. Each title is stripped of panel date, sport/time and clock
 * prefixes and then split into home and away sides. A successful split selects a two-crest match
 * layout; otherwise a wrapped title with a faint sport symbol is drawn. Colours come from a fixed
 * team table or a string hash, so equal names get equal colours.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using SeltaRel.Core.Models;

namespace SeltaRel.Core.Services;

/// <summary>
/// Generates clean, premium 16:9 posters for live sports events.
/// It never scrapes images and it returns inline SVG data URIs. The visual
/// language follows Sofascore's match cards: league eyebrow, crests flanking
/// a large VS, kickoff time, and cached fallbacks.
/// </summary>
public static class SportsPoster
{
    /// <summary>
    /// Shared by poster and backdrop generation; backdrop keys start with "backdrop" so the two
    /// kinds of image never collide. Ordinal comparison keeps keys that differ only in case or
    /// accents separate.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> Cache =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Preference order is the program's PosterUrl, then its BackdropUrl, and only when both are
    /// blank a generated SVG; a returned URL is the raw provider string, not a data URI.
    /// </summary>
    public static string DataUri(EpgProgram program, LiveChannel channel)
    {
        // Preserve broadcaster imagery when reliable metadata exists, but never publish
        // unrelated channel/network backgrounds as if they were event art.
        if (!string.IsNullOrWhiteSpace(program.PosterUrl))
            return program.PosterUrl!;
        if (!string.IsNullOrWhiteSpace(program.BackdropUrl))
            return program.BackdropUrl!;

        return GeneratedDataUri(program, channel);
    }

    /// <summary>
    /// Skips the provider URLs entirely and always produces an SVG data URI, served from the cache
    /// when the same inputs were seen before.
    /// </summary>
    public static string GeneratedDataUri(EpgProgram program, LiveChannel channel)
    {
        // The key holds every value BuildSvg reads, including both logos, so a change to any of
        // them yields a new image. Detail lines are joined with the unit separator so that their
        // boundaries cannot be confused with the '|' between fields; absent times become empty
        // strings.
        var key = string.Join(
            '|',
            program.Title,
            program.StartsAt?.ToString("O") ?? string.Empty,
            program.EndsAt?.ToString("O") ?? string.Empty,
            channel.Name,
            program.Description,
            program.HomeTeamLogo,
            program.AwayTeamLogo,
            string.Join('\u001f', program.DetailLines));

        // Generation is not locked, so two threads missing the same key may both build the SVG;
        // each stores an equal string, and the later write wins.
        if (Cache.TryGetValue(key, out var existing))
            return existing;

        var svg = BuildSvg(program, channel);
        // UTF-8 before base64 keeps accented team and league names intact inside the URI.
        var uri = "data:image/svg+xml;base64," +
                  Convert.ToBase64String(Encoding.UTF8.GetBytes(svg));

        // The clear is a deliberately small safety valve for very large provider catalogues.
        if (Cache.Count > 256) Cache.Clear();
        // Because the clear runs before this insert, the dictionary holds at most 257 entries at
        // any moment.
        Cache[key] = uri;
        return uri;
    }

    /// <summary>
    /// Mirror of DataUri with the opposite preference: BackdropUrl first, then PosterUrl, then a
    /// generated 1600×900 image.
    /// </summary>
    public static string BackdropDataUri(EpgProgram program, LiveChannel channel)
    {
        if (!string.IsNullOrWhiteSpace(program.BackdropUrl))
            return program.BackdropUrl!;
        if (!string.IsNullOrWhiteSpace(program.PosterUrl))
            return program.PosterUrl!;

        return GeneratedBackdropDataUri(program, channel);
    }

    public static string GeneratedBackdropDataUri(EpgProgram program, LiveChannel channel)
    {
        // The "backdrop" prefix separates these entries from poster entries in the shared cache.
        // The team logos are not part of this key.
        var key = string.Join(
            '|',
            "backdrop",
            program.Title,
            program.StartsAt?.ToString("O") ?? string.Empty,
            program.EndsAt?.ToString("O") ?? string.Empty,
            channel.Name,
            program.Description,
            string.Join('\u001f', program.DetailLines));

        if (Cache.TryGetValue(key, out var existing))
            return existing;

        var svg = BuildBackdropSvg(program, channel);
        var uri = "data:image/svg+xml;base64," +
                  Convert.ToBase64String(Encoding.UTF8.GetBytes(svg));
        if (Cache.Count > 256) Cache.Clear();
        Cache[key] = uri;

        return uri;
    }

    /// <summary>
    /// Goes through DataUri, so a non-blank PosterUrl or BackdropUrl on the info is returned as is
    /// rather than a generated image.
    /// </summary>
    public static string GeneratedDataUri(SportsEventInfo info) =>
        DataUri(ToProgram(info), ToChannel(info));

    public static string GeneratedBackdropDataUri(SportsEventInfo info) =>
        BackdropDataUri(ToProgram(info), ToChannel(info));

    /// <summary>
    /// The league, when present, becomes the only detail line, so FirstDetail uses it as the
    /// eyebrow; with no league the eyebrow falls back to the description and then to "EVENTO".
    /// </summary>
    private static EpgProgram ToProgram(SportsEventInfo info) => new(
        info.Title,
        info.StartsAt,
        info.EndsAt,
        info.Description)
    {
        DetailLines = string.IsNullOrWhiteSpace(info.League)
            ? Array.Empty<string>()
            : new[] { info.League },
        PosterUrl = info.PosterUrl,
        BackdropUrl = info.BackdropUrl,
        HomeTeamLogo = info.HomeTeamLogo,
        AwayTeamLogo = info.AwayTeamLogo,
        HomeScore = info.HomeScore,
        AwayScore = info.AwayScore
    };

    /// <summary>
    /// Wraps the event's channel fields in a MediaItem of kind Channel, with a one-program schedule
    /// built from the same info.
    /// </summary>
    private static LiveChannel ToChannel(SportsEventInfo info) => new(
        new MediaItem
        {
            Id = info.ChannelId,
            Title = info.ChannelName,
            Kind = ContentKind.Channel,
            ChannelNumber = info.ChannelNumber,
            CategoryName = info.Category
        },
        new[] { ToProgram(info) });

    // Known-club colours make provider feeds instantly recognisable. Every
    // other club or national team falls back to a hashed palette colour.
    private static readonly (string Needle, string Color)[] TeamColors =
    {
        // American football / Super Bowl first, because its feeds often use bare
        // city or mascot names without league context.
        ("bengals", "#fb5607"), ("falcons", "#a71930"), ("chiefs", "#e31837"),
        ("eagles", "#004c54"), ("cowboys", "#041e42"), ("49ers", "#aa0000"),
        ("packers", "#203731"), ("steelers", "#b8860b"), ("patriots", "#002244"),
        ("bills", "#00338d"), ("dolphins", "#008e97"), ("jets", "#125740"),
        ("giants", "#0b2265"), ("ravens", "#241773"), ("browns", "#ff3c00"),
        ("broncos", "#fb4f14"), ("raiders", "#1f2937"), ("chargers", "#0080c6"),
        ("jaguars", "#006778"), ("titans", "#4b92db"), ("colts", "#002c5f"),
        ("texans", "#03202f"), ("buccaneers", "#d50a0a"), ("panthers", "#0085ca"),
        ("saints", "#b8a06a"), ("rams", "#003594"), ("cardinals", "#97233f"),
        ("seahawks", "#002244"), ("vikings", "#4f2683"), ("lions", "#0076b6"),
        ("bears", "#0b162a"), ("commanders", "#5a1414"),
        ("lakers", "#552583"), ("celtics", "#007a33"), ("warriors", "#1d428a"),
        ("bulls", "#ce1141"), ("heat", "#98002e"), ("knicks", "#006bb6"),
        ("nets", "#111827"), ("bucks", "#00471b"), ("nuggets", "#0e2240"),
        ("suns", "#1d1160"), ("mavericks", "#00538c"), ("rockets", "#ce1141"),
        ("spurs", "#6b7280"), ("clippers", "#c8102e"), ("76ers", "#006bb6"),
        ("raptors", "#ce1141"), ("cavaliers", "#860038"), ("pacers", "#002d62"),
        ("pistons", "#c8102e"), ("hawks", "#e03a3e"), ("hornets", "#1d1160"),
        ("magic", "#0077c0"), ("wizards", "#002b5c"), ("pelicans", "#0c2340"),
        ("grizzlies", "#5d76a9"), ("timberwolves", "#0c2340"), ("thunder", "#007ac1"),
        ("trail blazers", "#e03a3e"), ("jazz", "#002b5c"), ("kings", "#5a2d81"),
        ("yankees", "#0c2340"), ("red sox", "#bd3039"), ("dodgers", "#005a9c"),
        ("giants", "#fd5a1e"), ("cubs", "#0e3386"), ("white sox", "#27251f"),
        ("mets", "#002d72"), ("braves", "#ce1141"), ("astros", "#eb6e1f"),
        ("rangers", "#003278"), ("cardinals", "#c41e3a"), ("brewers", "#12284b"),
        ("padres", "#2f241d"), ("phillies", "#e81828"), ("nationals", "#ab0003"),
        ("marlins", "#00a3e0"), ("pirates", "#b8860b"), ("reds", "#c6011f"),
        ("rockies", "#33006f"), ("diamondbacks", "#a71930"),
        // International club football, including common provider abbreviations.
        ("real madrid", "#b8a06a"), ("barcelona", "#a50044"), ("atletico", "#cb3524"),
        ("manchester united", "#da020e"), ("manchester city", "#6cabdd"), ("liverpool", "#c8102e"),
        ("arsenal", "#ef0107"), ("chelsea", "#034694"), ("tottenham", "#132257"),
        ("juventus", "#111827"), ("milan", "#fb090b"), ("inter", "#0068a8"),
        ("bayern", "#dc052d"), ("dortmund", "#b8860b"), ("psg", "#004170"),
        ("benfica", "#e30613"), ("porto", "#0033a0"), ("sporting", "#008057"),
        ("america", "#b8860b"), ("chivas", "#c8102e"), ("tigres", "#b8860b"),
        ("monterrey", "#003da5"), ("cruz azul", "#0033a0"), ("pumas", "#00246b"),
        ("boca", "#0033a0"), ("river", "#e30613"), ("flamengo", "#c8102e"),
        ("palmeiras", "#006437"), ("santos", "#f7fbff"), ("corinthians", "#111827"),
        ("sao paulo", "#c8102e")
    };

    /// <summary>
    /// Needles are lowercase and accent-free because they are tested as substrings of the
    /// NormalizeName output; the first match in table order wins. Example: "São Paulo FC"
    /// normalises to "sao paulo fc", which contains "sao paulo" and yields "#c8102e".
    /// </summary>
    public static string TeamColor(string team)
    {
        var normalized = NormalizeName(team);
        foreach (var (needle, color) in TeamColors)
            if (normalized.Contains(needle, StringComparison.Ordinal))
                return color;

        // Fallback for names with no table match: a deterministic hash picks one of ten colours,
        // so a team keeps its colour between renders.
        var palette = new[] {
            "#1d4ed8","#0e7490","#7c3aed","#be123c",
            "#b45309","#15803d","#0369a1","#a21caf","#c2410c","#334155" };
        // Hash of 17, then ×31 plus each char code. For "ab": 17×31+97 = 624, 624×31+98 = 19442;
        // masking with int.MaxValue clears the sign bit so the modulo is never negative, and 19442
        // % 10 = 2 selects "#7c3aed".
        var hash = 17;
        foreach (var ch in normalized) hash = hash * 31 + ch;
        return palette[(hash & int.MaxValue) % palette.Length];
    }

    private static string NormalizeName(string value)
    {
        // FormD splits accented letters into a base letter followed by combining marks, which the
        // loop below drops.
        var decomposed = value.Trim().Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        foreach (var character in decomposed)
        {
            // Dropping non-spacing marks turns "Atlético" into "atletico", matching the
            // accent-free needles.
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(character) !=
                System.Globalization.UnicodeCategory.NonSpacingMark)
                builder.Append(char.ToLowerInvariant(character));
        }
        return builder.ToString();
    }

    /// <summary>
    /// Returns null when no separator produces two usable sides. Example: "20:00 Liga MX: América
    /// vs Chivas (HD)" loses "20:00 " to LeadingTime, splits on " vs ", keeps "América" as the last
    /// segment before it and "Chivas" as the first segment after it, and returns ("América",
    /// "Chivas").
    /// </summary>
    public static (string Home, string Away)? SplitTeams(string? title)
    {
        // PanelDate runs first, then PanelSportTime on what remains, then LeadingTime below; each
        // pattern is anchored at the start, so together they peel prefixes in that order only.
        var raw = PanelSportTime.Replace(PanelDate.Replace(title ?? string.Empty, string.Empty), string.Empty).Trim();
        raw = LeadingTime.Replace(raw, string.Empty).Trim();
        // Provider titles use "vs", "vs.", "v", "@" or "x" between the sides and,
        // in a few categories, ordinary or en dashes.
        foreach (var separator in new[] { " vs. ", " vs ", " v ", " @ ", " x " })
        {
            // Case-insensitive, so " VS " and " X " also match; index > 0 requires text before the
            // separator.
            var index = raw.IndexOf(separator, StringComparison.OrdinalIgnoreCase);
            if (index > 0)
            {
                // LastSegment drops a league or channel prefix such as "Liga MX: " from the home
                // side, and FirstSegment drops trailing "- ...", " (...)" or " [...]" text from
                // the away side.
                var home = CleanSide(LastSegment(raw[..index]));
                var away = CleanSide(FirstSegment(raw[(index + separator.Length)..]));
                // When either side is too short or a generic label, the next separator is tried
                // instead of giving up.
                if (home.Length > 0 && away.Length > 0 &&
                    !IsGenericSide(home) && !IsGenericSide(away))
                    return (home, away);
            }
        }

        // The en dash is tried before the hyphen. A title must split into exactly two pieces, so
        // "A - B - C" is rejected here.
        foreach (var dash in new[] { " – ", " - " })
        {
            var segments = raw.Split(dash, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length == 2)
            {
                var home = CleanSide(segments[0]);
                var away = CleanSide(segments[1]);
                if (home.Length > 0 && away.Length > 0 &&
                    !IsGenericSide(home) && !IsGenericSide(away))
                    return (home, away);
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the human portion of an ambiguous provider title, stripping panel
    /// date and sport/time headers. When team metadata exists, a canonical
    /// "A vs B" display title is returned instead.
    /// </summary>
    public static string DisplayTitle(string title, string? home = null, string? away = null)
    {
        // Cleans only the panel prefixes here; SplitTeams repeats that cleaning and also removes a
        // leading clock time.
        var raw = PanelSportTime.Replace(PanelDate.Replace(title ?? string.Empty, string.Empty), string.Empty).Trim();
        var split = SplitTeams(raw);
        if (split is { } teams) return teams.Home + " vs " + teams.Away;
        // Caller-supplied team names are used only when the title itself did not split.
        if (!string.IsNullOrWhiteSpace(home) && !string.IsNullOrWhiteSpace(away))
            return home.Trim() + " vs " + away.Trim();

        // Example: "21:00 Liga MX - Jornada 5" becomes "Liga MX - Jornada 5" and then "Jornada 5".
        var withoutTime = LeadingTime.Replace(raw, string.Empty).Trim();
        var segment = LastSegment(withoutTime);
        // When stripping leaves nothing, the untouched original title is returned, or an empty
        // string for null.
        return segment.Length == 0 ? title ?? string.Empty : segment;
    }

    /// <summary>
    /// Chooses whichever separator occurs furthest to the right and returns the text after it.
    /// </summary>
    private static string LastSegment(string value)
    {
        var best = -1;
        var length = 0;
        foreach (var separator in SegmentSeparators)
        {
            var index = value.LastIndexOf(separator, StringComparison.Ordinal);
            if (index > best) { best = index; length = separator.Length; }
        }
        // best <= 0 covers both "no separator found" and "separator at position 0"; in either case
        // the whole value is kept, trimmed.
        return best <= 0 ? value.Trim() : value[(best + length)..].Trim();
    }

    /// <summary>
    /// Cuts at the earliest separator found after position 0, with " (" and " [" added so bracketed
    /// suffixes are dropped too.
    /// </summary>
    private static string FirstSegment(string value)
    {
        var end = value.Length;
        foreach (var separator in SegmentSeparators.Concat(new[] { " (", " [" }))
        {
            var index = value.IndexOf(separator, StringComparison.Ordinal);
            if (index > 0 && index < end) end = index;
        }
        return value[..end].Trim();
    }

    /// <summary>
    /// Strips a leading rank such as "#3 " or "(12) ", but keeps the original text when fewer than
    /// two characters would remain.
    /// </summary>
    private static string CleanSide(string value)
    {
        var cleaned = Rank.Replace(value, string.Empty).Trim();
        return cleaned.Length >= 2 ? cleaned : value.Trim();
    }

    /// <summary>
    /// Matches a leading clock time in h:mm or h.mm form, an optional "h", "hs" or "hrs", and one
    /// optional joining symbol, e.g. "20.00 hrs - ".
    /// </summary>
    private static readonly Regex LeadingTime = new(
        @"^\s*\d{1,2}[:.]\d{2}\s*(hrs|hs|h)?\s*[-–|·:]?\s*",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches a leading day/month pair, an optional time with optional am/pm, and an optional
    /// literal CDMX token.
    /// </summary>
    private static readonly Regex PanelDate = new(
        @"^\s*\d{1,2}/\d{1,2}\s+(?:\d{1,2}:\d{2}\s*(?:am|pm)?\s*)?(?:CDMX\.?\s*)?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches a leading 2–18 letter word, accented capitals included, followed by a time with a
    /// required am/pm, e.g. "Futbol 8:00 pm ".
    /// </summary>
    private static readonly Regex PanelSportTime = new(
        @"^\s*[A-Za-zÁÉÍÓÚÜÑ]{2,18}\s+\d{1,2}:\d{2}\s*(?:am|pm)\s+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Rank = new(@"^\s*(#\d+|\(\d+\))\s*", RegexOptions.Compiled);
    /// <summary>
    /// Shared by LastSegment and FirstSegment; each entry carries its surrounding spaces, so
    /// hyphens inside names like "Saint-Étienne" do not split.
    /// </summary>
    private static readonly string[] SegmentSeparators = { " - ", " – ", " | ", ": ", " / ", ". ", " = " };
    private static bool IsGenericSide(string value)
    {
        var text = value.Trim().ToLowerInvariant();
        // Anything under three characters counts as generic, so splits such as "A vs B" are
        // refused.
        if (text.Length < 3) return true;
        // Reject a side that is, starts with or ends with a whole classification
        // word rather than matching such words inside a team name.
        string[] ambiguousWords =
        {
            "live", "en vivo", "en directo", "directo", "hd", "4k", "sd",
            "señal", "senal", "canal", "evento", "deportes", "sports",
            "tennis channel", "espn", "general"
        };
        // A word must match the whole side or stand at its start or end separated by a space, so
        // "espn hd" is rejected while "sportsmen" is not.
        return ambiguousWords.Any(word =>
            text == word ||
            text.StartsWith(word + " ", StringComparison.Ordinal) ||
            text.EndsWith(" " + word, StringComparison.Ordinal));
    }

    /// <summary>
    /// Produces the 800×450 tile; titles that split into two teams are delegated to BuildMatchSvg,
    /// and everything else gets the wrapped-title layout below.
    /// </summary>
    public static string BuildSvg(EpgProgram program, LiveChannel channel)
    {
        const int W = 800, H = 450, centerY = H / 2;
        var title = string.IsNullOrWhiteSpace(program.Title)
            ? channel.Name
            : program.Title.Trim();
        var eyebrow = FirstDetail(program) ?? "EVENTO";
        var time = program.TimeRange("");
        // The gradient pair is chosen by hashing the trimmed title, so a given title always gets
        // the same background.
        var (from, to) = Palette(title);

        var split = SplitTeams(title);
        if (split is { } teams) return BuildMatchSvg(program, channel, title, teams, eyebrow, time, W, H, false);

        const int maxChars = 26;
        // At most three lines of 26 characters; longer titles lose their remaining words.
        var lines = Wrap(title, maxChars, 3);
        const int lineHeight = 48;
        // Centres the text block just above mid-height: 1 line sits at 214, and 3 lines sit at
        // 166, 214 and 262.
        var firstBaseline = centerY - 11 - ((lines.Count - 1) * lineHeight / 2);
        var crests = BuildCrests(program, title);
        var titleText = new StringBuilder();
        for (var i = 0; i < lines.Count; i++)
        {
            titleText.Append(
                $"<text x=\"56\" y=\"{firstBaseline + (i * lineHeight)}\" " +
                $"font-size=\"44\" font-weight=\"800\" fill=\"#f7fbff\">" +
                $"{WebUtility.HtmlEncode(lines[i])}</text>");
        }
        // Sport symbol centred at (690, 142) and scaled to 190 px, drawn faintly behind the text.
        var categorySymbol = SportMark(SportsKindDetector.Detect(program, channel), 690, 142, 190);

        return $@"<svg xmlns=""http://www.w3.org/2000/svg"" width=""{W}"" height=""{H}"" viewBox=""0 0 {W} {H}"">
  <defs>
    <linearGradient id=""bg"" x1=""0"" y1=""0"" x2=""1"" y2=""1"">
      <stop offset=""0"" stop-color=""{from}""/>
      <stop offset=""1"" stop-color=""{to}""/>
    </linearGradient>
    <linearGradient id=""shade"" x1=""0"" y1=""0"" x2=""0"" y2=""1"">
      <stop offset=""0"" stop-color=""#05070d"" stop-opacity="".05""/>
      <stop offset=""1"" stop-color=""#05070d"" stop-opacity="".92""/>
    </linearGradient>
  </defs>
  <rect width=""{W}"" height=""{H}"" fill=""url(#bg)""/>
  <circle cx=""690"" cy=""70"" r=""210"" fill=""#ffffff"" opacity="".05""/>
  <path d=""M0 340 L{W} 120 L{W} {H} L0 {H} Z"" fill=""#05070d"" opacity="".28""/>
  <rect x=""0"" y=""0"" width=""{W}"" height=""{H}"" fill=""url(#shade)""/>
  <text x=""56"" y=""92"" font-size=""20"" font-weight=""700"" letter-spacing=""3""
        fill=""#dff4ff"" opacity="".86"">{WebUtility.HtmlEncode(eyebrow.ToUpperInvariant())}</text>
  {categorySymbol}
  {crests}
  {titleText}
  <text x=""56"" y=""376"" font-size=""19"" font-weight=""600"" fill=""#c9d8ea"">
    {WebUtility.HtmlEncode(channel.Name)}
  </text>
  <text x=""{W - 56}"" y=""376"" font-size=""19"" font-weight=""700"" text-anchor=""end"" fill=""#8fe8ff"">
    {WebUtility.HtmlEncode(time)}
  </text>
</svg>";
    }

    /// <summary>
    /// Same branching as BuildSvg at 1600×900. Without a team split, the backdrop carries no text
    /// at all: only the gradient, the soft shapes and a 420 px sport symbol.
    /// </summary>
    public static string BuildBackdropSvg(EpgProgram program, LiveChannel channel)
    {
        const int W = 1600, H = 900;
        var title = string.IsNullOrWhiteSpace(program.Title)
            ? channel.Name
            : program.Title.Trim();
        var eyebrow = FirstDetail(program) ?? "EVENTO";
        var time = program.TimeRange("");
        var (from, to) = Palette(title);

        var split = SplitTeams(title);
        if (split is { } teams) return BuildMatchSvg(program, channel, title, teams, eyebrow, time, W, H, true);

        // A sports backdrop is a landscape surface with a large, muted
        // category symbol as its visual anchor. Team-like titles instead use
        // a Sofascore-style match layout with large club crests flanking a bold VS.
        return $@"<svg xmlns=""http://www.w3.org/2000/svg"" width=""{W}"" height=""{H}"" viewBox=""0 0 {W} {H}"">
  <defs>
    <linearGradient id=""bg"" x1=""0"" y1=""0"" x2=""1"" y2=""1"">
      <stop offset=""0"" stop-color=""{from}""/>
      <stop offset=""1"" stop-color=""{to}""/>
    </linearGradient>
  </defs>
  <rect width=""{W}"" height=""{H}"" fill=""url(#bg)""/>
  <circle cx=""1330"" cy=""120"" r=""430"" fill=""#ffffff"" opacity="".045""/>
  <path d=""M0 720 L{W} 250 L{W} {H} L0 {H} Z"" fill=""#05070d"" opacity="".32""/>
  {SportMark(SportsKindDetector.Detect(program, channel), 1320, 300, 420)}
</svg>";
    }

    private static string BuildMatchSvg(
        EpgProgram program,
        LiveChannel channel,
        string title,
        (string Home, string Away) teams,
        string league,
        string time,
        int width,
        int height,
        bool hero)
    {
        // Unlike a flat two-tone gradient, Sofascore's cards
        // own the two clubs' colours. Keep the centre gentle so bright kit
        // colours never wash out the white team names or VS mark.
        var homeColor = TeamColor(teams.Home);
        var awayColor = TeamColor(teams.Away);
        // Layout values scale with the canvas. Tile (800×450): crest 153 centred at y 153, crests
        // at x 200 and 600, VS at (400, 163). Hero (1600×900): crest 270 at y 324, crests at x
        // 1008 and 1392, VS at (1200, 340).
        var crestSize = (int)Math.Round(height * (hero ? .30 : .34));
        var crestCenterY = (int)Math.Round(height * (hero ? .36 : .34));
        var leftX = hero ? (int)Math.Round(width * .63) : (int)Math.Round(width * .25);
        var rightX = hero ? (int)Math.Round(width * .87) : (int)Math.Round(width * .75);
        var vsX = (leftX + rightX) / 2;
        var vsY = crestCenterY + (hero ? 16 : 10);
        var nameSize = hero ? 34 : 24;
        // First name baseline sits below the crest: tile 153 + 76 + 24 + 18 = 271, hero 324 + 135
        // + 34 + 28 = 521.
        var nameFirst = crestCenterY + crestSize / 2 + nameSize + (hero ? 28 : 18);
        var eyebrowSize = hero ? 30 : 18;
        var footerSize = hero ? 24 : 16;
        var eyebrowX = hero ? 80 : 40;
        var maxChars = hero ? 20 : 16;
        var eyebrowY = hero ? 98 : 52;
        var eyebrowSpacing = hero ? 5 : 3;
        var vsSize = hero ? 42 : 28;
        var footerY = height - (hero ? 62 : 34);

        // Names are upper-cased and wrapped to two lines of 16 (tile) or 20 (hero) characters;
        // extra words are dropped.
        var homeLines = Wrap(teams.Home.ToUpperInvariant(), maxChars, 2);
        var awayLines = Wrap(teams.Away.ToUpperInvariant(), maxChars, 2);
        var homeText = NameText(homeLines, leftX, nameFirst, nameSize, hero);
        var awayText = NameText(awayLines, rightX, nameFirst, nameSize, hero);

        // A neutral surface behind the team names prevents bright or pale
        // provider logos from sitting directly under white text and makes the
        // matchup readable at a small tile size as well as on a backdrop.
        const string dark = "#05070d";
        // Each half is a gradient running from its team colour at the outer edge to dark at the
        // centre. A translucent circle of radius crestSize×0.58 (89 on the tile) glows behind each
        // crest, and a dark slanted band plus a faint line mark the middle.
        return $@"<svg xmlns=""http://www.w3.org/2000/svg"" width=""{width}"" height=""{height}"" viewBox=""0 0 {width} {height}"">
  <defs>
    <linearGradient id=""home"" x1=""0"" y1=""0"" x2=""1"" y2=""0"">
      <stop offset=""0"" stop-color=""{homeColor}""/>
      <stop offset=""1"" stop-color=""{dark}""/>
    </linearGradient>
    <linearGradient id=""away"" x1=""1"" y1=""0"" x2=""0"" y2=""0"">
      <stop offset=""0"" stop-color=""{awayColor}""/>
      <stop offset=""1"" stop-color=""{dark}""/>
    </linearGradient>
    <linearGradient id=""matchShade"" x1=""0"" y1=""0"" x2=""0"" y2=""1"">
      <stop offset=""0"" stop-color=""{dark}"" stop-opacity=""0""/>
      <stop offset=""1"" stop-color=""{dark}"" stop-opacity="".9""/>
    </linearGradient>
  </defs>
  <rect width=""{width / 2}"" height=""{height}"" fill=""url(#home)""/>
  <rect x=""{width / 2}"" width=""{width / 2}"" height=""{height}"" fill=""url(#away)""/>
  <circle cx=""{leftX}"" cy=""{crestCenterY}"" r=""{crestSize * .58:0}"" fill=""{homeColor}"" opacity="".30""/>
  <circle cx=""{rightX}"" cy=""{crestCenterY}"" r=""{crestSize * .58:0}"" fill=""{awayColor}"" opacity="".30""/>
  <rect y=""{height * .55:0}"" width=""{width}"" height=""{height * .45:0}"" fill=""url(#matchShade)""/>
  <path d=""M{width / 2 - 34} 0 L{width / 2 + 14} 0 L{width / 2 - 14} {height} L{width / 2 - 62} {height} Z""
        fill=""{dark}"" opacity="".55""/>
  <line x1=""{width / 2}"" y1=""0"" x2=""{width / 2}"" y2=""{height}""
        stroke=""#ffffff"" stroke-opacity="".16"" stroke-width=""{(hero ? 3 : 2)}""/>
  <text x=""{eyebrowX}"" y=""{eyebrowY}"" font-size=""{eyebrowSize}"" font-weight=""800""
        letter-spacing=""{eyebrowSpacing}"" fill=""#e6f6ff"" opacity="".86"">
    {WebUtility.HtmlEncode(league.ToUpperInvariant())}
  </text>
  {CrestArt(program.HomeTeamLogo, teams.Home, leftX, crestCenterY, crestSize, homeColor)}
  {CrestArt(program.AwayTeamLogo, teams.Away, rightX, crestCenterY, crestSize, awayColor)}
  <text x=""{vsX}"" y=""{vsY}"" font-size=""{vsSize}"" font-weight=""900""
        text-anchor=""middle"" fill=""#f7fbff"" opacity="".92"">VS</text>
  {homeText}
  {awayText}
  <text x=""{eyebrowX}"" y=""{footerY}"" font-size=""{footerSize}""
        font-weight=""600"" fill=""#d7e6f5"">
    {WebUtility.HtmlEncode(channel.Name)}
  </text>
  <text x=""{width - eyebrowX}"" y=""{footerY}"" font-size=""{footerSize}""
        font-weight=""800"" text-anchor=""end"" fill=""#8fe8ff"">
    {WebUtility.HtmlEncode(time)}
  </text>
</svg>";
    }

    /// <summary>
    /// Embeds the logo only when it is already a data:image URI; any other logo value, such as a
    /// web URL, falls back to a tinted circle with the team's initials. Both paths draw a dark halo
    /// first.
    /// </summary>
    private static string CrestArt(
        string? logo, string team, int centerX, int centerY, int size, string color)
    {
        var radius = size / 2;
        // The halo extends size/12 past the crest: on the tile, radius 76 + 12 = 88.
        var sharedStyle =
            $"<circle cx=\"{centerX}\" cy=\"{centerY}\" r=\"{radius + size / 12}\" " +
            "fill=\"#05070d\" opacity=\".42\"/>";

        if (!string.IsNullOrWhiteSpace(logo) &&
            logo.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
        {
            return sharedStyle +
                   $"<image href=\"{WebUtility.HtmlEncode(logo)}\" x=\"{centerX - radius}\" " +
                   $"y=\"{centerY - radius}\" width=\"{size}\" height=\"{size}\" " +
                   "preserveAspectRatio=\"xMidYMid meet\"/>";
        }

        // Initials are sized at 34% of the crest and lowered by 11% of it to sit visually centred:
        // tile font 52 at y 170.
        var mark = Initials(team);
        return sharedStyle +
               $"<circle cx=\"{centerX}\" cy=\"{centerY}\" r=\"{radius}\" fill=\"{color}\" opacity=\".55\"/>" +
               $"<circle cx=\"{centerX}\" cy=\"{centerY}\" r=\"{radius}\" fill=\"none\" " +
               "stroke=\"#ffffff\" stroke-opacity=\".35\" stroke-width=\"2\"/>" +
               $"<text x=\"{centerX}\" y=\"{centerY + (size * .11):0}\" font-size=\"{size * .34:0}\" " +
               $"font-weight=\"900\" text-anchor=\"middle\" fill=\"#f7fbff\">" +
               $"{WebUtility.HtmlEncode(mark)}</text>";
    }

    /// <summary>
    /// Each line is centred on centerX; successive baselines are fontSize + 6 apart.
    /// </summary>
    private static string NameText(
        IReadOnlyList<string> lines,
        int centerX,
        int firstBaseline,
        int fontSize,
        bool hero)
    {
        var text = new StringBuilder();
        for (var i = 0; i < lines.Count; i++)
        {
            text.Append(
                $"<text x=\"{centerX}\" y=\"{firstBaseline + (i * (fontSize + 6))}\" " +
                $"font-size=\"{fontSize}\" font-weight=\"900\" text-anchor=\"middle\" " +
                $"fill=\"#f7fbff\" letter-spacing=\"1\">" +
                $"{WebUtility.HtmlEncode(lines[i])}</text>");
        }
        return text.ToString();
    }

    private static string SportMark(SportsKind kind, int centerX, int centerY, int size)
    {
        // Paths are normalised to a 200×200 viewBox and placed with a
        // translate/scale transform so every generated poster uses the same
        // free, in-house, unmistakably symbolic sports marks.
        var scale = size / 200d;
        // Shifts the 200×200 drawing so its centre lands on the requested point: tile size 190
        // gives scale 0.95 and translate (595, 47).
        var x = centerX - (100 * scale);
        var y = centerY - (100 * scale);
        // Each case supplies only shapes; stroke, colour and opacity come from the wrapping group,
        // and unrecognised kinds get the generic ball.
        var body = kind switch
        {
            SportsKind.Soccer => @"<circle cx=""100"" cy=""100"" r=""88""/>
<path d=""M100 54 L138 82 L124 128 L76 128 L62 82 Z""/>
<path d=""M100 54 V12 M138 82 L178 58 M124 128 L152 168 M76 128 L48 168 M62 82 L22 58""/>",
            SportsKind.Basketball => @"<circle cx=""100"" cy=""100"" r=""88""/>
<path d=""M12 100 H188""/>
<path d=""M100 12 C60 50 60 150 100 188""/>
<path d=""M100 12 C140 50 140 150 100 188""/>",
            SportsKind.AmericanFootball => @"<g transform=""rotate(-22 100 100)"">
  <ellipse cx=""100"" cy=""100"" rx=""86"" ry=""52""/>
  <path d=""M58 100 H142""/>
  <path d=""M76 88 V112 M88 88 V112 M100 88 V112 M112 88 V112 M124 88 V112""/>
</g>",
            SportsKind.Baseball => @"<circle cx=""100"" cy=""100"" r=""88""/>
<path d=""M34 36 C66 66 66 134 34 164""/>
<path d=""M166 36 C134 66 134 134 166 164""/>
<path d=""M48 58 l-10 -6 M44 82 l-12 -4 M44 106 h-12 M44 130 l-12 4 M48 154 l-10 6""/>
<path d=""M152 58 l10 -6 M156 82 l12 -4 M156 106 h12 M156 130 l12 4 M152 154 l10 6""/>",
            SportsKind.Hockey => @"<ellipse cx=""96"" cy=""164"" rx=""44"" ry=""10""/>
<path d=""M58 158 L118 48""/>
<path d=""M58 158 C38 158 32 172 52 176""/>
<path d=""M118 48 L138 40""/>",
            SportsKind.Tennis => @"<circle cx=""100"" cy=""100"" r=""88""/>
<path d=""M36 32 C78 64 78 136 36 168""/>
<path d=""M164 32 C122 64 122 136 164 168""/>",
            SportsKind.Golf => @"<path d=""M78 176 V32""/>
<path d=""M78 32 L144 50 L78 68 Z""/>
<ellipse cx=""96"" cy=""178"" rx=""34"" ry=""8""/>",
            SportsKind.Racing => @"<path d=""M62 24 V176""/>
<path d=""M62 24 H154 V108 H62 Z""/>
<path d=""M85 24 V108 M108 24 V108 M131 24 V108 M62 51 H154 M62 78 H154""/>
<g fill=""#38bdf8"" fill-opacity="".14"" stroke=""none"">
  <rect x=""62"" y=""24"" width=""23"" height=""27""/>
  <rect x=""108"" y=""24"" width=""23"" height=""27""/>
  <rect x=""85"" y=""51"" width=""23"" height=""27""/>
  <rect x=""131"" y=""51"" width=""23"" height=""27""/>
  <rect x=""62"" y=""78"" width=""23"" height=""30""/>
  <rect x=""108"" y=""78"" width=""23"" height=""30""/>
</g>",
            SportsKind.Boxing => @"<path d=""M54 150 C34 150 28 126 44 112 C30 94 44 70 68 72 L82 72 C96 54 128 56 138 76 C158 78 168 100 154 112 C166 130 156 150 136 152 L54 152 Z""/>
<path d=""M82 72 C80 98 80 126 86 152""/>
<path d=""M54 150 H136""/>",
            _ => @"<circle cx=""100"" cy=""100"" r=""88""/>
<path d=""M12 100 H188""/>
<path d=""M100 12 C64 44 64 156 100 188 M100 12 C136 44 136 156 100 188""/>
<path d=""M38 52 C68 72 132 72 162 52 M38 148 C68 128 132 128 162 148""/>"
        };

        return $"<g transform=\"translate({x:0.##},{y:0.##}) scale({scale:0.###})\" " +
               "fill=\"none\" stroke=\"#38bdf8\" stroke-width=\"3.2\" " +
               "stroke-linecap=\"round\" stroke-linejoin=\"round\" opacity=\".22\">" +
               $"{body}</g>";
    }

    /// <summary>
    /// Returns an empty string when the title does not split; otherwise two 90 px crests at x 112
    /// and 688 with a small VS at x 400.
    /// </summary>
    private static string BuildCrests(EpgProgram program, string title)
    {
        if (SplitTeams(title) is not { } teams)
            return string.Empty;

        return Crest(program.HomeTeamLogo, teams.Home, 112) +
               Crest(program.AwayTeamLogo, teams.Away, 688) +
               "<text x=\"400\" y=\"162\" font-size=\"22\" font-weight=\"800\" " +
               "text-anchor=\"middle\" fill=\"#dff4ff\" opacity=\".82\">VS</text>";
    }

    /// <summary>
    /// The initials are drawn first and the image on top, so a loaded logo covers them while a
    /// failed one leaves them visible. Any non-blank logo string is used here, not only data URIs.
    /// </summary>
    private static string Crest(string? logo, string team, int centerX)
    {
        var initials = Initials(team);
        var image = string.IsNullOrWhiteSpace(logo)
            ? string.Empty
            : $"<image href=\"{WebUtility.HtmlEncode(logo)}\" x=\"{centerX - 38}\" y=\"108\" " +
              "width=\"76\" height=\"76\" preserveAspectRatio=\"xMidYMid meet\"/>";
        var fallback = $"<text x=\"{centerX}\" y=\"158\" font-size=\"24\" font-weight=\"800\" " +
                       $"text-anchor=\"middle\" fill=\"#f7fbff\">{WebUtility.HtmlEncode(initials)}</text>";
        return $@"<circle cx=""{centerX}"" cy=""146"" r=""45"" fill=""#ffffff"" opacity="".14""/>
<circle cx=""{centerX}"" cy=""146"" r=""45"" fill=""none"" stroke=""#ffffff"" stroke-opacity="".28""/>
{fallback}
{image}";
    }

    /// <summary>
    /// Keeps words longer than two letters or starting with a capital and uses the first letters of
    /// at most two of them: "Atletico de Madrid" gives "AM".
    /// </summary>
    private static string Initials(string team)
    {
        var parts = team.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(word => word.Length > 2 || char.IsUpper(word[0]))
            .Take(2)
            .ToArray();
        // When no word qualifies, such as "fc", the first two characters are upper-cased instead;
        // an empty team yields an empty mark.
        if (parts.Length == 0)
            return team.Length <= 2 ? team.ToUpperInvariant() : team[..2].ToUpperInvariant();
        return string.Concat(parts.Select(word => char.ToUpperInvariant(word[0])));
    }

    /// <summary>
    /// Eyebrow source: the first non-blank detail line, else the description, else null so callers
    /// can substitute "EVENTO".
    /// </summary>
    private static string? FirstDetail(EpgProgram program)
    {
        var line = program.DetailLines.FirstOrDefault(line => !string.IsNullOrWhiteSpace(line));
        if (!string.IsNullOrWhiteSpace(line)) return line!.Trim();
        return string.IsNullOrWhiteSpace(program.Description) ? null : program.Description.Trim();
    }

    /// <summary>
    /// Greedy word wrap: "MANCHESTER UNITED" at 16 characters gives "MANCHESTER" and "UNITED",
    /// because 10 + 1 + 6 = 17 exceeds the limit.
    /// </summary>
    private static List<string> Wrap(string value, int maxLength, int maxLines)
    {
        var lines = new List<string>(maxLines);
        var words = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var current = new StringBuilder();

        foreach (var word in words)
        {
            if (current.Length > 0 && current.Length + 1 + word.Length > maxLength)
            {
                lines.Add(current.ToString());
                current.Clear();
                // Once the line limit is reached, the remaining words are discarded rather than
                // appended.
                if (lines.Count == maxLines) break;
            }

            if (current.Length > 0) current.Append(' ');
            // A single word longer than the limit is truncated to maxLength characters.
            current.Append(word.Length > maxLength ? word[..maxLength] : word);
        }

        if (lines.Count < maxLines && current.Length > 0) lines.Add(current.ToString());
        // A blank value still yields one (possibly empty) line, so callers can always index the
        // first line.
        if (lines.Count == 0)
            lines.Add(value.Length > maxLength ? value[..maxLength] : value);
        return lines;
    }

    /// <summary>
    /// Uses the same hash as TeamColor but over the raw title, not normalised. "ab" hashes to
    /// 19442, and 19442 % 6 = 2 selects ("#0b2a3a", "#05070d").
    /// </summary>
    private static (string From, string To) Palette(string value)
    {
        var palette = new[]
        {
            ("#0d1524", "#05070d"), ("#121d31", "#080d17"), ("#0b2a3a", "#05070d"),
            ("#1b1840", "#080d17"), ("#0b2d2a", "#05070d"), ("#1f1638", "#080d17")
        };
        var hash = 17;
        foreach (var ch in value) hash = hash * 31 + ch;
        return palette[(hash & int.MaxValue) % palette.Length];
    }
}
