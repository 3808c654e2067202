/*
 * Renders a named SVG icon as a Blazor component. BuildRenderTree writes a fixed svg element sized
 * by Size on a 24×24 viewBox and stroked in currentColor, then inserts the inner markup that
 * Glyphs holds for Name. Names are matched exactly and case-sensitively. Anything not in the
 * table, null included, gets the Neutral glyph and only the plain "icon" class. Several glyphs are
 * built by joining shared fragments, so each "-off" variant is its base glyph with a diagonal line
 * drawn over it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace SeltaRel.Shared.Components;

/// <summary>
/// Glifo SVG en línea, elegido por nombre, de trazo en <c>currentColor</c> para heredar el color
/// del texto. Es decorativo (aria-hidden): el texto accesible lo pone siempre el control que lo
/// contiene. Un nombre desconocido o vacío dibuja un glifo neutro en lugar de nada.
/// </summary>
public class Icon : ComponentBase
{
    /// <summary>
    /// Must match a Glyphs key exactly, case and spacing included. "Home" or "home " fall back to
    /// the neutral glyph.
    /// </summary>
    [Parameter] public string? Name { get; set; }
    /// <summary>Ancho y alto en píxeles.</summary>
    [Parameter] public int Size { get; set; } = 20;

    /// <summary>
    /// A ring with a small dot. The dot sets its own fill because the svg element's fill is none.
    /// </summary>
    private const string Neutral = "<circle cx=\"12\" cy=\"12\" r=\"9\"/><circle cx=\"12\" cy=\"12\" r=\"1\" fill=\"currentColor\"/>";

    /// <summary>
    /// Outline shared by the round-ball sport glyphs. Each of them appends its own seams after it.
    /// </summary>
    private const string Ball = "<circle cx=\"12\" cy=\"12\" r=\"10\"/>";
    /// <summary>
    /// Used alone for "eye" and together with Slash for "eye-off".
    /// </summary>
    private const string EyeShape = "<path d=\"M2 12s3.6-7 10-7 10 7 10 7-3.6 7-10 7S2 12 2 12z\"/><circle cx=\"12\" cy=\"12\" r=\"3\"/>";
    /// <summary>
    /// Used alone for "wifi" and together with Slash for "wifi-off".
    /// </summary>
    private const string WifiShape = "<path d=\"M2 8.5a15 15 0 0 1 20 0\"/><path d=\"M5 12.5a10 10 0 0 1 14 0\"/><path d=\"M8.5 16a5 5 0 0 1 7 0\"/><path d=\"M12 20h.01\"/>";
    /// <summary>
    /// A corner-to-corner line appended after a base glyph. Coming later in the markup, it is drawn
    /// on top of the base glyph.
    /// </summary>
    private const string Slash = "<path d=\"M3 3l18 18\"/>";

    /// <summary>
    /// Inner markup per name, drawn on a 24×24 grid. The names are the ones the markup passes,
    /// literally or through EmptyState/ErrorPanel/CatalogBrowser parameters and the pages' icon
    /// helpers (sport keys, collection types, activity types, toast kinds).
    /// </summary>
    private static readonly Dictionary<string, string> Glyphs = new(StringComparer.Ordinal)
    {
        ["alert"] = "<path d=\"M12 3 2 21h20z\"/><path d=\"M12 10v5\"/><path d=\"M12 18h.01\"/>",
        ["android"] = "<path d=\"M5 18v-6a7 7 0 0 1 14 0v6a1 1 0 0 1-1 1H6a1 1 0 0 1-1-1z\"/><path d=\"M8 3l1.5 2.5M16 3l-1.5 2.5\"/><path d=\"M9 11h.01M15 11h.01\"/>",
        ["arrow-left"] = "<path d=\"M19 12H5\"/><path d=\"m12 19-7-7 7-7\"/>",
        ["bell"] = "<path d=\"M6 8a6 6 0 0 1 12 0c0 7 3 9 3 9H3s3-2 3-9\"/><path d=\"M10 21a2 2 0 0 0 4 0\"/>",
        ["calendar"] = "<rect x=\"3\" y=\"4\" width=\"18\" height=\"18\" rx=\"2\"/><path d=\"M16 2v4M8 2v4M3 10h18\"/>",
        ["chart"] = "<path d=\"M3 3v18h18\"/><path d=\"M8 17v-5M13 17V8M18 17V5\"/>",
        ["check"] = "<path d=\"M20 6 9 17l-5-5\"/>",
        ["chevron-down"] = "<path d=\"m6 9 6 6 6-6\"/>",
        ["chevron-left"] = "<path d=\"m15 18-6-6 6-6\"/>",
        ["chevron-right"] = "<path d=\"m9 18 6-6-6-6\"/>",
        ["chevron-up"] = "<path d=\"m18 15-6-6-6 6\"/>",
        ["clock"] = "<circle cx=\"12\" cy=\"12\" r=\"10\"/><path d=\"M12 6v6l4 2\"/>",
        ["close"] = "<path d=\"M18 6 6 18M6 6l12 12\"/>",
        ["copy"] = "<rect x=\"9\" y=\"9\" width=\"13\" height=\"13\" rx=\"2\"/><path d=\"M5 15H4a2 2 0 0 1-2-2V4a2 2 0 0 1 2-2h9a2 2 0 0 1 2 2v1\"/>",
        ["device"] = "<rect x=\"5\" y=\"2\" width=\"14\" height=\"20\" rx=\"2\"/><path d=\"M11 18h2\"/>",
        ["devices"] = "<rect x=\"2\" y=\"4\" width=\"14\" height=\"10\" rx=\"2\"/><path d=\"M6 18h6M9 14v4\"/><rect x=\"17\" y=\"8\" width=\"5\" height=\"12\" rx=\"1\"/>",
        ["dislike"] = "<path d=\"M17 14V3h4v11z\"/><path d=\"M17 14l-4 8c-1.7 0-3-1.3-3-3v-4H4.5a2 2 0 0 1-2-2.3l1.4-8A2 2 0 0 1 5.9 3H17\"/>",
        ["download"] = "<path d=\"M12 3v12\"/><path d=\"m7 10 5 5 5-5\"/><path d=\"M4 21h16\"/>",
        ["external"] = "<path d=\"M14 4h6v6\"/><path d=\"M20 4 10 14\"/><path d=\"M18 14v5a1 1 0 0 1-1 1H5a1 1 0 0 1-1-1V7a1 1 0 0 1 1-1h5\"/>",
        ["eye"] = EyeShape,
        ["eye-off"] = EyeShape + Slash,
        ["globe"] = "<circle cx=\"12\" cy=\"12\" r=\"10\"/><path d=\"M2 12h20\"/><path d=\"M12 2a15 15 0 0 1 0 20 15 15 0 0 1 0-20z\"/>",
        ["grid"] = "<rect x=\"3\" y=\"3\" width=\"7\" height=\"7\" rx=\"1\"/><rect x=\"14\" y=\"3\" width=\"7\" height=\"7\" rx=\"1\"/><rect x=\"3\" y=\"14\" width=\"7\" height=\"7\" rx=\"1\"/><rect x=\"14\" y=\"14\" width=\"7\" height=\"7\" rx=\"1\"/>",
        ["heart"] = "<path d=\"M12 21s-8-5.2-8-11a4.5 4.5 0 0 1 8-2.8 4.5 4.5 0 0 1 8 2.8c0 5.8-8 11-8 11z\"/>",
        ["home"] = "<path d=\"M3 11 12 3l9 8\"/><path d=\"M5 10v10h5v-6h4v6h5V10\"/>",
        ["info"] = "<circle cx=\"12\" cy=\"12\" r=\"10\"/><path d=\"M12 16v-5\"/><path d=\"M12 8h.01\"/>",
        ["key"] = "<circle cx=\"8\" cy=\"15\" r=\"4\"/><path d=\"M11 12l9-9\"/><path d=\"M17 6l3 3M15 8l2 2\"/>",
        ["like"] = "<path d=\"M7 10v11H3V10z\"/><path d=\"M7 10l4-8c1.7 0 3 1.3 3 3v4h5.5a2 2 0 0 1 2 2.3l-1.4 8A2 2 0 0 1 18.1 21H7\"/>",
        ["list"] = "<path d=\"M8 6h13M8 12h13M8 18h13\"/><path d=\"M3 6h.01M3 12h.01M3 18h.01\"/>",
        ["live"] = "<circle cx=\"12\" cy=\"12\" r=\"2\"/><path d=\"M16.2 7.8a6 6 0 0 1 0 8.4M7.8 16.2a6 6 0 0 1 0-8.4\"/><path d=\"M19.1 4.9a10 10 0 0 1 0 14.2M4.9 19.1a10 10 0 0 1 0-14.2\"/>",
        ["logout"] = "<path d=\"M9 21H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h4\"/><path d=\"m16 17 5-5-5-5\"/><path d=\"M21 12H9\"/>",
        ["movie"] = "<rect x=\"3\" y=\"3\" width=\"18\" height=\"18\" rx=\"2\"/><path d=\"M7 3v18M17 3v18M3 12h18M3 7.5h4M3 16.5h4M17 7.5h4M17 16.5h4\"/>",
        ["pause"] = "<rect x=\"6\" y=\"4\" width=\"4\" height=\"16\" rx=\"1\"/><rect x=\"14\" y=\"4\" width=\"4\" height=\"16\" rx=\"1\"/>",
        ["play"] = "<path d=\"M7 4v16l13-8z\" fill=\"currentColor\"/>",
        ["plus"] = "<path d=\"M12 5v14M5 12h14\"/>",
        ["refresh"] = "<path d=\"M21 12a9 9 0 0 1-15.5 6.2L3 16\"/><path d=\"M3 12a9 9 0 0 1 15.5-6.2L21 8\"/><path d=\"M21 3v5h-5\"/><path d=\"M3 21v-5h5\"/>",
        ["search"] = "<circle cx=\"11\" cy=\"11\" r=\"7\"/><path d=\"m21 21-5-5\"/>",
        ["series"] = "<rect x=\"2\" y=\"8\" width=\"20\" height=\"13\" rx=\"2\"/><path d=\"M5 5h14M8 2h8\"/><path d=\"m10 11.5 4 3-4 3z\"/>",
        ["settings"] = "<circle cx=\"12\" cy=\"12\" r=\"3\"/><circle cx=\"12\" cy=\"12\" r=\"7\"/><path d=\"M12 2v3M12 19v3M2 12h3M19 12h3M4.9 4.9 7 7M17 17l2.1 2.1M4.9 19.1 7 17M17 7l2.1-2.1\"/>",
        ["shield"] = "<path d=\"M12 2 4 5v6c0 5 3.4 9.3 8 11 4.6-1.7 8-6 8-11V5z\"/>",
        ["sparkles"] = "<path d=\"m12 3 1.9 5.1L19 10l-5.1 1.9L12 17l-1.9-5.1L5 10l5.1-1.9z\"/><path d=\"m19 15 .8 2.2L22 18l-2.2.8L19 21l-.8-2.2L16 18l2.2-.8z\"/>",
        ["sport-baseball"] = Ball + "<path d=\"M5 5.5a10 10 0 0 1 0 13M19 5.5a10 10 0 0 0 0 13\"/><path d=\"M4.5 9h2M4.5 15h2M17.5 9h2M17.5 15h2\"/>",
        ["sport-basketball"] = Ball + "<path d=\"M2 12h20M12 2v20\"/><path d=\"M5 5a10 10 0 0 1 0 14M19 5a10 10 0 0 0 0 14\"/>",
        ["sport-boxing"] = "<path d=\"M7 15V8a6 6 0 0 1 6-6h1a5 5 0 0 1 5 5v5a4 4 0 0 1-4 4H9\"/><path d=\"M7 12a3 3 0 0 1 3-3h3\"/><rect x=\"7\" y=\"16\" width=\"10\" height=\"6\" rx=\"1\"/>",
        ["sport-football"] = "<ellipse cx=\"12\" cy=\"12\" rx=\"10\" ry=\"6\" transform=\"rotate(-45 12 12)\"/><path d=\"m9 15 6-6\"/><path d=\"M10 12l2 2M11.5 10.5l2 2M13 9l2 2\"/>",
        ["sport-generic"] = "<circle cx=\"12\" cy=\"15\" r=\"6\"/><path d=\"M8.5 10.2 5 2h4l3 6 3-6h4l-3.5 8.2\"/>",
        ["sport-golf"] = "<path d=\"M12 18V2l7 3.5L12 9\"/><ellipse cx=\"12\" cy=\"19\" rx=\"7\" ry=\"2.5\"/>",
        ["sport-hockey"] = "<path d=\"M15 2 9 17a2 2 0 0 1-1.9 1.3H3v3h4.8a3 3 0 0 0 2.8-1.9L18 2\"/><ellipse cx=\"18\" cy=\"20\" rx=\"3\" ry=\"1.5\"/>",
        ["sport-racing"] = "<path d=\"M4 22V3\"/><path d=\"M4 4h16v10H4\"/><path d=\"M8 4v10M12 4v10M16 4v10M4 9h16\"/>",
        ["sport-soccer"] = Ball + "<path d=\"m12 7 4 3-1.5 5h-5L8 10z\"/><path d=\"M12 7V2M16 10l5-2M14.5 15l3 4.5M9.5 15l-3 4.5M8 10 3 8\"/>",
        ["sport-tennis"] = Ball + "<path d=\"M6 4.6a10 10 0 0 1 0 14.8M18 4.6a10 10 0 0 0 0 14.8\"/>",
        ["sports"] = "<path d=\"M8 21h8M12 17v4\"/><path d=\"M7 4h10v5a5 5 0 0 1-10 0z\"/><path d=\"M17 5h3v2a3 3 0 0 1-3 3M7 5H4v2a3 3 0 0 0 3 3\"/>",
        ["star"] = "<path d=\"m12 2 3 6.3 6.9.9-5 4.8 1.2 6.9L12 17.6l-6.1 3.3L7.1 14l-5-4.8 6.9-.9z\"/>",
        ["stats"] = "<path d=\"M3 17l6-6 4 4 8-8\"/><path d=\"M15 7h6v6\"/>",
        ["trash"] = "<path d=\"M3 6h18\"/><path d=\"M8 6V4a1 1 0 0 1 1-1h6a1 1 0 0 1 1 1v2\"/><path d=\"m5 6 1 14a2 2 0 0 0 2 2h8a2 2 0 0 0 2-2l1-14\"/><path d=\"M10 11v6M14 11v6\"/>",
        ["tv"] = "<rect x=\"2\" y=\"4\" width=\"20\" height=\"14\" rx=\"2\"/><path d=\"M8 22h8M12 18v4\"/>",
        ["user"] = "<circle cx=\"12\" cy=\"8\" r=\"4\"/><path d=\"M4 21a8 8 0 0 1 16 0\"/>",
        ["users"] = "<circle cx=\"9\" cy=\"8\" r=\"4\"/><path d=\"M2 21a7 7 0 0 1 14 0\"/><path d=\"M16 4a4 4 0 0 1 0 8M22 21a7 7 0 0 0-4-6.3\"/>",
        ["whatsapp"] = "<path d=\"m3 21 1.5-4.5A9 9 0 1 1 8 20z\"/><path d=\"M9 8.5c0 3.5 3 6.5 6.5 6.5l1-1.5-2-1-1 1c-1.2-.5-2.5-1.8-3-3l1-1-1-2z\"/>",
        ["wifi"] = WifiShape,
        ["wifi-off"] = WifiShape + Slash,
        ["windows"] = "<path d=\"M3 5.5 10 4.5v7H3zM12 4.2 21 3v8.5h-9zM3 13.5h7v7l-7-1zM12 13.5h9V21l-9-1.2z\"/>",
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // One table lookup decides both the glyph and the class, so an unknown name never reaches
        // the class attribute.
        var known = Name is not null && Glyphs.ContainsKey(Name);

        // Sequence numbers are fixed literals so Blazor's diff can match each attribute across
        // renders. They must stay constant and unique within this method.
        builder.OpenElement(0, "svg");
        // Known names add a per-icon class such as "icon icon--home" for styling. Unknown names
        // get only "icon".
        builder.AddAttribute(1, "class", known ? "icon icon--" + Name : "icon");
        // Width and height take Size in CSS pixels while the viewBox stays 24×24, so the drawing
        // scales. The stroke width of 2 is in viewBox units and scales with it.
        builder.AddAttribute(2, "width", Size);
        builder.AddAttribute(3, "height", Size);
        builder.AddAttribute(4, "viewBox", "0 0 24 24");
        // With fill none, everything draws as outline unless a fragment sets its own fill, as
        // "play" and Neutral's dot do.
        builder.AddAttribute(5, "fill", "none");
        builder.AddAttribute(6, "stroke", "currentColor");
        builder.AddAttribute(7, "stroke-width", "2");
        // Round caps turn the near-zero "h.01" segments used in several glyphs into visible dots.
        builder.AddAttribute(8, "stroke-linecap", "round");
        builder.AddAttribute(9, "stroke-linejoin", "round");
        builder.AddAttribute(10, "aria-hidden", "true");
        builder.AddAttribute(11, "focusable", "false");
        // The glyphs are fixed literals of this class, never caller text, so adding them as markup
        // cannot inject anything.
        builder.AddMarkupContent(12, known ? Glyphs[Name!] : Neutral);
        // Closes the svg opened at sequence 0. Every open element must be closed within the same
        // render.
        builder.CloseElement();
    }
}
