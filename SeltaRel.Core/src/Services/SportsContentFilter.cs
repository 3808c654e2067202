using System.Globalization;
using System.Text;
using SeltaRel.Core.Models;

namespace SeltaRel.Core.Services;

/// <summary>
/// Recognises sports content where there is no EPG to say so — only section, category, title,
/// series name and the <c>genres</c>/<c>categories</c> extra fields, which only count as text.
///
/// Matching is on word tokens and fixed phrases, never arbitrary substrings, so "nba" can't be
/// lifted out of a longer word.
/// </summary>
public static class SportsContentFilter
{
    // Whole words, and only unambiguous ones.
    private static readonly HashSet<string> Tokens = new(StringComparer.Ordinal)
    {
        "nba", "nfl", "mlb", "nhl", "wnba", "ufc", "mma", "wwe", "aew", "ppv", "f1", "ncaa",
        "boxeo", "pelea", "peleas", "futbol", "soccer", "tenis", "tennis", "golf", "hockey",
        "beisbol", "baseball", "baloncesto", "basquet", "basket",
        "torneo", "torneos", "copa", "copas", "eliminatoria", "eliminatorias",
        "clasificatorio", "clasificatorios", "playoff", "playoffs", "semifinal", "semifinales",
        "evento", "eventos", "replay", "replays",
        "deporte", "deportes", "deportivo", "deportiva", "sport", "sports",
    };

    // Phrases matched on the normalised string.
    private static readonly string[] Phrases =
    {
        "super bowl", "superbowl", "stanley cup", "world series", "serie mundial",
        "premier league", "liga mx", "laliga", "champions", "libertadores", "sudamericana",
        "concacaf", "uefa", "bundesliga", "serie a", "eredivisie", "primeira liga",
        "eurocopa", "copa america", "copa mundial", "mundial de futbol",
        "roland garros", "wimbledon", "us open", "australian open",
        "formula 1", "formula uno", "gran premio", "grand prix", "motogp", "moto gp",
        "nascar", "indycar", "en vivo", "fight night", "pay per view",
        "boxing", "kickboxing", "lucha libre",
    };

    /// <summary>True when a whole section/folder/subpack looks like live sports.</summary>
    public static bool IsSportsSection(string? title)
    {
        // Null or blank titles normalise to empty and never count as sports.
        string normalized = Normalize(title);
        return normalized.Length > 0 && LooksSportsy(normalized);
    }

    /// <summary>
    /// True when a single row is, or sits in, a sports context: the row is flagged, its genres,
    /// categories or category name say so, or its title or series does.
    /// </summary>
    public static bool IsSportsItem(MediaItem? item)
    {
        if (item is null)
        {
            return false;
        }

        // A row flagged as sports or as an event is taken at its word.
        if (IsTrue(item, "sports") || IsTrue(item, "event"))
        {
            return true;
        }

        // Extra fields count only when present; the category name goes through the section check,
        // and the title and series through the same word and phrase test.
        return item.Extra.TryGetValue("genres", out string? genres) && LooksSportsy(genres)
            || item.Extra.TryGetValue("categories", out string? categories) && LooksSportsy(categories)
            || IsSportsSection(item.CategoryName)
            || LooksSportsy(item.Title)
            || (!string.IsNullOrWhiteSpace(item.SeriesTitle) && LooksSportsy(item.SeriesTitle));
    }

    /// <summary>
    /// Only the text "true", in any casing, counts; "1", "yes" or a missing key do not.
    /// </summary>
    private static bool IsTrue(MediaItem item, string key) => item.Extra.TryGetValue(key, out string? value) && string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);

    private static bool LooksSportsy(string? value)
    {
        string normalized = Normalize(value);
        if (normalized.Length is 0)
        {
            return false;
        }

        // Phrases are searched in the normalised text, so "Fórmula-1" and "FORMULA  1" both match
        // "formula 1".
        string padded = " " + normalized + " ";
        foreach (string phrase in Phrases)
        {
            if (padded.Contains(" " + phrase + " ", StringComparison.Ordinal))
            {
                return true;
            }
        }

        // Tokens must equal a whole word after normalising; no partial-word match is tried here.
        foreach (string token in normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (Tokens.Contains(token))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Lowercase, accent-stripped, whitespace-collapsed words separated by single spaces.</summary>
    private static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // FormD splits an accented letter into its base letter and a combining mark, which the
        // loop drops: "fútbol" becomes "futbol".
        string decomposed = value.Trim().Normalize(NormalizationForm.FormD);
        StringBuilder normalized = new(decomposed.Length + 4);
        bool lastWasLetter = false;
        bool lastWasDigit = false;
        foreach (char c in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) is UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            if (!char.IsLetterOrDigit(c))
            {
                // A space, but not a run of them: "NBA,MLB,NHL" has to tokenise the same
                // as "NBA, MLB, NHL".
                if (normalized.Length > 0 && normalized[^1] is not ' ')
                {
                    normalized.Append(' ');
                }
                // Reset so the word after a separator starts without an extra space from the
                // letter/digit rule.
                lastWasLetter = lastWasDigit = false;
                continue;
            }

            bool isDigit = char.IsDigit(c);
            // Letter runs and digit runs become separate words.
            if (normalized.Length > 0 && ((isDigit && lastWasLetter) || (!isDigit && lastWasDigit)))
            {
                // For example "UFC300" becomes "ufc 300", so the "ufc" token still matches.
                normalized.Append(' ');
            }

            normalized.Append(char.ToLowerInvariant(c));
            lastWasLetter = !isDigit;
            lastWasDigit = isDigit;
        }

        // Trailing punctuation leaves one trailing space, removed here.
        return normalized.ToString().Trim();
    }
}
