using System.Globalization;
using System.Text;

namespace SeltaRel.Core.Utilities;

/// <summary>Text helpers shared by the mapper, the demo catalogue and the pages.</summary>
public static class TextUtil
{
    /// <summary>
    /// Lower-case ASCII slug: diacritics removed, every run of other characters becomes one "-",
    /// no leading or trailing "-". "Acción y Sci-Fi" gives "accion-y-sci-fi".
    /// </summary>
    public static string Slugify(this string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var plain = RemoveDiacritics(value).ToLowerInvariant();
        var builder = new StringBuilder(plain.Length);
        var dash = false;
        foreach (var c in plain)
        {
            if (c is >= 'a' and <= 'z' or >= '0' and <= '9')
            {
                builder.Append(c);
                dash = false;
            }
            else if (!dash && builder.Length > 0)
            {
                builder.Append('-');
                dash = true;
            }
        }
        return builder.ToString().TrimEnd('-');
    }

    /// <summary>"Canción" gives "Cancion"; ñ becomes n. Other characters are kept.</summary>
    public static string RemoveDiacritics(this string value)
    {
        if (string.IsNullOrEmpty(value)) return value ?? string.Empty;
        var decomposed = value.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        foreach (var c in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) builder.Append(c);
        }
        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// "accion_y aventura" or "topMovies" gives "Accion Y Aventura" / "Top Movies": underscores and
    /// dashes become spaces, camel case is split, then each word is capitalised.
    /// </summary>
    public static string ToTitleCase(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var builder = new StringBuilder(value.Length + 8);
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            if (c is '_' or '-') { builder.Append(' '); continue; }
            if (char.IsUpper(c) && i > 0 && char.IsLower(value[i - 1])) builder.Append(' ');
            builder.Append(c);
        }
        var words = builder.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(string.Join(' ', words).ToLowerInvariant());
    }

    /// <summary>Cuts to at most max characters, ending with "…" when cut.</summary>
    public static string Truncate(string value, int max)
    {
        if (string.IsNullOrEmpty(value) || max <= 0) return string.Empty;
        if (value.Length <= max) return value;
        return max == 1 ? "…" : value[..(max - 1)].TrimEnd() + "…";
    }

    /// <summary>
    /// True when query occurs in value ignoring case and diacritics ("canon" finds "Cañón"). A null
    /// or blank value never matches; a blank query matches any value.
    /// </summary>
    public static bool ContainsNormalized(this string? value, string query)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        if (string.IsNullOrWhiteSpace(query)) return true;
        return RemoveDiacritics(value).Contains(RemoveDiacritics(query.Trim()), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Player clock: "4:05" under an hour, "1:02:03" from one hour.</summary>
    public static string FormatClock(TimeSpan value)
    {
        if (value < TimeSpan.Zero) value = TimeSpan.Zero;
        var hours = (int)value.TotalHours;
        return hours > 0
            ? $"{hours}:{value.Minutes:00}:{value.Seconds:00}"
            : $"{value.Minutes}:{value.Seconds:00}";
    }
}
