/*
 * Renders a modal dialog, built by hand with RenderTreeBuilder, in which the user hides or shows
 * single channels and whole categories and types custom channel numbers. All lists come from
 * parameters that the parent owns: every toggle, number edit or close is passed back through an
 * EventCallback, and the new parameters then come back in. The only local state is the search
 * text, which decides whether the body lists hidden channels or search results. Each render helper
 * takes a single sequence number and opens a region, so the numbers inside it can start again at
 * zero without clashing with its siblings.
 */
using SeltaRel.Core.Models;
using SeltaRel.Core.Services;
using SeltaRel.Core.Utilities;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SeltaRel.Shared.Components;

/// <summary>
/// Dialog for curating which channels appear in the guide: hide/show anything, name
/// a channel's number, and reveal hidden channels. It edits parent-owned state through
/// callbacks and never persists anything by itself.
/// </summary>
public class ChannelVisibilityDialog : ComponentBase
{
    /// <summary>Every channel in the catalog, hidden or not.</summary>
    [Parameter] public IReadOnlyList<LiveChannel> AllChannels { get; set; } = [];

    /// <summary>Channel ids the user has hidden.</summary>
    [Parameter] public IReadOnlySet<string> HiddenIds { get; set; } = new HashSet<string>();

    /// <summary>Category/group names the user has hidden as a whole.</summary>
    [Parameter] public IReadOnlySet<string> HiddenGroups { get; set; } = new HashSet<string>();

    /// <summary>Custom channel numbers keyed by channel id.</summary>
    [Parameter] public IReadOnlyDictionary<string, string> Numbers { get; set; }
        = new Dictionary<string, string>();

    /// <summary>Shows or hides a channel.</summary>
    [Parameter] public EventCallback<LiveChannel> OnToggleChannel { get; set; }

    /// <summary>Sets a channel number (an empty string clears it).</summary>
    [Parameter] public EventCallback<(string Id, string Number)> OnSetNumber { get; set; }

    /// <summary>Shows or hides a whole group/category.</summary>
    [Parameter] public EventCallback<string> OnToggleGroup { get; set; }

    /// <summary>Shows a single hidden group again.</summary>
    [Parameter] public EventCallback<string> OnShowGroup { get; set; }

    /// <summary>Shows every channel again.</summary>
    [Parameter] public EventCallback OnShowAll { get; set; }

    /// <summary>Closes the dialog.</summary>
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>
    /// Search text bound to the search input on every keystroke. Blank or whitespace-only text
    /// means no search is active, and the body then shows the hidden-channel list instead of
    /// results.
    /// </summary>
    private string _query = string.Empty;

    /// <summary>
    /// Deduplicates the catalog by id, ignoring case, and keeps the first channel for each id. The
    /// value is rebuilt on every read, so callers that use it more than once in a render store it
    /// in a local.
    /// </summary>
    private IReadOnlyList<LiveChannel> DistinctChannels =>
        AllChannels.DistinctBy(channel => channel.Id, StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// Lists only hidden ids that match a channel in the catalog. An id in HiddenIds with no
    /// channel behind it never appears here and never counts toward the footer's enable check. The
    /// lookup uses whatever comparer the parent's set was built with.
    /// </summary>
    private IReadOnlyList<LiveChannel> HiddenChannels =>
        DistinctChannels.Where(channel => HiddenIds.Contains(channel.Id))
            .OrderBy(channel => channel.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

    /// <summary>
    /// Built from AllChannels rather than the deduplicated list, so a channel that appears twice
    /// counts twice. Categories are grouped without regard to case, and the key keeps the first
    /// spelling seen. For example, "News", "news" and "Sports" give News (2) and Sports (1).
    /// Channels with a blank category belong to no group.
    /// </summary>
    private IReadOnlyList<(string Name, int Count, bool Hidden)> Groups =>
        AllChannels
            .Where(channel => !string.IsNullOrWhiteSpace(channel.CategoryName))
            .GroupBy(channel => channel.CategoryName!, StringComparer.OrdinalIgnoreCase)
            .Select(group => (Name: group.Key, Count: group.Count(), Hidden: HiddenGroups.Contains(group.Key)))
            .OrderBy(group => group.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

    /// <summary>
    /// Returns an empty string when no number is stored, so the input shows its "#" placeholder
    /// instead of a value.
    /// </summary>
    private string NumberFor(LiveChannel channel) =>
        Numbers.TryGetValue(channel.Id, out var number) ? number : string.Empty;

    /// <summary>
    /// Empty while the query is blank. Otherwise the query is matched against the name or the
    /// category through TextUtil.ContainsNormalized. Matches are sorted by name before Take(80), so
    /// only the first 80 in alphabetical order are shown.
    /// </summary>
    private IReadOnlyList<LiveChannel> Matches =>
        string.IsNullOrWhiteSpace(_query)
            ? []
            : DistinctChannels
                .Where(channel => TextUtil.ContainsNormalized(channel.Name, _query)
                                  || TextUtil.ContainsNormalized(channel.CategoryName, _query))
                .OrderBy(channel => channel.Name, StringComparer.CurrentCultureIgnoreCase)
                .Take(80)
                .ToArray();

    /// <summary>
    /// The outer div is the backdrop, and a click on it closes the dialog. The inner section stops
    /// click propagation, so clicks inside the dialog never reach the backdrop's handler. Header,
    /// body and footer each get one fixed sequence number (10, 12 and 14) and build their content
    /// inside their own region.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sched-overlay");
        builder.AddAttribute(2, "role", "presentation");
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));

        builder.OpenElement(4, "section");
        builder.AddAttribute(5, "class", "sched-dialog vis-dialog");
        builder.AddAttribute(6, "role", "dialog");
        builder.AddAttribute(7, "aria-modal", "true");
        builder.AddAttribute(8, "aria-labelledby", "vis-dialog-title");
        // Without this, any click on a button or field inside the dialog would also bubble up to
        // the overlay and fire OnClose.
        builder.AddEventStopPropagationAttribute(9, "onclick", true);

        RenderHeader(builder, 10);
        builder.AddMarkupContent(11, " ");
        RenderBody(builder, 12);
        builder.AddMarkupContent(13, " ");
        RenderFooter(builder, 14);

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The h2 id must match the section's aria-labelledby value so that assistive technology
    /// announces the heading as the dialog's name. The close button raises the same OnClose as the
    /// backdrop and the footer.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", "sched-dialog__head");
        builder.AddMarkupContent(2,
            "<div><span class=\"eyebrow\">Personalización</span> "
            + "<h2 id=\"vis-dialog-title\">Canales en tu guía</h2> "
            + "<p class=\"muted\">Oculta lo que no veas y recupéralo cuando quieras. Se guarda en tu perfil.</p></div> ");
        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "type", "button");
        builder.AddAttribute(5, "class", "icon-btn");
        builder.AddAttribute(6, "aria-label", "Cerrar");
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        RenderIcon(builder, 8, "close", 20);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Builds the body in a fixed order: the hidden-group chips (only when any group is hidden),
    /// the search field, and the full group list (only when any channel has a category). It then
    /// shows one of four things: the hidden channels, an empty state when nothing is hidden, a "no
    /// results" state, or the matches.
    /// </summary>
    private void RenderBody(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sched-dialog__body");

        if (HiddenGroups.Count > 0)
        {
            RenderHiddenGroups(builder, 2);
        }

        builder.OpenElement(3, "label");
        builder.AddAttribute(4, "class", "field field--search vis-search");
        RenderIcon(builder, 5, "search", 18);
        builder.AddMarkupContent(6, " ");
        builder.OpenElement(7, "input");
        builder.AddAttribute(8, "type", "search");
        builder.AddAttribute(9, "placeholder", "Buscar canal para ocultar o mostrar…");
        builder.AddAttribute(10, "aria-label", "Buscar canal");
        // Two-way binding written out by hand. The binder assigns _query on every input event, and
        // the component re-renders because the callback targets it. SetUpdatesAttributeName tells
        // the renderer that the input event keeps "value" up to date, so the field and _query stay
        // in sync.
        builder.AddAttribute(11, "value", BindConverter.FormatValue(_query));
        builder.AddAttribute(12, "oninput",
            EventCallback.Factory.CreateBinder(this, value => _query = value, _query));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        if (Groups.Count > 0)
        {
            RenderGroups(builder, 13);
        }

        // The search text alone picks the mode. With no query the hidden channels are listed; with
        // a query, search results replace that list.
        if (string.IsNullOrWhiteSpace(_query))
        {
            if (HiddenChannels.Count > 0)
            {
                RenderHiddenChannels(builder, 14);
            }
            else
            {
                // The two empty states use their own sequence numbers (15 and 16), so the diff
                // treats them as separate frames rather than one frame with changed text.
                RenderEmpty(builder, 15, "eye", 28,
                    "No tienes canales ocultos", "Busca un canal arriba para ocultarlo de la guía.");
            }
        }
        else if (Matches.Count == 0)
        {
            RenderEmpty(builder, 16, "search", 26, "Sin resultados", "Prueba con otra palabra.");
        }
        else
        {
            RenderMatches(builder, 17);
        }

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Chips are sorted with the default string comparer, not the culture-insensitive-case ordering
    /// used for Groups. A chip appears for every name in HiddenGroups, even one that no current
    /// channel carries. Each button's lambda captures that iteration's group, so it shows exactly
    /// that name again.
    /// </summary>
    private void RenderHiddenGroups(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.AddMarkupContent(0, "<h3 class=\"sched__day\">Grupos ocultos</h3> ");
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "vis-chips");
        foreach (var group in HiddenGroups.OrderBy(value => value))
        {
            builder.OpenElement(3, "span");
            builder.AddAttribute(4, "class", "vis-chip");
            builder.AddContent(5, group);
            builder.AddMarkupContent(6, " ");
            builder.OpenElement(7, "button");
            builder.AddAttribute(8, "type", "button");
            builder.AddAttribute(9, "class", "vis-chip__action");
            builder.AddAttribute(10, "aria-label", "Mostrar el grupo " + group);
            builder.AddAttribute(11, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => OnShowGroup.InvokeAsync(group)));
            RenderIcon(builder, 12, "eye", 14);
            builder.AddMarkupContent(13, " Mostrar ");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Lists every category with its channel count and a toggle. The button's style, icon and label
    /// flip on the Hidden flag computed in Groups. A click sends group.Name, the first spelling
    /// seen for that category.
    /// </summary>
    private void RenderGroups(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.AddMarkupContent(0, "<h3 class=\"sched__day\">Grupos completos</h3> ");
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "vis-list");
        foreach (var group in Groups)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "vis-row");
            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "class", "vis-row__main");
            builder.OpenElement(7, "strong");
            builder.AddContent(8, group.Name);
            builder.CloseElement();
            builder.AddMarkupContent(9, " ");
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "muted");
            builder.AddContent(12, group.Count);
            builder.AddContent(13, " canales");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(14, " ");
            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "type", "button");
            builder.AddAttribute(17, "class", "btn " + (group.Hidden ? "btn--ghost" : "btn--subtle") + " btn--sm");
            builder.AddAttribute(18, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => OnToggleGroup.InvokeAsync(group.Name)));
            RenderIcon(builder, 19, group.Hidden ? "eye" : "eye-off", 15);
            builder.AddMarkupContent(20, " ");
            builder.AddContent(21, group.Hidden ? "Mostrar" : "Ocultar");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderHiddenChannels(RenderTreeBuilder builder, int sequence)
    {
        // Stored once because HiddenChannels rebuilds the deduplicated, filtered and sorted list
        // on each read. The heading count and the rows then come from the same snapshot.
        var hidden = HiddenChannels;

        builder.OpenRegion(sequence);
        builder.OpenElement(0, "h3");
        builder.AddAttribute(1, "class", "sched__day");
        builder.AddContent(2, $"Ocultos ({hidden.Count})");
        builder.CloseElement();
        builder.AddMarkupContent(3, " ");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "vis-list");
        foreach (var channel in hidden)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "vis-row");
            RenderChannelMain(builder, 8, channel);
            builder.AddMarkupContent(9, " ");
            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "type", "button");
            builder.AddAttribute(12, "class", "btn btn--ghost btn--sm");
            builder.AddAttribute(13, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => OnToggleChannel.InvokeAsync(channel)));
            RenderIcon(builder, 14, "eye", 15);
            builder.AddMarkupContent(15, " Mostrar ");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Each result row holds a number field and a show/hide toggle. The toggle's state comes only
    /// from HiddenIds, so a channel whose whole category is hidden still shows "Ocultar" here.
    /// </summary>
    private void RenderMatches(RenderTreeBuilder builder, int sequence)
    {
        // One snapshot of Matches feeds both the heading count and the rows, so the search runs
        // once per render.
        var matches = Matches;

        builder.OpenRegion(sequence);
        builder.OpenElement(0, "h3");
        builder.AddAttribute(1, "class", "sched__day");
        builder.AddContent(2, $"Resultados ({matches.Count})");
        builder.CloseElement();
        builder.AddMarkupContent(3, " ");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "vis-list");
        foreach (var channel in matches)
        {
            var isHidden = HiddenIds.Contains(channel.Id);

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "vis-row");
            RenderChannelMain(builder, 8, channel);
            builder.AddMarkupContent(9, " ");
            builder.OpenElement(10, "input");
            builder.AddAttribute(11, "class", "vis-number");
            builder.AddAttribute(12, "type", "text");
            builder.AddAttribute(13, "inputmode", "numeric");
            // maxlength limits the field to six characters in the browser. inputmode only asks for
            // a numeric keypad and does not reject other characters, so the parent receives
            // whatever text was typed.
            builder.AddAttribute(14, "maxlength", "6");
            builder.AddAttribute(15, "value", NumberFor(channel));
            builder.AddAttribute(16, "placeholder", "#");
            builder.AddAttribute(17, "aria-label", "Número personalizado de " + channel.Name);
            // onchange fires when the field commits, on blur or Enter, not on each keystroke. The
            // parent receives the channel id paired with the field's text and decides what to
            // store. The displayed value then comes back through Numbers on the next render.
            builder.AddAttribute(18, "onchange",
                EventCallback.Factory.Create<ChangeEventArgs>(this,
                    args => OnSetNumber.InvokeAsync((channel.Id, args.Value?.ToString()!))));
            builder.CloseElement();
            builder.AddMarkupContent(19, " ");
            builder.OpenElement(20, "button");
            builder.AddAttribute(21, "type", "button");
            builder.AddAttribute(22, "class", "btn " + (isHidden ? "btn--ghost" : "btn--subtle") + " btn--sm");
            builder.AddAttribute(23, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => OnToggleChannel.InvokeAsync(channel)));
            RenderIcon(builder, 24, isHidden ? "eye" : "eye-off", 15);
            builder.AddMarkupContent(25, " ");
            builder.AddContent(26, isHidden ? "Mostrar" : "Ocultar");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shared by the hidden list and the results list. The name is passed through
    /// ChannelNames.Display before it is shown. The category line is added only when it is not
    /// blank, and the surrounding region keeps sequence numbers 4 to 6 stable whether or not that
    /// line is present.
    /// </summary>
    private static void RenderChannelMain(RenderTreeBuilder builder, int sequence, LiveChannel channel)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "vis-row__main");
        builder.OpenElement(2, "strong");
        builder.AddContent(3, ChannelNames.Display(channel.Name));
        builder.CloseElement();
        if (!string.IsNullOrWhiteSpace(channel.CategoryName))
        {
            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "muted");
            builder.AddContent(6, channel.CategoryName);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shows an icon, a bold title and a hint line. Callers choose the icon and its size, so the
    /// no-hidden and no-results states can look different.
    /// </summary>
    private static void RenderEmpty(RenderTreeBuilder builder, int sequence, string icon, int size,
        string title, string hint)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vis-empty");
        RenderIcon(builder, 2, icon, size);
        builder.AddMarkupContent(3, " ");
        builder.OpenElement(4, "strong");
        builder.AddContent(5, title);
        builder.CloseElement();
        builder.AddMarkupContent(6, " ");
        builder.OpenElement(7, "span");
        builder.AddContent(8, hint);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderFooter(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "footer");
        builder.AddAttribute(1, "class", "sched-dialog__foot");
        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "type", "button");
        builder.AddAttribute(4, "class", "btn btn--subtle btn--sm");
        builder.AddAttribute(5, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => OnShowAll.InvokeAsync()));
        // Disabled only when no catalog channel is hidden and no group is hidden. Blazor leaves
        // the attribute out entirely when the value is false. Hidden ids with no matching catalog
        // channel do not enable the button.
        builder.AddAttribute(6, "disabled", HiddenChannels.Count == 0 && HiddenGroups.Count == 0);
        RenderIcon(builder, 7, "refresh", 16);
        builder.AddMarkupContent(8, " Mostrar todos ");
        builder.CloseElement();
        builder.AddMarkupContent(9, " ");
        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "type", "button");
        builder.AddAttribute(12, "class", "btn btn--primary btn--sm");
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.AddContent(14, "Listo");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Wraps the Icon component in its own region, so each caller spends one sequence number,
    /// whatever parameters the component needs.
    /// </summary>
    private static void RenderIcon(RenderTreeBuilder builder, int sequence, string name, int size)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<Icon>(0);
        builder.AddComponentParameter(1, "Name", name);
        builder.AddComponentParameter(2, "Size", size);
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
