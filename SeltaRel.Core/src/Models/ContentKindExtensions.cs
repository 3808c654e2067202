/*
 * Maps each ContentKind to a Spanish display name, a route segment and a catalog type, with
 * fallbacks for unlisted kinds.
 */
namespace SeltaRel.Core.Models;

public static class ContentKindExtensions
{
    public static string DisplayName(this ContentKind kind) => kind switch
    {
        ContentKind.Movie => "Película",
        ContentKind.Series => "Serie",
        ContentKind.Channel => "Canal",
        ContentKind.Episode => "Episodio",
        _ => "Contenido"
    };

    /// <summary>
    /// Movies and series share the "title" segment, and any unlisted kind falls back to it too.
    /// </summary>
    public static string RouteSegment(this ContentKind kind) => kind switch
    {
        ContentKind.Movie or ContentKind.Series => "title",
        ContentKind.Channel => "live",
        ContentKind.Episode => "episode",
        _ => "title"
    };

    /// <summary>
    /// Anything other than series or channel, episodes included, counts as "movie".
    /// </summary>
    public static string CatalogType(this ContentKind kind) => kind switch
    {
        ContentKind.Series => "series",
        ContentKind.Channel => "live",
        _ => "movie"
    };

    public static bool IsPlayableTitle(this ContentKind kind) =>
        kind is ContentKind.Movie or ContentKind.Series or ContentKind.Channel or ContentKind.Episode;
}
