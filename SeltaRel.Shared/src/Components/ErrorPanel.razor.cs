/*
 * Renders an alert panel for a failed operation. It shows an icon, title and message, then
 * optional technical details, an error code and trace line with a copy button, and a row of
 * actions. ShowDetails is the panel's only internal state; the toggle button flips it, and the
 * event callback's re-render shows or hides the details block. CopyCodeAsync sends the same code
 * and trace text shown on screen to the browser clipboard through JS interop. The retry and
 * secondary actions call back to the parent, which owns Busy and whatever state the retry changes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace SeltaRel.Shared.Components;

public class ErrorPanel : ComponentBase
{
    [Parameter] public string Icon { get; set; } = "alert";
    [Parameter] public string Title { get; set; } = "Algo salió mal";
    [Parameter] [EditorRequired] public string Message { get; set; } = string.Empty;
    [Parameter] public string? Details { get; set; }
    [Parameter] public string? Code { get; set; }
    [Parameter] public string? TraceId { get; set; }
    [Parameter] public EventCallback OnRetry { get; set; }
    [Parameter] public string RetryText { get; set; } = "Reintentar";
    [Parameter] public bool Busy { get; set; }
    [Parameter] public EventCallback OnSecondary { get; set; }
    [Parameter] public string? SecondaryText { get; set; } = "Volver al inicio";
    [Parameter] public string? SecondaryHref { get; set; } = "/home";
    [Parameter] public string? Class { get; set; }

    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// Starts false, so details are hidden on first render; the value persists across parameter
    /// changes.
    /// </summary>
    private bool ShowDetails { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "error-panel " + Class);
        builder.AddAttribute(2, "role", "alert");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "error-panel__icon");
        builder.OpenComponent<Icon>(5);
        builder.AddComponentParameter(6, "Name", Icon);
        builder.AddComponentParameter(7, "Size", 30);
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(8, "\n    ");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "error-panel__body");

        builder.OpenElement(11, "h2");
        builder.AddAttribute(12, "class", "error-panel__title");
        builder.AddContent(13, Title);
        builder.CloseElement();

        builder.AddMarkupContent(14, "\n        ");
        builder.OpenElement(15, "p");
        builder.AddAttribute(16, "class", "error-panel__message");
        builder.AddContent(17, Message);
        builder.CloseElement();

        // Both conditions must hold: Details must be non-blank and the user must have toggled the
        // details open.
        if (!string.IsNullOrWhiteSpace(Details) && ShowDetails)
        {
            builder.OpenElement(18, "pre");
            builder.AddAttribute(19, "class", "error-panel__details");
            builder.AddContent(20, Details);
            builder.CloseElement();
        }

        // Shown when either value is present; with Code E42 and TraceId abc the line reads E42 ·
        // abc.
        if (!string.IsNullOrWhiteSpace(Code) || !string.IsNullOrWhiteSpace(TraceId))
        {
            builder.OpenElement(21, "p");
            builder.AddAttribute(22, "class", "error-panel__code");
            builder.OpenElement(23, "code");
            builder.AddContent(24, Code);
            builder.AddContent(25, string.IsNullOrWhiteSpace(TraceId) ? string.Empty : " · " + TraceId);
            builder.CloseElement();
            builder.AddMarkupContent(26, "\n                ");
            builder.OpenElement(27, "button");
            builder.AddAttribute(28, "class", "btn btn--subtle btn--sm");
            builder.AddAttribute(29, "type", "button");
            builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyCodeAsync));
            builder.AddMarkupContent(31, "Copiar código");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "error-panel__actions");

        if (OnRetry.HasDelegate)
        {
            builder.OpenElement(34, "button");
            builder.AddAttribute(35, "class", "btn btn--primary");
            builder.AddAttribute(36, "type", "button");
            builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnRetry));
            // The renderer omits a false boolean attribute, so the button is disabled only while
            // Busy is true.
            builder.AddAttribute(38, "disabled", Busy);
            // While busy, a spinner replaces the refresh icon and the retry text stays.
            if (Busy)
            {
                builder.AddMarkupContent(39, "<span class=\"spinner spinner--sm\"></span>");
            }
            else
            {
                builder.OpenComponent<Icon>(40);
                builder.AddComponentParameter(41, "Name", "refresh");
                builder.AddComponentParameter(42, "Size", 18);
                builder.CloseComponent();
            }

            builder.AddContent(43, RetryText);
            builder.CloseElement();
        }

        // A bound OnSecondary wins over SecondaryHref; when neither is overridden, the defaults
        // give a link to /home labelled Volver al inicio.
        if (OnSecondary.HasDelegate)
        {
            builder.OpenElement(44, "button");
            builder.AddAttribute(45, "class", "btn btn--ghost");
            builder.AddAttribute(46, "type", "button");
            builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSecondary));
            builder.AddContent(48, SecondaryText);
            builder.CloseElement();
        }
        else if (!string.IsNullOrWhiteSpace(SecondaryHref))
        {
            builder.OpenElement(49, "a");
            builder.AddAttribute(50, "class", "btn btn--ghost");
            builder.AddAttribute(51, "href", SecondaryHref);
            builder.AddContent(52, SecondaryText);
            builder.CloseElement();
        }

        // The toggle appears whenever Details is non-blank, and its label follows ShowDetails.
        if (!string.IsNullOrWhiteSpace(Details))
        {
            builder.OpenElement(53, "button");
            builder.AddAttribute(54, "class", "btn btn--subtle");
            builder.AddAttribute(55, "type", "button");
            builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ShowDetails = !ShowDetails; }));
            builder.AddContent(57, ShowDetails ? "Ocultar detalle" : "Ver detalle");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private async Task CopyCodeAsync()
    {
        // Builds the same text that the code line displays.
        string payload = string.IsNullOrWhiteSpace(TraceId)
            ? Code!
            : $"{Code} · {TraceId}";
        // Returns without calling JS when there is nothing to copy, including a null Code with no
        // trace.
        if (string.IsNullOrWhiteSpace(payload))
        {
            return;
        }

        try
        {
            // Calls the browser Clipboard API's writeText through its global path.
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", payload);
        }
        catch
        {
            // Clipboard may be blocked — the text stays visible for manual copy.
        }
    }
}
