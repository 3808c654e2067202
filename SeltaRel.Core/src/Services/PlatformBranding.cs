/*
 * Turns free-form streaming platform names into a display name and a logo URL through one alias
 * table. DisplayName and LogoUrl both reduce the raw name with Key before the lookup, so spellings
 * like "HBO-Max", "hbo max" and "HBOMax" reach the same entry. Unknown names still get a tidied
 * display name but no logo.
 */
namespace SeltaRel.Core.Services;

/// <summary>
/// Branding de plataformas de streaming (VOD): nombre legible y logotipo. El nombre crudo
/// se normaliza a una clave y se mapea. Los logos propios se referencian por nombre de
/// fichero bajo LogoBase; el resto usan el logo oficial de JustWatch.
/// </summary>
public static class PlatformBranding
{
    private const string LogoBase = "https://brand-assets.example/brand/";
    private const string JwDisneyPlus = "https://images.justwatch.com/icon/313118777/s100/disneyplus.png";
    private const string JwAppleTvPlus = "https://images.justwatch.com/icon/338367329/s100/appletvplus.png";
    private const string JwParamountPlus = "https://images.justwatch.com/icon/242706661/s100/paramountplus.png";
    private const string JwCrunchyroll = "https://images.justwatch.com/icon/324213205/s100/crunchyroll.png";
    private const string JwVix = "https://images.justwatch.com/icon/306191612/s100/vixtv.png";

    /// <summary>
    /// Several aliases share one brand; a null Logo means the brand has a name but LogoUrl returns
    /// null for it.
    /// </summary>
    private static readonly Dictionary<string, (string Name, string? Logo)> Brands =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["hbomax"] = ("HBO Max", "hbomax.png"),
            ["hbo"] = ("HBO Max", "hbomax.png"),
            ["max"] = ("HBO Max", "hbomax.png"),
            ["netflix"] = ("Netflix", "netflix.png"),
            ["primevideo"] = ("Prime Video", "primevideo.png"),
            ["amazonprimevideo"] = ("Prime Video", "primevideo.png"),
            ["amazonprime"] = ("Prime Video", "primevideo.png"),
            ["prime"] = ("Prime Video", "primevideo.png"),
            ["disney"] = ("Disney+", JwDisneyPlus),
            ["disneyplus"] = ("Disney+", JwDisneyPlus),
            ["paramount"] = ("Paramount+", JwParamountPlus),
            ["paramountplus"] = ("Paramount+", JwParamountPlus),
            ["star"] = ("Star+", null),
            ["starplus"] = ("Star+", null),
            ["appletv"] = ("Apple TV+", JwAppleTvPlus),
            ["appletvplus"] = ("Apple TV+", JwAppleTvPlus),
            ["crunchyroll"] = ("Crunchyroll", JwCrunchyroll),
            ["vix"] = ("ViX", JwVix),
            ["hulu"] = ("Hulu", null),
            ["plex"] = ("Plex", null),
            ["filmin"] = ("Filmin", null),
            ["movistar"] = ("Movistar+", null),
            ["movistarplus"] = ("Movistar+", null),
            ["rakutentv"] = ("Rakuten TV", null),
        };

    /// <summary>Nombre legible: el marcado si se conoce, limpio si no.</summary>
    public static string DisplayName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            // Null, empty or whitespace input gives the generic label "VOD".
            return "VOD";
        }
        var key = Key(name);
        if (Brands.TryGetValue(key, out var brand))
        {
            return brand.Name;
        }
        // For unknown names, underscores and hyphens become spaces and runs of spaces collapse
        // while case is kept, so " my_tv--box " becomes "my tv box".
        var trimmed = name!.Trim().Replace('_', ' ').Replace('-', ' ');
        trimmed = string.Join(' ', trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // A name made only of separators, such as "_-_", collapses to empty and also falls back to
        // "VOD".
        return trimmed.Length == 0 ? "VOD" : trimmed;
    }

    /// <summary>URL del logotipo o null si la plataforma no tiene uno reconocido.</summary>
    public static string? LogoUrl(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }
        var key = Key(name);
        if (!Brands.TryGetValue(key, out var brand) || brand.Logo is null)
        {
            return null;
        }
        // A value starting with "http" is taken as a full URL; anything else is a file name
        // appended to LogoBase.
        return brand.Logo.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? brand.Logo
            : LogoBase + brand.Logo;
    }

    /// <summary>Quita acentos y todo lo que no sea letra o dígito, en minúscula.</summary>
    public static string Key(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return string.Empty;
        }
        // FormD splits an accented letter into its base letter and a combining mark, so "é"
        // becomes "e" plus a mark that the loop drops.
        var normalized = name!.Trim().Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(normalized.Length);
        foreach (var ch in normalized)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) == System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                continue;
            }
            // Spaces, punctuation and symbols are dropped, so "Disney+" gives "disney" and "Disney
            // Plus" gives "disneyplus", both of which are aliases in Brands.
            if (char.IsLetterOrDigit(ch))
            {
                sb.Append(char.ToLowerInvariant(ch));
            }
        }
        return sb.ToString();
    }
}
