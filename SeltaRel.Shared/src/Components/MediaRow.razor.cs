/*
 * Renders a horizontally scrollable row of media cards under a section heading, or nothing when
 * Items is empty. BuildRenderTree trims Items through VisibleItems and emits each card through
 * RenderCard. A card may sit inside a slot that adds a remove button and caller-supplied actions.
 * The per-item selector delegates are evaluated for each card and passed to MediaCard as
 * parameters, so each card can get its own link, progress, labels and class. The arrow buttons
 * hand the track's generated id and a direction to the interop service, which does the scrolling.
 */
using SeltaRel.Core.Models;
using SeltaRel.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SeltaRel.Shared.Components;

public class MediaRow : ComponentBase
{
    /// <summary>
    /// Unique per instance so several rows on one page each scroll only their own track element;
    /// the N format gives 32 hex digits with no hyphens.
    /// </summary>
    private readonly string _trackId = $"row-{Guid.NewGuid():N}";
    [Inject] private InteropService Interop { get; set; } = default!;

    [Parameter, EditorRequired] public string Title { get; set; } = string.Empty;
    [Parameter] public string? Subtitle { get; set; }
    [Parameter] public string? Class { get; set; }

    [Parameter] public IReadOnlyList<MediaItem> Items { get; set; } = Array.Empty<MediaItem>();

    /// <summary>
    /// Caps the row at MaxItems only when it is positive: with 20 items and the default of 12, the
    /// first 12 are shown, while a MaxItems of 0 or below shows everything. The Take result is
    /// copied to an array to fit IReadOnlyList, and the property is recomputed on every access.
    /// </summary>
    private IReadOnlyList<MediaItem> VisibleItems => MaxItems > 0 && Items.Count > MaxItems
        ? Items.Take(MaxItems).ToArray()
        : Items;

    [Parameter] public int MaxItems { get; set; } = 12;
    [Parameter] public string? SeeAllHref { get; set; }
    [Parameter] public Func<MediaItem, string>? HrefSelector { get; set; }
    [Parameter] public Func<MediaItem, double?>? ProgressSelector { get; set; }
    [Parameter] public Func<MediaItem, string?>? ProgressLabelSelector { get; set; }
    [Parameter] public Func<MediaItem, string?>? ActionLabelSelector { get; set; }
    [Parameter] public Func<MediaItem, string?>? ClassSelector { get; set; }
    [Parameter] public RenderFragment<MediaItem>? ItemActions { get; set; }
    [Parameter] public EventCallback<MediaItem> OnItemRemoved { get; set; }
    [Parameter] public bool ShowContextMenu { get; set; } = true;
    [Parameter] public bool ShowQuickActions { get; set; } = false;
    [Parameter] public bool ShowMeta { get; set; } = true;

    /// <summary>Anade un numero de ranking (1, 2, 3...) a cada tarjeta.</summary>
    [Parameter] public bool Ranked { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // An empty list renders no markup at all, not even the heading.
        if (Items.Count == 0) return;

        builder.OpenElement(0, "section");
        // A null Class leaves just media-row followed by a trailing space.
        builder.AddAttribute(1, "class", "media-row " + Class);

        builder.OpenComponent<SectionHeading>(2);
        builder.AddComponentParameter(3, "Title", Title);
        builder.AddComponentParameter(4, "Subtitle", Subtitle);
        builder.AddComponentParameter(5, "Link", SeeAllHref);
        builder.AddComponentParameter(6, "LinkText", "Ver todo");
        // The heading count reports the full Items count, not the number left after MaxItems
        // trimming.
        builder.AddComponentParameter(7, "Count", (int?)Items.Count);
        builder.CloseComponent();

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "media-row__wrap");

        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "class", "row-arrow row-arrow--left");
        builder.AddAttribute(12, "type", "button");
        builder.AddAttribute(13, "aria-label", "Desplazar a la izquierda");
        // A tabindex of -1 takes the arrow buttons out of the keyboard tab sequence.
        builder.AddAttribute(14, "tabindex", "-1");
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ScrollAsync(-1)));
        builder.OpenComponent<Icon>(16);
        builder.AddComponentParameter(17, "Name", "chevron-left");
        builder.AddComponentParameter(18, "Size", 22);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "media-row__track");
        builder.AddAttribute(21, "id", _trackId);

        foreach (var item in VisibleItems)
        {
            // Without per-item actions or a remove handler, cards go straight into the track with
            // no slot wrapper.
            if (ItemActions is null && !OnItemRemoved.HasDelegate)
            {
                // The region gives RenderCard its own sequence-number space, so its numbers 0 to
                // 10 do not clash with the numbers used by this method.
                builder.OpenRegion(22);
                RenderCard(builder, item);
                builder.CloseRegion();
                continue;
            }

            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "media-row__slot");

            if (OnItemRemoved.HasDelegate)
            {
                builder.OpenElement(25, "button");
                builder.AddAttribute(26, "class", "media-card__history-remove");
                builder.AddAttribute(27, "type", "button");
                builder.AddAttribute(28, "title", "Quitar de Seguir viendo");
                builder.AddAttribute(29, "aria-label", "Quitar " + item.Title + " de Seguir viendo");
                // The foreach variable is fresh on each iteration, so every remove button passes
                // its own item to the callback.
                builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnItemRemoved.InvokeAsync(item)));
                builder.OpenComponent<Icon>(31);
                builder.AddComponentParameter(32, "Name", "close");
                builder.AddComponentParameter(33, "Size", 14);
                builder.CloseComponent();
                builder.CloseElement();
            }

            // The caller's action content renders before the card inside the same slot.
            if (ItemActions is not null)
                builder.AddContent(34, ItemActions(item));

            builder.OpenRegion(35);
            RenderCard(builder, item);
            builder.CloseRegion();

            builder.CloseElement();
        }

        builder.CloseElement();

        builder.OpenElement(36, "button");
        builder.AddAttribute(37, "class", "row-arrow row-arrow--right");
        builder.AddAttribute(38, "type", "button");
        builder.AddAttribute(39, "aria-label", "Desplazar a la derecha");
        builder.AddAttribute(40, "tabindex", "-1");
        builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ScrollAsync(1)));
        builder.OpenComponent<Icon>(42);
        builder.AddComponentParameter(43, "Name", "chevron-right");
        builder.AddComponentParameter(44, "Size", 22);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Maps the row-level flags and each selector's result for this item onto MediaCard parameters;
    /// a selector left null yields null for that parameter.
    /// </summary>
    private void RenderCard(RenderTreeBuilder builder, MediaItem item)
    {
        builder.OpenComponent<MediaCard>(0);
        builder.AddComponentParameter(1, "Item", item);
        builder.AddComponentParameter(2, "Rank", RankOf(item));
        builder.AddComponentParameter(3, "Progress", ProgressSelector?.Invoke(item));
        builder.AddComponentParameter(4, "ProgressLabel", ProgressLabelSelector?.Invoke(item));
        builder.AddComponentParameter(5, "ActionLabel", ActionLabelSelector?.Invoke(item));
        builder.AddComponentParameter(6, "HrefOverride", HrefSelector?.Invoke(item));
        builder.AddComponentParameter(7, "Class", ClassSelector?.Invoke(item));
        builder.AddComponentParameter(8, "ShowQuickActions", ShowQuickActions);
        builder.AddComponentParameter(9, "ShowContextMenu", ShowContextMenu);
        builder.AddComponentParameter(10, "ShowMeta", ShowMeta);
        builder.CloseComponent();
    }

    /// <summary>
    /// Returns the 1-based position of item among VisibleItems, or 0 when Ranked is off or the item
    /// is not found. Matching is by reference, so the third shown item gets 3, and an instance
    /// listed twice gets the rank of its first occurrence.
    /// </summary>
    private int RankOf(MediaItem item)
    {
        if (!Ranked) return 0;
        for (var i = 0; i < VisibleItems.Count; i++)
            if (ReferenceEquals(VisibleItems[i], item)) return i + 1;

        return 0;
    }

    /// <summary>
    /// Direction is -1 for the left arrow and 1 for the right; only the track id and this sign are
    /// passed to the interop service.
    /// </summary>
    private async Task ScrollAsync(int direction) => await Interop.ScrollRowAsync(_trackId, direction);
}
