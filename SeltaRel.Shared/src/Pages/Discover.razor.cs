/*
 * Suggests titles by mood. A mood is taken from the "mood" query parameter, or the default when
 * there is none, and is also set by clicking a mood chip. LoadAsync then asks CatalogService for
 * the first page of discovery sections for that mood. The page shows a spinner while loading, an
 * empty state when no sections come back or the call fails, and otherwise one MediaRow per
 * section.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SeltaRel.Core.Services;
using SeltaRel.Core.Models;
using SeltaRel.Shared.Components;

namespace SeltaRel.Shared.Pages;

[Route("/discover")]
public class Discover : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private CatalogService Catalog { get; set; } = null!;

    /// <summary>
    /// The key goes to the catalog and is compared with _mood to highlight a chip; the label is
    /// what the user sees.
    /// </summary>
    private static readonly (string Key, string Label)[] Moods = new[]
    {
        ("reir", "Reír"),
        ("accion", "Acción"),
        ("terror", "Terror"),
        ("romance", "Romance"),
        ("familia", "Familia"),
        ("scifi", "Sci-Fi"),
        ("animacion", "Animación"),
        ("sorprendeme", "Sorpréndeme")
    };

    /// <summary>
    /// Default mood until the query string or a chip click replaces it.
    /// </summary>
    private string _mood = "sorprendeme";
    private bool _loading;
    private IReadOnlyList<CatalogSection> _sections = Array.Empty<CatalogSection>();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Descubrir — RaltaTec")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page");
        builder.OpenComponent<SectionHeading>(6);
        builder.AddComponentParameter(7, "Title", "¿Qué ves hoy?");
        builder.AddComponentParameter(8, "Subtitle", "Elige un ánimo y te sugerimos títulos");
        builder.CloseComponent();
        builder.AddMarkupContent(9, "\n\n    ");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "taste-gate__chips discover-moods");
        foreach (var mood in Moods)
        {
            builder.OpenElement(12, "button");
            // Matching ignores case, so "Terror" from the URL still highlights the "terror" chip;
            // a mood that matches no key highlights no chip.
            builder.AddAttribute(13, "class", "chip " + (string.Equals(_mood, mood.Key, StringComparison.OrdinalIgnoreCase) ? "is-active" : string.Empty));
            builder.AddAttribute(14, "type", "button");
            // The lambda captures this iteration's key, so each chip loads its own mood.
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectMoodAsync(mood.Key)));
            builder.AddContent(16, mood.Label);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Blazor re-renders at the first await of an event handler, which is what makes the
        // spinner visible during a chip-triggered load.
        if (_loading)
        {
            builder.OpenComponent<LoadingView>(17);
            builder.AddComponentParameter(18, "Message", "Buscando títulos…");
            builder.CloseComponent();
        }
        else if (_sections.Count == 0)
        {
            builder.OpenComponent<EmptyState>(19);
            builder.AddComponentParameter(20, "Icon", "sparkles");
            builder.AddComponentParameter(21, "Title", "Sin resultados");
            builder.AddComponentParameter(22, "Message", "No encontramos títulos para este ánimo. Prueba con otro.");
            builder.CloseComponent();
        }
        else
        {
            foreach (var section in _sections)
            {
                builder.OpenComponent<MediaRow>(23);
                builder.AddComponentParameter(24, "Title", section.Title);
                builder.AddComponentParameter(25, "Items", section.Items);
                builder.AddComponentParameter(26, "ShowQuickActions", true);
                builder.CloseComponent();
            }
        }

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        var uri = Nav.ToAbsoluteUri(Nav.Uri);
        // The query string is split by hand into name=value pairs, with empty pieces dropped.
        // Example: "?mood=accion&x=1" yields the pairs "mood=accion" and "x=1".
        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splitting at most twice keeps any later '=' in the value. Pairs without '=' are
            // skipped.
            var kv = pair.Split('=', 2);
            if (kv.Length == 2 && kv[0].Equals("mood", StringComparison.OrdinalIgnoreCase))
            {
                // When "mood" appears several times, the last one wins; the value is
                // percent-decoded and used as given, even if it matches no chip.
                _mood = Uri.UnescapeDataString(kv[1]);
            }
        }

        await LoadAsync();
    }

    private async Task SelectMoodAsync(string mood)
    {
        _mood = mood;
        await LoadAsync();
    }

    /// <summary>
    /// Always requests page 1 for the current _mood, replacing any earlier sections.
    /// </summary>
    private async Task LoadAsync()
    {
        _loading = true;
        try
        {
            _sections = await Catalog.GetDiscoverySectionsAsync(mood: _mood, page: 1);
        }
        catch (Exception)
        {
            // Any failure is turned into an empty result, so the user sees the "Sin resultados"
            // state rather than an error.
            _sections = Array.Empty<CatalogSection>();
        }
        finally
        {
            // Cleared in finally so the spinner ends on success and on failure.
            _loading = false;
        }
    }
}
