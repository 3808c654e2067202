/*
 * Defines the result that native playback engines return, plus no-op fallbacks for DLNA,
 * picture-in-picture and native playback. Every fallback reports IsSupported as false and returns
 * an already completed task, ignoring its arguments and the cancellation token.
 */
namespace SeltaRel.Core.Services;

/// <summary>
/// Strongly typed result returned by native playback engines.
/// </summary>
public sealed record NativePlaybackResult(
    double PositionSeconds,
    double DurationSeconds,
    bool Completed,
    bool Failed = false,
    string? ErrorMessage = null,
    string? ChannelId = null);

internal sealed class NullDlnaPlaybackService : IDlnaPlaybackService
{
    public bool IsSupported => false;

    public Task<bool> PlayAsync(
        string url,
        string? mimeType,
        string title,
        CancellationToken cancellationToken = default)
        => Task.FromResult(false);
}

internal sealed class NullPictureInPictureService : IPictureInPictureService
{
    public bool IsSupported => false;

    public Task EnterAsync(CancellationToken cancellationToken = default)
        => Task.CompletedTask;
}

internal sealed class NullNativePlaybackService : INativePlaybackService
{
    public bool IsSupported => false;

    /// <summary>
    /// A null result, rather than a failed NativePlaybackResult, signals that no native engine ran.
    /// </summary>
    public Task<NativePlaybackResult?> PlayAsync(
        NativePlaybackRequest request,
        CancellationToken cancellationToken = default)
        => Task.FromResult<NativePlaybackResult?>(null);
}
