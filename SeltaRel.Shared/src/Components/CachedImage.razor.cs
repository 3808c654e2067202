/*
 * Shows one image inside a wrapper div, choosing among a plain img with a src, bytes fetched
 * through ImageCacheService and pushed into an img element through InteropService, fallback text,
 * or a skeleton placeholder. OnParametersSetAsync resets the state and decides per source whether
 * the browser loads the URL directly. Otherwise OnAfterRenderAsync registers a visibility
 * observer, or loads at once if registration fails. LoadAsync fetches the bytes, and a later
 * render pushes them. A failed push falls back to the direct URL, and a failed direct load either
 * tries the cache or ends in the fallback. One CancellationTokenSource per source ties each async
 * step to the source it started for.
 */
using System.Threading;
using SeltaRel.Core.Configuration;
using SeltaRel.Core.Services;
using SeltaRel.Core.Utilities;
using SeltaRel.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
namespace SeltaRel.Shared.Components;

public class CachedImage : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Hosts loaded directly over https even when Options.DirectImageLoading is off; the match
    /// ignores case.
    /// </summary>
    private static readonly HashSet<string> DirectHosts =
        new(StringComparer.OrdinalIgnoreCase) { "image.tmdb.org" };

    /// <summary>
    /// Replaced on every source change and nulled on dispose; async steps compare their captured
    /// copy against it to drop stale results.
    /// </summary>
    private CancellationTokenSource? _cts;
    private ElementReference _container;
    private string? _currentSrc;
    /// <summary>
    /// _direct renders the src-based img, _directFailed records that one direct attempt already
    /// failed, and _failed renders the fallback text.
    /// </summary>
    private bool _direct, _directFailed, _disposed, _failed;
    private ElementReference _image;
    /// <summary>
    /// _loadRequested stops a second fetch when both the visibility callback and a fallback path
    /// call LoadAsync; _pushed stops the bytes being sent to the img again on later renders.
    /// </summary>
    private bool _loadRequested, _pushed, _visibilityRegistered;
    private ImagePayload? _payload;
    private DotNetObjectReference<CachedImage>? _self;
    [Parameter, EditorRequired] public string? Src { get; set; }
    [Parameter] public string? Alt { get; set; }
    [Parameter] public string FallbackText { get; set; } = "SM";
    [Parameter] public string? Class { get; set; }
    [Parameter] public string? ImageClass { get; set; }
    [Parameter] public string Loading { get; set; } = "lazy";
    [Parameter] public int Width { get; set; }
    [Inject] private SeltaRelOptions Options { get; set; } = null!;
    [Inject] private InteropService Interop { get; set; } = null!;
    [Inject] private ImageCacheService ImageCache { get; set; } = null!;
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "cached-image " + (
Class));
            __builder.AddElementReferenceCapture(2, delegate (global::Microsoft.AspNetCore.Components.ElementReference __value)
            {
                _container = __value;
            }
            );
            // The branches are checked in order, so a direct source wins over a failure and the
            // skeleton shows only while nothing has been decided or loaded.
            if (_direct && !string.IsNullOrWhiteSpace(_currentSrc))
            {
                __builder.OpenElement(3, "img");
                __builder.AddAttribute(4, "class", "cached-image__img " + (
ImageClass));
                __builder.AddAttribute(5, "src", (
_currentSrc));
                __builder.AddAttribute(6, "alt", (
Alt));
                __builder.AddAttribute(7, "loading", (
Loading));
                __builder.AddAttribute(8, "decoding", ("async"));
                __builder.AddAttribute(9, "onerror", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.ErrorEventArgs>(this, (global::System.Func<Task>)(async () =>
                {
                    await OnDirectErrorAsync();
                }
                )));
                __builder.CloseElement();
            }
            else if (_failed)
            {
                __builder.OpenElement(10, "div");
                __builder.AddAttribute(11, "class", "cached-image__fallback");
                __builder.AddAttribute(12, "aria-label", (
Alt));
                __builder.OpenElement(13, "span");
                __builder.AddContent(14, 
FallbackText);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else if (_payload != null)
            {
                // This img gets no src; its captured reference lets OnAfterRenderAsync hand it the
                // cached bytes after the element exists.
                __builder.OpenElement(15, "img");
                __builder.AddAttribute(16, "class", "cached-image__img " + (
ImageClass));
                __builder.AddAttribute(17, "alt", (
Alt));
                __builder.AddAttribute(18, "decoding", ("async"));
                __builder.AddElementReferenceCapture(19, delegate (global::Microsoft.AspNetCore.Components.ElementReference __value)
                {
                    _image = __value;
                }
                );
                __builder.CloseElement();
            }
            else
            {
                __builder.AddMarkupContent(20, "<div class=\"cached-image__skeleton\"></div>");
            }

            __builder.CloseElement();
        }
    }

    protected override async Task OnParametersSetAsync()
    {
        var src = ImageSizing.ForWidth(Src, Width);
        // An unchanged sized source keeps all state, so a parent re-render doesn't fetch again.
        if (string.Equals(_currentSrc, src, StringComparison.Ordinal)) return;
        _currentSrc = src;
        _directFailed = _pushed = _failed = _direct = _loadRequested = _visibilityRegistered = false;
        _payload = null;
        // Cancelling the previous source's token makes its pending fetch or push give up.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        if (string.IsNullOrWhiteSpace(_currentSrc))
        {
            _failed = true;
            return;
        }
        if (_currentSrc.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            _direct = _loadRequested = true;
            return;
        }
        bool direct = Uri.TryCreate(_currentSrc, UriKind.Absolute, out var uri)
                      && ((Options.DirectImageLoading && uri.Scheme is "http" or "https")
                          || (uri.Scheme == "https" && DirectHosts.Contains(uri.Host)));
        // A non-direct source leaves _loadRequested false, so the next OnAfterRenderAsync starts
        // visibility tracking.
        if (direct) { _direct = _loadRequested = true; return; }
    }

    private async Task OnDirectErrorAsync()
    {
        if (_disposed) return;
        // With DirectImageLoading on there is no cache path to try, and after an earlier failure a
        // second one ends in the fallback text.
        if (_directFailed || Options.DirectImageLoading)
        {
            _direct = false;
            _failed = true;
            await InvokeAsync(StateHasChanged);
            return;
        }
        // The first direct failure clears _loadRequested so LoadAsync is allowed to fetch the
        // image through the cache.
        _directFailed = true;
        _direct = false;
        _payload = null;
        _pushed = _loadRequested = false;
        await LoadAsync();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_disposed) return;
        if (!_loadRequested && !_visibilityRegistered && !string.IsNullOrWhiteSpace(_currentSrc))
        {
            _self ??= DotNetObjectReference.Create(this);
            var cts = _cts;
            if (cts is null) return;
            _visibilityRegistered = await Interop.ObserveVisibleAsync(_container, _self, cts.Token);
            // If the source changed or the component was disposed while registering, this render's
            // work is abandoned.
            if (_disposed || cts.IsCancellationRequested || !ReferenceEquals(cts, _cts)) return;
            if (!_visibilityRegistered) await LoadAsync();
        }
        // Runs on the render after LoadAsync stores a payload, when the payload img and its
        // reference exist.
        if (_payload is null || _pushed || _cts is null || _disposed) return;
        var token = _cts.Token;
        bool ok;
        try { ok = await Interop.SetImageAsync(_image, _currentSrc ?? string.Empty,
                                   _payload.Bytes, _payload.ContentType, token); }
        catch (Exception) when (token.IsCancellationRequested || _disposed) { return; }
        if (ok) { _pushed = true; return; }
        // Setting both flags shows the URL directly, and if that also errors, OnDirectErrorAsync
        // shows the fallback.
        _directFailed = true; _direct = true;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Exposed to script under this name through the object reference passed to
    /// ObserveVisibleAsync.
    /// </summary>
    [JSInvokable("LoadWhenVisibleAsync")]
    public Task LoadWhenVisibleAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        var src = _currentSrc; var cts = _cts;
        if (_disposed || _loadRequested || string.IsNullOrWhiteSpace(src) || cts is null) return;
        // Set before the first await so an overlapping call returns instead of fetching twice.
        _loadRequested = true;
        try
        {
            var image = await ImageCache.GetAsync(src, cts.Token);
            // When the sized URL misses, the unsized Src is tried once, but only if it differs.
            if (image is null && !string.IsNullOrWhiteSpace(Src)
                && !string.Equals(src, Src, StringComparison.Ordinal) && !cts.IsCancellationRequested)
                image = await ImageCache.GetAsync(Src, cts.Token);
            if (_disposed || cts.IsCancellationRequested || !ReferenceEquals(cts, _cts)) return;
            _payload = image;
            _failed = image is null;
            await InvokeAsync(StateHasChanged);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested || _disposed) { }
    }

    public async ValueTask DisposeAsync()
    {
        // Setting _disposed and nulling _cts first makes every in-flight continuation fail its
        // checks and return.
        _disposed = true;
        var cts = _cts;
        _cts = null;
        cts?.Cancel();
        cts?.Dispose();
        try { await Interop.ReleaseImageAsync(_image); }
        catch (Exception ex) when (ex is JSException or Microsoft.JSInterop.JSDisconnectedException or ObjectDisposedException) { }
        _self?.Dispose();
        try { await Interop.UnobserveVisibleAsync(_container); }
        catch (Exception) when (_disposed) { }
    }
}
