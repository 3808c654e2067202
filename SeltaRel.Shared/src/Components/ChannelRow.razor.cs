/*
 * Renders one channel as a focusable link row to its watch page. The row shows its number, an
 * initials logo with an optional region tag, the category and badge, the current program with a
 * progress bar and detail lines, and the next program. OnParametersSet resolves the current and
 * next programs from Channel at Now whenever parameters are set, and BuildRenderTree only reads
 * those cached results. The schedule, hide and favorite buttons appear only when the parent
 * supplies the matching callback. Each of them suppresses the link's navigation and stops the
 * click from bubbling, so pressing one raises only its own callback.
 */
using SeltaRel.Core.Models;
using SeltaRel.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SeltaRel.Shared.Components;

public class ChannelRow : ComponentBase
{
    [Parameter][EditorRequired] public LiveChannel Channel { get; set; } = null!;
    /// <summary>
    /// The default is read once, when the component instance is created. A parent that never passes
    /// Now gets programs judged against that instant on every later render.
    /// </summary>
    [Parameter] public DateTimeOffset Now { get; set; } = DateTimeOffset.Now;
    [Parameter] public EventCallback<LiveChannel> OnToggleFavorite { get; set; }
    [Parameter] public bool IsFavorite { get; set; }
    /// <summary>
    /// When this is blank, the row falls back to the channel's own number.
    /// </summary>
    [Parameter] public string? DisplayNumber { get; set; }
    /// <summary>
    /// Passed unchanged to ChannelSequence.WatchHref to build the row's link.
    /// </summary>
    [Parameter] public string Scope { get; set; } = "all";
    [Parameter] public EventCallback<LiveChannel> OnShowSchedule { get; set; }
    [Parameter] public EventCallback<LiveChannel> OnHide { get; set; }
    /// <summary>
    /// These start as EPG.Empty and are replaced in OnParametersSet before the first render.
    /// </summary>
    private EPG NowProgram { get; set; } = EPG.Empty;
    private EPG NextProgram { get; set; } = EPG.Empty;
    /// <summary>
    /// Used both as the visible title and in the aria label. It falls back to a live-signal
    /// placeholder when there is no current program.
    /// </summary>
    private string NowTitle { get; set; } = "Señal en directo";
    private IReadOnlyList<string> _detailLines = Array.Empty<string>();

    /// <summary>
    /// Recomputes the cached program data every time parameters are set, so a parent that passes a
    /// newer Now moves the row on to the current program. If the current program has no Program or
    /// no detail lines, _detailLines is empty and the detail block is skipped.
    /// </summary>
    protected override void OnParametersSet()
    {
        NowProgram = Channel.NowPlaying(Now);
        NextProgram = Channel.Next(Now);
        NowTitle = NowProgram.HasProgram ? NowProgram.Title : "Señal en directo";
        _detailLines = NowProgram.Program?.DetailLines ?? Array.Empty<string>();
    }

    private string Href => ChannelSequence.WatchHref(Channel, Scope);

    /// <summary>País o idioma para mostrar en el logo.</summary>
    private string? RegionTag => ChannelRegionTag.For(Channel.CategoryName, Channel.Name);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "a");
        // The fav modifier depends on whether a favorite handler was supplied, not on IsFavorite.
        // The active state is marked on the heart button instead.
        builder.AddAttribute(1, "class", "channel-row " + (OnToggleFavorite.HasDelegate ? "channel-row--fav" : string.Empty));
        builder.AddAttribute(2, "href", Href);
        builder.AddAttribute(3, "tabindex", "0");
        builder.AddAttribute(4, "data-tv-focus-target", "true");
        builder.AddAttribute(5, "role", "link");
        // The aria label uses the raw channel name, while the visible title goes through
        // ChannelNames.Display.
        builder.AddAttribute(6, "aria-label", Channel.Name + ", " + NowTitle);

        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "channel-row__number");
        // DisplayNumber is used when it has non-whitespace text; otherwise the channel's own
        // ChannelNumber is shown.
        builder.AddContent(9, !string.IsNullOrWhiteSpace(DisplayNumber) ? DisplayNumber : Channel.Channel.ChannelNumber);
        builder.CloseElement();

        builder.AddMarkupContent(10, "\n\n    ");

        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "channel-row__logo channel-row__logo--brand");
        builder.OpenElement(13, "span");
        builder.AddContent(14, ChannelNames.Initials(Channel.Name));
        builder.CloseElement();
        // Read into a local so that ChannelRegionTag.For runs only once per render. A null result
        // leaves out the tag span.
        var regionTag = RegionTag;
        if (regionTag != null)
        {
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "channel-row__tag");
            builder.AddAttribute(17, "title", "País o idioma");
            builder.AddContent(18, regionTag);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(19, "\n\n    ");

        builder.OpenElement(20, "span");
        builder.AddAttribute(21, "class", "channel-row__info");

        builder.OpenElement(22, "span");
        builder.AddAttribute(23, "class", "channel-row__titleline");
        builder.OpenElement(24, "strong");
        builder.AddContent(25, ChannelNames.Display(Channel.Name));
        builder.CloseElement();
        if (!string.IsNullOrWhiteSpace(Channel.CategoryName))
        {
            builder.OpenElement(26, "span");
            builder.AddAttribute(27, "class", "chip chip--xs");
            builder.AddContent(28, Channel.CategoryName);
            builder.CloseElement();
        }
        if (!string.IsNullOrWhiteSpace(Channel.Channel.Badge))
        {
            builder.OpenElement(29, "span");
            builder.AddAttribute(30, "class", "badge badge--xs");
            builder.AddContent(31, Channel.Channel.Badge);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(32, "\n\n        ");

        builder.OpenElement(33, "span");
        builder.AddAttribute(34, "class", "channel-row__now");
        builder.AddMarkupContent(35, "<span class=\"live-dot\"></span>\n            ");
        builder.OpenElement(36, "strong");
        builder.AddContent(37, NowTitle);
        builder.CloseElement();
        // The time range is shown only when there is a real program. Otherwise the placeholder
        // title stands alone.
        if (NowProgram.HasProgram)
        {
            builder.OpenElement(38, "span");
            builder.AddAttribute(39, "class", "muted");
            builder.AddContent(40, NowProgram.Program?.TimeRange(""));
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_detailLines.Count > 0)
        {
            builder.OpenElement(41, "span");
            builder.AddAttribute(42, "class", "channel-row__detail");
            foreach (var line in _detailLines)
            {
                builder.OpenElement(43, "span");
                builder.AddContent(44, line);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(45, "span");
        builder.AddAttribute(46, "class", "epg-progress");
        builder.AddAttribute(47, "aria-hidden", "true");
        builder.OpenElement(48, "span");
        // Progress is clamped to 0..1 before scaling, so out-of-range values render as 0% or 100%.
        // For example, 0.4567 becomes 45.67 and is written as width:45.7%.
        var percent = Math.Clamp(NowProgram.Progress, 0d, 1d) * 100d;
        // The invariant culture keeps a period as the decimal separator. A comma-decimal culture
        // would produce text such as 45,7%, which is not a valid CSS width.
        builder.AddAttribute(49, "style", FormattableString.Invariant($"width:{percent:0.#}%"));
        builder.CloseElement();
        builder.CloseElement();

        if (NextProgram.HasProgram)
        {
            builder.OpenElement(50, "span");
            builder.AddAttribute(51, "class", "channel-row__next");
            builder.AddMarkupContent(52, "<span class=\"muted\">A continuación:</span>\n                ");
            builder.AddContent(53, NextProgram.Title);
            var nextRange = NextProgram.Program?.TimeRange("");
            // The separator and the time range are added only when the next program's range is
            // non-blank.
            if (!string.IsNullOrWhiteSpace(nextRange))
            {
                builder.OpenElement(54, "span");
                builder.AddAttribute(55, "class", "muted");
                builder.AddMarkupContent(56, "· ");
                builder.AddContent(57, nextRange);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();

        // The button needs a handler and at least one known current or next program. A channel
        // with no guide data gets no schedule button.
        if (OnShowSchedule.HasDelegate && (NowProgram.HasProgram || NextProgram.HasProgram))
        {
            builder.OpenElement(58, "button");
            builder.AddAttribute(59, "type", "button");
            builder.AddAttribute(60, "class", "channel-row__sched");
            builder.AddAttribute(61, "aria-label", "Ver la programación de " + Channel.Name);
            builder.AddAttribute(62, "title", "Ver la programación");
            builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnShowSchedule.InvokeAsync(Channel)));
            // The button sits inside the row's anchor. preventDefault stops the click from
            // following the link, and stopPropagation keeps it from reaching ancestor handlers.
            // The hide and favorite buttons below do the same.
            builder.AddEventPreventDefaultAttribute(64, "onclick", true);
            builder.AddEventStopPropagationAttribute(65, "onclick", true);
            AddIcon(builder, 66, "clock", 18);
            builder.CloseElement();
        }

        // The schedule icon uses sequences 67 and 68, so this block starts at 69.
        if (OnHide.HasDelegate)
        {
            builder.OpenElement(69, "button");
            builder.AddAttribute(70, "type", "button");
            builder.AddAttribute(71, "class", "channel-row__hide");
            builder.AddAttribute(72, "aria-label", "Ocultar " + Channel.Name + " de la guía");
            builder.AddAttribute(73, "title", "Ocultar canal");
            builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnHide.InvokeAsync(Channel)));
            builder.AddEventPreventDefaultAttribute(75, "onclick", true);
            builder.AddEventStopPropagationAttribute(76, "onclick", true);
            AddIcon(builder, 77, "eye-off", 18);
            builder.CloseElement();
        }

        if (OnToggleFavorite.HasDelegate)
        {
            builder.OpenElement(80, "button");
            builder.AddAttribute(81, "type", "button");
            // IsFavorite alone drives the active class, the label and aria-pressed. The click only
            // reports the channel, and the new state arrives from the parent through IsFavorite.
            builder.AddAttribute(82, "class", "channel-row__fav " + (IsFavorite ? "is-active" : string.Empty));
            builder.AddAttribute(83, "aria-label", IsFavorite
                ? "Quitar " + Channel.Name + " de Mis canales"
                : "Añadir " + Channel.Name + " a Mis canales");
            builder.AddAttribute(84, "aria-pressed", IsFavorite ? "true" : "false");
            builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnToggleFavorite.InvokeAsync(Channel)));
            builder.AddEventPreventDefaultAttribute(86, "onclick", true);
            builder.AddEventStopPropagationAttribute(87, "onclick", true);
            AddIcon(builder, 88, "heart", 18);
            builder.CloseElement();
        }

        // Sequences 89 and 90 belong to the heart icon.
        builder.OpenElement(91, "span");
        builder.AddAttribute(92, "class", "channel-row__play");
        AddIcon(builder, 93, "play", 22);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Adds an Icon component at the given sequence, with Name at sequence + 1 and Size at sequence
    /// + 2. Each caller leaves those two numbers unused.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name, int size)
    {
        builder.OpenComponent<Icon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        builder.AddComponentParameter(sequence + 2, "Size", size);
        builder.CloseComponent();
    }
}
