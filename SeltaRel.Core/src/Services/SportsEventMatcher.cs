using System.Text.RegularExpressions;
using SeltaRel.Core.Models;
using SeltaRel.Core.Utilities;

namespace SeltaRel.Core.Services;

/// <summary>
/// Decides whether a programme is a sporting event worth listing on its own.
///
/// Placeholders and sports talk shows are rejected by title. A programme whose title or details
/// name a sport counts when it reads like an event — a matchup or a competition. Otherwise a sports
/// channel is enough only when the title reads "X vs Y".
/// </summary>
public static class SportsEventMatcher
{
    private static readonly string[] Keywords =
    {
        "deporte", "deportes", "deportiv", "deportivo", "deportiva", "deportivos", "deportivas", "sport", "sports",
        "fútbol", "futbol", "soccer",
        "nba", "nfl", "mlb", "nhl", "wnba",
        "béisbol", "beisbol", "baseball",
        "baloncesto", "basket", "basketball", "basquet",
        "fútbol americano", "football",
        "tenis", "tennis", "golf",
        "ufc", "mma", "boxeo",
        "lucha libre", "wwe", "aew",
        "motor", "motogp", "f1", "fórmula 1", "formula 1", "gran premio", "grand prix",
        "champions", "mundial", "olimp", "olimpiada", "olimpiadas", "olímpico", "olímpicos", "olimpico", "olimpicos", "hockey",
    };

    private static readonly string[] JunkTitles =
    {
        "channel no longer available", "no signal", "sin señal", "sin senal",
        "programación no disponible", "programacion no disponible", "no disponible",
        "offline", "fuera de linea", "fuera de línea",
        // Placeholders left in an EPG slot that has no event attached.
        "upcoming", "to be announced", "tba", "coming soon",
    };

    // Titles that are obviously sports *shows*. Used only to reject a single entry.
    private static readonly string[] ShowTitles =
    {
        "picante", "sportscenter", "good morning football", "unsportsmanlike",
        "the association", "debate", "análisis", "analisis", "resumen", "highlights",
        "pregame", "postgame", "previa", "rueda de prensa", "noticias", "news", "talk show",
    };

    // A real event: a matchup "X v Y" / "X @ Y" / "X at Y" / "X - Y - Round", or a competition name.
    private static readonly Regex Matchup = new(
        @"(\bv(?:s)?\.?\s)"                                  // X v Y / X vs Y / X v. Y
        + @"|(\s@\s)"                                        // X @ Y
        + @"|(\sat\s[A-Z])"                                  // X at Y
        + @"|(\s[-–]\s.+\s[-–]\s)",                          // X - Y - Round 3   (three dash segments)
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Whole words only, case-insensitive: "final" matches "Gran Final" but not "Finalista".
    /// </summary>
    private static readonly Regex Competition = new(
        @"\b(gran premio|grand prix|qualifying|clasificaci[oó]n|carrera|race|round|ronda|"
        + @"final|semifinal|cuartos|playoffs?|open|masters|cup|copa|torneo|tournament|jornada|"
        + @"week|game|juego|fight|pelea|combate|ppv|ufc \d+|wrestlemania|super bowl|"
        + @"serie mundial|world series|clásico|clasico)\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);


    /// <summary>True when this programme is a sporting event worth listing on its own.</summary>
    public static bool IsSports(ScheduledEvent entry) => IsSports(entry.Channel, entry.Program);

    /// <summary>
    /// On a sports channel only "v" or "vs" followed by a space counts; "@", "at" and dash matchups
    /// are not enough there.
    /// </summary>
    public static bool IsSports(LiveChannel channel, EpgProgram program)
    {
        string title = program.Title;
        // Junk and show titles are rejected before any sport check, so "NBA Highlights" never
        // counts even though it names a sport.
        if (string.IsNullOrWhiteSpace(title) || IsJunk(title) || IsShow(title))
        {
            return false;
        }

        // A sport named in the title or any detail line sends the programme to the event test;
        // neither has to be the line that names the sport.
        if (Matches(title) || program.DetailLines.Any(Matches))
        {
            // Naming a sport is not enough; the title or a detail line must read like an event.
            return LooksLikeEvent(title) || program.DetailLines.Any(LooksLikeEvent);
        }

        // On a sports channel, a title that reads "X vs Y" is enough.
        return (Matches(channel.CategoryName) || Matches(channel.Name)) && Regex.IsMatch(title, @"\bv(?:s)?\.?\s", RegexOptions.IgnoreCase);
    }

    internal static bool LooksLikeEvent(string? title)
    {
        return !string.IsNullOrWhiteSpace(title) && (Matchup.IsMatch(title) || Competition.IsMatch(title));
    }

    /// <summary>True when a programme title is a sports-programme placeholder rather than a real event.</summary>
    public static bool IsPlaceholder(string? title) =>
        !string.IsNullOrWhiteSpace(title)
        && Regex.IsMatch(title, @"(?<![\p{L}])(upcoming|tba|tbd|to be announced|coming soon)(?![\p{L}])", RegexOptions.IgnoreCase);

    /// <summary>
    /// Junk titles match case-insensitively with no letter directly before or after; show titles
    /// match as case-insensitive substrings anywhere in the title.
    /// </summary>
    private static bool IsJunk(string title) => JunkTitles.Any(t => Regex.IsMatch(title, @"(?<![\p{L}])" + Regex.Escape(t) + @"(?![\p{L}])", RegexOptions.IgnoreCase));
    private static bool IsShow(string title) => ShowTitles.Any(t => title.Contains(t, StringComparison.OrdinalIgnoreCase));

    /// <summary>True when <paramref name="value"/> names a sport, on a word boundary (not a substring).</summary>
    public static bool Matches(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Digits and punctuation count as boundaries, only letters do not: "Fútbol:" matches
        // "fútbol", while "futbolito" does not match "futbol".
        foreach (string keyword in Keywords)
        {
            // No letter directly before or after the keyword.
            if (Regex.IsMatch(value, @"(?<![\p{L}])" + Regex.Escape(keyword) + @"(?![\p{L}])", RegexOptions.IgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
