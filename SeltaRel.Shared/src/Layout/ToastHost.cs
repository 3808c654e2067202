using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using SeltaRel.Shared.Components;
using SeltaRel.Shared.Services;

namespace SeltaRel.Shared.Layout;

/// <summary>
/// Renderiza los avisos emitidos por <see cref="ToastService"/>. Se suscribe al flujo de avisos
/// al inicializarse y se da de baja al liberarse.
/// </summary>
/// <remarks>
/// Accesibilidad: este componente declara por sí mismo <c>aria-live="polite"</c> y un botón de
/// cierre por aviso. Los avisos desaparecen de forma automática pasados unos segundos; el botón
/// de cierre permite descartarlos antes. El texto del aviso es siempre texto plano (nunca se
/// interpreta marcado), de modo que un mensaje derivado de datos del usuario o de fuentes remotas
/// no puede introducir HTML ni scripts en la página.
/// </remarks>
public class ToastHost : ComponentBase, IDisposable
{
    [Inject] private ToastService Toasts { get; set; } = default!;

    private readonly List<ToastMessage> _items = new();
    private readonly CancellationTokenSource _cts = new();
    private bool _disposed;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div"); __builder.AddAttribute(1, "class", "toast-host"); __builder.AddAttribute(2, "aria-live", "polite"); __builder.AddAttribute(3, "aria-atomic", "false");
        {
            foreach (var toast in _items)
            {
                // Keying by Id keeps each notice tied to its own element, so removing one does not
                // shift another's close button or icon onto it.
                __builder.OpenElement(4, "div"); __builder.AddAttribute(5, "class", "toast toast--" + toast.Kind.ToString().ToLowerInvariant()); __builder.SetKey(toast.Id);
                {
                    // Glifo según tipo.
                    __builder.OpenComponent<SeltaRel.Shared.Components.Icon>(6);
                    __builder.AddComponentParameter(7, "Name", IconFor(toast.Kind));
                    __builder.AddComponentParameter(8, "Size", 18);
                    __builder.CloseComponent();
                    // AddContent writes the text as encoded text, never as markup.
                    __builder.AddMarkupContent(9, "\n            ");__builder.OpenElement(10, "span"); __builder.AddAttribute(11, "class", "toast__text"); __builder.AddContent(12, toast.Text); __builder.CloseElement();__builder.AddMarkupContent(13, "\n            ");__builder.OpenElement(14, "button"); __builder.AddAttribute(15, "class", "toast__close"); __builder.AddAttribute(16, "type", "button"); __builder.AddAttribute(17, "aria-label", "Cerrar"); __builder.AddAttribute(18, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Remove(toast.Id)));
                    {
                        __builder.OpenComponent<SeltaRel.Shared.Components.Icon>(19);
                        __builder.AddComponentParameter(20, "Name", "close");
                        __builder.AddComponentParameter(21, "Size", 14);
                        __builder.CloseComponent();
                    }
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
        }
        __builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        Toasts.Published += OnPublished;
    }

    private void OnPublished(ToastMessage message)
    {
        // Published may fire off the renderer's thread. InvokeAsync moves the whole add, delay and
        // remove sequence onto the renderer's context, so _items is touched only there. The
        // returned task is discarded, so the publisher never waits for the delay.
        _ = InvokeAsync(async () =>
        {
            if (_disposed) return;
            _items.Add(message);
            StateHasChanged();
            try
            {
                // Más largos los de error, para dar tiempo de leerlos.
                await Task.Delay(TimeSpan.FromSeconds(message.Kind == ToastKind.Error ? 7 : 5), _cts.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            // If the close button already removed this notice, RemoveAll finds nothing and no
            // re-render happens.
            Remove(message.Id);
        });
    }

    private void Remove(Guid id)
    {
        // A close click can still arrive after disposal, so it is ignored here.
        if (_disposed) return;
        if (_items.RemoveAll(item => item.Id == id) > 0)
        {
            StateHasChanged();
        }
    }

    /// <summary>
    /// Error and Warning share a glyph. Only the toast--error or toast--warning class tells them
    /// apart.
    /// </summary>
    private static string IconFor(ToastKind kind) => kind switch
    {
        ToastKind.Success => "check",
        ToastKind.Error => "alert",
        ToastKind.Warning => "alert",
        _ => "info",
    };

    public void Dispose()
    {
        // Set before the token source is cancelled and disposed, so a callback still queued
        // returns at the guard instead of reading _cts.Token, which throws once disposed.
        _disposed = true;
        Toasts.Published -= OnPublished;
        _cts.Cancel();
        _cts.Dispose();
    }
}
