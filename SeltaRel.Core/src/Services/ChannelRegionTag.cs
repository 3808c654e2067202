using System.Text.RegularExpressions;
using SeltaRel.Core.Utilities;

namespace SeltaRel.Core.Services;

/// <summary>
/// Region of a live channel, so a signal change never jumps to another country's feed: the
/// "MX|" / "EC |" prefix of the name, else of the category, else a country named in the category.
/// </summary>
public static partial class ChannelRegionTag
{
    private static readonly (string Word, string Tag)[] Countries =
    [
        ("mexico", "MX"), ("ecuador", "EC"), ("colombia", "CO"), ("argentina", "AR"), ("peru", "PE"),
        ("chile", "CL"), ("venezuela", "VE"), ("uruguay", "UY"), ("paraguay", "PY"), ("bolivia", "BO"),
        ("guatemala", "GT"), ("honduras", "HN"), ("costa rica", "CR"), ("panama", "PA"), ("el salvador", "SV"),
        ("nicaragua", "NI"), ("dominicana", "DO"), ("puerto rico", "PR"), ("espana", "ES"), ("brasil", "BR"),
        ("estados unidos", "US"), ("usa", "US"), ("latino", "LAT"), ("latam", "LAT")
    ];

    /// <summary>The upper-case region tag, or null when neither field names one.</summary>
    public static string? For(string? categoryName, string name)
    {
        if (Prefix(name) is { } fromName) return fromName;
        if (string.IsNullOrWhiteSpace(categoryName)) return null;
        if (Prefix(categoryName) is { } fromCategory) return fromCategory;
        var plain = " " + Words().Replace(categoryName.RemoveDiacritics().ToLowerInvariant(), " ") + " ";
        foreach (var (word, tag) in Countries)
        {
            if (plain.Contains(" " + word + " ", StringComparison.Ordinal)) return tag;
        }
        return null;
    }

    private static string? Prefix(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var match = PrefixPattern().Match(value);
        return match.Success ? match.Groups["tag"].Value.ToUpperInvariant() : null;
    }

    [GeneratedRegex(@"^\s*(?<tag>[A-Za-z]{2,3})\s*\|", RegexOptions.CultureInvariant)]
    private static partial Regex PrefixPattern();

    [GeneratedRegex(@"[^a-z0-9]+", RegexOptions.CultureInvariant)]
    private static partial Regex Words();
}
