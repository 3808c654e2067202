/*
 * Shows a connectivity banner only while the JavaScript side reports the app as offline. After the
 * first render it imports an interop module and passes a .NET reference so the script can call
 * OnConnectivityChanged, then seeds the state from the value the watch call returns. Both paths
 * update _offline and re-render only when the value actually changes. Disposal stops the watch,
 * then releases the module and the reference.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace SeltaRel.Shared.Components;

/// <summary>App-wide strip shown only while there is no connection.</summary>
public class OfflineBanner : ComponentBase, IAsyncDisposable
{
    private const string ModulePath = "./_content/SeltaRel.Shared/js/interop.js?v=30";

    [Inject] private IJSRuntime JS { get; set; } = default!;

    private IJSObjectReference? _module;
    private DotNetObjectReference<OfflineBanner>? _self;
    private bool _offline;
    private bool _watching;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Nothing renders while online, and _offline starts false, so no banner appears until the
        // script reports a disconnect.
        if (!_offline) return;

        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "offline-banner");
        __builder.AddAttribute(2, "role", "status");
        __builder.AddAttribute(3, "aria-live", "polite");
        __builder.OpenComponent<Icon>(4);
        __builder.AddComponentParameter(5, "Name", "wifi-off");
        __builder.AddComponentParameter(6, "Size", 15);
        __builder.CloseComponent();
        __builder.AddMarkupContent(7, "\n        ");
        __builder.AddMarkupContent(8, "<span>Sin conexión · se muestra el contenido guardado</span>");
        __builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // _watching keeps the watch from being registered more than once for this component.
        if (!firstRender || _watching) return;
        _watching = true;

        try
        {
            _self ??= DotNetObjectReference.Create(this);
            _module ??= await JS.InvokeAsync<IJSObjectReference>("import", ModulePath);

            var online = await _module.InvokeAsync<bool>("watchConnectivity", _self);
            // Equal values mean the stored state disagrees: online false with _offline false sets
            // _offline true and re-renders.
            if (online == _offline)
            {
                _offline = !online;
                StateHasChanged();
            }
        }
        catch (Exception exception) when (IsInteropFailure(exception)) { }
    }

    [JSInvokable]
    public void OnConnectivityChanged(bool online)
    {
        var offline = !online;
        if (offline == _offline) return;

        _offline = offline;
        // The call arrives through JS interop, so the re-render is queued through InvokeAsync
        // rather than called directly.
        _ = InvokeAsync(StateHasChanged);
    }

    public async ValueTask DisposeAsync()
    {
        if (_module is not null)
        {
            try
            {
                // The watch is stopped before the reference it was given is disposed below.
                await _module.InvokeVoidAsync("unwatchConnectivity");
                await _module.DisposeAsync();
            }
            catch (Exception exception) when (IsInteropFailure(exception)) { }
        }

        _module = null;
        _self?.Dispose();
        _self = null;
    }

    /// <summary>
    /// Only these interop-related exceptions are swallowed; any other exception still propagates.
    /// </summary>
    private static bool IsInteropFailure(Exception exception) => exception
        is JSException or JSDisconnectedException or TaskCanceledException or ObjectDisposedException;
}
