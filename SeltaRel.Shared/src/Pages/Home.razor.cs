/*
 * Draws the home page directly into a render tree and fills it in stages. On first render it shows
 * a cached home feed if one is stored. It then fetches a fresh feed, followed by watch history,
 * the day's events, reminders and, if needed, locally built recommendations. Async loaders and
 * service events write to shared fields, and any write from background work goes through
 * InvokeAsync before re-rendering. Event status, badges and CSS classes come from _scheduledById
 * at the moment they are read, and a one-minute timer rebuilds the event items. One cancellation
 * source, cancelled in Dispose, stops every load, the timer and the warm-up work.
 */
namespace SeltaRel.Shared.Pages;

using System.Text.Json;
using SeltaRel.Core.Http;
using SeltaRel.Core.Models;
using SeltaRel.Core.Serialization;
using SeltaRel.Core.Services;
using SeltaRel.Core.Utilities;
using SeltaRel.Shared.Components;
using SeltaRel.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

[Route("/home")]
public class Home : ComponentBase, IDisposable
{
    /// <summary>
    /// The token from this source goes to every load, timer and service call. It is cancelled only
    /// in Dispose, and several paths check IsCancellationRequested before touching state or
    /// re-rendering.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private IReadOnlyList<MediaItem> _spotlight = Array.Empty<MediaItem>();
    private IReadOnlyList<CatalogSection> _sections = Array.Empty<CatalogSection>();
    /// <summary>
    /// Holds "sports", "entertainment" or "mixed". OnInitialized and SetHomeFocus both turn any
    /// other stored value into "mixed", and the value is added to the stack's CSS class.
    /// </summary>
    private string _focus = "mixed";
    /// <summary>
    /// Built by BuildHistory with one entry per id, compared case-insensitively. The history row's
    /// href, progress and label selectors read it.
    /// </summary>
    private IReadOnlyDictionary<string, WatchProgress> _historyById = new Dictionary<string, WatchProgress>(StringComparer.OrdinalIgnoreCase);
    private List<MediaItem> _historyItems = new();
    private IReadOnlyList<MediaItem> _events = Array.Empty<MediaItem>();
    /// <summary>
    /// Serves as the source for every event status check. It is keyed by channel id, so it holds at
    /// most one event per channel, and event MediaItems use that same channel id as their Id so
    /// lookups line up.
    /// </summary>
    private Dictionary<string, ScheduledEvent> _scheduledById = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Its keys come from ReminderKey ("channelId|UtcTicks"). It is replaced as a whole after
    /// loading reminders or toggling one.
    /// </summary>
    private HashSet<string> _reminded = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ensures the bounded sync wait in LoadAsync runs only on the first load. Later refreshes and
    /// taste changes skip it.
    /// </summary>
    private bool _initialSyncDone;
    private IReadOnlyList<WatchProgress> _history = Array.Empty<WatchProgress>();
    private bool _loading = true;
    private bool _refreshing;
    private string? _error;
    private string? _errorDetails;
    /// <summary>
    /// _eventStatus must be one of the strings EventState returns, or "all". An empty category or
    /// channel means that filter is off.
    /// </summary>
    private string _eventStatus = "all";
    private string _eventCategory = string.Empty;
    private string _eventChannel = string.Empty;
    /// <summary>
    /// League names come from the event items' CategoryName. Duplicates that differ only by case
    /// collapse to the first spelling, and the result is sorted with the default comparer.
    /// </summary>
    private IEnumerable<string> EventCategories => _events
        .Select(item => item.CategoryName)
        .Where(value => !string.IsNullOrWhiteSpace(value))
        .OfType<string>()
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .OrderBy(value => value);

    /// <summary>
    /// Channel names come from the scheduled events rather than the items. This lets the channel
    /// filter compare against Channel.Name in FilteredEventItems.
    /// </summary>
    private IEnumerable<string> EventChannels => _scheduledById.Values
        .Select(value => value.Channel.Name)
        .OfType<string>()
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .OrderBy(value => value);

    [Inject] private ChannelVisibilityService ChannelVisibility { get; set; } = null!;
    [Inject] private EventReminderService Reminders { get; set; } = null!;
    [Inject] private ToastService Toasts { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IAppSettings Settings { get; set; } = null!;
    [Inject] private SessionState Session { get; set; } = null!;
    [Inject] private SyncCoordinator Sync { get; set; } = null!;
    [Inject] private ProfileWorkspaceService Workspace { get; set; } = null!;
    [Inject] private FavoritesService Favorites { get; set; } = null!;
    [Inject] private WatchedService Watched { get; set; } = null!;
    [Inject] private WatchHistoryService History { get; set; } = null!;
    [Inject] private SportsEventsService Sports { get; set; } = null!;
    [Inject] private IKeyValueStore Store { get; set; } = null!;
    [Inject] private CatalogService Catalog { get; set; } = null!;
    /// <summary>
    /// Set from the taste's HomeMode in LoadAsync. When true, no events are loaded, cached content
    /// is filtered to non-sports items, and the now-on-TV row can be hidden.
    /// </summary>
    private bool _entertainmentOnly;
    private Task _eventRefreshTask = Task.CompletedTask;
    private List<MediaItem> _recommendedItems = new();
    /// <summary>
    /// Ids already offered by the pick button. Passing them to ForYouNow.Pick keeps suggestions
    /// from repeating until they run out.
    /// </summary>
    private readonly HashSet<string> _pickSeen = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Refreshed by LoadHiddenAsync before each use of the live catalog. If a refresh fails, the
    /// previous sets stay in place.
    /// </summary>
    private HashSet<string> _hiddenIds = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _hiddenGroups = new(StringComparer.OrdinalIgnoreCase);
    private List<LiveChannel> _nowLive = new();
    /// <summary>
    /// Blocks a second pick while one is running and disables the pick button.
    /// </summary>
    private bool _pickBusy;
    private const string HomeCacheKey = "home.feed.v1";
    /// <summary>
    /// Guards TryLoadCachedHome so the stored feed is read at most once per component.
    /// </summary>
    private bool _cacheLoaded;

    /// <summary>
    /// Layout order is: title, demo banner, notices, then either loading, error or empty state with
    /// an early return, or the full page. Sequence numbers are fixed per call site. Helpers open a
    /// region so their own numbering can restart at 0 without clashing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Inicio · RaltaTec")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "<h1 class=\"sr-only\">Inicio</h1>");

        if (Session.IsDemo)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "demo-banner");
            AddIcon(builder, 6, "sparkles", 18);
            builder.AddMarkupContent(7, "<span>Estás explorando el catálogo de demostración, sin conexión ni licencia real.</span>");
            builder.AddMarkupContent(8, "<a href=\"/settings\">Configurar</a>");
            builder.CloseElement();
        }

        builder.OpenComponent<NoticesBanner>(9);
        builder.CloseComponent();

        // While _loading is true, only the title, banner and notices precede the loading view.
        // TryLoadCachedHome can clear _loading before any network call, so cached content shows
        // instead.
        if (_loading)
        {
            builder.OpenComponent<LoadingView>(10);
            builder.AddComponentParameter(11, "Variant", "page");
            builder.AddComponentParameter(12, "Message", "Cargando tu entretenimiento…");
            builder.AddComponentParameter(13, "Rows", 3);
            builder.CloseComponent();
            return;
        }

        // The error panel replaces the whole page. Its retry calls RefreshAsync, and Busy mirrors
        // _refreshing so the panel can show progress.
        if (_error is not null)
        {
            builder.OpenComponent<ErrorPanel>(14);
            builder.AddComponentParameter(15, "Title", "No pudimos cargar el inicio");
            builder.AddComponentParameter(16, "Message", _error);
            builder.AddComponentParameter(17, "Details", _errorDetails);
            builder.AddComponentParameter(18, "Busy", _refreshing);
            builder.AddComponentParameter(19, "OnRetry", EventCallback.Factory.Create(this, RefreshAsync));
            builder.AddComponentParameter(20, "SecondaryText", "Abrir ajustes");
            builder.AddComponentParameter(21, "SecondaryHref", "/settings");
            builder.CloseComponent();
            return;
        }

        // Only spotlight, sections and events count here. A user with history or recommendations
        // but an empty feed still sees this empty state.
        if (_spotlight.Count == 0 && _sections.Count == 0 && _events.Count == 0)
        {
            builder.OpenComponent<EmptyState>(22);
            builder.AddComponentParameter(23, "Icon", "sparkles");
            builder.AddComponentParameter(24, "Title", "Tu catálogo está vacío");
            builder.AddComponentParameter(25, "Message", "Todavía no hay contenido disponible para tu cuenta. Actualiza o contacta con tu distribuidor.");
            builder.AddComponentParameter(26, "ActionText", "Actualizar catálogo");
            builder.AddComponentParameter(27, "ActionIcon", "refresh");
            builder.AddComponentParameter(28, "OnAction", EventCallback.Factory.Create(this, RefreshAsync));
            builder.AddComponentParameter(29, "SecondaryText", "Abrir ajustes");
            builder.AddComponentParameter(30, "SecondaryHref", "/settings");
            builder.CloseComponent();
            return;
        }

        if (_spotlight.Count > 0)
        {
            builder.OpenComponent<SpotlightCarousel>(31);
            builder.AddComponentParameter(32, "Items", _spotlight);
            builder.CloseComponent();
        }

        // Read once into a local because TickerItems re-runs its query on every access.
        var ticker = TickerItems;
        if (ticker.Count > 0)
        {
            builder.OpenComponent<SportsTicker>(33);
            builder.AddComponentParameter(34, "Items", ticker);
            builder.CloseComponent();
        }

        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "home-now");
        builder.OpenElement(37, "button");
        builder.AddAttribute(38, "class", "btn btn--primary");
        builder.AddAttribute(39, "type", "button");
        // The button is disabled while a pick runs. PutSomethingAsync checks the same flag, so a
        // click that slips through is ignored.
        builder.AddAttribute(40, "disabled", _pickBusy);
        builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PutSomethingAsync));
        builder.AddContent(42, "✨ Ponme algo");
        builder.CloseElement();
        builder.AddMarkupContent(43, "<span class=\"home-now__hint\">Un toque y te ponemos algo que te va a gustar.</span>");
        builder.CloseElement();

        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "home-focus");
        builder.AddAttribute(46, "role", "group");
        builder.AddAttribute(47, "aria-label", "Enfoque del inicio");
        AddFocusChip(builder, 48, "sports", "sports", "Deportes");
        AddFocusChip(builder, 49, "entertainment", "movie", "Películas y series");
        AddFocusChip(builder, 50, "mixed", "grid", "Todo");
        builder.CloseElement();

        builder.OpenElement(51, "div");
        // The focus value becomes a class suffix, for example "home-focus-sports". The rows below
        // are still emitted for every focus, except the now-on-TV row.
        builder.AddAttribute(52, "class", "home-stack home-focus-" + _focus);

        // Needs at least three matching channels. It is hidden only when entertainment-only mode
        // and the "entertainment" focus are both active; for example, entertainment-only with
        // focus "mixed" still shows it.
        if (_nowLive.Count >= 3 && (!_entertainmentOnly || _focus != "entertainment"))
        {
            builder.OpenComponent<MediaRow>(53);
            builder.AddComponentParameter(54, "Title", "Ahora en TV para ti");
            builder.AddComponentParameter(55, "Class", "home-row home-row--now");
            builder.AddComponentParameter(56, "Subtitle", "Lo que se emite ahora según tus gustos");
            builder.AddComponentParameter(57, "Items", NowLiveItems);
            builder.AddComponentParameter(58, "SeeAllHref", "/live");
            builder.AddComponentParameter(59, "HrefSelector", new Func<MediaItem, string>(NowLiveHref));
            builder.CloseComponent();
        }

        if (HistoryItems.Count > 0)
        {
            builder.OpenComponent<MediaRow>(60);
            builder.AddComponentParameter(61, "Title", "Seguir viendo");
            builder.AddComponentParameter(62, "Class", "home-row home-row--history");
            builder.AddComponentParameter(63, "Subtitle", "Retoma donde lo dejaste");
            builder.AddComponentParameter(64, "Items", HistoryItems);
            builder.AddComponentParameter(65, "SeeAllHref", "/mylist");
            // These selectors look items up in _historyById by id. Items without an entry get no
            // progress and link to the movie title route.
            builder.AddComponentParameter(66, "ProgressSelector", new Func<MediaItem, double?>(ProgressFor));
            builder.AddComponentParameter(67, "ProgressLabelSelector", new Func<MediaItem, string?>(ProgressLabelFor));
            builder.AddComponentParameter(68, "ActionLabelSelector", new Func<MediaItem, string>(ContinueLabelFor));
            builder.AddComponentParameter(69, "HrefSelector", new Func<MediaItem, string>(HistoryHref));
            builder.AddComponentParameter(70, "ShowQuickActions", true);
            // Removing an item from this row runs HandleItemRemoved, which deletes the history
            // entry and rebuilds only this row's data.
            builder.AddComponentParameter(71, "OnItemRemoved", EventCallback.Factory.Create<MediaItem>(this, HandleItemRemoved));
            builder.CloseComponent();
        }

        if (RecommendedItems.Count > 0)
        {
            builder.OpenComponent<MediaRow>(72);
            builder.AddComponentParameter(73, "Title", "Recomendado para ti");
            builder.AddComponentParameter(74, "Class", "home-row home-row--recommended");
            builder.AddComponentParameter(75, "Subtitle", "Basado en tus favoritos e historial");
            builder.AddComponentParameter(76, "Items", RecommendedItems);
            builder.AddComponentParameter(77, "SeeAllHref", "/movies");
            builder.AddComponentParameter(78, "ShowQuickActions", true);
            builder.CloseComponent();
        }

        // Filters and the events row appear only when events exist. The filters change fields that
        // FilteredEventItems reads on the next render.
        if (_events.Count > 0)
        {
            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "event-filters");
            builder.AddAttribute(81, "aria-label", "Filtros de eventos");
            // Option values must match the strings EventState returns ("live", "upcoming",
            // "finished"). "all" turns the status filter off.
            AddFilterSelect(builder, 82, "Estado", _eventStatus, value => _eventStatus = value, new[]
            {
                ("all", "Todos"),
                ("live", "En vivo"),
                ("upcoming", "Próximos"),
                ("finished", "Finalizados")
            });
            // The prepended option has an empty value, which FilteredEventItems treats as "no
            // category filter". The channel select below works the same way.
            AddFilterSelect(builder, 83, "Categoría", _eventCategory, value => _eventCategory = value,
                EventCategories.Select(value => (value, value)).Prepend((string.Empty, "Todas")));
            AddFilterSelect(builder, 84, "Canal", _eventChannel, value => _eventChannel = value,
                EventChannels.Select(value => (value, value)).Prepend((string.Empty, "Todos")));
            builder.CloseElement();

            builder.OpenComponent<MediaRow>(85);
            builder.AddComponentParameter(86, "Title", "Eventos del día");
            builder.AddComponentParameter(87, "Subtitle", "Programados hoy en tu zona horaria");
            builder.AddComponentParameter(88, "Items", FilteredEventItems);
            builder.AddComponentParameter(89, "ProgressSelector", new Func<MediaItem, double?>(EventProgressFor));
            builder.AddComponentParameter(90, "HrefSelector", new Func<MediaItem, string>(EventHref));
            builder.AddComponentParameter(91, "ClassSelector", new Func<MediaItem, string>(EventClass));
            builder.AddComponentParameter(92, "Class", "media-row--events home-row home-row--sports");
            builder.AddComponentParameter(93, "ShowMeta", false);
            builder.AddComponentParameter(94, "ShowQuickActions", true);
            // The count is taken before filtering. Seven events give a "see all" link even if the
            // filters leave one visible.
            builder.AddComponentParameter(95, "SeeAllHref", _events.Count > 6 ? "/live" : null);
            // The fragment runs with its own builder, so its sequence numbers start at 0. The
            // reminder button appears only where ShowReminder allows it.
            builder.AddComponentParameter(96, "ItemActions", (RenderFragment<MediaItem>)(item => actions =>
            {
                if (ShowReminder(item))
                {
                    actions.OpenComponent<EventReminderButton>(0);
                    actions.AddComponentParameter(1, "Item", item);
                    actions.AddComponentParameter(2, "Reminded", IsReminded(item));
                    actions.AddComponentParameter(3, "OnToggle", EventCallback.Factory.Create<MediaItem>(this, ToggleReminderAsync));
                    actions.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        // Every section reuses sequence 97. Blazor matches these sibling rows by their order,
        // since no key is set.
        foreach (var section in _sections)
        {
            builder.OpenComponent<MediaRow>(97);
            builder.AddComponentParameter(98, "Title", section.Title);
            builder.AddComponentParameter(99, "Subtitle", SubtitleFor(section));
            builder.AddComponentParameter(100, "Items", section.Items);
            builder.AddComponentParameter(101, "SeeAllHref", SeeAllFor(section));
            // Only the section with id "home:top10" is drawn as a ranked row.
            builder.AddComponentParameter(102, "Ranked", IsRanked(section));
            builder.AddComponentParameter(103, "ShowQuickActions", true);
            builder.CloseComponent();
        }

        builder.CloseElement();

        builder.OpenElement(104, "section");
        builder.AddAttribute(105, "class", "home-shortcuts");
        AddShortcut(builder, 106, "shortcut-tile shortcut-tile--live", "/live", "live", "TV en Vivo", "Canales y guía de programación");
        AddShortcut(builder, 107, "shortcut-tile shortcut-tile--sports", "/sports", "sports", "Deportes", "Agenda, marcadores y equipos");
        AddShortcut(builder, 108, "shortcut-tile", "/movies", "movie", "Películas", "Estrenos y clásicos");
        AddShortcut(builder, 109, "shortcut-tile", "/series", "series", "Series", "Temporadas completas");
        AddShortcut(builder, 110, "shortcut-tile", "/mylist", "list", "Mi lista", "Favoritos y pendientes");
        builder.CloseElement();

        builder.OpenElement(111, "section");
        builder.AddAttribute(112, "class", "home-refresh");
        builder.OpenElement(113, "button");
        builder.AddAttribute(114, "class", "btn btn--ghost btn--sm");
        builder.AddAttribute(115, "type", "button");
        builder.AddAttribute(116, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
        builder.AddAttribute(117, "disabled", _refreshing);
        if (_refreshing)
        {
            builder.AddMarkupContent(118, "<span class=\"spinner spinner--sm\"></span>");
        }
        else
        {
            AddIcon(builder, 119, "refresh", 16);
        }
        builder.AddContent(120, " Actualizar inicio");
        builder.CloseElement();
        builder.OpenElement(121, "span");
        builder.AddAttribute(122, "class", "home-refresh__time");
        builder.AddContent(123, "Zona horaria: ");
        // The offset and clock are read at render time, so they change only when the page
        // re-renders.
        builder.AddContent(124, Catalog.TimezoneOffset);
        builder.AddContent(125, " · ");
        builder.AddContent(126, TimeDisplay.DateAndClock(DateTimeOffset.Now));
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Wraps the icon in a region so its sequences 0–2 cannot collide with the caller's numbering.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name, int size)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<Icon>(0);
        builder.AddComponentParameter(1, "Name", name);
        builder.AddComponentParameter(2, "Size", size);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void AddFocusChip(RenderTreeBuilder builder, int sequence, string focus, string icon, string label)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        // Only an exact match with _focus adds "is-active". Otherwise the class ends with a
        // trailing space.
        builder.AddAttribute(1, "class", "sport-chip " + (_focus == focus ? "is-active" : string.Empty));
        builder.AddAttribute(2, "type", "button");
        // The lambda captures this chip's focus string. The callback targets the component, so
        // Blazor re-renders after SetHomeFocus runs.
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetHomeFocus(focus)));
        AddIcon(builder, 4, icon, 14);
        builder.AddContent(5, " " + label);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Builds a two-way bound select by hand. The current value is written as the "value"
    /// attribute, and CreateBinder converts the change event and passes it to setValue.
    /// SetUpdatesAttributeName tells the renderer the browser already updated "value", so it is not
    /// written back needlessly. Each option reuses sequences 5–7 inside the loop.
    /// </summary>
    private void AddFilterSelect(
        RenderTreeBuilder builder,
        int sequence,
        string label,
        string value,
        Action<string> setValue,
        IEnumerable<(string Value, string Text)> options)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddContent(1, label);
        builder.OpenElement(2, "select");
        builder.AddAttribute(3, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(4, "onchange", EventCallback.Factory.CreateBinder(this, setValue, value));
        builder.SetUpdatesAttributeName("value");
        foreach (var option in options)
        {
            builder.OpenElement(5, "option");
            builder.AddAttribute(6, "value", option.Value);
            builder.AddContent(7, option.Text);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders a shortcut link with an icon, a bold title, a description and a trailing chevron.
    /// The region lets the inner sequences restart at 0.
    /// </summary>
    private static void AddShortcut(RenderTreeBuilder builder, int sequence, string cssClass, string href, string icon, string title, string description)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "a");
        builder.AddAttribute(1, "class", cssClass);
        builder.AddAttribute(2, "href", href);
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "shortcut-tile__icon");
        AddIcon(builder, 5, icon, 24);
        builder.CloseElement();
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "shortcut-tile__text");
        builder.OpenElement(8, "strong");
        builder.AddContent(9, title);
        builder.CloseElement();
        builder.OpenElement(10, "span");
        builder.AddContent(11, description);
        builder.CloseElement();
        builder.CloseElement();
        AddIcon(builder, 12, "chevron-right", 20);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void SetHomeFocus(string focus)
    {
        // Any value other than the two named modes is stored as "mixed". OnInitialized reads this
        // same "home.focus" key on the next visit.
        _focus = focus is "sports" or "entertainment" ? focus : "mixed";
        Store.Set("home.focus", _focus);
    }

    private static bool IsRanked(CatalogSection section) =>
        string.Equals(section.Id, "home:top10", StringComparison.OrdinalIgnoreCase);

    private IReadOnlyList<MediaItem> HistoryItems => _historyItems;

    /// <summary>
    /// The "live" flag is set when ToEventItem builds the item. It can therefore lag until the
    /// minute timer rebuilds the events. At most eight items are taken.
    /// </summary>
    private IReadOnlyList<MediaItem> TickerItems => _events
        .Where(item => item.Extra.TryGetValue("live", out var value) && value == "true")
        .Take(8)
        .ToArray();

    private IReadOnlyList<MediaItem> RecommendedItems => _recommendedItems;

    /// <summary>
    /// Order matters here. Focus is restored first, then the handlers are attached. The cache is
    /// painted synchronously, so the first render can already show content. LoadHomeAsync is
    /// started without being awaited, which lets initialization finish and rendering begin.
    /// </summary>
    protected override void OnInitialized()
    {
        var savedFocus = Store.Get("home.focus");
        _focus = savedFocus is "sports" or "entertainment" ? Store.Get("home.focus")! : "mixed";
        History.Changed += OnHistoryChanged;
        Workspace.TasteChanged += OnTasteChanged;
        TryLoadCachedHome();
        _ = LoadHomeAsync();
    }

    /// <summary>
    /// An entertainment item is any item that is not of the Event kind and that SportsContentFilter
    /// does not flag as sports.
    /// </summary>
    private static bool IsEntertainmentItem(MediaItem item) =>
        item.Kind != ContentKind.Event && !SportsContentFilter.IsSportsItem(item);

    /// <summary>
    /// El caché conserva secciones y destacados; al pasar a «solo
    /// entretenimiento», se filtran para no mostrar deportes ni eventos al
    /// volver offline.
    /// </summary>
    private void FilterCachedForEntertainment()
    {
        // The record `with` expression copies each section with only its non-sports items.
        // Sections left empty are then dropped.
        _sections = _sections
            .Select(section => section with { Items = section.Items.Where(IsEntertainmentItem).ToArray() })
            .Where(section => section.Items.Count > 0)
            .ToArray();
        _spotlight = _spotlight.Where(IsEntertainmentItem).ToArray();
        _recommendedItems = _recommendedItems.Where(IsEntertainmentItem).ToList();
        _historyItems = _historyItems.Where(IsEntertainmentItem).ToList();
        // Events and their lookups are cleared rather than filtered, since every event item counts
        // as non-entertainment.
        _events = Array.Empty<MediaItem>();
        _scheduledById.Clear();
        _reminded.Clear();
    }

    /// <summary>
    /// Dibuja el último inicio guardado (stale-while-revalidate) para que al
    /// abrir la app se vea al instante, aunque sea con datos ya desfasados:
    /// <see cref="LoadAsync"/> pinta enseguida, pero disparaba varias peticiones
    /// y avisa de si ha tenido éxito después, por lo que se veían skeletons y
    /// un «vacío» hasta que terminaba la carga en vez del contenido.
    /// Los gustos y el historial ya son locales, así que solo tarda la red.
    /// </summary>
    private void TryLoadCachedHome()
    {
        // A later call does nothing, even if the first read found no cache.
        if (_cacheLoaded)
        {
            return;
        }

        _cacheLoaded = true;
        try
        {
            var raw = Store.Get(HomeCacheKey);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return;
            }

            // Uses the source-generated JSON context for HomeFeed. A malformed string throws and
            // ends up in the catch below.
            var cached = JsonSerializer.Deserialize(raw, SeltaRelJsonContext.Default.HomeFeed);
            if (cached is null)
            {
                return;
            }

            // Uses the same empty-section removal and deduplication as LoadAsync. Without a stored
            // spotlight, it takes the first six items across sections; for example, sections of 4
            // and 5 items give four from the first and two from the second.
            _sections = SectionDeduplicator.Deduplicate(cached.Sections.Where(section => section.Items.Count > 0));
            _spotlight = cached.Spotlight.Count > 0
                ? cached.Spotlight
                : _sections.SelectMany(section => section.Items).Take(6).ToArray();
            // Un inicio cacheado (aunque sea viejo) ya se puede pintar: no
            // arranca mostrando los rieles vivo del todo, pero el vacío ya está.
            _loading = false;
        }
        catch (Exception)
        {
            // The unreadable entry is removed so it is not parsed again on the next start. Errors
            // from the removal itself are swallowed, and _loading stays true.
            try { Store.Remove(HomeCacheKey); } catch { }
        }
    }

    private void SaveCachedHome(HomeFeed feed)
    {
        try
        {
            // A feed with no sections and no spotlight is never written, so a good cached feed
            // survives an empty response.
            if (feed.Sections.Count > 0 || feed.Spotlight.Count > 0)
            {
                Store.Set(HomeCacheKey, JsonSerializer.Serialize(feed, SeltaRelJsonContext.Default.HomeFeed));
            }
        }
        catch (Exception)
        {
            // La caché es un bonus: si falla la escritura, la app sigue igual.
        }
    }

    /// <summary>
    /// LoadAsync runs first. The minute timer and the warm-ups start only if the component has not
    /// been disposed in the meantime.
    /// </summary>
    private async Task LoadHomeAsync()
    {
        await LoadAsync();
        if (_cts.IsCancellationRequested)
        {
            return;
        }
        // Keeps the timer loop's task. Each call to LoadHomeAsync, including those from taste
        // changes, starts a new loop and stores it here.
        _eventRefreshTask = RefreshEventStatesAsync();

        // Catálogo calentado y «TV ahora» fuera del camino crítico:
        // al abrir lo justo ya está hecho, no compite con el inicio.
        Catalog.WarmVodCatalogAsync(_cts.Token);
        _ = WarmLiveAsync();
    }

    /// <summary>
    /// Uses each live channel's own MediaItem, whose Id NowLiveHref matches back to the channel.
    /// </summary>
    private IReadOnlyList<MediaItem> NowLiveItems => _nowLive.Select(channel => channel.Channel).ToArray();

    private string NowLiveHref(MediaItem item)
    {
        // If the channel has left _nowLive since the render, the link falls back to a plain live
        // route built from the escaped id.
        var channel = _nowLive.FirstOrDefault(candidate => string.Equals(candidate.Id, item.Id, StringComparison.OrdinalIgnoreCase));
        return channel is not null ? ChannelSequence.WatchHref(channel, "all") : $"/watch/live/{Uri.EscapeDataString(item.Id)}";
    }

    /// <summary>
    /// Canales y grupos que el usuario ocultó en Ajustes, para no
    /// recomendarle ni sugerirle lo que él mismo quitó (avisos de eventos,
    /// «TV ahora», «Ponme algo»).
    /// </summary>
    private async Task LoadHiddenAsync()
    {
        // Hidden ids are stored before groups are requested. If the group call fails, the new ids
        // stay and the old groups remain. Cancellation is not caught.
        try
        {
            var ids = await ChannelVisibility.GetHiddenIdsAsync(_cts.Token);
            _hiddenIds = ids.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var groups = await ChannelVisibility.GetHiddenGroupsAsync(_cts.Token);
            _hiddenGroups = groups.ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // El filtro es una ayuda: si falla, no se sugiere nada visible.
        }
    }

    /// <summary>
    /// A channel is hidden if its id is hidden, or if its non-blank category is a hidden group.
    /// Channels without a category can only be hidden by id.
    /// </summary>
    private bool IsVisibleChannel(LiveChannel channel) =>
        !_hiddenIds.Contains(channel.Id) &&
        (string.IsNullOrWhiteSpace(channel.CategoryName) || !_hiddenGroups.Contains(channel.CategoryName));

    private LiveCatalog VisibleCatalog(LiveCatalog live) =>
        live with { Channels = live.Channels.Where(IsVisibleChannel).ToList() };

    /// <summary>
    /// Gets the live catalog, refreshes the hidden lists, filters the catalog, reads the taste,
    /// then asks ForYouNow.Pick, skipping ids already offered. On success it records the id, shows
    /// the pick's reason and navigates.
    /// </summary>
    private async Task PutSomethingAsync()
    {
        if (_pickBusy)
        {
            return;
        }

        _pickBusy = true;
        try
        {
            var live = await Catalog.GetLiveAsync(cancellationToken: _cts.Token);
            await LoadHiddenAsync();
            live = VisibleCatalog(live);
            var taste = await Workspace.GetTasteAsync(_cts.Token);
            var now = DateTimeOffset.Now;
            var pick = ForYouNow.Pick(live, _history, taste, _recommendedItems, now, _pickSeen);
            // When every candidate has already been offered, Pick returns null. The seen set is
            // then cleared and Pick runs once more, so suggestions start over instead of failing.
            if (pick is null && _pickSeen.Count > 0)
            {
                _pickSeen.Clear();
                pick = ForYouNow.Pick(live, _history, taste, _recommendedItems, now, _pickSeen);
            }

            if (pick is null)
            {
                Toasts.Warning("Aún no encontramos nada que sugerirte. Prueba en un momento.");
                return;
            }

            _pickSeen.Add(pick.Item.Id);
            Toasts.Success(pick.Reason);
            Nav.NavigateTo(PickHref(pick));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Toasts.Error("No pudimos elegir algo ahora. Inténtalo de nuevo.");
        }
        finally
        {
            _pickBusy = false;
        }
    }

    /// <summary>
    /// Route priority is: a channel pick goes to that channel; a resume pick with a history entry
    /// goes to the stored route; a non-series title goes to the watch route with kind, title and
    /// poster in the query; a series goes to its page. A missing poster becomes an empty query
    /// value.
    /// </summary>
    private string PickHref(NowPick pick)
    {
        if (pick.Channel is not null)
        {
            return ChannelSequence.WatchHref(pick.Channel);
        }

        var history = _history.FirstOrDefault(entry => string.Equals(entry.Id, pick.Item.Id, StringComparison.OrdinalIgnoreCase));
        if (pick.Kind == NowPickKind.Resume && history is not null)
        {
            return history.Route;
        }

        var id = Uri.EscapeDataString(pick.Item.Id);
        if (pick.Item.Kind != ContentKind.Series)
        {
            return $"/watch/title/{id}?kind={pick.Item.Kind}&title={Uri.EscapeDataString(pick.Item.Title)}&poster={Uri.EscapeDataString(pick.Item.PosterUrl ?? string.Empty)}";
        }

        return $"/title/series/{id}";
    }

    /// <summary>
    /// Builds the "now on TV" list from the visible live catalog, history and taste. The result is
    /// assigned on the renderer's context through InvokeAsync, because this runs in the background.
    /// </summary>
    private async Task LoadNowRailAsync()
    {
        try
        {
            var live = await Catalog.GetLiveAsync(cancellationToken: _cts.Token);
            await LoadHiddenAsync();
            live = VisibleCatalog(live);
            var taste = await Workspace.GetTasteAsync(_cts.Token);
            var channels = ForYouNow.LiveNow(live, _history, taste, DateTimeOffset.Now);
            await InvokeAsync(() =>
            {
                _nowLive = channels.ToList();
                StateHasChanged();
            });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Sin datos de «TV ahora» el inicio sigue mostrándose igual.
        }
    }

    /// <summary>
    /// Calienta el catálogo en vivo y el carril «TV ahora» en segundo plano,
    /// ya con el inicio pintado: así, al abrir «TV en vivo» o «Ponme algo» los
    /// canales ya están descargados en lugar de tardar minutos.
    /// </summary>
    private async Task WarmLiveAsync()
    {
        try
        {
            await Catalog.GetLiveAsync(cancellationToken: _cts.Token);
            await LoadNowRailAsync();
        }
        catch (Exception)
        {
            // El calentado es un bonus: si falla, los canales se piden al abrir.
        }
    }

    private async Task LoadAsync()
    {
        // Errors are cleared first so a retry that succeeds removes the error panel.
        _error = null;
        _errorDetails = null;
        var token = _cts.Token;

        try
        {
            // Recuperaciones que sí dependen de la red, intentadas aquí para
            // tenerlas listas antes de enseñar algo, pero acotadas en el tiempo:
            // un servidor colgado no puede mantener el inicio sin cargar. Si no
            // responden a tiempo, se pinta igualmente y siguen en segundo plano.
            if (!_initialSyncDone)
            {
                _initialSyncDone = true;
                try
                {
                    // WhenAny returns whichever task finishes first and does not rethrow its
                    // failure. A slow or failing sync therefore delays the home page by at most
                    // four seconds and may keep running afterwards.
                    await Task.WhenAny(
                        Sync.SyncNowAsync(token, force: false),
                        Task.Delay(TimeSpan.FromSeconds(4), token));
                }
                catch (Exception ex) when (ex is not OperationCanceledException) { }
            }

            try
            {
                var taste = await Workspace.GetTasteAsync(token);
                // Only a HomeMode equal to "entertainment", ignoring case, turns the mode on. A
                // failed taste read falls back to the mixed home.
                _entertainmentOnly = string.Equals(taste.HomeMode, "entertainment", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _entertainmentOnly = false;
            }

            // Offline / arranque en frío: con el modo «solo entretenimiento»
            // ya cargado, las secciones del caché no pueden esperar a la red —
            // se pinta el caché filtrado ya (sin «Link lost»), y el inicio
            // fresco sustituye después si llega.
            if (_entertainmentOnly)
            {
                // Filters whatever the cache loaded and re-renders right away, so sports content
                // from the cache never shows in this mode while the feed loads.
                FilterCachedForEntertainment();
                StateHasChanged();
            }

            // History, events and reminders start here and run alongside the feed request. They
            // are awaited only after the first paint.
            var historyTask = History.GetAllAsync(token);
            // Persistido de eventos ya calculado en Contenido (mismo RAM
            // y disco versionado): el inicio reutiliza esa entrada en vez
            // de exigir otra precarga propia acotada a 4 s, que aquí solía
            // agotarse y dejar «Eventos del día» vacío hasta reiniciar.
            var eventsTask = _entertainmentOnly
                ? Task.FromResult<IReadOnlyList<ScheduledEvent>>(Array.Empty<ScheduledEvent>())
                : LoadEventsAsync(token);
            var remindersTask = LoadRemindersAsync(token);

            // El inicio es una sola petición: va primero y sigue adelante en
            // cuanto llega, sin hacer cola detrás de los eventos.
            var feed = await Catalog.GetHomeAsync(token);
            var cleanSections = SectionDeduplicator.Deduplicate(feed.Sections.Where(section => section.Items.Count > 0));

            // The "recommendations:for-you" section is taken out of the rows and, minus sports
            // items, becomes the recommended row. If the feed has no such section,
            // _recommendedItems keeps what an earlier load left.
            var aiRecommended = cleanSections.FirstOrDefault(section =>
                section.Id.Equals("recommendations:for-you", StringComparison.OrdinalIgnoreCase));
            if (aiRecommended is not null)
            {
                _recommendedItems = aiRecommended.Items.Where(item => !SportsContentFilter.IsSportsItem(item)).ToList();
            }

            _sections = cleanSections
                .Where(section => !section.Id.Equals("recommendations:for-you", StringComparison.OrdinalIgnoreCase))
                .ToArray();

            _spotlight = feed.Spotlight.Count > 0
                ? feed.Spotlight
                : _sections.SelectMany(section => section.Items).Take(6).ToArray();

            // Items already in the spotlight are removed from the recommendations. For example,
            // recommendations A, B, C with spotlight B leave A, C.
            if (_recommendedItems.Count > 0)
            {
                var spotlightIds = _spotlight.Select(item => item.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
                _recommendedItems = _recommendedItems
                    .Where(item => !spotlightIds.Contains(item.Id))
                    .ToList();
            }

            // El inicio solo se guarda si ha llegado con contenido de verdad:
            // nunca se sobreescribe la caché buena con un resultado vacío.
            SaveCachedHome(feed);
            _loading = false;
            StateHasChanged();

            // Lo de encima se completa después: el historial ya es local y
            // rapidísimo, pero no merece bloquear el primer pintado.
            _history = await historyTask;
            if (!_cts.IsCancellationRequested)
            {
                BuildHistory();
                StateHasChanged();
            }

            try
            {
                var events = await eventsTask;
                // Only the first event per channel id is kept, which makes the dictionary keys
                // unique and matches item ids to scheduled entries.
                var distinct = events.DistinctBy(item => item.Channel.Id, StringComparer.OrdinalIgnoreCase).ToArray();
                _scheduledById = distinct.ToDictionary(item => item.Channel.Id, item => item, StringComparer.OrdinalIgnoreCase);
                _events = distinct.Select(ToEventItem).ToArray();
                var now = DateTimeOffset.Now;
                // Sorting by the live flag in descending order puts live events first, then the
                // earliest start. The top three are merged at the front of the spotlight, which is
                // capped at six items.
                var live = _scheduledById.Values
                    .OrderByDescending(entry => entry.Program.IsLiveAt(now))
                    .ThenBy(entry => entry.Program.StartsAt)
                    .Take(3)
                    .Select(ToEventItem)
                    .ToArray();
                _spotlight = FeaturedItems.Lead(_spotlight, live.Concat(_spotlight), 6).ToArray();
                // Reminders are awaited in the same try, so a failure in events also leaves
                // _reminded unchanged.
                _reminded = await remindersTask;
            }
            catch (OperationCanceledException)
            {
                // Rethrown so the outer handler ends the load quietly instead of the generic catch
                // swallowing only part of it.
                throw;
            }
            catch (Exception)
            {
                // Los eventos y avisos no deben bloquear la portada principal.
            }

            // Los gustos pueden llegar vacíos (usuario nuevo, o fallo puntual):
            // si no hay recomendación, se deriva solo de lo ya cargado.
            if (_recommendedItems.Count == 0)
            {
                await BuildRecommendationsAsync(token);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // API exceptions carry a message meant for the user, and anything else gets a generic
            // one. The raw exception message always goes to the details.
            _error = ex is SeltaRelApiException api
                ? api.UserMessage
                : "No se pudo cargar el contenido. Comprueba tu conexión e inténtalo de nuevo.";

            _errorDetails = ex.Message;
        }
        finally
        {
            // Runs on every outcome, so the loading view never stays up after a failure. The final
            // render happens only if the component is still alive.
            _loading = false;

            if (!_cts.IsCancellationRequested)
            {
                await InvokeAsync(StateHasChanged);
            }
        }
    }

    /// <summary>
    /// Candidates are section items that are not in history, not marked watched and not sports.
    /// They are deduplicated by id with the default, case-sensitive comparer. Ordering puts items
    /// in a favorite's category first, then favorites themselves, then newer years, keeping 20. For
    /// example, an item in a favorite category from 2010 ranks above a 2023 item outside those
    /// categories.
    /// </summary>
    private async Task BuildRecommendationsAsync(CancellationToken token)
    {
        var watched = _history.Select(item => item.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var watchedKeys = await Watched.GetKeysAsync(token);
        var favorites = await Favorites.GetAllAsync(token);
        var favoriteIds = favorites.Select(item => item.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var candidates = _sections.SelectMany(section => section.Items)
            .Where(item => !watched.Contains(item.Id) && !WatchedService.Contains(watchedKeys, item))
            .Where(item => !SportsContentFilter.IsSportsItem(item))
            .DistinctBy(item => item.Id)
            .ToArray();
        var favoriteCategories = favorites
            .Where(item => !string.IsNullOrWhiteSpace(item.CategoryName))
            .Select(item => item.CategoryName!)
            .ToHashSet(StringComparer.CurrentCultureIgnoreCase);

        _recommendedItems = candidates
            .OrderByDescending(item => favoriteCategories.Contains(item.CategoryName ?? string.Empty))
            .ThenByDescending(item => favoriteIds.Contains(item.Id))
            .ThenByDescending(item => item.Year ?? 0)
            .Take(20)
            .ToList();
    }

    /// <summary>
    /// Fetches the sports event catalog and selects the day's events with EventSchedule, passing
    /// 24. Any failure other than cancellation yields no events, so the events row disappears
    /// instead of the page failing.
    /// </summary>
    private async Task<IReadOnlyList<ScheduledEvent>> LoadEventsAsync(CancellationToken token)
    {
        try
        {
            var catalog = await Sports.GetEventCatalogAsync(token);
            return EventSchedule.EventsForDay(catalog, DateTimeOffset.Now, 24);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return Array.Empty<ScheduledEvent>();
        }
    }

    /// <summary>
    /// Builds a card for one scheduled event. The title comes from the programme, or the channel
    /// name when it is blank. The league comes from the first detail line, or the channel category,
    /// after cleaning. The "live", time and score fields are computed at call time, which is why
    /// the minute timer rebuilds these items.
    /// </summary>
    private static MediaItem ToEventItem(ScheduledEvent scheduled)
    {
        var raw = string.IsNullOrWhiteSpace(scheduled.Program.Title)
            ? scheduled.Channel.Name
            : scheduled.Program.Title;
        var teams = SportsPoster.SplitTeams(raw);
        var poster = SportsPoster.DataUri(scheduled.Program, scheduled.Channel);
        var subtitle = EventSubtitle(scheduled.Program);
        var league = CleanLeague(scheduled.Program.DetailLines.FirstOrDefault()) ?? CleanLeague(scheduled.Channel.CategoryName);

        return new MediaItem
        {
            Id = scheduled.Channel.Id,
            Title = SportsPoster.DisplayTitle(raw),
            Kind = ContentKind.Event,
            Subtitle = subtitle,
            Description = subtitle,
            Badge = EventBadge(scheduled.Program),
            PosterUrl = poster,
            BackdropUrl = SportsPoster.BackdropDataUri(scheduled.Program, scheduled.Channel),
            CategoryName = league,
            Extra = new Dictionary<string, string?>
            {
                ["event"] = "true",
                ["live"] = scheduled.Program.IsLiveAt(DateTimeOffset.Now) ? "true" : "false",
                ["startsAt"] = scheduled.Program.StartsAt?.ToString("O"),
                ["endsAt"] = scheduled.Program.EndsAt?.ToString("O"),
                ["time"] = scheduled.Program.StartsAt is { } start && scheduled.Program.EndsAt is { } end
                    ? $"{TimeDisplay.Clock(start)} - {TimeDisplay.Clock(end)}"
                    : null,
                ["league"] = league,
                ["channel"] = scheduled.Channel.Name,
                ["homeTeam"] = teams?.Home,
                ["awayTeam"] = teams?.Away,
                ["homeTeamLogo"] = scheduled.Program.HomeTeamLogo,
                ["awayTeamLogo"] = scheduled.Program.AwayTeamLogo,
                ["homeScore"] = scheduled.Program.HomeScore?.ToString(),
                ["awayScore"] = scheduled.Program.AwayScore?.ToString()
            }
        };
    }

    /// <summary>
    /// Trims the value and returns null for blank or generic labels, including "live" phrasings. A
    /// generic first detail line then falls back to the channel's category.
    /// </summary>
    private static string? CleanLeague(string? value)
    {
        var trimmed = value?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed)
            || trimmed.Contains("en vivo", StringComparison.OrdinalIgnoreCase)
            || trimmed.Contains("en directo", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("(English)", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("General", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("Deportes", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("Sin información", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("Sin categoría", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return trimmed;
    }

    /// <summary>
    /// Checks run in order: live now, already ended, no start time, otherwise upcoming with its
    /// start clock. A programme with no times and not live is shown as scheduled.
    /// </summary>
    private static string? EventBadge(EpgProgram program)
    {
        var now = DateTimeOffset.Now;
        if (program.IsLiveAt(now))
        {
            return "EN VIVO";
        }
        if (program.EndsAt is { } ends && ends <= now)
        {
            return "FINALIZADO";
        }
        if (program.StartsAt is not { } starts)
        {
            return "PROGRAMADO";
        }
        return $"PRÓXIMO · {TimeDisplay.Clock(starts)}";
    }

    private static string? EventSubtitle(EpgProgram program)
    {
        // Hora y detalles (competición, estado y marcador) apilados en
        // líneas separadas.
        var lines = new List<string>(1 + program.DetailLines.Count);
        // An empty string is passed to TimeRange, and a blank result adds no time line.
        var time = program.TimeRange(string.Empty);
        if (!string.IsNullOrWhiteSpace(time))
        {
            lines.Add(time);
        }

        lines.AddRange(program.DetailLines);
        // Lines are joined with '\n'. With no time and no details, the subtitle is null instead of
        // an empty string.
        return lines.Count > 0 ? string.Join('\n', lines) : null;
    }

    /// <summary>
    /// Follows the same live, finished, upcoming checks as EventState. The difference is that an
    /// unknown id gets the plain card class rather than the finished one.
    /// </summary>
    private string EventClass(MediaItem item)
    {
        if (!_scheduledById.TryGetValue(item.Id, out var scheduled))
        {
            return "event-card";
        }

        var now = DateTimeOffset.Now;
        if (scheduled.Program.IsLiveAt(now))
        {
            return "event-card event-card--live";
        }

        if (scheduled.Program.EndsAt is { } ends && ends <= now)
        {
            return "event-card event-card--finished";
        }

        return "event-card event-card--upcoming";
    }

    /// <summary>
    /// Every minute it rebuilds _events from _scheduledById, sorted by start time, so badges and
    /// live flags track the clock. The first rebuild comes one minute after start. Ticks with no
    /// scheduled events are skipped, and cancellation ends the loop quietly.
    /// </summary>
    private async Task RefreshEventStatesAsync()
    {
        // En modo solo entretenimiento no se cargan eventos deportivos:
        // se borra cualquier resto de un estado anterior y se sale.
        if (_entertainmentOnly)
        {
            _events = Array.Empty<MediaItem>();
            _scheduledById.Clear();
            return;
        }

        // The using declaration disposes the timer when the method exits, including after
        // cancellation.
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        try
        {
            while (await timer.WaitForNextTickAsync(_cts.Token))
            {
                if (_scheduledById.Count == 0)
                {
                    continue;
                }

                await InvokeAsync(() =>
                {
                    _events = _scheduledById.Values
                        .OrderBy(item => item.Program.StartsAt)
                        .Select(ToEventItem)
                        .ToArray();
                    StateHasChanged();
                });
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Known events link to their channel with the "events" source. Other ids use the escaped live
    /// route.
    /// </summary>
    private string EventHref(MediaItem item) =>
        _scheduledById.TryGetValue(item.Id, out var scheduled)
            ? ChannelSequence.WatchHref(scheduled.Channel, source: "events")
            : $"/watch/live/{Uri.EscapeDataString(item.Id)}";

    /// <summary>
    /// Returns an empty set where reminders are unsupported, so IsReminded is false for every
    /// event.
    /// </summary>
    private async Task<HashSet<string>> LoadRemindersAsync(CancellationToken token)
    {
        if (!Reminders.IsSupported)
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        var reminders = await Reminders.GetAllAsync(token);
        return reminders
            .Select(reminder => ReminderKey(reminder.ChannelId, reminder.StartsAt))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Using UtcTicks makes the same instant match across offsets. For example, 20:00+02:00 and
    /// 18:00Z produce the same key.
    /// </summary>
    private static string ReminderKey(string channelId, DateTimeOffset startsAt) =>
        $"{channelId}|{startsAt.UtcTicks}";

    /// <summary>
    /// The bell appears for events already reminded, even after they start, and for events that
    /// have not started yet.
    /// </summary>
    private bool ShowReminder(MediaItem item)
    {
        if (!Reminders.IsSupported)
        {
            return false;
        }

        return IsReminded(item) || IsUpcoming(item);
    }

    private bool IsReminded(MediaItem item)
    {
        return _scheduledById.TryGetValue(item.Id, out var scheduled)
               && scheduled.Program.StartsAt is { } startsAt
               && _reminded.Contains(ReminderKey(scheduled.Channel.Id, startsAt));
    }

    private bool IsUpcoming(MediaItem item)
    {
        return _scheduledById.TryGetValue(item.Id, out var scheduled)
               && scheduled.Program.StartsAt is { } startsAt
               && startsAt > DateTimeOffset.Now;
    }

    private async Task ToggleReminderAsync(MediaItem item)
    {
        if (!_scheduledById.TryGetValue(item.Id, out var scheduled))
        {
            return;
        }

        try
        {
            // The toggle result decides the message. The reminder set is still reloaded from
            // storage first, so the bell reflects what is actually stored.
            var outcome = await Reminders.ToggleAsync(
                scheduled.Channel.Id, scheduled.Channel.Name, scheduled.Program, _cts.Token);

            // Se relee el estado persistido para que la campana refleje la
            // verdad (también si el dispositivo restauró los avisos solo).
            _reminded = await LoadRemindersAsync(_cts.Token);

            switch (outcome)
            {
                case ReminderChange.Added:
                    Toasts.Success($"Te avisaremos cuando empiece {item.Title}.");
                    break;
                case ReminderChange.Removed:
                    Toasts.Show("Aviso cancelado.", ToastKind.Info);
                    break;
                case ReminderChange.PermissionDenied:
                    Toasts.Warning("Activa las notificaciones de RaltaTec en los ajustes del dispositivo.");
                    break;
                case ReminderChange.TooLate:
                    Toasts.Warning("Este evento ya ha empezado.");
                    break;
                case ReminderChange.NotSupported:
                    Toasts.Warning("Este dispositivo no admite avisos de eventos.");
                    break;
                default:
                    Toasts.Error("No se pudo programar el aviso. Inténtalo de nuevo.");
                    break;
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void BuildHistory()
    {
        // If history has several entries for an id, the first one wins for hrefs and progress.
        _historyById = _history
            .GroupBy(entry => entry.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        // ContinueWatching picks up to 12 entries, which are converted to cards for the row.
        _historyItems = ContinueWatching.Select(_history, 12).Select(ToMediaItem).ToList();
    }

    /// <summary>
    /// An episode whose title does not already contain its series name is shown under the series.
    /// For example, series "Show", title "Pilot", S1E1 gives title "Show" and subtitle "T1:E1 ·
    /// Pilot". If the title does contain the series name, it is kept, and the subtitle falls back
    /// to the series title.
    /// </summary>
    private static MediaItem ToMediaItem(WatchProgress progress)
    {
        var series = progress.SeriesTitle?.Trim();
        var isContainer = !string.IsNullOrWhiteSpace(series)
            && !progress.Title.Contains(series, StringComparison.OrdinalIgnoreCase);
        var season = progress.SeasonNumber is { } seasonNumber && progress.EpisodeNumber is { } episodeNumber
            ? $"T{seasonNumber}:E{episodeNumber} · "
            : string.Empty;

        return new MediaItem
        {
            Id = progress.Id,
            Title = isContainer ? series! : progress.Title,
            Kind = progress.KindValue,
            Subtitle = isContainer
                ? $"{season}{progress.Title}"
                : progress.Subtitle ?? progress.SeriesTitle,
            PosterUrl = progress.PosterUrl,
            SeriesId = progress.SeriesId,
            SeriesTitle = progress.SeriesTitle,
            SeasonNumber = progress.SeasonNumber,
            EpisodeNumber = progress.EpisodeNumber
        };
    }

    /// <summary>
    /// Entries without history fall back to the movie title route.
    /// </summary>
    private string HistoryHref(MediaItem item) =>
        _historyById.TryGetValue(item.Id, out var progress) ? progress.Route : $"/title/movie/{Uri.EscapeDataString(item.Id)}";

    /// <summary>
    /// Event entries never get a progress bar, even if history records progress for them.
    /// </summary>
    private double? ProgressFor(MediaItem item) =>
        _historyById.TryGetValue(item.Id, out var progress) && progress.KindValue != ContentKind.Event ? progress.Progress : null;

    private string? ProgressLabelFor(MediaItem item) =>
        _historyById.TryGetValue(item.Id, out var progress) ? progress.ProgressLabel : null;

    private static string ContinueLabelFor(MediaItem item) =>
        item.Kind == ContentKind.Event ? "Ver en vivo" : "Continuar";

    /// <summary>
    /// Returns the elapsed fraction of a live programme, clamped to 0–1. For example, start 20:00,
    /// end 22:00 and now 20:30 gives 1800/7200 = 0.25. Events that are not live, or lack either
    /// time, get no bar.
    /// </summary>
    private double? EventProgressFor(MediaItem item)
    {
        if (_scheduledById.TryGetValue(item.Id, out var scheduled)
            && scheduled.Program.StartsAt is { } start
            && scheduled.Program.EndsAt is { } end
            && scheduled.Program.IsLiveAt(DateTimeOffset.Now))
        {
            return Math.Clamp((DateTimeOffset.Now - start).TotalSeconds / (end - start).TotalSeconds, 0, 1);
        }
        return null;
    }

    /// <summary>
    /// Orders live, then upcoming, then finished, then by start and end time taken from
    /// _scheduledById.
    /// </summary>
    private IReadOnlyList<MediaItem> EventItems => _events
        .OrderBy(EventOrder)
        .ThenBy(item => _scheduledById.TryGetValue(item.Id, out var scheduled) ? scheduled.Program.StartsAt : null)
        .ThenBy(item => _scheduledById.TryGetValue(item.Id, out var scheduled) ? scheduled.Program.EndsAt : null)
        .ToArray();

    /// <summary>
    /// All three filters apply together. Status uses EventState, category compares the card's
    /// league, and channel compares the scheduled channel's name, ignoring case.
    /// </summary>
    private IReadOnlyList<MediaItem> FilteredEventItems => EventItems
        .Where(item => _eventStatus == "all" || EventState(item) == _eventStatus)
        .Where(item => string.IsNullOrWhiteSpace(_eventCategory)
                       || string.Equals(item.CategoryName, _eventCategory, StringComparison.OrdinalIgnoreCase))
        .Where(item => string.IsNullOrWhiteSpace(_eventChannel)
                       || (_scheduledById.TryGetValue(item.Id, out var scheduled)
                           && string.Equals(scheduled.Channel.Name, _eventChannel, StringComparison.OrdinalIgnoreCase)))
        .ToArray();

    private int EventOrder(MediaItem item) => EventState(item) switch
    {
        "live" => 0,
        "upcoming" => 1,
        _ => 2
    };

    /// <summary>
    /// Ids not in the schedule count as finished. When EndsAt is null, the lifted comparison is
    /// false, so a non-live event without an end is "upcoming".
    /// </summary>
    private string EventState(MediaItem item)
    {
        if (!_scheduledById.TryGetValue(item.Id, out var scheduled))
        {
            return "finished";
        }

        if (scheduled.Program.IsLiveAt(DateTimeOffset.Now))
        {
            return "live";
        }

        return scheduled.Program.EndsAt <= DateTimeOffset.Now ? "finished" : "upcoming";
    }

    /// <summary>
    /// Removes the entry together with its series, including on the server, then reloads history
    /// and rebuilds the row. Any error other than cancellation becomes an error toast.
    /// </summary>
    private async Task RemoveHistoryAsync(MediaItem item)
    {
        try
        {
            await History.RemoveSeriesAsync(item.Id, removeFromServer: true, _cts.Token);
            _history = await History.GetAllAsync(_cts.Token);
            BuildHistory();
            Toasts.Success($"“{item.Title}” eliminado de Seguir viendo.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Toasts.Error($"No se pudo eliminar el avance: {ex.Message}");
        }
    }

    /// <summary>
    /// Guarded so overlapping clicks run one load. _loading is not set again, so the current page
    /// stays visible while LoadAsync refreshes it, and the success toast appears only if no error
    /// was recorded.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (_refreshing)
        {
            return;
        }

        _refreshing = true;
        try
        {
            await LoadAsync();
            if (_error is null)
            {
                Toasts.Success("Inicio actualizado.");
            }
        }
        finally
        {
            _refreshing = false;
        }
    }

    private async Task HandleItemRemoved(MediaItem item)
    {
        // Spotlight y filas de recomendación/categoría no deben perder un
        // título sugerido solo porque esté guardado en Seguir viendo:
        // el inicio solo muestra seguir-viendo en su propio riel.
        await RemoveHistoryAsync(item);
    }

    /// <summary>
    /// Offers "see all" only for rows with more than six items whose items are all series or all
    /// movies. Mixed rows get no link.
    /// </summary>
    private static string? SeeAllFor(CatalogSection section)
    {
        if (section.Items.Count <= 6)
        {
            return null;
        }

        if (section.Items.All(item => item.Kind == ContentKind.Series))
        {
            return "/series";
        }

        if (section.Items.All(item => item.Kind is ContentKind.Movie))
        {
            return "/movies";
        }

        return null;
    }

    /// <summary>
    /// The subtitle depends on the section's declared kind, not on the items it holds. Other kinds
    /// get none.
    /// </summary>
    private static string? SubtitleFor(CatalogSection section) => section.Kind switch
    {
        ContentKind.Movie => "Selección destacada para ti",
        ContentKind.Series => "Series que no te puedes perder",
        _ => null
    };

    /// <summary>
    /// Runs on the renderer's context because the history service can raise the event from
    /// anywhere. The history is re-read and the continue-watching row rebuilt.
    /// </summary>
    private void OnHistoryChanged() =>
        _ = InvokeAsync(async () =>
        {
            _history = await History.GetAllAsync(_cts.Token);
            BuildHistory();
            StateHasChanged();
        });

    /// <summary>
    /// A taste change reruns the whole home load, including the entertainment-mode check, a new
    /// timer loop and the warm-ups.
    /// </summary>
    private void OnTasteChanged() =>
        _ = InvokeAsync(async () =>
        {
            await LoadHomeAsync();
            StateHasChanged();
        });

    public void Dispose()
    {
        // Handlers are detached first so service events no longer reach this component. Cancelling
        // then stops every load and the timer loop.
        History.Changed -= OnHistoryChanged;
        Workspace.TasteChanged -= OnTasteChanged;
        _cts.Cancel();
    }
}
