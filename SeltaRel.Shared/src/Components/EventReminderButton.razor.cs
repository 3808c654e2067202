using SeltaRel.Core.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SeltaRel.Shared.Components;

/// <summary>
/// Toggle "avisarme al empezar" para un evento.
/// </summary>
public class EventReminderButton : ComponentBase
{
    /// <summary>
    /// Required: its Title is read on every render for the accessible label, and the same instance
    /// is passed back on click.
    /// </summary>
    [Parameter] [EditorRequired] public MediaItem Item { get; set; } = null!;
    /// <summary>
    /// The component never flips this itself; the parent updates it after handling OnToggle.
    /// </summary>
    [Parameter] public bool Reminded { get; set; }
    [Parameter] public EventCallback<MediaItem> OnToggle { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        // is-on marks the active state for styling, and aria-pressed mirrors it for assistive
        // technology.
        builder.AddAttribute(1, "class", "event-bell " + (Reminded ? "is-on" : string.Empty));
        builder.AddAttribute(2, "type", "button");
        builder.AddAttribute(3, "aria-pressed", Reminded ? "true" : "false");
        builder.AddAttribute(4, "aria-label", Reminded ? "Quitar aviso de " + Item.Title : "Avisarme cuando empiece " + Item.Title);
        builder.AddAttribute(5, "title", Reminded ? "Quitar aviso" : "Avisarme al empezar");
        // Passing Item back lets one parent handler serve a list of bell buttons.
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnToggle.InvokeAsync(Item)));
        builder.OpenComponent<Icon>(7);
        builder.AddComponentParameter(8, "Name", "bell");
        builder.AddComponentParameter(9, "Size", 16);
        builder.CloseComponent();
        builder.CloseElement();
    }
}
