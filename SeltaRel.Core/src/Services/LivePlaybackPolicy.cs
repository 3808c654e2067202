/*
 * Decides, from the user agent and the codecs in an HLS master playlist, whether a live stream
 * must be normalized before playback. Apple clients are detected first, and each platform then has
 * its own set of accepted codecs.
 */
using System.Text.RegularExpressions;
using SeltaRel.Core.Models;

namespace SeltaRel.Core.Services;

/// <summary>Información de codecs leída de una playlist HLS maestra.</summary>
public sealed record LiveHlsInfo(string? Video, string? Audio, string Mode, bool Compatible);

/// <summary>Reglas de reproducción relacionadas con codecs y proxy.</summary>
public static class LivePlaybackPolicy
{
    public static bool IsApple(string? userAgent)
    {
        if (string.IsNullOrWhiteSpace(userAgent)) return false;
        if (Regex.IsMatch(userAgent, "iPhone|iPad|iPod|AppleCoreMedia", RegexOptions.IgnoreCase))
            return true;
        // Desktop Safari is recognised by "Safari" appearing without the tokens of Chromium-based
        // browsers, because those browsers also send "Safari".
        return userAgent.Contains("Safari", StringComparison.OrdinalIgnoreCase)
               && !userAgent.Contains("Chrome", StringComparison.OrdinalIgnoreCase)
               && !userAgent.Contains("Chromium", StringComparison.OrdinalIgnoreCase)
               && !userAgent.Contains("Edg", StringComparison.OrdinalIgnoreCase)
               && !userAgent.Contains("OPR", StringComparison.OrdinalIgnoreCase);
    }

    public static bool ShouldNormalize(LiveHlsInfo? info, string? userAgent, bool isTs)
    {
        var apple = IsApple(userAgent);
        // For Apple clients, transport-stream sources are always normalized even without codec
        // info. When there is no info, no other case is normalized.
        if (isTs && apple) return true;
        if (info is null) return false;
        if (apple)
        {
            var audioCompatible = info.Audio is "" or "aac" or "ac3" or "eac3" or "ec-3";
            var videoCompatible = info.Video is "h264" or "hevc";
            return !(audioCompatible && videoCompatible);
        }
        // Other clients need h264 video. An empty audio string counts as compatible, while a null
        // codec fails both checks.
        var androidAudio = info.Audio is "" or "aac" or "mp3" or "opus";
        return info.Video != "h264" || !androidAudio;
    }
}
