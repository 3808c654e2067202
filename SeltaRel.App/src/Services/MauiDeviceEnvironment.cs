using SeltaRel.Core.Services;

namespace SeltaRel.App.Services;

/// <summary>
/// <see cref="IDeviceEnvironment"/> from MAUI's device and app information.
/// </summary>
public sealed class MauiDeviceEnvironment : IDeviceEnvironment
{
	public bool IsTv => DeviceInfo.Current.Idiom == DeviceIdiom.TV;

	public bool IsDesktop => DeviceInfo.Current.Idiom == DeviceIdiom.Desktop;

	/// <summary>
	/// Exactly "Windows": the Update page switches on this text and AppUpdateService lower-cases it
	/// to the release platform. DeviceInfo.Platform would read "WinUI", which neither knows.
	/// </summary>
	public string PlatformName => "Windows";

	public string? DeviceModel => NullIfBlank(DeviceInfo.Current.Model);

	public string? DeviceName => NullIfBlank(DeviceInfo.Current.Name);

	public string AppVersion => AppInfo.Current.VersionString;

	public string AppBuild => AppInfo.Current.BuildString;

	private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
