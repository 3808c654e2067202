namespace SeltaRel.Core.Services;

/// <summary>Opens external URLs outside the app.</summary>
public interface IExternalLauncher
{
    Task<bool> OpenAsync(string url, CancellationToken cancellationToken = default);
}
