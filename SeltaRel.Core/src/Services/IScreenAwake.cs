namespace SeltaRel.Core.Services;

/// <summary>Keeps the device awake while the player is active (during playback).</summary>
public interface IScreenAwake
{
    bool IsSupported { get; }
    void Set(bool active);
}
