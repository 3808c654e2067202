/*
 * Groups live channels that carry the same programme under different feeds. Key reduces a name to
 * a comparable form by dropping accents, case, a prefix before the last pipe, bracketed text,
 * quality tags, operator names and punctuation. FindAlternatives matches on that key plus the
 * region tag and orders the matches with QualityRank.
 */
using SeltaRel.Core.Models;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace SeltaRel.Core.Services;

/// <summary>Cambio de señal de un canal sin tocar el EPG ni las equivalencias.</summary>
public static class ChannelEquivalence
{
    private static readonly Regex Brackets = new(@"\([^)]*\)|\[[^\]]*\]", RegexOptions.Compiled);
    private static readonly Regex Quality = new(@"(?<![a-z0-9])(?:hd|fhd|uhd|sd|4k|hevc|h265|h264|fullhd|full hd|1080p|720p|480p|1080|720)(?![a-z0-9])", RegexOptions.Compiled);
    private static readonly Regex Operators = new(@"(?<![a-z0-9])(?:dish|izzi|totalplay|megacable|sky|telmex)(?![a-z0-9])", RegexOptions.Compiled);
    private static readonly Regex Separators = new(@"[^a-z0-9]+", RegexOptions.Compiled);

    /// <summary>Clave canónica: nombre del canal sin prefijo de región (EC|, MX|…) y sin calidad.</summary>
    public static string Key(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return string.Empty;
        }
        // Example: "MX| Canal 5 HD [1080p]" becomes " canal 5 hd [1080p]" after the pipe. It then
        // loses the brackets and "hd" and trims to "canal 5". A pipe at the very end is kept here
        // and is later turned into a space.
        var value = Plain(name);
        var pipe = value.LastIndexOf('|');
        if (pipe >= 0 && pipe < value.Length - 1)
        {
            value = value[(pipe + 1)..];
        }
        value = Brackets.Replace(value, " ");
        value = Quality.Replace(value, " ");
        value = Operators.Replace(value, " ");
        value = Separators.Replace(value, " ");
        return value.Trim();
    }

    public static IReadOnlyList<LiveChannel> FindAlternatives(
        LiveChannel current,
        IReadOnlyList<LiveChannel> all,
        IReadOnlySet<string>? exclude = null)
    {
        var key = Key(current.Name);
        // A name that reduces to nothing, such as a bare "HD", gets no alternatives rather than
        // matching every other empty key.
        if (key.Length == 0)
        {
            return [];
        }
        var region = ChannelRegionTag.For(current.CategoryName, current.Name);
        // Candidates must have a different id (ignoring case), be absent from exclude (checked
        // with the set's own comparer), share the key and carry exactly the same region tag. They
        // come best quality first, then same category, then by name.
        return [.. all
            .Where(channel => !string.Equals(channel.Id, current.Id, StringComparison.OrdinalIgnoreCase)
                && exclude?.Contains(channel.Id) != true
                && Key(channel.Name) == key
                && string.Equals(ChannelRegionTag.For(channel.CategoryName, channel.Name), region, StringComparison.Ordinal))
            .OrderByDescending(channel => QualityRank(channel.Name))
            .ThenByDescending(channel => string.Equals(channel.CategoryName, current.CategoryName, StringComparison.OrdinalIgnoreCase) ? 1 : 0)
            .ThenBy(channel => channel.Name, StringComparer.CurrentCultureIgnoreCase)];
    }

    /// <summary>
    /// Tags are checked from best to worst, so "full hd" ranks 3 instead of 2. An untagged name
    /// ranks 1, above an explicit "sd" at 0.
    /// </summary>
    private static int QualityRank(string name)
    {
        var value = Plain(name ?? string.Empty);
        if (Regex.IsMatch(value, @"(?<![a-z0-9])(?:uhd|4k)(?![a-z0-9])"))
        {
            return 4;
        }
        if (Regex.IsMatch(value, @"(?<![a-z0-9])(?:fhd|fullhd|full hd|1080p?)(?![a-z0-9])"))
        {
            return 3;
        }
        if (Regex.IsMatch(value, @"(?<![a-z0-9])(?:hd|720p?)(?![a-z0-9])"))
        {
            return 2;
        }
        return Regex.IsMatch(value, @"(?<![a-z0-9])sd(?![a-z0-9])") ? 0 : 1;
    }

    private static string Plain(string value)
    {
        // FormD splits accented letters into a base letter plus a mark, so dropping the marks
        // turns "Señal" into "senal".
        var normalized = value.Trim().Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(normalized.Length);
        foreach (var character in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
            {
                builder.Append(char.ToLowerInvariant(character));
            }
        }
        return builder.ToString();
    }
}
