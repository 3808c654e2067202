using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace SeltaRel.Shared.Components;

/// <summary>
/// Estado de carga: spinner con mensaje y, debajo, filas esqueleto con la forma de las filas de
/// pósters que van a aparecer.
/// </summary>
public class LoadingView : ComponentBase
{
    private const int PostersPerRow = 6;

    /// <summary>Modificador de la clase raíz ("page" da <c>loading-view--page</c>).</summary>
    [Parameter] public string Variant { get; set; } = "page";
    [Parameter] public string Message { get; set; } = "Cargando…";
    /// <summary>Número de filas esqueleto; cero o menos no dibuja ninguna.</summary>
    [Parameter] public int Rows { get; set; } = 3;
    [Parameter] public bool ShowSkeleton { get; set; } = true;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "loading-view loading-view--" + Variant);
        builder.AddAttribute(2, "role", "status");
        builder.AddAttribute(3, "aria-live", "polite");
        builder.AddAttribute(4, "aria-busy", "true");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "loading-view__status");
        builder.AddMarkupContent(7, "<span class=\"spinner\" aria-hidden=\"true\"></span>");
        if (!string.IsNullOrWhiteSpace(Message))
        {
            builder.OpenElement(8, "p");
            builder.AddAttribute(9, "class", "loading-view__message");
            // Plain text: the message is encoded, never read as markup.
            builder.AddContent(10, Message);
            builder.CloseElement();
        }
        builder.CloseElement();

        if (ShowSkeleton)
        {
            for (var row = 0; row < Rows; row++)
            {
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "loading-view__row");
                builder.AddAttribute(13, "aria-hidden", "true");
                builder.AddMarkupContent(14, "<span class=\"skeleton skeleton--bar skeleton--short\"></span>");
                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "class", "loading-view__posters");
                for (var poster = 0; poster < PostersPerRow; poster++)
                    builder.AddMarkupContent(17, "<span class=\"skeleton skeleton--poster\"></span>");
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }
}
