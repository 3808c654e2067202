namespace SeltaRel.Core.Services;

/// <summary>
/// Dale formato bonito al nombre de un canal de TV en vivo: quita el prefijo de país
/// que le meten algunos proveedores ("ECUADOR|HD Teleamazonas" -> "Teleamazonas").
/// Si el nombre ya trae minúsculas no lo tocamos; si está todo en mayúsculas, las
/// palabras de más de cuatro letras pasan a mayúscula inicial y las siglas cortas
/// (ESPN, TNT…) se quedan como están.
/// </summary>
public static class ChannelNames
{
    /// <summary>Quita un prefijo de país tipo "ECUADOR|" y arma el nombre con mayúscula inicial.</summary>
    public static string Display(string name)
    {
        var text = (name ?? string.Empty).Trim();
        var pipe = text.IndexOf('|');
        // Only a 1–12 character prefix before the first pipe is stripped, and only if text follows
        // it. Example: "MX|CANAL ONCE" gives "Canal ONCE"; ONCE stays because it has only four
        // letters.
        if (pipe > 0 && pipe <= 12 && pipe < text.Length - 1)
        {
            text = text[(pipe + 1)..].Trim();
        }
        // Any lowercase letter means the provider's own casing is kept unchanged.
        if (text.Length == 0 || text.Any(char.IsLower))
        {
            return text;
        }
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(word => word.Length > 4 && word.All(char.IsLetter)
                ? char.ToUpperInvariant(word[0]) + word[1..].ToLowerInvariant()
                : word);
        return string.Join(' ', words);
    }

    /// <summary>Encoge la URL de un logo (servicio de imágenes propio) pa' cargarlo al tiro.</summary>
    public static string? LogoUrl(string? url, int width = 160)
        => string.IsNullOrWhiteSpace(url) || url.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
            ? null
            : url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                ? $"https://images.example/img?u={Uri.EscapeDataString(url)}&w={width}"
                : url;

    /// <summary>Siglas del canal para la miniatura cuando no hay logo (ej. "TNT", "HBO+", "FOX").</summary>
    public static string Initials(string? name)
    {
        var text = name ?? "TV";
        // Unlike Display, this splits at the last pipe and has no length limit on the prefix.
        var pipe = text.LastIndexOf('|');
        if (pipe >= 0 && pipe < text.Length - 1)
        {
            text = text[(pipe + 1)..];
        }
        string[] noise = ["HD", "FHD", "UHD", "4K", "SD"];
        // One-character words and quality tags are skipped, and at most two words are used.
        // Example: "FOX SPORTS HD" gives "FS".
        var words = text.Split([' ', '-', '_', '.', ':'], StringSplitOptions.RemoveEmptyEntries)
            .Where(word => word.Length > 1 && char.IsLetterOrDigit(word[0]) && !noise.Contains(word, StringComparer.OrdinalIgnoreCase))
            .Take(2).ToArray();
        // A leading numeric word yields up to three digits. Example: "24 HORAS" gives "24".
        if (words.Length > 0 && words[0].All(char.IsDigit))
        {
            return words[0][..Math.Min(3, words[0].Length)];
        }
        var initials = string.Concat(words.Select(word => char.ToUpperInvariant(word[0])));
        return string.IsNullOrWhiteSpace(initials) ? "TV" : initials;
    }
}
