/*
 * Renders a modal overlay that lists the user's channels in the given order, each with move-up and
 * move-down buttons. The dialog never reorders anything itself. Each arrow raises OnMoveUp or
 * OnMoveDown with its channel, and the numbering and disabled states come only from Channels as
 * passed in on the next render. Clicks on the backdrop, on the close icon and on the footer button
 * all raise OnClose, and clicks inside the section are kept from reaching the backdrop. Icons are
 * added through AddIcon, which uses three sequence numbers per call.
 */
using SeltaRel.Core.Models;
using SeltaRel.Core.Services;
using SeltaRel.Shared.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SeltaRel.Shared.Components;

public class ChannelOrderDialog : ComponentBase
{
    [Parameter] public IReadOnlyList<LiveChannel> Channels { get; set; } = Array.Empty<LiveChannel>();
    [Parameter] public EventCallback<LiveChannel> OnMoveUp { get; set; }
    [Parameter] public EventCallback<LiveChannel> OnMoveDown { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sched-overlay");
        builder.AddAttribute(2, "role", "presentation");
        // A click anywhere on the backdrop closes the dialog. This only works as intended because
        // the section below stops click propagation.
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));

        builder.OpenElement(4, "section");
        builder.AddAttribute(5, "class", "sched-dialog vis-dialog");
        builder.AddAttribute(6, "role", "dialog");
        builder.AddAttribute(7, "aria-modal", "true");
        builder.AddAttribute(8, "aria-labelledby", "order-dialog-title");
        // Without this, every click inside the dialog, including the arrow buttons, would bubble
        // up to the overlay and also raise OnClose.
        builder.AddEventStopPropagationAttribute(9, "onclick", true);

        builder.OpenElement(10, "header");
        builder.AddAttribute(11, "class", "sched-dialog__head");
        builder.AddMarkupContent(12, "<div><span class=\"eyebrow\">Mis canales</span>\n                <h2 id=\"order-dialog-title\">Ordenar canales</h2>\n                <p class=\"muted\">Usa las flechas para cambiar el orden. Se guarda en tu perfil.</p></div>\n            ");
        builder.OpenElement(13, "button");
        builder.AddAttribute(14, "type", "button");
        builder.AddAttribute(15, "class", "icon-btn");
        builder.AddAttribute(16, "aria-label", "Cerrar");
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        // AddIcon takes sequences 18, 19 and 20, so the next literal sequence is 21.
        AddIcon(builder, 18, "close", 20);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(21, "\n\n        ");

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "sched-dialog__body");
        // An empty list shows a hint in place of the rows, and the footer is rendered either way.
        if (Channels.Count == 0)
        {
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "vis-empty");
            AddIcon(builder, 26, "heart", 28);
            builder.AddMarkupContent(29, "\n                    ");
            builder.AddMarkupContent(30, "<strong>No tienes canales en Mis canales</strong>\n                    ");
            builder.AddMarkupContent(31, "<span>Agrega canales con el corazón para ordenarlos aquí.</span>");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "vis-list");
            // Every iteration reuses the same literal sequence numbers, so rows are diffed by
            // position. When a channel moves, the row elements stay in place and only their text
            // and disabled states change.
            for (var i = 0; i < Channels.Count; i++)
            {
                // The click lambdas below capture this per-iteration local, so each button reports
                // the channel of its own row.
                var channel = Channels[i];
                var index = i;

                builder.OpenElement(34, "div");
                builder.AddAttribute(35, "class", "vis-row");

                builder.OpenElement(36, "span");
                builder.AddAttribute(37, "class", "vis-row__main");
                builder.OpenElement(38, "strong");
                // Positions are shown one-based, so the first channel renders as "1. " followed by
                // its display name.
                builder.AddContent(39, index + 1);
                builder.AddContent(40, ". ");
                builder.AddContent(41, ChannelNames.Display(channel.Name));
                builder.CloseElement();
                if (!string.IsNullOrWhiteSpace(channel.CategoryName))
                {
                    builder.OpenElement(42, "span");
                    builder.AddAttribute(43, "class", "muted");
                    builder.AddContent(44, channel.CategoryName);
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.AddMarkupContent(45, "\n                            ");

                builder.OpenElement(46, "span");
                builder.AddAttribute(47, "class", "order-actions");

                builder.OpenElement(48, "button");
                builder.AddAttribute(49, "type", "button");
                builder.AddAttribute(50, "class", "icon-btn");
                builder.AddAttribute(51, "aria-label", "Subir " + channel.Name);
                // The first row cannot move up.
                builder.AddAttribute(52, "disabled", index == 0);
                builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnMoveUp.InvokeAsync(channel)));
                AddIcon(builder, 54, "chevron-up", 18);
                builder.CloseElement();

                // Sequences 55 and 56 are taken by the up-arrow icon's parameters.
                builder.AddMarkupContent(57, "\n                                ");

                builder.OpenElement(58, "button");
                builder.AddAttribute(59, "type", "button");
                builder.AddAttribute(60, "class", "icon-btn");
                builder.AddAttribute(61, "aria-label", "Bajar " + channel.Name);
                // The last row cannot move down. With a single channel, index 0 is also Count - 1,
                // so both arrows of that row are disabled.
                builder.AddAttribute(62, "disabled", index == Channels.Count - 1);
                builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnMoveDown.InvokeAsync(channel)));
                AddIcon(builder, 64, "chevron-down", 18);
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        // Sequences 65 and 66 belong to the down-arrow icon.
        builder.AddMarkupContent(67, "\n\n        ");

        builder.OpenElement(68, "footer");
        builder.AddAttribute(69, "class", "sched-dialog__foot");
        builder.OpenElement(70, "button");
        builder.AddAttribute(71, "type", "button");
        builder.AddAttribute(72, "class", "btn btn--primary btn--sm");
        // "Listo" only raises OnClose. Each move was already reported when its arrow was clicked,
        // so nothing else is sent here.
        builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.AddContent(74, "Listo");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Adds an Icon component at the given sequence, with its Name and Size parameters at sequence
    /// + 1 and sequence + 2. Callers must leave those two numbers unused.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name, int size)
    {
        builder.OpenComponent<Icon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        builder.AddComponentParameter(sequence + 2, "Size", size);
        builder.CloseComponent();
    }
}
