/*
 * Renders the /series page by setting the browser title, then handing the catalog view to
 * CatalogBrowser, set up for series with a fixed heading, subtitle and icon key.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using SeltaRel.Shared.Components;
using SeltaRel.Core.Models;

namespace SeltaRel.Shared.Pages
{
    [Route("/series")]
    public class Series : ComponentBase
    {
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // The integer arguments are render-tree sequence numbers, which Blazor's diffing uses
            // to match elements across renders.
            __builder.OpenComponent<PageTitle>(0);
            __builder.AddAttribute(1, "ChildContent", (RenderFragment)((__builder2) =>
            {
                __builder2.AddMarkupContent(2, "Series · JadaTv");
            }));
            __builder.CloseComponent();
            __builder.AddMarkupContent(3, "\n\n");
            __builder.OpenComponent<CatalogBrowser>(4);
            // Parameter names are plain strings, so each must match a CatalogBrowser parameter
            // exactly.
            __builder.AddComponentParameter(5, "Kind", ContentKind.Series);
            __builder.AddComponentParameter(6, "Heading", "Series");
            __builder.AddComponentParameter(7, "Subtitle", "Temporadas completas, episodios y historias para maratón.");
            __builder.AddComponentParameter(8, "Icon", "series");
            __builder.CloseComponent();
        }
    }
}
