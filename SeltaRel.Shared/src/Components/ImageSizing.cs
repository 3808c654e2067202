namespace SeltaRel.Shared.Components;

/// <summary>
/// Asks an image service for a copy no wider than needed. Only hosts with a known size scheme are
/// rewritten (TMDB: <c>/t/p/{size}/file</c>); every other address is returned as given.
/// </summary>
public static class ImageSizing
{
    // TMDB's poster/backdrop widths, smallest first.
    private static readonly int[] TmdbWidths = [92, 154, 185, 342, 500, 780];

    /// <summary>
    /// A width of zero or less keeps the address. Otherwise the TMDB size segment becomes the
    /// smallest width at least as large as asked ("original" past the largest), so 300 gives w342.
    /// </summary>
    public static string? ForWidth(string? src, int width)
    {
        if (string.IsNullOrWhiteSpace(src) || width <= 0 ||
            !Uri.TryCreate(src, UriKind.Absolute, out var uri) ||
            !uri.Host.Equals("image.tmdb.org", StringComparison.OrdinalIgnoreCase))
        {
            return src;
        }

        // Path: /t/p/{size}/{file}
        var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length < 4 || segments[0] != "t" || segments[1] != "p")
        {
            return src;
        }

        var fit = TmdbWidths.FirstOrDefault(candidate => candidate >= width);
        segments[2] = fit == 0 ? "original" : "w" + fit;
        var builder = new UriBuilder(uri) { Path = "/" + string.Join('/', segments) };
        return builder.Uri.AbsoluteUri;
    }
}
