/*
 * Renders a placeholder block for screens with nothing to show: an icon, a title, an optional
 * message and an optional row of actions. The primary action is a button wired to OnAction when a
 * handler is bound, and otherwise a link to ActionHref. A secondary link is added beside it only
 * when both its text and its href are non-blank. Blank message, icon or secondary values drop
 * their elements instead of rendering empty ones.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SeltaRel.Shared.Components;

public class EmptyState : ComponentBase
{
    [Parameter] [EditorRequired] public string Title { get; set; } = "Nada por aquí";
    [Parameter] public string? Message { get; set; }
    [Parameter] public string Icon { get; set; } = "sparkles";
    [Parameter] public string ActionText { get; set; } = "Volver al inicio";
    [Parameter] public string ActionHref { get; set; } = "/home";
    [Parameter] public string? ActionIcon { get; set; } = "home";
    [Parameter] public EventCallback OnAction { get; set; }
    [Parameter] public string? SecondaryText { get; set; }
    [Parameter] public string? SecondaryHref { get; set; }
    [Parameter] public string? Class { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // A null Class leaves only the base class followed by a trailing space.
        builder.AddAttribute(1, "class", "empty-state " + Class);

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "empty-state__icon");
        builder.OpenComponent<Icon>(4);
        builder.AddComponentParameter(5, "Name", Icon);
        builder.AddComponentParameter(6, "Size", 30);
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(7, "\n    ");
        builder.OpenElement(8, "h2");
        builder.AddAttribute(9, "class", "empty-state__title");
        builder.AddContent(10, Title);
        builder.CloseElement();

        // Whitespace-only messages count as absent, so no empty paragraph is emitted.
        if (!string.IsNullOrWhiteSpace(Message))
        {
            builder.OpenElement(11, "p");
            builder.AddAttribute(12, "class", "empty-state__message");
            builder.AddContent(13, Message);
            builder.CloseElement();
        }

        // ActionHref defaults to /home, so the actions row appears unless the caller blanks
        // ActionHref and binds no OnAction.
        if (OnAction.HasDelegate || !string.IsNullOrWhiteSpace(ActionHref))
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "empty-state__actions");

            // A bound OnAction takes precedence: when both it and ActionHref are set, a button is
            // rendered and ActionHref is ignored.
            if (OnAction.HasDelegate)
            {
                builder.OpenElement(16, "button");
                builder.AddAttribute(17, "class", "btn btn--primary");
                builder.AddAttribute(18, "type", "button");
                builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAction));
                // Clearing ActionIcon gives a text-only action.
                if (!string.IsNullOrWhiteSpace(ActionIcon))
                {
                    builder.OpenComponent<Icon>(20);
                    builder.AddComponentParameter(21, "Name", ActionIcon);
                    builder.AddComponentParameter(22, "Size", 18);
                    builder.CloseComponent();
                }

                builder.AddContent(23, ActionText);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(24, "a");
                builder.AddAttribute(25, "class", "btn btn--primary");
                builder.AddAttribute(26, "href", ActionHref);
                if (!string.IsNullOrWhiteSpace(ActionIcon))
                {
                    builder.OpenComponent<Icon>(27);
                    builder.AddComponentParameter(28, "Name", ActionIcon);
                    builder.AddComponentParameter(29, "Size", 18);
                    builder.CloseComponent();
                }

                builder.AddContent(30, ActionText);
                builder.CloseElement();
            }

            // The secondary link sits inside the actions row, so it is not rendered when the row
            // itself is skipped.
            if (!string.IsNullOrWhiteSpace(SecondaryText) && !string.IsNullOrWhiteSpace(SecondaryHref))
            {
                builder.OpenElement(31, "a");
                builder.AddAttribute(32, "class", "btn btn--ghost");
                builder.AddAttribute(33, "href", SecondaryHref);
                builder.AddContent(34, SecondaryText);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
