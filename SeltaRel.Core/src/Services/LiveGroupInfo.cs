/*
 * Maps live TV folder names to icons, with an emoji from TypeIcons and a UI line-icon resource
 * name from LineIcons. A lookup matches the whole folder name using ordinal comparison that
 * ignores case. A name with extra spaces or different wording therefore misses and gets the
 * fallback icon. IsType reports whether a folder is a known type, and Icon and LineIcon never
 * return null.
 */
namespace SeltaRel.Core.Services;

/// <summary>Iconos de emojis en español para las carpetas de TV en vivo.</summary>
public static class LiveGroupInfo
{
    /// <summary>
    /// Maps each known folder type to its emoji. Some emoji end in U+FE0F, the variation selector
    /// that asks for emoji rather than text presentation. Several folders share one emoji; for
    /// example, "Tubi", "Vix" and "Streaming gratis" all use the same one.
    /// </summary>
    private static readonly Dictionary<string, string> TypeIcons =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Deportes"] = "⚽",
            ["Eventos"] = "🎟\uFE0F",
            ["Cine"] = "🎬",
            ["Series y novelas"] = "📺",
            ["Comedia y concursos"] = "😄",
            ["Crimen y misterio"] = "🕵\uFE0F",
            ["Estilo de vida"] = "🍳",
            ["Noticias"] = "📰",
            ["Infantil"] = "🧸",
            ["Anime"] = "🌸",
            ["Música"] = "🎵",
            ["Cultura"] = "🎓",
            ["Documentales"] = "🌍",
            ["Entretenimiento"] = "✨",
            ["Streaming gratis"] = "🆓",
            ["Televisa"] = "⭐",
            ["TV Azteca"] = "📡",
            ["TV abierta México"] = "📡",
            ["TV hispana EE. UU."] = "🇺🇸",
            ["Adultos"] = "🔞",
            ["Canales Deportivos"] = "⚽",
            ["Eventos Deportivos"] = "🏟\uFE0F",
            ["Más vistos en este momento"] = "🔥",
            ["Películas y Series"] = "🎬",
            ["Noticias y Finanzas"] = "📰",
            ["Reality Shows"] = "🍳",
            ["Disney"] = "🏰",
            ["Tubi"] = "🆓",
            ["Vix"] = "🆓",
            ["PPE Sling"] = "🎟\uFE0F",
            ["Totalplay México"] = "📡",
            ["Izzi México"] = "📡",
            ["Dish México"] = "📡",
            ["Latinos EUA"] = "🇺🇸",
        };

    /// <summary>
    /// Maps each folder to the name of a line-icon resource, and many folders share a generic name
    /// such as "sparkles" or "tv". This map is separate from TypeIcons, so a folder added to one
    /// map is unknown to the other.
    /// </summary>
    private static readonly Dictionary<string, string> LineIcons =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Deportes"] = "sport-soccer",
            ["Canales Deportivos"] = "sport-soccer",
            ["Eventos"] = "calendar",
            ["Eventos Deportivos"] = "calendar",
            ["PPE Sling"] = "calendar",
            ["Más vistos en este momento"] = "sparkles",
            ["Cine"] = "movie",
            ["Películas y Series"] = "movie",
            ["Series y novelas"] = "series",
            ["Comedia y concursos"] = "sparkles",
            ["Entretenimiento"] = "sparkles",
            ["Anime"] = "sparkles",
            ["Reality Shows"] = "sparkles",
            ["Crimen y misterio"] = "sparkles",
            ["Estilo de vida"] = "sparkles",
            ["Noticias"] = "list",
            ["Noticias y Finanzas"] = "list",
            ["Infantil"] = "user",
            ["Disney"] = "user",
            ["Música"] = "audio",
            ["Cultura"] = "info",
            ["Documentales"] = "info",
            ["Streaming gratis"] = "play",
            ["Tubi"] = "play",
            ["Vix"] = "play",
            ["Televisa"] = "tv",
            ["TV Azteca"] = "tv",
            ["TV abierta México"] = "tv",
            ["TV hispana EE. UU."] = "tv",
            ["Totalplay México"] = "tv",
            ["Izzi México"] = "tv",
            ["Dish México"] = "tv",
            ["Latinos EUA"] = "tv",
            ["Adultos"] = "shield",
        };

    /// <summary>Nombre de línea del recurso UI para una carpeta. Siempre devuelve algo.</summary>
    public static string LineIcon(string? group) =>
        group is not null && LineIcons.TryGetValue(group, out var icon) ? icon : "globe";

    /// <summary>
    /// Membership depends on TypeIcons alone, so a folder that appears only in LineIcons is not a
    /// type. Null, empty or whitespace names return false.
    /// </summary>
    public static bool IsType(string? group) =>
        !string.IsNullOrWhiteSpace(group) && TypeIcons.ContainsKey(group);

    /// <summary>
    /// A null or unknown folder gets the globe emoji, so the caller always has something to render.
    /// </summary>
    public static string Icon(string? group) =>
        group is not null && TypeIcons.TryGetValue(group, out var icon) ? icon : "🌎";
}
