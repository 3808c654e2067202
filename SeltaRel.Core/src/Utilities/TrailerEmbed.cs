/*
 * Turns a trailer URL into an inline preview. Resolve accepts only absolute http or https URLs,
 * first builds a muted, autoplaying YouTube embed when YouTubeIdFrom finds an id, then accepts
 * direct .mp4 or .webm files and returns null otherwise. YouTubeIdFrom reads watch links through
 * QueryValue and checks every id against YouTubeId.
 */
using System.Text.RegularExpressions;

namespace SeltaRel.Core.Utilities;

/// <summary>
/// A safe autoplaying preview for Explore. Only known video hosts and direct
/// video files become embeds; arbitrary pages stay normal trailers.
/// </summary>
public sealed record TrailerEmbed(TrailerKind Kind, string Url)
{
    /// <summary>
    /// A youtu.be path with extra segments keeps its slash and fails this pattern.
    /// </summary>
    private static readonly Regex YouTubeId = new(
        "^[A-Za-z0-9_-]{6,20}$",
        RegexOptions.Compiled);

    public static TrailerEmbed? Resolve(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("https" or "http"))
            return null;

        if (YouTubeIdFrom(uri) is { } id)
            return new TrailerEmbed(
                TrailerKind.YouTube,
                "https://www.youtube-nocookie.com/embed/" + id +
                "?autoplay=1&mute=1&controls=0&loop=1&playlist=" + id +
                "&playsinline=1&modestbranding=1&rel=0&showinfo=0&iv_load_policy=3&disablekb=1");

        // Lower-casing makes the extension check case-insensitive, so /clip.MP4 matches; the query
        // is not part of AbsolutePath, so /a.webm?t=1 still qualifies.
        var path = uri.AbsolutePath.ToLowerInvariant();
        if (path.EndsWith(".mp4", StringComparison.Ordinal) ||
            path.EndsWith(".webm", StringComparison.Ordinal))
            return new TrailerEmbed(TrailerKind.Video, uri.AbsoluteUri);

        return null;
    }

    private static string? YouTubeIdFrom(Uri uri)
    {
        var host = uri.Host.ToLowerInvariant();
        string? candidate = null;
        if (host is "youtu.be" or "www.youtu.be")
        {
            candidate = uri.AbsolutePath.Trim('/');
        }
        else if (host is "youtube.com" or "www.youtube.com" or "m.youtube.com" or
                 "youtube-nocookie.com" or "www.youtube-nocookie.com")
        {
            var parts = uri.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            // Embed, shorts and live links need exactly two segments, e.g. /shorts/abc123 gives
            // abc123.
            if (parts is [ "watch" ])
                candidate = QueryValue(uri.Query, "v");
            else if (parts is [ "embed" or "shorts" or "live", var id ])
                candidate = id;
        }

        return candidate is not null && YouTubeId.IsMatch(candidate) ? candidate : null;
    }

    private static string? QueryValue(string query, string name)
    {
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var part = pair.Split('=', 2);
            // A key without '=' is skipped; the first matching pair wins.
            if (string.Equals(Uri.UnescapeDataString(part[0]), name, StringComparison.OrdinalIgnoreCase)
                && part.Length == 2)
                return Uri.UnescapeDataString(part[1]);
        }
        return null;
    }
}
