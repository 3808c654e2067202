/*
 * Classifies a program, or any text, into a sport by looking for lowercase keywords from an
 * ordered rule table, and maps sport kinds to string keys. The program overload joins the
 * non-blank text and URL fields of the program and channel into one string before matching.
 * FromLogo applies its own narrower checks to a single URL and returns null when none match.
 */
using SeltaRel.Core.Models;

namespace SeltaRel.Core.Services;

public static class SportsKindDetector
{
    /// <summary>
    /// Rules are tried in order and the first substring hit wins. Soccer's broad words such as
    /// "copa" and "mundial" are checked last, so "Copa Davis" is Tennis and "NBA Copa" is
    /// Basketball. Matching is on substrings, not whole words.
    /// </summary>
    private static readonly (SportsKind Kind, string[] Words)[] Rules = new[]
    {
        (SportsKind.AmericanFootball, new[] { "nfl", "fútbol americano", "futbol americano", "football americano", "super bowl", "superbowl", "ncaa football", "college football", "xfl", "ufl" }),
        (SportsKind.Basketball, new[] { "nba", "wnba", "basket", "baloncesto", "basquet", "euroleague", "euroliga", "acb", "march madness", "ncaa basketball" }),
        (SportsKind.Baseball, new[] { "mlb", "béisbol", "beisbol", "baseball", "world series", "serie mundial", "liga mexicana del pacífico", "liga mexicana del pacifico", "lmp" }),
        (SportsKind.Hockey, new[] { "nhl", "hockey", "hielo", "stanley cup" }),
        (SportsKind.Tennis, new[] { "tenis", "tennis", "atp", "wta", "wimbledon", "roland garros", "us open", "australian open", "copa davis", "davis cup" }),
        (SportsKind.Golf, new[] { "golf", "pga", "lpga", "masters", "ryder cup" }),
        (SportsKind.Racing, new[] { "f1", "fórmula 1", "formula 1", "formula uno", "motogp", "moto gp", "nascar", "indycar", "gran premio", "grand prix", "rally", "wrc", "le mans", "motor" }),
        (SportsKind.Boxing, new[] { "ufc", "mma", "boxeo", "box", "pelea", "wwe", "aew", "lucha libre", "kickboxing" }),
        (SportsKind.Soccer, new[] { "fútbol", "futbol", "soccer", "liga mx", "laliga", "la liga", "champions", "mundial", "copa", "premier league", "serie a", "bundesliga", "ligue 1", "mls", "concacaf", "libertadores", "sudamericana", "eredivisie", "primeira liga", "nations league", "eliminatorias", "amistoso", "friendly", "torneo", "recopa", "supercopa", "ascenso", "copa america", "tigo sports", "tudn", "espn deportes", "directv sports", "tyc sports", "caracol", "win sports", "gol tv", "dsports" })
    };

    /// <summary>
    /// Null or blank fields are skipped and the rest are space-joined, so keywords inside poster
    /// and logo URLs count too.
    /// </summary>
    public static SportsKind Detect(EpgProgram program, LiveChannel channel) =>
        Detect(string.Join(' ', new[]
        {
            program.Title, program.Description,
            string.Join(' ', program.DetailLines),
            channel.Name, channel.CategoryName,
            channel.Channel.PosterUrl, channel.Channel.BackdropUrl,
            program.PosterUrl, program.BackdropUrl,
            program.HomeTeamLogo, program.AwayTeamLogo
        }.Where(value => !string.IsNullOrWhiteSpace(value))!));

    /// <summary>
    /// Generic and any unlisted kind map to "generic".
    /// </summary>
    public static string ToKey(SportsKind kind) =>
        kind switch
        {
            SportsKind.Soccer => "soccer",
            SportsKind.Basketball => "basketball",
            SportsKind.AmericanFootball => "americanFootball",
            SportsKind.Baseball => "baseball",
            SportsKind.Hockey => "hockey",
            SportsKind.Tennis => "tennis",
            SportsKind.Golf => "golf",
            SportsKind.Racing => "racing",
            SportsKind.Boxing => "boxing",
            _ => "generic"
        };

    public static SportsKind Detect(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return SportsKind.Generic;

        // Every keyword is lowercase, so lowering the input with the invariant culture makes the
        // ordinal test case-insensitive. Accents are not folded, so "fútbol" and "futbol" are
        // separate entries.
        var text = value.ToLowerInvariant();
        foreach (var (kind, words) in Rules)
        {
            if (words.Any(keyword => text.Contains(keyword, StringComparison.Ordinal)))
                return kind;
        }

        return SportsKind.Generic;
    }

    /// <summary>
    /// Deduce the sport from a provider logo URL that embeds the league or sport.
    /// </summary>
    public static SportsKind? FromLogo(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null;
        var text = url.ToLowerInvariant();
        bool Has(string part) => text.Contains(part, StringComparison.Ordinal);

        // Order decides overlaps: a URL containing both "soccer" and "football" is Soccer, while
        // "football" alone maps to AmericanFootball.
        if (Has("soccer")) return SportsKind.Soccer;
        if (Has("/nba/") || Has("basketball")) return SportsKind.Basketball;
        if (Has("/nfl/") || Has("football")) return SportsKind.AmericanFootball;
        // Unlike the nba, nfl and nhl checks, "mlb" is matched without surrounding slashes.
        if (Has("mlb") || Has("baseball")) return SportsKind.Baseball;
        if (Has("/nhl/") || Has("hockey")) return SportsKind.Hockey;
        if (Has("tennis")) return SportsKind.Tennis;
        if (Has("golf")) return SportsKind.Golf;
        if (Has("racing") || Has("/f1/")) return SportsKind.Racing;
        if (Has("boxing") || Has("/mma/")) return SportsKind.Boxing;
        return null;
    }
}
