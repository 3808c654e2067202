/*
 * Shows a stream in a new native window on the main thread and turns the end of playback into a
 * single result. Setup runs inside InvokeOnMainThreadAsync. The outcome travels through a
 * TaskCompletionSource that can be completed by the media events, the window's Closed event, a
 * setup failure or cancellation, and the first completion wins. A local Finish function builds the
 * result once from the playback session, then stops the player, the lease-renewal timer and the
 * window.
 */
namespace SeltaRel.App;

#pragma warning disable CA1416 // WinUI child windows are Windows-only.

/// <summary>Plays a stream in a native WinUI window. HLS manifests go through
/// AdaptiveMediaSource, falling back to a plain URI source; other URLs use
/// CreateFromUri. The result arrives when playback ends or fails, the window
/// closes, or the call is cancelled.</summary>
public sealed class WindowsNativePlaybackService : SeltaRel.Core.Services.INativePlaybackService
{
    public bool IsSupported => true;

    public async Task<SeltaRel.Core.Services.NativePlaybackResult?> PlayAsync(
        SeltaRel.Core.Services.NativePlaybackRequest request,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.Url))
        {
            return null;
        }
        // Continuations run asynchronously so the awaiting caller does not resume inside Finish on
        // the main thread before cleanup has run.
        var completion = new TaskCompletionSource<SeltaRel.Core.Services.NativePlaybackResult?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            Windows.Media.Playback.MediaPlayer? player = null;
            Microsoft.UI.Xaml.Window? window = null;
            Timer? leaseTimer = null;
            // Guards Finish against running twice: ending playback closes the window, and closing
            // raises Closed, which calls Finish again.
            var finished = false;
            void Finish(bool failed, string? error = null)
            {
                if (finished) return;
                finished = true;
                try
                {
                    var info = player?.PlaybackSession;
                    var position = info?.Position.TotalSeconds ?? 0;
                    var duration = info?.NaturalDuration.TotalSeconds ?? 0;
                    // An unknown or infinite duration is treated as 0, so such a stream is never
                    // reported as completed.
                    if (double.IsNaN(duration) || double.IsInfinity(duration)) duration = 0;
                    // Completed means a non-live stream with a known duration that reached its
                    // last two seconds. With a duration of 3600, a position of 3598.5 counts and
                    // 3500 does not.
                    completion.TrySetResult(failed
                        ? new SeltaRel.Core.Services.NativePlaybackResult(position, duration, false, true, error)
                        : new SeltaRel.Core.Services.NativePlaybackResult(position, duration,
                            !request.IsLive && duration > 0 && position >= duration - 2, false, null));
                    player?.Pause();
                    leaseTimer?.Dispose();
                    player?.Dispose();
                    window?.Close();
                }
                catch { completion.TrySetResult(null); }
            }
            try
            {
                player = new Windows.Media.Playback.MediaPlayer { AutoPlay = true };
                SeltaRel.Core.Services.CatalogService? catalog = null;
                if (IPlatformApplication.Current?.Services.GetService<SeltaRel.Core.Services.CatalogService>() is { } service)
                {
                    catalog = service;
                    // When the catalog service can be resolved, its stream lease is renewed
                    // fire-and-forget every 60 seconds, starting after 60 seconds. This continues
                    // until Finish runs and disposes the timer.
                    leaseTimer = new Timer(_ =>
                    {
                        if (finished)
                        {
                            return;
                        }
                        try { _ = catalog.RenewStreamLeaseAsync(); } catch { }
                    }, null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));
                }
                player.MediaOpened += (_, _) =>
                {
                    // The saved start position is applied only once media has opened, and only for
                    // non-live streams with a positive value.
                    if (request.StartPositionSeconds > 0 && !request.IsLive)
                    { try { player.PlaybackSession.Position = TimeSpan.FromSeconds(request.StartPositionSeconds); } catch { } }
                };
                // Media events are marshalled to the main thread because Finish closes the window.
                player.MediaEnded += (_, _) => MainThread.BeginInvokeOnMainThread(() => Finish(false));
                player.MediaFailed += (_, args) => MainThread.BeginInvokeOnMainThread(() => Finish(true, args.ErrorMessage));
                var element = new Microsoft.UI.Xaml.Controls.MediaPlayerElement
                {
                    AreTransportControlsEnabled = true,
                    AutoPlay = true,
                };
                element.SetMediaPlayer(player);
                window = new Microsoft.UI.Xaml.Window
                {
                    Title = string.IsNullOrWhiteSpace(request.Title) ? "RaltaTec" : request.Title,
                    Content = element,
                };
                // Closing the window by hand yields a non-failed result with the position reached.
                window.Closed += (_, _) => Finish(false);
                window.Activate();

                var url = new Uri(request.Url);
                // The extension check looks at the path only, so a query string such as "?token=x"
                // after ".m3u8" still selects the adaptive source.
                if (url.AbsolutePath.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase))
                {
                    var adaptive = await Windows.Media.Streaming.Adaptive.AdaptiveMediaSource.CreateFromUriAsync(url);
                    player.Source = adaptive.Status == Windows.Media.Streaming.Adaptive.AdaptiveMediaSourceCreationStatus.Success
                        ? Windows.Media.Core.MediaSource.CreateFromAdaptiveMediaSource(adaptive.MediaSource)
                        : Windows.Media.Core.MediaSource.CreateFromUri(url);
                }
                else
                {
                    player.Source = Windows.Media.Core.MediaSource.CreateFromUri(url);
                }
            }
            catch
            {
                // A setup failure completes the result with null and releases whatever was already
                // created.
                completion.TrySetResult(null);
                try
                {
                    player?.Dispose();
                    window?.Close();
                }
                catch { }
            }
        });
        // Registered only after setup has returned. Cancelling completes the result with null, and
        // the registration is disposed once the result is returned.
        using var registration = cancellationToken.Register(() => completion.TrySetResult(null));
        return await completion.Task;
    }
}
