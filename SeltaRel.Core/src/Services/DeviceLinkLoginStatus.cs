namespace SeltaRel.Core.Services;

/// <summary>State observed for a device-link login attempt.</summary>
public enum DeviceLinkLoginStatus
{
    /// <summary>
    /// Pending is zero, so a default value reads as still waiting.
    /// </summary>
    Pending,
    Approved,
    Expired,
    Error
}
