/*
 * Provides do-nothing implementations of platform service interfaces for environments without
 * those features. Each class reports IsSupported as false; methods returning bool give false, the
 * brightness read gives null, and every other call completes immediately without effect, so
 * callers can use these services unconditionally.
 */
using System.Threading;

namespace SeltaRel.Core.Services;

internal sealed class NullEventNotifier : IEventNotifier
{
    public bool IsSupported => false;
    /// <summary>
    /// A false result reads as permission not granted, so nothing is ever scheduled or shown.
    /// </summary>
    public Task<bool> EnsurePermissionAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(false);
    public Task ScheduleAsync(int notificationId, string title, string body, DateTimeOffset when, CancellationToken cancellationToken = default)
        => Task.CompletedTask;
    public Task CancelAsync(int notificationId, CancellationToken cancellationToken = default)
        => Task.CompletedTask;
}

internal sealed class NullScreenBrightness : IScreenBrightness
{
    public bool IsSupported => false;
    public Task<double?> GetAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<double?>(null);
    public void Set(double? level) { }
}

internal sealed class NullScreenAwake : IScreenAwake
{
    public bool IsSupported => false;
    public void Set(bool active) { }
}

internal sealed class NullShareService : IShareService
{
    public bool IsSupported => false;
    public Task<bool> ShareAsync(string title, string text, string? url, CancellationToken cancellationToken = default)
        => Task.FromResult(false);
}

internal sealed class NullExternalVideoPlayer : IExternalVideoPlayer
{
    public bool IsSupported => false;
    public Task<bool> OpenAsync(string url, string? mimeType, string? title, CancellationToken cancellationToken = default)
        => Task.FromResult(false);
}

internal sealed class NullAppUpdateInstaller : IAppUpdateInstaller
{
    public bool IsSupported => false;
    /// <summary>
    /// Both install paths report failure at once without downloading or touching any file, and the
    /// progress callback is never invoked.
    /// </summary>
    public Task<bool> DownloadAndInstallAsync(string downloadUrl, string version, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
        => Task.FromResult(false);
    public Task<bool> InstallAsync(string apkPath, CancellationToken cancellationToken = default)
        => Task.FromResult(false);
}
