namespace SeltaRel.Core.Services;

/// <summary>
/// Device identity stored for device-link login.
/// </summary>
public sealed record DeviceIdentity(string RawId, string Platform, string Source);

/// <summary>
/// Abstraction for device environment detection.
/// Each platform implements this to report whether it's a TV and to describe
/// the device and the installed build.
/// </summary>
public interface IDeviceEnvironment
{
    /// <summary>True if the app is running on a TV / smart display.</summary>
    bool IsTv { get; }

    /// <summary>True if running on a desktop or laptop device.</summary>
    bool IsDesktop { get; }

    /// <summary>Human-readable platform family: "android", "ios", "web", "windows", "linux".</summary>
    string PlatformName { get; }

    /// <summary>
    /// True when running as a web app (WASM). Defaults to false so non-web
    /// implementations remain source compatible.
    /// </summary>
    bool IsWeb => false;

    /// <summary>Device model for UI display. Null if unavailable.</summary>
    string? DeviceModel { get; }

    /// <summary>Device name for UI display. Null if unavailable.</summary>
    string? DeviceName { get; }

    /// <summary>AppVersion of the installed build.</summary>
    string AppVersion { get; }

    /// <summary>AppBuild of the installed build.</summary>
    string AppBuild { get; }
}
