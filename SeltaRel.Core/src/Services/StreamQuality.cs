/*
 * Guesses a video quality label from a stream name or URL. It tests from the highest resolution
 * down, and the first hit wins.
 */
using System.Text.RegularExpressions;

namespace SeltaRel.Core.Services;

public static partial class StreamQuality
{
    // Tokens bounded by non-alphanumerics: a digit before `4k` or a letter after it
    // does not count (`a14k.m3u8`, `player-2160px`).
    [GeneratedRegex(@"(?i)(^|[^a-z0-9])(4k|2160p|uhd)([^a-z0-9]|$)", RegexOptions.CultureInvariant)]
    private static partial Regex UltraHdPattern();

    public static bool IsUltraHd(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) && UltraHdPattern().IsMatch(value);
    }

    /// <summary>
    /// 4K needs a whole-token regex match, while 1080p, 720p and 480p are plain substring tests
    /// that ignore case. 480p is reported as 'SD', and blank or unrecognized text returns null.
    /// </summary>
    public static string? Detect(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (IsUltraHd(value))
        {
            return "4K";
        }

        if (value.Contains("1080p", StringComparison.OrdinalIgnoreCase))
        {
            return "1080p";
        }

        if (value.Contains("720p", StringComparison.OrdinalIgnoreCase))
        {
            return "720p";
        }

        if (value.Contains("480p", StringComparison.OrdinalIgnoreCase))
        {
            return "SD";
        }

        return null;
    }
}
