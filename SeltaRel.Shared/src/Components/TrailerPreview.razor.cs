using SeltaRel.Core.Utilities;
using SeltaRel.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace SeltaRel.Shared.Components;

/// <summary>
/// Muted, looping trailer preview overlaid on a card after a delay. Low-end
/// devices keep the plain artwork.
/// </summary>
public class TrailerPreview : ComponentBase, IDisposable
{
    [Inject] private InteropService Interop { get; set; } = null!;

    /// <summary>Raw trailer URL — a direct video file or a YouTube link.</summary>
    [Parameter] public string? Url { get; set; }

    /// <summary>How long to wait before the preview loads.</summary>
    [Parameter] public TimeSpan Delay { get; set; } = TimeSpan.FromSeconds(1.5);

    /// <summary>
    /// One source per pending show, replaced whenever Url changes.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Starts null, so a first Url of null returns early and nothing is ever shown.
    /// </summary>
    private string? _url;
    private TrailerEmbed? _embed;
    private bool _visible;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Nothing renders until the delay has elapsed and the low-end check has passed.
        if (!_visible || _embed is null)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "trailer-preview");
        builder.AddAttribute(2, "aria-hidden", "true");
        if (_embed.Kind == TrailerKind.Video)
        {
            builder.OpenElement(3, "video");
            builder.AddAttribute(4, "class", "trailer-preview__media");
            builder.AddAttribute(5, "src", _embed.Url);
            // Browsers allow autoplay only for muted video, so dropping this stops playback.
            builder.AddAttribute(6, "muted");
            builder.AddAttribute(7, "autoplay");
            builder.AddAttribute(8, "loop");
            builder.AddAttribute(9, "playsinline");
            builder.AddAttribute(10, "preload", "auto");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(11, "iframe");
            builder.AddAttribute(12, "class", "trailer-preview__media");
            builder.AddAttribute(13, "src", _embed.Url);
            builder.AddAttribute(14, "title", "Previsualización del tráiler");
            builder.AddAttribute(15, "allow", "autoplay; encrypted-media; picture-in-picture");
            // Kept out of the tab order, like the aria-hidden wrapper, so the preview never takes
            // focus.
            builder.AddAttribute(16, "tabindex", "-1");
            builder.AddAttribute(17, "referrerpolicy", "strict-origin-when-cross-origin");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Cards refresh on tab switches and list invalidations without changing
        // the pointer state, so an identical Url must keep the dwell timer.
        if (string.Equals(_url, Url, StringComparison.Ordinal))
        {
            return;
        }

        // Order matters here. The old delay is cancelled before a new one starts, so a stale task
        // cannot reveal the new embed early.
        _url = Url;
        _embed = TrailerEmbed.Resolve(Url);
        _visible = false;
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
        // If Resolve gives no embed for the Url, no timer starts and the preview stays hidden.
        if (_embed is not null)
        {
            _cts = new CancellationTokenSource();
            _ = ShowAfterDelayAsync(_cts.Token);
        }
    }

    private async Task ShowAfterDelayAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(Delay, token);
            // Autoplaying video and iframes are heavy on low-end devices —
            // keep those on poster artwork rather than hitching.
            if (await Interop.IsLowEndDeviceAsync(token))
            {
                return;
            }
            // The delay continues off the renderer's context, so the state change is marshalled
            // back.
            await InvokeAsync(() =>
            {
                _visible = true;
                StateHasChanged();
            });
        }
        catch (OperationCanceledException)
        {
            // Url changed or component disposed before the delay elapsed.
        }
    }

    /// <summary>
    /// Cancelling ends any pending delay, and the catch in ShowAfterDelayAsync swallows the
    /// cancellation.
    /// </summary>
    public void Dispose()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }
}
