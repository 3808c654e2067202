using SeltaRel.Core.Services;

namespace SeltaRel.App.Services;

/// <summary>
/// <see cref="IExternalLauncher"/> through the system's handler for the address (the default
/// browser for web links). A bad address or a failed launch gives false.
/// </summary>
public sealed class MauiExternalLauncher : IExternalLauncher
{
	public async Task<bool> OpenAsync(string url, CancellationToken cancellationToken = default)
	{
		cancellationToken.ThrowIfCancellationRequested();
		if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
		{
			return false;
		}
		try
		{
			return await Launcher.Default.OpenAsync(uri);
		}
		catch (Exception)
		{
			return false;
		}
	}
}
