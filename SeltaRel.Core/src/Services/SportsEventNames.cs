using System.Text.RegularExpressions;
using SeltaRel.Core.Utilities;

namespace SeltaRel.Core.Services;

/// <summary>
/// Some channel names stuff a whole listing into one row:
/// <code>03/07 03:00 CDMX. LIGA MX. CZ AMERICA VS TIGRES (ENG)</code>
/// <see cref="Parse"/> splits such a name into the event, the competition, the kick-off time and
/// the trailing signal, quality and language tags. Names that do not start with a date and time
/// are not event lines.
/// </summary>
public static partial class SportsEventNames
{
    // Date and time, an optional CDMX marker, an optional competition without lower-case letters
    // that ends in a period, then the rest of the line.
    [GeneratedRegex(@"^\s*(\d{1,2})/(\d{1,2})\s+(\d{1,2}):(\d{2})\s*(?:CDMX\.?)?\s*(?:(?<league>(?-i:[^a-z.]{3,60}))\.\s+)?(?<rest>.+?)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex EventRegex();

    /// <summary>Splits a raw stream/channel name; null when it is not an event line at all.</summary>
    public static SportsEventName? Parse(string? channelName)
    {
        if (string.IsNullOrWhiteSpace(channelName))
        {
            return null;
        }

        // The competition is matched case-sensitively without lower-case letters and needs a space
        // after its period, so "LIGA MX. " is a league while a mixed-case "Cz America vs Tigres."
        // stays in the rest.
        Match m = EventRegex().Match(channelName);
        if (!m.Success)
        {
            return null;
        }

        // An impossible clock time means this is not a listing.
        if (!int.TryParse(m.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture, out int hour) || !int.TryParse(m.Groups[4].Value, System.Globalization.CultureInfo.InvariantCulture, out int minute) || hour > 23 || minute > 59)
        {
            // Only the clock time is range-checked: "24:00" or "10:75" are rejected.
            return null;
        }

        string rest = m.Groups["rest"].Value.Trim();
        string? language = null;
        string? quality = null;
        string? signal = null;
        string? tag = null;

        // A broadcaster appends any mix of tags in either order — "(ENG)(LAT)", "(HD)(ENG)" —
        // so the trailing group is peeled repeatedly and its parts routed by meaning.
        for (Match tail = TrailingParens().Match(rest); tail.Success; tail = TrailingParens().Match(rest))
        {
            string part = tail.Groups[1].Value.Trim();
            // Each pass cuts the last "(...)" off the end, so tags are read right to left and the
            // loop stops once the text no longer ends in ")".
            rest = rest[..tail.Index].TrimEnd();

            if (Quality.Contains(part))
            {
                // Right to left means the last tag of each kind wins: "(HD)(FHD)" gives "FHD".
                quality ??= part.ToUpperInvariant();
            }
            else if (LanguageOfTag(part) is { } lang) 
            {
                language ??= lang;
                tag ??= part;
            }
            else if (signal is null && part.Length > 0) 
            {
                // The first unknown non-empty tag from the right becomes the signal; later ones
                // and "()" are dropped.
                signal = part;
            }
        }

        // A name made only of tags has no teams and is not an event line.
        if (rest.Length is 0) 
        {
            return null;
        }

        // Without a plain signal tag, the language tag stands in as the signal.
        signal ??= tag;

        language ??= signal is not null ? LanguageOfTag(signal) : null;

        // A league of only spaces prettifies to an empty string and is stored as null.
        string? league = m.Groups["league"].Success ? PrettyLeague(m.Groups["league"].Value) : null;

        // Hours and minutes are zero-padded, so "3:00" and "03:00" both give "03:00".
        return new SportsEventName(
            rest,
            string.IsNullOrWhiteSpace(league) ? null : league,
            $"{hour:00}:{minute:00}",
            signal,
            quality,
            language);
    }

    /// <summary>
    /// "ESP"/"ENG"/"POR" and their word forms collapse to the two-letter codes "ES", "EN" and "PT";
    /// anything else yields null.
    /// </summary>
    public static string? LanguageOfTag(string? tag) =>
        (tag ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "ENG" or "EN" or "ENGLISH" or "INGLES" or "INGLÉS" => "EN",
            "ESP" or "SPA" or "LAT" or "ES" or "SPANISH" or "ESPAÑOL" or "ESPANOL" or "LATINO" => "ES",
            "POR" or "PT" or "PORT" or "PORTUGUES" or "PORTUGUÉS" => "PT",
            _ => null,
        };

    /// <summary>
    /// Case-insensitive, so "(1080p)" counts as quality; it is stored upper-cased.
    /// </summary>
    private static readonly HashSet<string> Quality = new(StringComparer.OrdinalIgnoreCase) { "HD", "SD", "FHD", "UHD", "4K", "HQ", "LQ", "720P", "1080P" };

    /// <summary>The quality word bundled with a programme title ("DODGERS VS MARLINS HD" → "HD"), if any.</summary>
    public static string? QualityOfName(string? name) =>
        QualityWord().Match(name ?? string.Empty) is { Success: true } m ? m.Groups[1].Value.ToUpperInvariant() : null;

    /// <summary>
    /// Returns the first quality word from the left, unlike the parenthesised tags in Parse.
    /// </summary>
    [GeneratedRegex(@"\b(4K|UHD|FHD|HD|SD)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex QualityWord();

    /// <summary>
    /// The event line as shown: the teams first, then competition, time and signal; null when the
    /// name is not an event line.
    /// </summary>
    public static string? CleanDisplay(string? channelName) => Parse(channelName)?.Display;

    /// <summary>
    /// The same fixture at the same time, whatever its quality or language: the teams without
    /// diacritics and in lower case, joined to the kick-off time. Null when the name is not an event line.
    /// </summary>
    public static string? MatchKey(string? channelName)
    {
        SportsEventName? name = Parse(channelName);
        // For "03/07 03:00 CDMX. LIGA MX. CZ AMERICA VS TIGRES (ENG)" the key is "cz america vs
        // tigres|03:00"; the "(ENG)" tag is already cut from the teams.
        return name is null ? null : TextUtil.RemoveDiacritics(name.Teams).ToLowerInvariant() + "|" + name.Time;
    }

    /// <summary>League/category words arrive in all caps ("LIGA MX") or lower case ("preliminar mma");
    /// acronyms and words with digits get caps, connectors drop to lower case, other words are capitalised.</summary>
    public static string PrettyLeague(string league)
    {
        string[] words = league.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for( int i = 0; i < words.Length; i++ )
        {
            string word = words[i];
            if (Acronyms.Contains(word) || word.Any(char.IsDigit))
            {
                words[i] = word.ToUpperInvariant();
            }
            else if (i > 0 && LowerWords.Contains(word))
            {
                words[i] = word.ToLowerInvariant();
            }
            else
            {
                words[i] = char.ToUpperInvariant(word[0]) + word[1..].ToLowerInvariant();
            }
        }
        return string.Join(' ', words);
    }

    private static readonly HashSet<string> Acronyms = new(StringComparer.OrdinalIgnoreCase)
    {
        "NBA", "NFL", "NHL", "MLB", "MLS", "NCAA", "UFC", "AEW", "WWE", "ATP", "WTA", "PGA",
        "LPGA", "FIFA", "UEFA", "UCL", "MX", "USA", "AR", "BR", "F1", "WRC", "NASCAR",
        "ACB", "CONMEBOL", "CONCACAF", "II", "III", "IV", "U17", "U20", "U21", "U23", "CAF", "AFC", "ESPN", "TNT",
    };

    private static readonly HashSet<string> LowerWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "de", "del", "la", "las", "los", "y", "e", "da", "do", "of", "the", "and", "en",
    };

    [GeneratedRegex(@"\(([^()]*)\)\s*$")] private static partial Regex TrailingParens();
}
