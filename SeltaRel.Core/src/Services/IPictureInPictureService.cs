namespace SeltaRel.Core.Services;

/// <summary>Enters the platform picture-in-picture mode while keeping playback active.</summary>
public interface IPictureInPictureService
{
    bool IsSupported { get; }

    Task EnterAsync(CancellationToken cancellationToken = default);
}
