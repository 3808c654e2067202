/*
 * Renders a static "not found" screen as a Blazor component by building its render tree by hand: a
 * 404 badge, Spanish heading and message, two links back to /home and /search with icons, and a
 * decorative art block. Nothing depends on runtime state.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using SeltaRel.Shared.Components;

namespace SeltaRel.Shared.Pages;

public class NotFoundPage : ComponentBase
{
    [Inject] NavigationManager? Nav { get; set; }
    /// <summary>
    /// Sequence numbers must stay unique and constant for each source position, because the
    /// renderer matches frames by them when it diffs renders.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // The outer div opened here is closed only by the final CloseElement; every Open call must
        // pair with a Close in nesting order.
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "not-found");
        __builder.AddMarkupContent(2, "<div class=\"not-found__code\">404</div>\n    ");
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "not-found__body");
        __builder.AddMarkupContent(5, "<span class=\"eyebrow\">Página no encontrada</span>\n        ");
        __builder.AddMarkupContent(6, "<h1>Esta pantalla no forma parte de JadaTv</h1>\n        ");
        __builder.AddMarkupContent(7, "<p>El enlace puede haber cambiado o el contenido ya no está disponible. Vuelve al inicio y sigue explorando.</p>\n        ");
        __builder.OpenElement(8, "div");
        __builder.AddAttribute(9, "class", "not-found__actions");
        __builder.OpenElement(10, "a");
        __builder.AddAttribute(11, "class", "btn btn--primary btn--lg");
        __builder.AddAttribute(12, "href", "/home");
        // Name and Size go to the Icon component as parameters, not as HTML attributes, between
        // OpenComponent and CloseComponent.
        __builder.OpenComponent<Icon>(13);
        __builder.AddComponentParameter(14, "Name", "home");
        __builder.AddComponentParameter(15, "Size", 20);
        __builder.CloseComponent();
        __builder.AddMarkupContent(16, "\n                Ir al inicio\n            ");
        __builder.CloseElement();
        __builder.AddMarkupContent(17, "\n            ");
        __builder.OpenElement(18, "a");
        __builder.AddAttribute(19, "class", "btn btn--ghost");
        __builder.AddAttribute(20, "href", "/search");
        __builder.OpenComponent<Icon>(21);
        __builder.AddComponentParameter(22, "Name", "search");
        __builder.AddComponentParameter(23, "Size", 18);
        __builder.CloseComponent();
        __builder.AddMarkupContent(24, "\n                Buscar contenido\n            ");
        __builder.CloseElement();
        // These two closes end the actions div and then the body div, so the art block below
        // becomes a sibling of the body.
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(25, "\n    ");
        // aria-hidden keeps the decorative orb and ring out of screen readers.
        __builder.AddMarkupContent(26, "<div class=\"not-found__art\" aria-hidden=\"true\"><span class=\"not-found__orb\"></span>\n        <span class=\"not-found__ring\"></span></div>");
        __builder.CloseElement();
    }
}
