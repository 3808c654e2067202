using System.Text.RegularExpressions;

namespace SeltaRel.Core.Services;

/// <summary>
/// Channel names are inconsistent: "MX | ....", "EVENT 12: ...", "España: ...", "ABC - LAT".
/// This normaliser strips the structural clutter (code, event and country prefixes, separators and a
/// trailing region label), and turns an event listing ("16/05 15:00 CDMX. Primera A. TDN HD") into
/// its language tag or competition, followed by its quality.
///
/// Casing is otherwise left alone: channel names repeat acronyms and team tokens ("MX", "USA", "NBA"),
/// and per-word title-casing would corrupt them.
/// </summary>
public static partial class SportsChannelNames
{
    /// <summary>The cleaned name; the trimmed original when cleaning leaves nothing.</summary>
    public static string Clean(string? title)
    {
        string s = (title ?? string.Empty).Trim();
        if (s.Length == 0) return string.Empty;

        // An event listing is named by its language tag or, failing that, its competition.
        if (FromEventChannel(s) is { Length: > 0 } fromEvent)
        {
            // An event line whose league is only spaces yields an empty name, which falls through
            // to the ordinary prefix cleaning below.
            return fromEvent;
        }

        // The prefixes are anchored at the start and peeled in this order, so "MX | EVENT 12:
        // España: ABC" loses all three; another order would leave the inner ones in place.
        s = CodePrefix().Replace(s, string.Empty);
        s = EventPrefix().Replace(s, string.Empty);
        s = CountryPrefix().Replace(s, string.Empty);
        // Strip separator clutter (space, colon, hyphen, pipe, asterisk) left over from the prefixes.
        s = s.Trim(' ', ':', '-', '|', '*');

        // Only a dash-separated trailing code is removed: "ABC - LAT" becomes "ABC", while "ABC
        // LAT" is kept.
        s = RegionSuffix().Replace(s, string.Empty).Trim();

        // When the prefixes and suffix were the whole name, the trimmed original is returned
        // instead of an empty string.
        return s.Length > 0 ? s : (title ?? string.Empty).Trim();
    }

    private static string? FromEventChannel(string text)
    {
        Match m = EventChannel().Match(text);
        if (!m.Success) return null;

        string rest = m.Groups["rest"].Value;
        string? quality = Quality().Match(rest) is { Success: true } q ? q.Groups[1].Value.ToUpperInvariant() : null;

        // The first parenthesised tag in the rest of the line is its language.
        string? language = null;
        int open = rest.IndexOf('(');
        int close = open < 0 ? -1 : rest.IndexOf(')', open + 1);
        // close > open + 1 rejects "()", so an empty tag never becomes the language.
        if (open >= 0 && close > open + 1)
        {
            language = rest[(open + 1)..close].Trim();
        }

        language = language switch
        {
            "ENG" or "EN" => "Inglés",
            "LAT" or "SPA" or "ES" => "Latino",
            "POR" or "PT" => "Portugués",
            { Length: > 0 } => language,
            _ => null,
        };

        // Without a language tag the competition names the row.
        string competition = language ?? string.Join(' ', m.Groups["league"].Value.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(word => word.Length > 4 && word.All(char.IsLetter) ? char.ToUpperInvariant(word[0]) + word[1..].ToLowerInvariant() : word));

        // For "16/05 15:00 CDMX. Primera A. TDN HD" there is no tag, so this gives "Primera A HD".
        return quality is null ? competition : $"{competition} {quality}";
    }

    [GeneratedRegex(@"^\s*\d{1,2}/\d{1,2}\s+\d{1,2}:\d{2}\s*(?:CDMX\.?)?\s*(?<league>[^.()]{2,40})\.\s*(?<rest>.+)$", RegexOptions.CultureInvariant)]
    private static partial Regex EventChannel();
    [GeneratedRegex(@"\b(HD|SD|FHD|4K)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Quality();
    [GeneratedRegex(@"^\s*[A-Z]{2,3}\s*\|\s*", RegexOptions.CultureInvariant)] private static partial Regex CodePrefix();
    [GeneratedRegex(@"^\s*EVENTS?(?!\p{L})\s*\d*\s*:?\s*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)] private static partial Regex EventPrefix();
    [GeneratedRegex(@"^\s*(Spain|Espa(?:n|ñ)a|Mexico|M(?:e|é)xico|Argentina|Chile|Colombia|Peru|Per(?:u|ú)|Uruguay|Brazil|Brasil|Portugal|USA|Canada|Latam|Latino)\s*:\s*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex CountryPrefix();
    [GeneratedRegex(@"\s*[-–]\s*(LAT|LATAM|GUAT|GT|COL|MEX|ARG|CHI|PER|URU|ESP|USA|CAN)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)] private static partial Regex RegionSuffix();
}
