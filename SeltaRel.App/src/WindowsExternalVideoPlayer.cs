/*
 * Opens a stream URL outside the app. An installed player executable found under either Program
 * Files folder gets the URL as its argument; otherwise http and https URLs go to the shell's
 * default handler. The returned task is already complete and reports whether a process was
 * started.
 */
using System.Diagnostics;

namespace SeltaRel.App;

/// <summary>External player for streams the app cannot play itself. Prefers
/// the user's installed VLC; otherwise the URL is handed to the shell's
/// default handler.</summary>
public sealed class WindowsExternalVideoPlayer : SeltaRel.Core.Services.IExternalVideoPlayer
{
    public bool IsSupported => true;

    public Task<bool> OpenAsync(string url, string? mimeType, string? title,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Empty or relative URLs return false before any process is started.
        if (string.IsNullOrWhiteSpace(url)
            || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return Task.FromResult(false);
        }
        try
        {
            var vlc = FindVlc();
            if (vlc is not null)
            {
                // The player receives any absolute URL, including schemes other than http and
                // https.
                Process.Start(new ProcessStartInfo(vlc) { UseShellExecute = true, ArgumentList = { url } });
                return Task.FromResult(true);
            }
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                return Task.FromResult(false);
            }
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            return Task.FromResult(true);
        }
        catch
        {
            // A failure to start a process is reported as false rather than thrown.
            return Task.FromResult(false);
        }
    }

    private static string? FindVlc()
    {
        // ProgramFiles is checked before ProgramFilesX86, empty folder paths are skipped, and the
        // first folder containing the executable wins.
        foreach (var root in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        })
        {
            if (string.IsNullOrWhiteSpace(root))
            {
                continue;
            }
            var candidate = Path.Combine(root, "VideoLAN", "VLC", "vlc.exe");
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }
        return null;
    }
}
