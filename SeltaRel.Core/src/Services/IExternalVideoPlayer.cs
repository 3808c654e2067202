namespace SeltaRel.Core.Services;

/// <summary>Hands a video URL to the native player application.</summary>
public interface IExternalVideoPlayer
{
    bool IsSupported { get; }

    Task<bool> OpenAsync(
        string url,
        string mimeType,
        string title,
        CancellationToken cancellationToken = default);
}
