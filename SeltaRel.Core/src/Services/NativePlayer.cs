using Microsoft.Extensions.Logging;

namespace SeltaRel.Core.Services;

/// <summary>A nearby device to send the current video to.</summary>
public sealed record RemotePlaybackDevice(string Id, string Name);

/// <summary>A subtitle track the player can switch to from the in-player controls.</summary>
public sealed record NativeSubtitleTrack(string Url, string Label, string? Language = null);

/// <summary>
/// A native player session carries everything the in-player controls need on top
/// of the URL: subtitle tracks, a way to re-resolve a fresh URL mid-playback
/// (links tear / tokens expire), and optionally a full channel list plus a
/// resolver that swaps to the newly selected channel. Channels and per-stream
/// identity are optional so other launches stay untouched.
/// </summary>
public sealed record NativePlaybackRequest(
    string Url,
    string Title,
    string? Subtitle = null,
    string? PosterUrl = null,
    double StartPositionSeconds = 0,
    bool IsLive = false,
    IReadOnlyList<NativeSubtitleTrack>? Subtitles = null,
    Func<CancellationToken, Task<string?>>? RefreshUrl = null,
    IReadOnlyList<NativeChannel>? Channels = null,
    string? CurrentChannelId = null,
    Func<string, CancellationToken, Task<string?>>? ResolveChannel = null);

/// <summary>
/// One entry of NativePlaybackRequest.Channels. Only Id and Name are required; Number is kept as
/// text and, like NowTitle, may be null, so a channel needs neither to be listed.
/// </summary>
public sealed record NativeChannel(string Id, string Name, string? Number = null, string? NowTitle = null);
