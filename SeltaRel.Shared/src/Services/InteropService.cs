/*
 * Exposes browser features to Blazor components as async C# methods by calling named functions in
 * one JavaScript module: focus and TV navigation, keyboard avoidance, visibility observation,
 * images and video blobs, clipboard, sharing, QR codes, scrolling and opening links. Each wrapper
 * method, once past any argument check, gets the module from ModuleAsync, which imports it on
 * first use and shares the reference. It then invokes one export by name. JS errors, disconnects,
 * cancellation and disposal are swallowed, so void calls just return and value calls fall back to
 * false or null. The records after the class carry player and channel data.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace SeltaRel.Shared.Services;

public sealed class InteropService : IAsyncDisposable
{
    /// <summary>
    /// Path handed to the JS "import" call; the query string is part of the URL, so changing it
    /// makes the browser fetch it as a different resource.
    /// </summary>
    public const string ModulePath = "./_content/SeltaRel.Shared/js/interop.js?v=30";

    private readonly IJSRuntime _js;
    /// <summary>
    /// Null until the first import succeeds, and set back to null by DisposeAsync.
    /// </summary>
    private IJSObjectReference? _module;
    /// <summary>
    /// One-slot semaphore so that concurrent first calls import the module only once.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public InteropService(IJSRuntime js) => _js = js;

    public async Task FocusTvContentAsync(bool avoidTextInput = false, CancellationToken cancellationToken = default)
    {
        try
        {
            // The inner await resolves the module and the outer one awaits the JS call; the same
            // token can cancel either step.
            await (await ModuleAsync(cancellationToken)).InvokeVoidAsync("focusTvContent", cancellationToken, avoidTextInput);
        }
        catch (Exception exception) when (IsInteropFailure(exception)) { }
    }

    public async Task EnableKeyboardAvoidanceAsync(string containerSelector, CancellationToken cancellationToken = default)
    {
        try
        {
            await (await ModuleAsync(cancellationToken)).InvokeVoidAsync("enableKeyboardAvoidance", cancellationToken, containerSelector);
        }
        catch (Exception exception) when (IsInteropFailure(exception)) { }
    }

    public async Task DisableKeyboardAvoidanceAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await (await ModuleAsync(cancellationToken)).InvokeVoidAsync("disableKeyboardAvoidance", cancellationToken);
        }
        catch (Exception exception) when (IsInteropFailure(exception)) { }
    }

    public async Task UnobserveVisibleAsync(ElementReference element, CancellationToken cancellationToken = default)
    {
        try
        {
            await (await ModuleAsync(cancellationToken)).InvokeVoidAsync("unobserveVisible", cancellationToken, element);
        }
        catch (Exception exception) when (IsInteropFailure(exception)) { }
    }

    /// <summary>
    /// Returns the JS function's bool, but also false on any interop failure, so a caller cannot
    /// tell a failed call from a false answer.
    /// </summary>
    public async Task<bool> ObserveVisibleAsync(ElementReference element, object dotNetRef, CancellationToken cancellationToken = default)
    {
        try { return await (await ModuleAsync(cancellationToken)).InvokeAsync<bool>("observeVisible", cancellationToken, element, dotNetRef); }
        catch (Exception exception) when (IsInteropFailure(exception)) { return false; }
    }

    /// <summary>
    /// The bytes travel as a Base64 string, which grows the payload by about a third: 30,000 bytes
    /// become 40,000 characters. A null array makes Convert throw ArgumentNullException, which the
    /// filter does not catch.
    /// </summary>
    public async Task<bool> SetImageAsync(ElementReference image, string key, byte[] bytes, string contentType, CancellationToken cancellationToken = default)
    {
        try
        {
            await (await ModuleAsync(cancellationToken)).InvokeVoidAsync("setImage", cancellationToken, image, key, Convert.ToBase64String(bytes), contentType);
            // True only means the JS call completed without throwing.
            return true;
        }
        catch (Exception exception) when (IsInteropFailure(exception)) { return false; }
    }

    public async Task ScrollRowAsync(string elementId, int direction, CancellationToken cancellationToken = default)
    {
        try
        {
            await (await ModuleAsync(cancellationToken)).InvokeVoidAsync("scrollRow", cancellationToken, elementId, direction);
        }
        catch (Exception exception) when (IsInteropFailure(exception)) { }
    }

    public async Task WatchRowArrowsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await (await ModuleAsync(cancellationToken)).InvokeVoidAsync("watchRowArrows", cancellationToken);
        }
        catch (Exception exception) when (IsInteropFailure(exception)) { }
    }

    public async Task ReleaseImageAsync(ElementReference element, CancellationToken cancellationToken = default)
    {
        try
        {
            await (await ModuleAsync(cancellationToken)).InvokeVoidAsync("releaseImage", cancellationToken, element);
        }
        catch (Exception exception) when (IsInteropFailure(exception)) { }
    }

    /// <summary>
    /// Returns whatever string the JS function returns, or null when interop fails; empty data is
    /// sent as an empty Base64 string.
    /// </summary>
    public async Task<string?> CreateVideoBlobAsync(ReadOnlyMemory<byte> data, string contentType, CancellationToken cancellationToken = default)
    {
        try
        {
            return await (await ModuleAsync(cancellationToken)).InvokeAsync<string?>(
                "createVideoBlob",
                cancellationToken,
                Convert.ToBase64String(data.Span),
                contentType);
        }
        catch (Exception exception) when (IsInteropFailure(exception))
        {
            return null;
        }
    }

    public async Task RevokeVideoBlobAsync(string? url, CancellationToken cancellationToken = default)
    {
        // Null, empty or whitespace URLs return before the module is touched, so passing the null
        // from a failed CreateVideoBlobAsync is harmless.
        if (string.IsNullOrWhiteSpace(url)) return;
        try
        {
            await (await ModuleAsync(cancellationToken)).InvokeVoidAsync("revokeVideoBlob", cancellationToken, url);
        }
        catch (Exception exception) when (IsInteropFailure(exception)) { }
    }

    public async Task<bool> IsLowEndDeviceAsync(CancellationToken cancellationToken = default)
    {
        // A failed call reports false, so callers treat the device as not low-end.
        try { return await (await ModuleAsync(cancellationToken)).InvokeAsync<bool>("isLowEndDevice", cancellationToken); }
        catch (Exception exception) when (IsInteropFailure(exception)) { return false; }
    }

    public async Task ScrollToTopAsync(CancellationToken cancellationToken = default)
    {
        try { await (await ModuleAsync(cancellationToken)).InvokeVoidAsync("scrollToTop", cancellationToken); }
        catch (Exception exception) when (IsInteropFailure(exception)) { }
    }

    /// <summary>
    /// Calls the same JS function with the same argument as CopyTextAsync and behaves the same.
    /// </summary>
    public async Task<bool> CopyAsync(string text, CancellationToken cancellationToken = default)
    {
        try { return await (await ModuleAsync(cancellationToken)).InvokeAsync<bool>("copyText", cancellationToken, text); }
        catch (Exception exception) when (IsInteropFailure(exception)) { return false; }
    }

    public async Task FocusAsync(string selector, CancellationToken cancellationToken = default)
    {
        try { await (await ModuleAsync(cancellationToken)).InvokeVoidAsync("focusElement", cancellationToken, selector); }
        catch (Exception exception) when (IsInteropFailure(exception)) { }
    }

    public async Task RenderQrCodeAsync(string selector, string value, CancellationToken cancellationToken = default)
    {
        try { await (await ModuleAsync(cancellationToken)).InvokeVoidAsync("renderQrCode", cancellationToken, selector, value); }
        catch (Exception exception) when (IsInteropFailure(exception)) { }
    }

    public async Task EnableTvNavigationAsync(bool enabled, bool avoidAutomaticTextFocus = false, CancellationToken cancellationToken = default)
    {
        try { await (await ModuleAsync(cancellationToken)).InvokeVoidAsync("enableTvNavigation", cancellationToken, enabled, avoidAutomaticTextFocus); }
        catch (Exception exception) when (IsInteropFailure(exception)) { }
    }

    public async Task<bool> CopyTextAsync(string text, CancellationToken cancellationToken = default)
    {
        try { return await (await ModuleAsync(cancellationToken)).InvokeAsync<bool>("copyText", cancellationToken, text); }
        catch (Exception exception) when (IsInteropFailure(exception)) { return false; }
    }

    public async Task<bool> ShareTextAsync(string title, string text, CancellationToken cancellationToken = default)
    {
        try { return await (await ModuleAsync(cancellationToken)).InvokeAsync<bool>("shareText", cancellationToken, title, text); }
        catch (Exception exception) when (IsInteropFailure(exception)) { return false; }
    }

    public async Task OpenExternalAsync(string url, CancellationToken cancellationToken = default)
    {
        try { await (await ModuleAsync(cancellationToken)).InvokeVoidAsync("openExternal", cancellationToken, url); }
        catch (Exception exception) when (IsInteropFailure(exception)) { }
    }

    /// <summary>
    /// On the fast path the module is read without the lock. On the slow path the ??= inside the
    /// lock re-checks, so a second waiter reuses the first import. If the import throws, _module
    /// stays null and the next call retries.
    /// </summary>
    private async ValueTask<IJSObjectReference> ModuleAsync(CancellationToken cancellationToken)
    {
        if (_module is not null) return _module;
        // Cancelling here throws before the try, so Release is not called for a slot that was
        // never taken.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            _module ??= await _js.InvokeAsync<IJSObjectReference>("import", cancellationToken, ModulePath);
            return _module;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Exception filter shared by the wrappers; anything not listed here, such as
    /// ArgumentNullException, propagates to the caller.
    /// </summary>
    private static bool IsInteropFailure(Exception exception) =>
        exception is JSException or JSDisconnectedException or TaskCanceledException or OperationCanceledException or ObjectDisposedException;

    /// <summary>
    /// Disposes the imported module and then the semaphore.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_module is null) return;
        // A disconnected circuit means the JS side is already gone, so that failure is ignored.
        try { await _module.DisposeAsync(); }
        catch (JSDisconnectedException) { }
        _module = null;
        // A later call that needs to import then throws ObjectDisposedException from WaitAsync,
        // which IsInteropFailure swallows.
        _gate.Dispose();
    }
}

public sealed record PlayerProgress(double Position, double Duration);

public sealed record PlayerLevel(int Index, string Label, int? Height, long? Bitrate);
public sealed record PlayerTrack(int Index, string Label, string Language, string? Url = null);
public sealed record PlayerChannel(
    string Id,
    string Name,
    string Number,
    string Logo,
    string NowTitle,
    double Progress = 0,
    bool IsWatched = false,
    int? Season = null)
{
    /// <summary>
    /// First character of the trimmed name, upper-cased: "  apple " gives "A". Null, empty or
    /// whitespace-only names give "?".
    /// </summary>
    public string Initial => string.IsNullOrWhiteSpace(Name) ? "?" : Name.Trim()[..1].ToUpperInvariant();
}
