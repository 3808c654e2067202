using System.Text.RegularExpressions;

namespace SeltaRel.Core.Utilities;

/// <summary>
/// Cleans the free text providers put in guide rows: line splitting, leading clock times,
/// "(ENG)"-style labels and league names.
/// </summary>
public static partial class EpgText
{
    /// <summary>
    /// Splits on line breaks (also an escaped "\n" left in the text), trims each line and drops
    /// blank ones. Null or blank text gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> SplitLines(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return [];
        return value.Replace("\\n", "\n", StringComparison.Ordinal)
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(CollapseSpaces)
            .Where(line => line.Length > 0)
            .ToArray();
    }

    /// <summary>
    /// Removes a leading clock time, with an optional day/month date, am/pm or "hs", brackets and a
    /// separator after it: "03/07 20:00 - Final" and "[20:00] Final" give "Final". A line that is
    /// only a time gives "". Text without such a prefix comes back trimmed.
    /// </summary>
    public static string StripTimePrefix(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        return TimePrefix().Replace(value.Trim(), string.Empty, 1).Trim();
    }

    /// <summary>
    /// The inner text of a line that is wholly one "(…)" or "[…]" label, such as "(ENG)";
    /// null for any other line.
    /// </summary>
    public static string? ParenthesizedLabel(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var match = WholeLabel().Match(value.Trim());
        return match.Success ? match.Groups["label"].Value.Trim() : null;
    }

    /// <summary>
    /// A league name without a time prefix, labels or trailing punctuation ("LIGA MX." gives
    /// "LIGA MX"). Null when nothing is left or when it merely repeats the title.
    /// </summary>
    public static string? CleanLeague(string? value, string? title = null)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var league = StripTimePrefix(CollapseSpaces(value));
        league = Labels().Replace(league, " ");
        league = CollapseSpaces(league).Trim(' ', '.', ',', ':', ';', '-', '–', '—', '|', '·');
        if (league.Length == 0) return null;
        if (title is not null && league.Equals(title.Trim(), StringComparison.OrdinalIgnoreCase)) return null;
        return league;
    }

    /// <summary>
    /// Collapses spaces inside each line and drops blank lines, keeping line breaks as "\n".
    /// Null when nothing is left.
    /// </summary>
    public static string? Normalize(string? value)
    {
        var lines = SplitLines(value);
        return lines.Count == 0 ? null : string.Join('\n', lines);
    }

    private static string CollapseSpaces(string value) => Spaces().Replace(value, " ").Trim();

    [GeneratedRegex(@"^[\[(]?\s*(?:\d{1,2}/\d{1,2}(?:/\d{2,4})?\s+)?\d{1,2}[:.h]\d{2}(?!\d)(?:\s*(?:hs|hrs|h)\b)?(?:\s*[ap]\.?\s?m\.?(?![a-z]))?\s*[\])]?(?:\s*[-–—|:·.]+)?\s*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex TimePrefix();

    [GeneratedRegex(@"^(?:\((?<label>[^()]*)\)|\[(?<label>[^\[\]]*)\])$", RegexOptions.CultureInvariant)]
    private static partial Regex WholeLabel();

    [GeneratedRegex(@"\([^()]*\)|\[[^\[\]]*\]", RegexOptions.CultureInvariant)]
    private static partial Regex Labels();

    [GeneratedRegex(@"[ \t\u00a0]+", RegexOptions.CultureInvariant)]
    private static partial Regex Spaces();
}
