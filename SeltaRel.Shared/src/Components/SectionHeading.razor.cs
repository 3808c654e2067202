using Microsoft.AspNetCore.Components;

namespace SeltaRel.Shared.Components;

/// <summary>
/// Cabecera de sección tipo Netflix: título, contador opcional y enlace
/// "Ver todo" que abre la vista completa de la sección.
/// </summary>
public partial class SectionHeading : ComponentBase
{
    [Parameter, EditorRequired] public string Title { get; set; } = string.Empty;
    /// <summary>
    /// A blank subtitle renders no paragraph.
    /// </summary>
    [Parameter] public string? Subtitle { get; set; }

    /// <summary>Href del enlace "Ver todo". Si es nulo o vacío solo se muestra el título.</summary>
    [Parameter] public string? Link { get; set; }

    /// <summary>
    /// A blank value hides the link even when Link is set.
    /// </summary>
    [Parameter] public string LinkText { get; set; } = "Ver todo";

    /// <summary>Número de elementos que contiene la sección (se muestra junto al enlace).</summary>
    [Parameter] public int? Count { get; set; }
}
