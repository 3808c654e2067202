namespace SeltaRel.Core.Services;

/// <summary>State of the application startup sequence.</summary>
public enum BootStatus
{
    /// <summary>
    /// NotStarted is zero, so a default BootStatus reads as not started.
    /// </summary>
    NotStarted,
    Running,
    Ready,
    NeedsLogin,
    UpdateRequired,
    Error
}
