namespace SeltaRel.Core.Services;

/// <summary>Overrides the screen brightness for the player session only. Level in 0.0–1.0, or null to restore the system default.</summary>
public interface IScreenBrightness
{
    bool IsSupported { get; }
    Task<double?> GetAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Levels run from 0.0 to 1.0. Pass null when the player session ends to restore the system
    /// default.
    /// </summary>
    void Set(double? level);
}
