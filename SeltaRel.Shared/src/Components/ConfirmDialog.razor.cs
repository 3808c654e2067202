/*
 * Renders a modal confirmation dialog whose markup is always in the tree; IsOpen only adds the
 * open modifier class to the backdrop. Cancel fires from a backdrop click, the cancel button or
 * the Escape key, and confirm fires from the confirm button. The component never changes IsOpen
 * itself, so the parent must close the dialog. After each render it compares the open state with
 * the last one seen, and moves focus to the cancel button only when the dialog has just opened.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace SeltaRel.Shared.Components;

public class ConfirmDialog : ComponentBase
{
    /// <summary>
    /// A new GUID per instance keeps the aria-labelledby and aria-describedby targets unique when
    /// several dialogs share a page.
    /// </summary>
    private readonly string _titleId = $"confirm-title-{Guid.NewGuid():N}";
    private readonly string _messageId = $"confirm-message-{Guid.NewGuid():N}";
    private ElementReference _cancelButton;
    /// <summary>
    /// Open state seen at the previous render, used to detect the closed-to-open transition.
    /// </summary>
    private bool _wasOpen;

    [Parameter] public bool IsOpen { get; set; }
    [Parameter] public string Title { get; set; } = "¿Continuar?";
    [Parameter] public string Message { get; set; } = string.Empty;
    [Parameter] public string ConfirmText { get; set; } = "Aceptar";
    [Parameter] public string CancelText { get; set; } = "Cancelar";
    [Parameter] public EventCallback OnConfirm { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The renderer diffs by these fixed sequence numbers, so each one must stay unique and
        // unchanged when the tree is edited.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "confirm-dialog-backdrop " + (IsOpen ? "confirm-dialog-backdrop--open" : ""));
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "confirm-dialog");
        builder.AddAttribute(5, "role", "alertdialog");
        builder.AddAttribute(6, "aria-modal", "true");
        builder.AddAttribute(7, "aria-labelledby", _titleId);
        builder.AddAttribute(8, "aria-describedby", _messageId);
        // tabindex -1 lets script focus the dialog without adding it to the tab order; key presses
        // from the buttons inside bubble up to its keydown handler.
        builder.AddAttribute(9, "tabindex", "-1");
        builder.AddAttribute(10, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        // Stops clicks inside the dialog from reaching the backdrop, whose click handler would
        // otherwise cancel.
        builder.AddEventStopPropagationAttribute(11, "onclick", true);

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "confirm-dialog__body");
        builder.OpenElement(14, "h3");
        builder.AddAttribute(15, "id", _titleId);
        builder.AddContent(16, Title);
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n            ");
        builder.OpenElement(18, "p");
        builder.AddAttribute(19, "id", _messageId);
        builder.AddContent(20, Message);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(21, "\n        ");
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "confirm-dialog__actions");

        builder.OpenElement(24, "button");
        builder.AddAttribute(25, "class", "btn btn--ghost btn--sm");
        builder.AddAttribute(26, "type", "button");
        builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
        // The reference is filled during rendering, so it can only be used from OnAfterRenderAsync
        // onward.
        builder.AddElementReferenceCapture(28, value => _cancelButton = value);
        builder.AddContent(29, CancelText);
        builder.CloseElement();

        builder.AddMarkupContent(30, "\n            ");
        builder.OpenElement(31, "button");
        builder.AddAttribute(32, "class", "btn btn--primary btn--sm");
        builder.AddAttribute(33, "type", "button");
        builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnConfirm));
        builder.AddContent(35, ConfirmText);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Continues only when IsOpen changed since the last render: for IsOpen values false, true,
        // true, false across four renders, focus is requested once, on the second render.
        if (IsOpen == _wasOpen)
        {
            return;
        }

        // Recorded before the focus attempt, so a failed focus is not retried on later renders.
        _wasOpen = IsOpen;
        if (!IsOpen)
        {
            return;
        }

        try
        {
            await _cancelButton.FocusAsync();
        }
        catch (Exception exception) when (exception is JSException or JSDisconnectedException or InvalidOperationException)
        {
            // Swallow focus failures — the dialog is still usable without it.
        }
    }

    private async Task OnKeyDown(KeyboardEventArgs args)
    {
        // Only an exact, case-sensitive Escape key cancels; all other keys are ignored.
        if (string.Equals(args.Key, "Escape", StringComparison.Ordinal))
        {
            await OnCancel.InvokeAsync();
        }
    }
}
