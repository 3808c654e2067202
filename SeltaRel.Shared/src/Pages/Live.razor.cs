/*
 * Shows the live TV guide as a hand-built render tree. It loads the live catalog once, then the
 * user's hidden channel ids, hidden groups, favorite ids and personal numbers, and filters and
 * orders the channels for the selected group on every render. OnInitializedAsync subscribes to the
 * change events of the three preference services, loads everything, and starts a 30-second clock;
 * Dispose undoes the subscriptions and cancels the token that every service call and the clock
 * share. Each edit goes through a service and is followed by a fresh LoadPreferencesAsync, so the
 * fields always mirror what the services return rather than being patched in place. Three fields
 * open the schedule, order and visibility dialogs.
 */
using SeltaRel.Core.Models;
using SeltaRel.Core.Services;
using SeltaRel.Shared.Components;
using SeltaRel.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SeltaRel.Shared.Pages;

/// <summary>
/// Guía de TV en vivo: los canales del catálogo por grupo (todos, Mis canales, eventos del día y
/// cada categoría), sin los canales ni grupos ocultos, con la programación, el orden de Mis canales
/// y la visibilidad en sus diálogos. Opens on the start category Settings stores.
/// </summary>
[Route("/live")]
public class Live : ComponentBase, IDisposable
{
    /// <summary>
    /// Keys stored in _group; CategoryGroup only selects a category when _category is also set,
    /// otherwise ChannelsOf falls back to all channels.
    /// </summary>
    private const string AllGroup = "all";
    private const string FavoritesGroup = "favorites";
    private const string EventsGroup = "events";
    private const string CategoryGroup = "category";

    /// <summary>
    /// DI sets these before OnInitializedAsync runs, which is why the null-forgiving defaults are
    /// never read.
    /// </summary>
    [Inject] private CatalogService Catalog { get; set; } = null!;
    [Inject] private ChannelVisibilityService Visibility { get; set; } = null!;
    [Inject] private ChannelFavoritesService ChannelFavorites { get; set; } = null!;
    [Inject] private ChannelNumberingService Numbering { get; set; } = null!;
    [Inject] private IAppSettings Settings { get; set; } = null!;
    [Inject] private ToastService Toasts { get; set; } = null!;

    /// <summary>
    /// One token for the whole page lifetime, passed to every service call and the timer; Dispose
    /// cancels and disposes it, so nothing started here outlives the page.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private LiveCatalog _catalog = LiveCatalog.Empty;
    /// <summary>
    /// Case-insensitive like every id and group comparison on the page; LoadPreferencesAsync
    /// replaces these sets whole instead of mutating them.
    /// </summary>
    private HashSet<string> _hiddenIds = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _hiddenGroups = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<string> _favoriteIds = Array.Empty<string>();
    /// <summary>
    /// Channel id to the personal number as typed; it is only parsed to an int when ordering the
    /// guide.
    /// </summary>
    private IReadOnlyDictionary<string, string> _numbers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts true so the first render, before LoadAsync finishes, shows the loading view rather
    /// than the empty state.
    /// </summary>
    private bool _loading = true;
    private string? _error;
    /// <summary>
    /// One shared clock for the rows, the events group and the schedule dialog, so they agree on
    /// what is on now; refreshed on load and on each tick.
    /// </summary>
    private DateTimeOffset _now = DateTimeOffset.Now;

    /// <summary>The selected group: one of the group constants, with _category for a category.</summary>
    private string _group = AllGroup;
    /// <summary>
    /// Holds the category name with the catalog's own spelling and spacing; null for every
    /// non-category group.
    /// </summary>
    private string? _category;

    /// <summary>
    /// The schedule dialog is open while this is non-null; _schedulePrograms stays null until its
    /// schedule arrives.
    /// </summary>
    private LiveChannel? _scheduleChannel;
    private IReadOnlyList<EpgProgram>? _schedulePrograms;
    private bool _showOrder;
    private bool _showVisibility;

    protected override async Task OnInitializedAsync()
    {
        // Subscribed before the first load so a change made during loading still triggers a
        // reload; Dispose removes the same three handlers.
        Visibility.Changed += OnPreferencesChanged;
        ChannelFavorites.Changed += OnPreferencesChanged;
        Numbering.Changed += OnPreferencesChanged;
        await LoadAsync();
        // Not awaited so initialization finishes; TickAsync catches its own cancellation and
        // disposal exceptions.
        _ = TickAsync();
    }

    /// <summary>
    /// Called on first load and by the error panel's retry with forceRefresh true; the finally
    /// block clears _loading even when cancellation escapes the catch.
    /// </summary>
    private async Task LoadAsync(bool forceRefresh = false)
    {
        _loading = true;
        _error = null;
        try
        {
            // Catalog first: if it throws, the preferences are not reloaded and the previous ones
            // stay.
            _catalog = await Catalog.GetLiveAsync(forceRefresh, _cts.Token);
            await LoadPreferencesAsync();
            _now = DateTimeOffset.Now;
            // The start category counts only while the catalog has it and it is not hidden.
            var start = Settings.LiveStartCategory?.Trim();
            // Example: a stored " Deportes " trims to "Deportes" and matches a catalog entry
            // "deportes " case-insensitively, and the catalog's spelling is kept; a blank or
            // missing setting matches nothing because the trimmed name is never null.
            var category = _catalog.Categories.FirstOrDefault(name => string.Equals(name.Trim(), start, StringComparison.OrdinalIgnoreCase));
            // Only applied while still on the All group, so a retry does not override a group the
            // user already picked, and a hidden start category is ignored.
            if (_group == AllGroup && !string.IsNullOrWhiteSpace(category) && !_hiddenGroups.Contains(category))
            {
                (_group, _category) = (CategoryGroup, category);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation is excluded so a page disposed mid-load does not show an error.
            _error = exception.Message;
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Four sequential awaits that each replace one field as soon as it arrives; a failure partway
    /// leaves the earlier fields new and the later ones old.
    /// </summary>
    private async Task LoadPreferencesAsync()
    {
        _hiddenIds = (await Visibility.GetHiddenIdsAsync(_cts.Token)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        _hiddenGroups = (await Visibility.GetHiddenGroupsAsync(_cts.Token)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        _favoriteIds = await ChannelFavorites.GetIdsAsync(_cts.Token);
        _numbers = await Numbering.GetAllAsync(_cts.Token);
    }

    /// <summary>Changes made elsewhere (sync, another profile) reload the preferences.</summary>
    private void OnPreferencesChanged() => _ = InvokeAsync(async () =>
    {
        // InvokeAsync runs the reload on the component's dispatcher, since the services may raise
        // Changed from elsewhere; cancellation and a disposed token source after the page closes
        // are ignored.
        try
        {
            await LoadPreferencesAsync();
            StateHasChanged();
        }
        catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException)
        {
        }
    });

    /// <summary>Keeps the progress bars and "what is on now" moving while the page is open.</summary>
    private async Task TickAsync()
    {
        try
        {
            // Disposed when the loop ends, whether by cancellation or by an exception.
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
            // Cancelling _cts in Dispose makes this throw OperationCanceledException, which the
            // catch below swallows.
            while (await timer.WaitForNextTickAsync(_cts.Token))
            {
                _now = DateTimeOffset.Now;
                // Renders through InvokeAsync so the re-render runs on the component's dispatcher.
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException or InvalidOperationException)
        {
        }
    }

    /// <summary>A channel is hidden by its id, or by its group when it has a non-blank category.</summary>
    private bool IsVisible(LiveChannel channel) =>
        !_hiddenIds.Contains(channel.Id) &&
        (string.IsNullOrWhiteSpace(channel.CategoryName) || !_hiddenGroups.Contains(channel.CategoryName.Trim()));

    /// <summary>
    /// Lazy: each use filters the catalog again against the current hidden sets.
    /// </summary>
    private IEnumerable<LiveChannel> VisibleChannels => _catalog.Channels.Where(IsVisible);

    /// <summary>Favorite channels in the order the user gave them; ids the catalog lacks are left out.</summary>
    private IReadOnlyList<LiveChannel> FavoriteChannels => _favoriteIds
        .Select(id => _catalog.Channels.FirstOrDefault(channel => channel.Id.Equals(id, StringComparison.OrdinalIgnoreCase)))
        .OfType<LiveChannel>()
        .DistinctBy(channel => channel.Id, StringComparer.OrdinalIgnoreCase)
        .ToArray();

    /// <summary>
    /// A personal number wins over the list order: numbered channels come first by number, the
    /// rest keep the catalog order.
    /// </summary>
    private IEnumerable<LiveChannel> InGuideOrder(IEnumerable<LiveChannel> channels) => channels
        .OrderBy(channel => _numbers.TryGetValue(channel.Id, out var number) && int.TryParse(number, out var value) ? value : int.MaxValue);

    /// <summary>The catalog categories with at least one visible channel, in catalog order.</summary>
    private IReadOnlyList<(string Name, int Count)> Categories => _catalog.Categories
        .Where(name => !string.IsNullOrWhiteSpace(name) && !_hiddenGroups.Contains(name.Trim()))
        .Select(name => (Name: name, Count: VisibleChannels.Count(channel => InCategory(channel, name))))
        .Where(group => group.Count > 0)
        .ToArray();

    /// <summary>
    /// Trims and ignores case on both sides; a channel with no category never matches.
    /// </summary>
    private static bool InCategory(LiveChannel channel, string category) =>
        string.Equals(channel.CategoryName?.Trim(), category.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Favorites keep the user's order and the events group keeps the order ChannelSequence.Build
    /// returns; only the all and category groups go through InGuideOrder.
    /// </summary>
    private IReadOnlyList<LiveChannel> ChannelsOf(string group, string? category) => group switch
    {
        FavoritesGroup => FavoriteChannels.Where(IsVisible).ToArray(),
        EventsGroup => ChannelSequence.Build(_catalog, "events", null, _now).Where(IsVisible).ToArray(),
        CategoryGroup when category is not null => InGuideOrder(VisibleChannels.Where(channel => InCategory(channel, category))).ToArray(),
        _ => InGuideOrder(VisibleChannels).ToArray(),
    };

    /// <summary>The list the player steps through from each group; Mis canales has none of its own.</summary>
    private string Scope => _group switch
    {
        CategoryGroup => "category",
        EventsGroup => "events",
        _ => "all",
    };

    /// <summary>
    /// Labels the selected group for the heading and the section's aria-label; a category selection
    /// without a name falls back to the all-channels title.
    /// </summary>
    private string GroupTitle => _group switch
    {
        FavoritesGroup => "Mis canales",
        EventsGroup => "Eventos del día",
        CategoryGroup => _category ?? "Todos los canales",
        _ => "Todos los canales",
    };

    /// <summary>
    /// Sequence numbers are fixed literals per call site so the diff can match frames between
    /// renders; each branch uses its own range.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "TV en vivo · RaltaTec")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page live-page");

        // Checked in order: loading wins over an error, and an error wins over an empty catalog.
        if (_loading)
        {
            builder.OpenComponent<LoadingView>(6);
            builder.AddComponentParameter(7, "Message", "Cargando la guía…");
            builder.CloseComponent();
        }
        else if (_error != null)
        {
            builder.OpenComponent<ErrorPanel>(8);
            builder.AddComponentParameter(9, "Title", "No pudimos cargar la guía");
            builder.AddComponentParameter(10, "Message", _error);
            // Retry asks the catalog service for a forced refresh instead of repeating the same
            // request.
            builder.AddComponentParameter(11, "OnRetry", EventCallback.Factory.Create(this, () => LoadAsync(forceRefresh: true)));
            builder.CloseComponent();
        }
        else if (_catalog.Channels.Count == 0)
        {
            // Tests the full catalog, not visible channels: with every channel hidden the guide
            // still renders and the selected group shows its own empty state.
            builder.OpenComponent<EmptyState>(12);
            builder.AddComponentParameter(13, "Icon", "live");
            builder.AddComponentParameter(14, "Title", "Sin canales");
            builder.AddComponentParameter(15, "Message", "No hay canales en vivo disponibles por ahora.");
            builder.CloseComponent();
        }
        else
        {
            // Each helper opens a region at the given sequence, so its own numbers start again at
            // 0 without clashing with these.
            RenderHeader(builder, 16);
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "live-shell");
            RenderGroups(builder, 19);
            RenderChannels(builder, 20);
            builder.CloseElement();
        }

        builder.CloseElement();
        // Outside the page div and outside the loading/error branches, so an open dialog stays
        // rendered through a reload.
        RenderDialogs(builder, 21);
    }

    private void RenderHeader(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SectionHeading>(0);
        builder.AddComponentParameter(1, "Title", "TV en vivo");
        // Counts visible channels across the whole catalog, whatever group is selected.
        builder.AddComponentParameter(2, "Subtitle", $"{VisibleChannels.Count()} canales · lo que pasa ahora y a continuación");
        builder.CloseComponent();
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "live-page__actions");
        // The lambdas only set flags; the EventCallback re-renders the page afterwards, which
        // opens the dialog.
        AddButton(builder, 5, "btn btn--subtle btn--sm", "list", "Ordenar Mis canales", () => _showOrder = true);
        AddButton(builder, 6, "btn btn--subtle btn--sm", "eye-off", "Canales", () => _showVisibility = true);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderGroups(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "nav");
        builder.AddAttribute(1, "class", "live-groups");
        builder.AddAttribute(2, "aria-label", "Grupos de canales");
        builder.AddMarkupContent(3, "<span class=\"eyebrow live-groups__title\">Grupos</span>");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "live-groups__scroll");
        // All and Mis canales are always listed even at zero; events appears only when today has
        // some; categories come from Categories, which already drops empty ones.
        AddGroup(builder, 6, AllGroup, null, "Todos los canales", VisibleChannels.Count());
        AddGroup(builder, 7, FavoritesGroup, null, "Mis canales", ChannelsOf(FavoritesGroup, null).Count);
        var events = ChannelsOf(EventsGroup, null).Count;
        if (events > 0)
        {
            AddGroup(builder, 8, EventsGroup, null, "Eventos del día", events);
        }
        foreach (var category in Categories)
        {
            // Reusing sequence 9 in the loop is fine because each AddGroup wraps its button in its
            // own region.
            AddGroup(builder, 9, CategoryGroup, category.Name, category.Name, category.Count);
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void AddGroup(RenderTreeBuilder builder, int sequence, string group, string? category, string label, int count)
    {
        // For category buttons the names must also match; for the other groups _category is
        // ignored.
        var active = _group == group && (group != CategoryGroup || string.Equals(_category, category, StringComparison.OrdinalIgnoreCase));
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "lg-item " + (active ? "is-active" : string.Empty));
        builder.AddAttribute(3, "aria-pressed", active ? "true" : "false");
        // Sets both fields together, so choosing a non-category group clears any previous
        // category.
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => (_group, _category) = (group, category)));
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "lg-item__label");
        builder.AddContent(7, label);
        builder.CloseElement();
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "badge");
        builder.AddContent(10, count);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderChannels(RenderTreeBuilder builder, int sequence)
    {
        var channels = ChannelsOf(_group, _category);
        // Built once per render so each row's IsFavorite is a set lookup instead of a list scan.
        var favorites = _favoriteIds.ToHashSet(StringComparer.OrdinalIgnoreCase);

        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "live-main");
        builder.AddAttribute(2, "aria-label", GroupTitle);
        builder.OpenComponent<SectionHeading>(3);
        builder.AddComponentParameter(4, "Title", GroupTitle);
        builder.AddComponentParameter(5, "Subtitle", channels.Count == 1 ? "1 canal" : $"{channels.Count} canales");
        builder.CloseComponent();

        if (channels.Count == 0)
        {
            builder.OpenComponent<EmptyState>(6);
            // Mis canales gets its own empty message, since that group is empty until the user
            // marks a favorite.
            builder.AddComponentParameter(7, "Icon", _group == FavoritesGroup ? "heart" : "live");
            builder.AddComponentParameter(8, "Title", _group == FavoritesGroup ? "Aún no tienes canales en Mis canales" : "Sin canales en este grupo");
            builder.AddComponentParameter(9, "Message", _group == FavoritesGroup
                ? "Toca el corazón de un canal para tenerlo a mano aquí."
                : "Los canales de este grupo están ocultos o no están disponibles ahora.");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "channel-list");
            foreach (var channel in channels)
            {
                builder.OpenComponent<ChannelRow>(12);
                // Keyed by channel id so rows keep their component instances when a number or a
                // move reorders the list.
                builder.SetKey(channel.Id);
                builder.AddComponentParameter(13, "Channel", channel);
                builder.AddComponentParameter(14, "Now", _now);
                builder.AddComponentParameter(15, "Scope", Scope);
                // Passes the number as typed, even if it is not numeric; only parseable numbers
                // affect the order.
                builder.AddComponentParameter(16, "DisplayNumber", _numbers.TryGetValue(channel.Id, out var number) ? number : null);
                builder.AddComponentParameter(17, "IsFavorite", favorites.Contains(channel.Id));
                builder.AddComponentParameter(18, "OnToggleFavorite", EventCallback.Factory.Create<LiveChannel>(this, ToggleFavoriteAsync));
                builder.AddComponentParameter(19, "OnShowSchedule", EventCallback.Factory.Create<LiveChannel>(this, ShowScheduleAsync));
                builder.AddComponentParameter(20, "OnHide", EventCallback.Factory.Create<LiveChannel>(this, HideAsync));
                builder.CloseComponent();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderDialogs(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        if (_scheduleChannel is not null)
        {
            builder.OpenComponent<ChannelScheduleDialog>(0);
            builder.AddComponentParameter(1, "Channel", _scheduleChannel);
            builder.AddComponentParameter(2, "Programs", _schedulePrograms);
            builder.AddComponentParameter(3, "Now", _now);
            // Clearing both fields closes the dialog and makes any schedule that arrives later be
            // dropped by ShowScheduleAsync.
            builder.AddComponentParameter(4, "OnClose", EventCallback.Factory.Create(this, () => { _scheduleChannel = null; _schedulePrograms = null; }));
            builder.CloseComponent();
        }

        if (_showOrder)
        {
            builder.OpenComponent<ChannelOrderDialog>(5);
            // Not filtered by visibility, so hidden favorites can still be reordered here.
            builder.AddComponentParameter(6, "Channels", FavoriteChannels);
            // -1 moves a channel one place earlier in Mis canales, 1 one place later.
            builder.AddComponentParameter(7, "OnMoveUp", EventCallback.Factory.Create<LiveChannel>(this, channel => MoveAsync(channel, -1)));
            builder.AddComponentParameter(8, "OnMoveDown", EventCallback.Factory.Create<LiveChannel>(this, channel => MoveAsync(channel, 1)));
            builder.AddComponentParameter(9, "OnClose", EventCallback.Factory.Create(this, () => _showOrder = false));
            builder.CloseComponent();
        }

        if (_showVisibility)
        {
            builder.OpenComponent<ChannelVisibilityDialog>(10);
            builder.AddComponentParameter(11, "AllChannels", _catalog.Channels);
            // Passes the current sets; because LoadPreferencesAsync replaces them, the dialog
            // receives new instances after each change.
            builder.AddComponentParameter(12, "HiddenIds", (IReadOnlySet<string>)_hiddenIds);
            builder.AddComponentParameter(13, "HiddenGroups", (IReadOnlySet<string>)_hiddenGroups);
            builder.AddComponentParameter(14, "Numbers", _numbers);
            // Every visibility edit goes through Change so the preferences reload and a now-hidden
            // selected group is left.
            builder.AddComponentParameter(15, "OnToggleChannel", EventCallback.Factory.Create<LiveChannel>(this, channel => Change(() => Visibility.ToggleChannelAsync(channel.Id, _cts.Token))));
            builder.AddComponentParameter(16, "OnSetNumber", EventCallback.Factory.Create<(string Id, string Number)>(this, entry => Change(() => Numbering.SetNumberAsync(entry.Id, entry.Number, _cts.Token))));
            builder.AddComponentParameter(17, "OnToggleGroup", EventCallback.Factory.Create<string>(this, group => Change(() => Visibility.ToggleGroupAsync(group, _cts.Token))));
            builder.AddComponentParameter(18, "OnShowGroup", EventCallback.Factory.Create<string>(this, group => Change(() => Visibility.ToggleGroupAsync(group, _cts.Token))));
            // ShowAllAsync also runs through Change, which reloads the hidden sets afterwards.
            builder.AddComponentParameter(19, "OnShowAll", EventCallback.Factory.Create(this, () => Change(() => Visibility.ShowAllAsync(_cts.Token))));
            builder.AddComponentParameter(20, "OnClose", EventCallback.Factory.Create(this, () => _showVisibility = false));
            builder.CloseComponent();
        }
        builder.CloseRegion();
    }

    /// <summary>
    /// Icon and text button; the region keeps its internal sequence numbers independent of where it
    /// is placed.
    /// </summary>
    private void AddButton(RenderTreeBuilder builder, int sequence, string cssClass, string icon, string text, Action onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", cssClass);
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.OpenComponent<Icon>(4);
        builder.AddComponentParameter(5, "Name", icon);
        builder.AddComponentParameter(6, "Size", 16);
        builder.CloseComponent();
        builder.AddContent(7, " " + text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private async Task ShowScheduleAsync(LiveChannel channel)
    {
        // Opens the dialog at once with no programs so it can show its loading state while the
        // schedule loads.
        _scheduleChannel = channel;
        _schedulePrograms = null;
        // Rendered before the await, otherwise the dialog would only appear once the schedule had
        // arrived.
        StateHasChanged();
        var programs = await Catalog.GetChannelScheduleAsync(channel.Id, _cts.Token);
        // A dialog closed or switched to another channel meanwhile keeps its own state.
        if (ReferenceEquals(_scheduleChannel, channel))
        {
            _schedulePrograms = programs;
        }
    }

    private async Task ToggleFavoriteAsync(LiveChannel channel)
    {
        // The returned flag tells whether the channel is a favorite after the toggle, and picks
        // the toast text.
        var favorite = await ChannelFavorites.ToggleAsync(channel.Id, _cts.Token);
        await LoadPreferencesAsync();
        Toasts.Success(favorite ? channel.Name + " está en Mis canales." : channel.Name + " salió de Mis canales.");
    }

    private async Task HideAsync(LiveChannel channel)
    {
        // A toggle hides here because rows are only rendered for visible channels, which are never
        // in the hidden-id set.
        await Visibility.ToggleChannelAsync(channel.Id, _cts.Token);
        await LoadPreferencesAsync();
        Toasts.Success(channel.Name + " se ocultó de la guía. Recupéralo en Canales.");
    }

    private async Task MoveAsync(LiveChannel channel, int delta)
    {
        // The service applies the move; the reload then gives FavoriteChannels the new order for
        // the dialog and the Mis canales group.
        await ChannelFavorites.MoveAsync(channel.Id, delta, _cts.Token);
        await LoadPreferencesAsync();
    }

    /// <summary>
    /// Example: hiding "Deportes" while it is selected reloads the hidden groups, finds "Deportes"
    /// there and switches the guide back to all channels.
    /// </summary>
    private async Task Change(Func<Task> change)
    {
        await change();
        await LoadPreferencesAsync();
        // A group hidden while it is shown leaves the guide on all channels.
        if (_group == CategoryGroup && _category is not null && _hiddenGroups.Contains(_category.Trim()))
        {
            (_group, _category) = (AllGroup, null);
        }
    }

    /// <summary>
    /// Unsubscribes first so no new reload starts, then cancels pending loads, schedule calls and
    /// the timer before disposing the token source.
    /// </summary>
    public void Dispose()
    {
        Visibility.Changed -= OnPreferencesChanged;
        ChannelFavorites.Changed -= OnPreferencesChanged;
        Numbering.Changed -= OnPreferencesChanged;
        _cts.Cancel();
        _cts.Dispose();
    }
}
