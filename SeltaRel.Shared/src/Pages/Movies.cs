/*
 * Renders the movies page: it sets the browser title through PageTitle, then passes the listing to
 * CatalogBrowser, set up for movie content with a Spanish heading, subtitle and icon name.
 */
using Microsoft.AspNetCore.Components;
using SeltaRel.Core.Models;
using SeltaRel.Shared.Components;

namespace SeltaRel.Shared.Pages;

[Route("/movies")]
public class Movies : ComponentBase
{
    protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Sequence numbers 0 to 8 are fixed literals in source order; the renderer diffs by them,
        // so each must stay unique and unchanged between renders.
        __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Web.PageTitle>(0);
        // PageTitle gets its text as a ChildContent fragment, so the nested builder writes into
        // that fragment and not into the page.
        __builder.AddAttribute(1, "ChildContent", new global::Microsoft.AspNetCore.Components.RenderFragment(__builder2 =>
        {
            __builder2.AddMarkupContent(2, "Películas · RaltaTec");
        }));
        __builder.CloseComponent();

__builder.AddMarkupContent(3, "\n\n");
        __builder.OpenComponent<global::SeltaRel.Shared.Components.CatalogBrowser>(4);
        // Parameters are matched to CatalogBrowser's properties by these string names, so a
        // misspelled name fails at runtime rather than at compile time.
        __builder.AddComponentParameter(5, "Kind", ContentKind.Movie);
        __builder.AddComponentParameter(6, "Heading", "Películas");
        __builder.AddComponentParameter(7, "Subtitle", "Estrenos, clásicos y todo el cine que forma parte de tu suscripción.");
        __builder.AddComponentParameter(8, "Icon", "movie");
        __builder.CloseComponent();
    }
}
