namespace SeltaRel.Core.Services;

/// <summary>Native playback pipeline for catalog streams.</summary>
public interface INativePlaybackService
{
    bool IsSupported { get; }

    /// <summary>Plays the stream described by <paramref name="request"/>.</summary>
    Task<NativePlaybackResult> PlayAsync(NativePlaybackRequest request, CancellationToken cancellationToken = default);
}
