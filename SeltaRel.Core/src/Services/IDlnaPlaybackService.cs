namespace SeltaRel.Core.Services;

/// <summary>Open a stream in an external DLNA / UPnP player.</summary>
public interface IDlnaPlaybackService
{
    bool IsSupported { get; }
    /// <summary>
    /// Takes the same url, mimeType and title arguments as IExternalVideoPlayer.OpenAsync.
    /// </summary>
    Task<bool> PlayAsync(string url, string mimeType, string title, CancellationToken cancellationToken = default);
}
