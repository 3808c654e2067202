using System;
using Microsoft.AspNetCore.Components;

namespace SeltaRel.Shared.Layout;

/// <summary>
/// Plain layout that renders the page body in a bare container, adding an
/// activation-specific class on activation pages, followed by the toast host.
/// </summary>
public class BlankLayout : LayoutComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = null!;

    /// <summary>
    /// Matches anywhere in the full absolute URI, query string included and ignoring case, so
    /// "/Activation?x=1" also counts.
    /// </summary>
    private bool IsActivation => Nav.Uri.Contains("/activation", StringComparison.OrdinalIgnoreCase);

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        // Off activation pages the class keeps a trailing space, which browsers ignore.
        __builder.AddAttribute(1, "class", "blank-shell " + (IsActivation ? "blank-shell--activation" : string.Empty));
        __builder.AddContent(2, Body);
        __builder.CloseElement();
        __builder.AddMarkupContent(3, "\n\n");
        __builder.OpenComponent<ToastHost>(4);
        __builder.CloseComponent();
    }
}
