/*
 * Renders a hero carousel of media items as a section of linked slides. Each slide has artwork, a
 * kicker, either a title or a sports scoreboard, a description or meta line, and an action
 * caption; pause and dot controls appear when there is more than one item. _index is the shared
 * state: rendering marks that slide active, the background RotateAsync loop advances it on each
 * Interval tick, and focus or dot clicks jump to a slide and set _paused. OnParametersSet starts
 * the loop, and Dispose stops it through _cts. Static helpers read display text and event data
 * from each item's Extra dictionary.
 */
using SeltaRel.Core.Models;
using SeltaRel.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SeltaRel.Shared.Components;

public class SpotlightCarousel : ComponentBase, IDisposable
{
    /// <summary>Device profile; panning is skipped on TV, which favors D-pad focus.</summary>
    [Inject] private IDeviceEnvironment Device { get; set; } = null!;
    /// <summary>
    /// Slide and dot positions follow list order, and _index points into this list.
    /// </summary>
    [Parameter] public IReadOnlyList<MediaItem> Items { get; set; } = [];
    /// <summary>
    /// Read only when the rotation loop creates its timer, so changing it after the loop has
    /// started does not alter the period.
    /// </summary>
    [Parameter] public TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Maps a slide to its detail-route URL. Supplied by the host page, which
    /// owns the route table. When null the slide falls back to a route built
    /// from the item alone.
    /// </summary>
    [Parameter] public Func<MediaItem, string>? HrefSelector { get; set; }

    /// <summary>
    /// Index of the active slide. OnParametersSet resets it to 0 if the list shrinks below it, and
    /// rotation wraps it with modulo.
    /// </summary>
    private int _index;
    /// <summary>
    /// Set when the rotation loop is launched, so later parameter sets never start a second loop.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Checked on every timer tick; while true, ticks are skipped but the timer keeps running.
    /// Focus and dot selection set it, and the pause button flips it.
    /// </summary>
    private bool _paused;
    /// <summary>
    /// Cancelled in Dispose, which makes RotateAsync leave its wait and end.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // An empty list renders nothing, not even the outer section or controls.
        if (Items.Count == 0)
        {
            return;
        }

        // If any one item has Extra "event" set to exactly "true", the whole section gets the
        // sport modifier class.
        var hasEvent = Items.Any(item => item.Extra.TryGetValue("event", out var isEvent) && isEvent == "true");

        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "spotlight spotlight--gallery " + (hasEvent ? "spotlight--sport" : string.Empty));
        builder.AddAttribute(2, "aria-roledescription", "carrusel");
        builder.AddAttribute(3, "aria-label", "Contenido destacado");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "spotlight__slides");
        for (var i = 0; i < Items.Count; i++)
        {
            // Copied per iteration because the for-loop variable is shared, so each focus lambda
            // must capture its own index.
            var slide = i;
            var item = Items[i];
            var isActive = slide == _index;
            // Artwork loads for the active slide and, off TV, for the next one.
            var loadArtwork = isActive || (!Device.IsTv && slide == (_index + 1) % Items.Count);

            builder.OpenElement(6, "a");
            builder.AddAttribute(7, "class", "spotlight__slide " + (isActive ? "is-active" : string.Empty));
            builder.AddAttribute(8, "href", DetailHref(item));
            // Only the active slide is in the tab order, and inactive slides are hidden from
            // assistive technology.
            builder.AddAttribute(9, "tabindex", isActive ? 0 : -1);
            builder.AddAttribute(10, "aria-hidden", isActive ? "false" : "true");
            builder.AddAttribute(11, "aria-label", "Ver ficha de " + item.Title);
            // Focusing a slide makes it active and pauses rotation. An EventCallback bound to this
            // component re-renders it after the handler runs.
            builder.AddAttribute(12, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => FocusSlide(slide)));

            if (loadArtwork)
            {
                // With no backdrop but a poster, a 500-wide copy of the poster is layered first as
                // a background. The main image below then also uses the poster, with the poster
                // class.
                if (string.IsNullOrWhiteSpace(item.BackdropUrl) && !string.IsNullOrWhiteSpace(item.PosterUrl))
                {
                    builder.OpenComponent<CachedImage>(13);
                    builder.AddComponentParameter(14, "Src", item.PosterUrl);
                    builder.AddComponentParameter(15, "Width", 500);
                    builder.AddComponentParameter(16, "Alt", "");
                    builder.AddComponentParameter(17, "FallbackText", item.Initial);
                    builder.AddComponentParameter(18, "Class", "spotlight__image spotlight__image--poster-bg");
                    builder.AddComponentParameter(19, "Loading", isActive ? "eager" : "lazy");
                    builder.CloseComponent();
                }

                builder.OpenComponent<CachedImage>(20);
                // The backdrop is preferred, and the poster is used when the backdrop is blank.
                builder.AddComponentParameter(21, "Src", string.IsNullOrWhiteSpace(item.BackdropUrl) ? item.PosterUrl : item.BackdropUrl);
                builder.AddComponentParameter(22, "Alt", "");
                builder.AddComponentParameter(23, "FallbackText", item.Initial);
                builder.AddComponentParameter(24, "Class", SpotlightImageClass(item));
                builder.AddComponentParameter(25, "Loading", isActive ? "eager" : "lazy");
                builder.CloseComponent();
            }

            builder.AddMarkupContent(26, "<span class=\"spotlight__scrim\" aria-hidden=\"true\"></span>\n");

            builder.OpenElement(27, "span");
            builder.AddAttribute(28, "class", "spotlight__content");

            builder.OpenElement(29, "span");
            builder.AddAttribute(30, "class", "spotlight__kicker");
            builder.AddContent(31, Kicker(item));
            builder.CloseElement();

            // When both team names are present, a scoreboard of crests, score and status replaces
            // the plain title.
            if (EventTeams(item) is { } teams)
            {
                builder.OpenElement(32, "span");
                builder.AddAttribute(33, "class", "spotlight__scoreboard");

                builder.OpenElement(34, "span");
                builder.AddAttribute(35, "class", "spotlight__team");
                // A blank or missing logo key renders no crest, leaving just the team name.
                var homeLogo = EventLogo(item, "homeTeamLogo");
                if (homeLogo is not null)
                {
                    builder.OpenComponent<CachedImage>(36);
                    builder.AddComponentParameter(37, "Src", homeLogo);
                    builder.AddComponentParameter(38, "Alt", "");
                    builder.AddComponentParameter(39, "FallbackText", "");
                    builder.AddComponentParameter(40, "Class", "spotlight__crest");
                    builder.AddComponentParameter(41, "Loading", "eager");
                    builder.CloseComponent();
                }
                builder.AddContent(42, teams.HomeTeam);
                builder.CloseElement();

                builder.AddMarkupContent(43, "\n");
                builder.OpenElement(44, "span");
                builder.AddAttribute(45, "class", "spotlight__score");
                builder.AddContent(46, EventScore(item));
                builder.CloseElement();

                builder.AddMarkupContent(47, "\n");
                builder.OpenElement(48, "span");
                builder.AddAttribute(49, "class", "spotlight__team");
                var awayLogo = EventLogo(item, "awayTeamLogo");
                if (awayLogo is not null)
                {
                    builder.OpenComponent<CachedImage>(50);
                    builder.AddComponentParameter(51, "Src", awayLogo);
                    builder.AddComponentParameter(52, "Alt", "");
                    builder.AddComponentParameter(53, "FallbackText", "");
                    builder.AddComponentParameter(54, "Class", "spotlight__crest");
                    builder.AddComponentParameter(55, "Loading", "eager");
                    builder.CloseComponent();
                }
                builder.AddContent(56, teams.AwayTeam);
                builder.CloseElement();

                builder.AddMarkupContent(57, "\n");
                builder.OpenElement(58, "span");
                builder.AddAttribute(59, "class", "spotlight__live");
                builder.AddContent(60, StatusLabel(item));
                builder.CloseElement();

                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(61, "span");
                builder.AddAttribute(62, "class", "spotlight__title");
                builder.AddContent(63, item.Title);
                builder.CloseElement();
            }

            var meta = Meta(item);
            // The description wins, and the meta line is shown only when there is no description.
            if (!string.IsNullOrWhiteSpace(item.Description))
            {
                builder.OpenElement(64, "span");
                builder.AddAttribute(65, "class", "spotlight__description");
                builder.AddContent(66, item.Description);
                builder.CloseElement();
            }
            else if (!string.IsNullOrWhiteSpace(meta))
            {
                builder.OpenElement(67, "span");
                builder.AddAttribute(68, "class", "spotlight__meta");
                builder.AddContent(69, meta);
                builder.CloseElement();
            }

            builder.OpenElement(70, "span");
            builder.AddAttribute(71, "class", "spotlight__actions");
            builder.OpenElement(72, "span");
            builder.AddAttribute(73, "class", "btn btn--primary btn--sm");
            builder.AddContent(74, ActionLabel(item));
            builder.AddMarkupContent(75, "\n");
            builder.OpenComponent<Icon>(76);
            builder.AddComponentParameter(77, "Name", "chevron-right");
            builder.AddComponentParameter(78, "Size", 16);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // Controls are rendered only with two or more slides, the same threshold the rotation loop
        // uses.
        if (Items.Count > 1)
        {
            // No pause button on TV, where the rotation loop is never started.
            if (!Device.IsTv)
            {
                builder.OpenElement(79, "button");
                builder.AddAttribute(80, "class", "spotlight__pause");
                builder.AddAttribute(81, "type", "button");
                builder.AddAttribute(82, "aria-label", _paused ? "Reanudar el carrusel" : "Pausar el carrusel");
                builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePause));
                builder.OpenComponent<Icon>(84);
                builder.AddComponentParameter(85, "Name", _paused ? "play" : "pause");
                builder.AddComponentParameter(86, "Size", 16);
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.OpenElement(87, "div");
            builder.AddAttribute(88, "class", "spotlight__dots");
            builder.AddAttribute(89, "aria-label", "Diapositivas");
            for (var i = 0; i < Items.Count; i++)
            {
                var target = i;
                builder.OpenElement(90, "button");
                builder.AddAttribute(91, "class", "spotlight__dot " + (i == _index ? "is-active" : string.Empty));
                builder.AddAttribute(92, "type", "button");
                builder.AddAttribute(93, "aria-label", "Ir a " + Items[i].Title);
                builder.AddAttribute(94, "aria-current", i == _index ? "true" : "false");
                // target is a per-iteration copy, so each dot selects its own slide and pauses
                // rotation.
                builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectSlide(target)));
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // For example, _index 4 with a new list of 3 items resets to 0, keeping Items[_index] in
        // range.
        if (_index >= Items.Count)
        {
            _index = 0;
        }

        // TV skips the rotation loop altogether: auto-advancing slides steal
        // D-pad focus and the user loses their place mid-scroll.
        if (!_started && Items.Count > 1 && !Device.IsTv)
        {
            _started = true;
            // Fire-and-forget: the task runs until Dispose cancels the token.
            _ = RotateAsync(_cts.Token);
        }
    }

    private async Task RotateAsync(CancellationToken token)
    {
        try
        {
            // Cancelling the token makes WaitForNextTickAsync throw OperationCanceledException,
            // which ends the loop in the catch below.
            using var timer = new PeriodicTimer(Interval);
            while (await timer.WaitForNextTickAsync(token))
            {
                // Ticks still arrive while paused or with fewer than two items; they are just
                // skipped, so resuming takes effect on the next tick.
                if (Items.Count < 2 || _paused)
                {
                    continue;
                }

                // The index change and re-render run through InvokeAsync on the component's
                // dispatcher. With 3 items, index 2 wraps to 0.
                await InvokeAsync(() =>
                {
                    _index = (_index + 1) % Items.Count;
                    StateHasChanged();
                });
            }
        }
        catch (OperationCanceledException)
        {
            // Component disposed.
        }
    }

    private void FocusSlide(int index)
    {
        _index = index;
        _paused = true;
    }

    /// <summary>
    /// Same effect as focusing a slide: the chosen slide becomes active and rotation pauses until
    /// the pause button is toggled.
    /// </summary>
    private void SelectSlide(int index)
    {
        _index = index;
        _paused = true;
    }

    /// <summary>
    /// Only the flag changes here; the loop picks it up on its next tick.
    /// </summary>
    private void TogglePause() => _paused = !_paused;

    /// <summary>
    /// Landscape art gets cover-cropped on the wide hero. Poster-only spotlight
    /// artwork is treated as a contained backdrop so titles cannot appear stretched.
    /// </summary>
    private static string SpotlightImageClass(MediaItem item)
        => string.IsNullOrWhiteSpace(item.BackdropUrl)
            ? "spotlight__image spotlight__image--poster"
            : "spotlight__image";

    /// <summary>
    /// Returns both names only when both keys exist and neither is blank. Otherwise it returns
    /// null, and the slide shows its title instead.
    /// </summary>
    private static (string HomeTeam, string AwayTeam)? EventTeams(MediaItem item)
        => item.Extra.TryGetValue("homeTeam", out var home)
            && item.Extra.TryGetValue("awayTeam", out var away)
            && !string.IsNullOrWhiteSpace(home)
            && !string.IsNullOrWhiteSpace(away)
                ? (home, away)
                : null;

    private static string? EventLogo(MediaItem item, string key)
        => item.Extra.TryGetValue(key, out var url) && !string.IsNullOrWhiteSpace(url) ? url : null;

    /// <summary>
    /// Only the exact string "false" marks an event as upcoming; a missing key or any other value,
    /// such as "False", counts as live.
    /// </summary>
    private static bool EventIsLive(MediaItem item)
        => !item.Extra.TryGetValue("live", out var value) || value != "false";

    /// <summary>"1 – 0" when both scores are known, "VS" otherwise.</summary>
    private static string EventScore(MediaItem item)
        => item.Extra.TryGetValue("homeScore", out var home)
            && item.Extra.TryGetValue("awayScore", out var away)
            && int.TryParse(home, out var homeScore)
            && int.TryParse(away, out var awayScore)
                ? $"{homeScore} – {awayScore}"
                : "VS";

    /// <summary>Status pill text — the item's own label, else "EN VIVO" or "PRÓXIMO".</summary>
    private static string StatusLabel(MediaItem item)
        => item.Extra.TryGetValue("statusLabel", out var status) && !string.IsNullOrWhiteSpace(status)
            ? status
            : EventIsLive(item) ? "EN VIVO" : "PRÓXIMO";

    /// <summary>Primary button caption — the item's own label, else "Ver en vivo" or "Ver ficha".</summary>
    private static string ActionLabel(MediaItem item)
        => item.Extra.TryGetValue("actionLabel", out var action) && !string.IsNullOrWhiteSpace(action)
            ? action
            : item.Kind == ContentKind.Channel ? "Ver en vivo" : "Ver ficha";

    /// <summary>
    /// Priority order: the explicit kicker, then the sports label for events, then the category
    /// name, then the kind's display name.
    /// </summary>
    private static string Kicker(MediaItem item)
    {
        if (item.Extra.TryGetValue("kicker", out var kicker) && !string.IsNullOrWhiteSpace(kicker))
        {
            return kicker;
        }

        // Sports events get their own kicker, since the generic branch would
        // only show the category or kind.
        if (item.Extra.TryGetValue("event", out var isEvent) && isEvent == "true")
        {
            return EventIsLive(item) ? "DEPORTES · EN VIVO" : "DEPORTES · PRÓXIMO";
        }

        return string.IsNullOrWhiteSpace(item.CategoryName) ? item.Kind.DisplayName() : item.CategoryName;
    }

    /// <summary>
    /// Yields DisplayMeta, or an empty string when it is blank, which the caller then skips.
    /// </summary>
    private static string Meta(MediaItem item)
    {
        var parts = new List<string>(3);
        if (!string.IsNullOrWhiteSpace(item.DisplayMeta))
        {
            parts.Add(item.DisplayMeta);
        }

        return string.Join(" · ", parts);
    }

    /// <summary>
    /// A selector that returns null also falls back to the default route.
    /// </summary>
    private string DetailHref(MediaItem item)
        => HrefSelector?.Invoke(item) ?? DefaultDetailHref(item);

    /// <summary>
    /// Fallback for hosts that don't supply a route selector: /watch/live/&lt;id&gt;
    /// for live channels and events and /title/&lt;kind&gt;/&lt;id&gt; for everything else, with
    /// the item's display data carried in the query string.
    /// </summary>
    private static string DefaultDetailHref(MediaItem item)
    {
        // Escaped so that slashes or query characters in the id stay inside one path segment.
        var id = Uri.EscapeDataString(item.Id);

        if (item.Kind is ContentKind.Channel or ContentKind.Event)
        {
            // A data: URL can't safely travel in a query string, so it is
            // dropped and the channel's default artwork is used instead.
            var logo = item.PosterUrl?.StartsWith("data:", StringComparison.OrdinalIgnoreCase) == true
                ? string.Empty
                : (item.PosterUrl ?? string.Empty);
            var backdrop = item.BackdropUrl?.StartsWith("data:", StringComparison.OrdinalIgnoreCase) == true
                ? string.Empty
                : (item.BackdropUrl ?? string.Empty);
            // For example, a channel with id "a b", title "News" and no artwork or category yields
            // "/watch/live/a%20b?name=News&logo=&backdrop=&category=".
            return $"/watch/live/{id}?name={Uri.EscapeDataString(item.Title)}&logo={Uri.EscapeDataString(logo)}&backdrop={Uri.EscapeDataString(backdrop)}&category={Uri.EscapeDataString(item.CategoryName ?? string.Empty)}";
        }

        // The path segment is the enum member name lowercased, and Year is inserted without
        // escaping. Unlike the live route, data: URLs are passed through here.
        return $"/title/{item.Kind.ToString().ToLowerInvariant()}/{id}?title={Uri.EscapeDataString(item.Title)}&poster={Uri.EscapeDataString(item.PosterUrl ?? string.Empty)}&backdrop={Uri.EscapeDataString(item.BackdropUrl ?? string.Empty)}&year={item.Year}&category={Uri.EscapeDataString(item.CategoryName ?? string.Empty)}";
    }

    public void Dispose()
    {
        // Cancelling first lets the rotation loop exit through its catch before the source is
        // disposed.
        _cts.Cancel();
        _cts.Dispose();
    }
}
