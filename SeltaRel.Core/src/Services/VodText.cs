/*
 * Turns titles into comparison keys: lowercases, strips accents by decomposing the text and
 * dropping combining marks, and collapses each run of other characters into one space.
 */
using System.Text;
using System.Globalization;

namespace SeltaRel.Core.Services;

public static class VodText
{
    /// <summary>Normaliza para comparar títulos.</summary>
    public static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var lower = value.Trim().ToLowerInvariant();
        var normalized = lower.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(normalized.Length);
        var lastSpace = false;
        foreach (var c in normalized)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            // Leading separators are skipped and a trailing one is removed by the final Trim, so "
            // ¡Él, y-Ella! " becomes "el y ella".
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(c);
                lastSpace = false;
            }
            else if (!lastSpace && sb.Length > 0)
            {
                sb.Append(' ');
                lastSpace = true;
            }
        }

        return sb.ToString().Trim();
    }

    /// <summary>
    /// A missing year becomes "0", so "Él y Ella" with no year gives "el y ella|0".
    /// </summary>
    public static string TitleKey(string? title, int? year) =>
        Normalize(title) + "|" + (year?.ToString(CultureInfo.InvariantCulture) ?? "0");
}
