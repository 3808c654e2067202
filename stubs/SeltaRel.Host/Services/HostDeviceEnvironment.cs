// Stand-in for the MAUI BlazorWebView host: reports what the Windows head's MauiDeviceEnvironment
// reports (a Windows desktop, not a TV), with the version taken from this assembly.
using System.Reflection;
using SeltaRel.Core.Services;

namespace SeltaRel.Host.Services;

public sealed class HostDeviceEnvironment : IDeviceEnvironment
{
    private static readonly Assembly Assembly = typeof(HostDeviceEnvironment).Assembly;

    public bool IsTv => false;

    public bool IsDesktop => true;

    /// <summary>Exactly "Windows": pages and the update check switch on this string.</summary>
    public string PlatformName => "Windows";

    public string? DeviceModel => null;

    public string? DeviceName => Environment.MachineName;

    /// <summary>The informational version without the source-revision suffix, e.g. "1.2.0".</summary>
    public string AppVersion { get; } =
        (Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? Assembly.GetName().Version?.ToString(3) ?? "1.0.0").Split('+')[0];

    /// <summary>The last part of the file version, as the Windows build number.</summary>
    public string AppBuild { get; } =
        Version.TryParse(Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version, out var file) && file.Revision >= 0
            ? file.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : "1";
}
