namespace SeltaRel.Core.Services;

/// <summary>Downloads a new release and starts the platform installation flow.</summary>
public interface IAppUpdateInstaller
{
    bool IsSupported { get; }

    Task<bool> DownloadAndInstallAsync(
        string downloadUrl,
        string version,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a local file path, not a URL. DownloadAndInstallAsync covers the download step before
    /// installation.
    /// </summary>
    Task<bool> InstallAsync(string apkPath, CancellationToken cancellationToken = default);
}
