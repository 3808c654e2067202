/*
 * Runs a catalog search page whose render tree is built by hand in BuildRenderTree instead of from
 * markup. A query arrives from the "q" URL parameter, a form submit or a chip click, and each of
 * these ends in SearchAsync. SearchAsync cancels any search still running, calls the unified
 * search service with filters parsed from the string filter fields, and stores the response that
 * the render method turns into an error, loading, start, empty or results view. Typed input is
 * debounced into suggestions on its own cancellation source. Filters and recent queries are saved
 * to and reloaded from app settings. The favorites and history filter runs locally against id sets
 * loaded in the background, so changing it does not query again.
 */
using SeltaRel.Core.Http;
using SeltaRel.Core.Models;
using SeltaRel.Core.Serialization;
using SeltaRel.Core.Services;
using SeltaRel.Shared.Components;
using SeltaRel.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Text.Json;

namespace SeltaRel.Shared.Pages;

/// <summary>Unified search across movies, series, channels and history.</summary>
[Route("/search")]
public class Search : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Bound from the "q" query string. OnParametersSetAsync compares its trimmed value with
    /// _lastUrlQuery so that a repeated parameter set does not search again.
    /// </summary>
    [SupplyParameterFromQuery(Name = "q")] public string? Q { get; set; }

    [Inject] private SeltaRel.Core.Services.WatchHistoryService History { get; set; } = default!;
    [Inject] private SeltaRel.Core.Services.FavoritesService Favorites { get; set; } = default!;
    [Inject] private ToastService Toasts { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private InteropService Interop { get; set; } = default!;
    [Inject] private SeltaRel.Core.Services.IDeviceEnvironment Device { get; set; } = default!;
    [Inject] private SeltaRel.Core.Services.IAppSettings Settings { get; set; } = default!;
    [Inject] private UnifiedSearchService UnifiedSearch { get; set; } = default!;
    [Inject] private CatalogService Catalog { get; set; } = default!;

    /// <summary>
    /// Replaced on each SearchAsync call. It is linked to _disposeCts, so disposing the page also
    /// cancels a search that is still running.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    /// <summary>
    /// Replaced on every keystroke so that only the newest debounce wait and suggestion request
    /// survive; it is linked to _disposeCts like the search source.
    /// </summary>
    private CancellationTokenSource? _suggestCts;
    private readonly CancellationTokenSource _disposeCts = new();
    /// <summary>
    /// Holds the live text of the input box. _resultsQuery holds the query whose results are on
    /// screen, and the headings, retry and filter changes use that one instead.
    /// </summary>
    private string _query = string.Empty;
    /// <summary>
    /// Holds the last URL query that was handled. SubmitAsync sets it before rewriting the URL, so
    /// the parameter update that the navigation causes matches it and is skipped.
    /// </summary>
    private string? _lastUrlQuery;
    private string _resultsQuery = string.Empty;
    /// <summary>
    /// A response can carry either flat Items or grouped Sections. Rendering prefers Sections and
    /// falls back to Items.
    /// </summary>
    private SearchResponse _results = SearchResponse.Empty;
    private IReadOnlyList<string> _suggestions = Array.Empty<string>();
    private IReadOnlyList<string> _recent = Array.Empty<string>();
    /// <summary>
    /// Together with _hasSearched and _error, this picks which branch of BuildRenderTree is shown
    /// after the search hero.
    /// </summary>
    private bool _searching;
    private bool _hasSearched;
    private string? _error;
    private string? _errorDetails;
    /// <summary>
    /// The filters are kept as the raw option strings of the selects, where an empty string means
    /// no filter. The sort filter defaults to "Relevance", and HasFilters treats that value as
    /// unfiltered.
    /// </summary>
    private string _kindFilter = string.Empty;
    private string _categoryFilter = string.Empty;
    private string _yearFilter = string.Empty;
    private string _sortFilter = "Relevance";
    private string _libraryFilter = string.Empty;
    /// <summary>
    /// Filled by LoadPersonalizationAsync, which replaces these sets whole. Until then the
    /// favorites and history filters match no items.
    /// </summary>
    private HashSet<string> _favoriteIds = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _historyIds = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Counts the items after the library filter, so it can be lower than the raw response size.
    /// </summary>
    private int ResultCount => DisplaySections.Sum(section => section.Items.Count);
    /// <summary>
    /// Built from the unfiltered response, so the category and year options do not shrink when the
    /// library filter hides items.
    /// </summary>
    private IEnumerable<string> AvailableCategories => AllResultItems.Select(item => item.CategoryName)
        .Where(value => !string.IsNullOrWhiteSpace(value))!.Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(value => value!);
    private IEnumerable<int> AvailableYears => AllResultItems.Where(item => item.Year is > 0)
        .Select(item => item.Year!.Value).Distinct().OrderByDescending(value => value);
    /// <summary>
    /// Uses the flat item list when it has entries and otherwise flattens every section.
    /// </summary>
    private IEnumerable<MediaItem> AllResultItems => _results.Items.Count > 0
        ? _results.Items
        : _results.Sections.SelectMany(section => section.Items);

    /// <summary>
    /// A sort other than "Relevance" also counts as a filter, so it shows as a chip and enables the
    /// clear button.
    /// </summary>
    private bool HasFilters => !string.IsNullOrWhiteSpace(_kindFilter)
        || !string.IsNullOrWhiteSpace(_categoryFilter)
        || !string.IsNullOrWhiteSpace(_yearFilter)
        || !string.Equals(_sortFilter, "Relevance", StringComparison.Ordinal)
        || !string.IsNullOrWhiteSpace(_libraryFilter);

    /// <summary>
    /// Yields one display label per active filter, in the same order as the filter controls. Kind
    /// and library codes get translated labels, and an unknown code is shown as it is.
    /// </summary>
    private IEnumerable<string> ActiveFilterLabels
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(_kindFilter))
            {
                yield return _kindFilter switch
                {
                    "Movie" => "Películas",
                    "Series" => "Series",
                    "Channel" => "Canales",
                    "Episode" => "Episodios",
                    _ => _kindFilter
                };
            }

            if (!string.IsNullOrWhiteSpace(_categoryFilter)) yield return _categoryFilter;
            if (!string.IsNullOrWhiteSpace(_yearFilter)) yield return _yearFilter;
            if (!string.Equals(_sortFilter, "Relevance", StringComparison.Ordinal)) yield return $"Orden: {_sortFilter}";
            if (!string.IsNullOrWhiteSpace(_libraryFilter))
            {
                yield return _libraryFilter switch
                {
                    "favorites" => "Favoritos",
                    "history" => "Historial",
                    _ => _libraryFilter
                };
            }
        }
    }

    /// <summary>
    /// When sections exist, they are kept with their items narrowed by the library filter, and
    /// sections left empty are dropped. Otherwise flat items are grouped by Kind in order of first
    /// appearance: for example, Movie, Channel, Movie gives a movies section and then a channels
    /// section. Any kind other than Channel or Series gets the movies title.
    /// </summary>
    private IReadOnlyList<CatalogSection> DisplaySections => _results.Sections.Count > 0
        ? _results.Sections
            .Select(section => section with { Items = ApplyLibraryFilter(section.Items).ToArray() })
            .Where(section => section.Items.Count > 0)
            .ToArray()
        : ApplyLibraryFilter(_results.Items)
            .GroupBy(item => item.Kind)
            .Select(group => new CatalogSection(
                group.Key.ToString().ToLowerInvariant(),
                group.Key == ContentKind.Channel ? "Canales" : group.Key == ContentKind.Series ? "Series" : "Películas",
                group.Key,
                group.ToArray()))
            .ToArray();

    /// <summary>
    /// Sequence numbers are fixed per source position so the renderer can diff repeated elements.
    /// AddIcon and AddOption use their base number plus one and plus two, which is why the numbers
    /// after each call jump by three. Any new element needs its own unused constants.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Buscar · RaltaTec")));
        builder.CloseComponent();

        builder.OpenElement(3, "section");
        builder.AddAttribute(4, "class", "search-hero");
        builder.AddMarkupContent(5, "<div class=\"search-hero__copy\"><span class=\"eyebrow\">Búsqueda global</span>\n        <h1>¿Qué quieres ver hoy?</h1>\n        <p>Busca por título, categoría, canal o descripción en todo el catálogo.</p></div>");

        builder.OpenElement(6, "form");
        builder.AddAttribute(7, "class", "search-form");
        // Submit runs SubmitAsync, and preventDefault below stops the browser from posting the
        // form and reloading the page.
        builder.AddAttribute(8, "onsubmit", EventCallback.Factory.Create(this, SubmitAsync));
        builder.AddEventPreventDefaultAttribute(9, "onsubmit", true);
        AddIcon(builder, 10, "search", 22);
        builder.OpenElement(13, "input");
        builder.AddAttribute(14, "id", "search-input");
        builder.AddAttribute(15, "type", "search");
        builder.AddAttribute(16, "placeholder", "Películas, series, canales…");
        builder.AddAttribute(17, "autocomplete", "off");
        builder.AddAttribute(18, "spellcheck", "false");
        builder.AddAttribute(19, "aria-label", "Buscar en RaltaTec");
        // The value is written from _query while oninput updates _query on every keystroke, which
        // keeps the box and the field in step.
        builder.AddAttribute(20, "value", _query);
        builder.AddAttribute(21, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInputAsync));
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(_query))
        {
            builder.OpenElement(22, "button");
            builder.AddAttribute(23, "class", "search-form__clear");
            builder.AddAttribute(24, "type", "button");
            builder.AddAttribute(25, "aria-label", "Limpiar búsqueda");
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create(this, ClearAsync));
            AddIcon(builder, 27, "close", 16);
            builder.CloseElement();
        }

        builder.OpenElement(30, "button");
        builder.AddAttribute(31, "class", "btn btn--primary");
        builder.AddAttribute(32, "type", "submit");
        // The submit button is disabled while a search runs, and a spinner is added before its
        // label.
        builder.AddAttribute(33, "disabled", _searching);
        if (_searching)
        {
            builder.AddMarkupContent(34, "<span class=\"spinner spinner--sm\"></span>");
        }
        builder.AddContent(35, "Buscar");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(36, "<div class=\"search-shortcuts\" aria-label=\"Atajos de búsqueda\"><span><kbd>/</kbd> enfocar búsqueda</span>\n        <span><kbd>Enter</kbd> buscar</span></div>");

        // Suggestions are hidden while searching, and SearchAsync also clears them when it starts.
        if (_suggestions.Count > 0 && !_searching)
        {
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "search-suggestions");
            builder.AddMarkupContent(39, "<span class=\"search-suggestions__label\">Sugerencias</span>");
            foreach (var suggestion in _suggestions)
            {
                // Each chip's callback captures the suggestion for its own iteration.
                var value = suggestion;
                builder.OpenElement(40, "button");
                builder.AddAttribute(41, "type", "button");
                builder.AddAttribute(42, "class", "suggestion-chip");
                builder.AddAttribute(43, "onclick", EventCallback.Factory.Create(this, () => SearchFromChipAsync(value)));
                AddIcon(builder, 44, "search", 14);
                builder.AddContent(47, suggestion);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        if (HasFilters)
        {
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "search-active-filters");
            builder.AddAttribute(50, "aria-label", "Filtros activos");
            builder.AddAttribute(51, "role", "group");
            foreach (var label in ActiveFilterLabels)
            {
                builder.OpenElement(52, "span");
                builder.AddAttribute(53, "class", "filter-chip is-active");
                builder.AddContent(54, label);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        // This closes the hero section. Each state branch below returns early, so only one of
        // error, loading, start screen, empty or results is rendered.
        builder.CloseElement();

        // An error replaces everything below the hero; retry runs the last results query again.
        if (!string.IsNullOrWhiteSpace(_error))
        {
            builder.OpenComponent<ErrorPanel>(55);
            builder.AddComponentParameter(56, "Title", "La búsqueda no está disponible");
            builder.AddComponentParameter(57, "Message", _error);
            builder.AddComponentParameter(58, "Details", _errorDetails);
            builder.AddComponentParameter(59, "OnRetry", EventCallback.Factory.Create(this, RetryAsync));
            builder.AddComponentParameter(60, "SecondaryText", "Volver al inicio");
            builder.AddComponentParameter(61, "SecondaryHref", "/home");
            builder.CloseComponent();
            return;
        }

        if (_searching)
        {
            builder.OpenComponent<LoadingView>(62);
            builder.AddComponentParameter(63, "Variant", "page");
            builder.AddComponentParameter(64, "Message", "Buscando en el catálogo…");
            builder.AddComponentParameter(65, "Rows", 2);
            builder.AddComponentParameter(66, "ShowSkeleton", false);
            builder.CloseComponent();
            return;
        }

        // The start screen shows before any search, or again after ClearAsync: recent queries when
        // there are any, the category tiles and a tip.
        if (!_hasSearched)
        {
            if (_recent.Count > 0)
            {
                builder.OpenElement(67, "section");
                builder.AddAttribute(68, "class", "search-block");
                builder.OpenComponent<SectionHeading>(69);
                builder.AddComponentParameter(70, "Title", "Búsquedas recientes");
                builder.AddComponentParameter(71, "Subtitle", "Tus últimas consultas");
                builder.CloseComponent();
                builder.OpenElement(72, "div");
                builder.AddAttribute(73, "class", "search-recent");
                foreach (var entry in _recent)
                {
                    var value = entry;
                    builder.OpenElement(74, "button");
                    builder.AddAttribute(75, "type", "button");
                    builder.AddAttribute(76, "class", "recent-chip");
                    builder.AddAttribute(77, "onclick", EventCallback.Factory.Create(this, () => SearchFromChipAsync(value)));
                    AddIcon(builder, 78, "clock", 15);
                    builder.AddContent(81, entry);
                    builder.CloseElement();
                }
                builder.OpenElement(82, "button");
                builder.AddAttribute(83, "class", "btn btn--subtle btn--sm");
                builder.AddAttribute(84, "type", "button");
                builder.AddAttribute(85, "onclick", EventCallback.Factory.Create(this, ClearRecentAsync));
                AddIcon(builder, 86, "trash", 15);
                builder.AddContent(89, "Limpiar");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(90, "section");
            builder.AddAttribute(91, "class", "search-block");
            builder.OpenComponent<SectionHeading>(92);
            builder.AddComponentParameter(93, "Title", "Explora por categoría");
            builder.AddComponentParameter(94, "Subtitle", "Atajos para empezar");
            builder.CloseComponent();
            builder.OpenElement(95, "div");
            builder.AddAttribute(96, "class", "search-popular");
            foreach (var category in PopularCategories)
            {
                builder.OpenElement(97, "a");
                builder.AddAttribute(98, "class", "popular-tile");
                // Tiles are plain links to /search with a query string. The new q value reaches
                // OnParametersSetAsync, which starts the search.
                builder.AddAttribute(99, "href", "/search?q=" + Uri.EscapeDataString(category));
                builder.OpenElement(100, "span");
                builder.AddAttribute(101, "class", "popular-tile__icon");
                AddIcon(builder, 102, IconFor(category), 22);
                builder.CloseElement();
                builder.OpenElement(105, "span");
                builder.OpenElement(106, "strong");
                builder.AddContent(107, category);
                builder.CloseElement();
                builder.AddMarkupContent(108, "<span>Ver títulos</span>");
                builder.CloseElement();
                AddIcon(builder, 109, "chevron-right", 18);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(112, "div");
            builder.AddAttribute(113, "class", "search-tip");
            AddIcon(builder, 114, "info", 20);
            builder.AddMarkupContent(117, "<div><strong>Consejo</strong>\n            <p>Escribe al menos dos letras. La búsqueda ignora acentos y mayúsculas, así que “accion” encontrará “Acción”.</p></div>");
            builder.CloseElement();
            return;
        }

        // This checks the raw response. If the library filter removes every item, the page still
        // shows the results heading with a count of 0 instead of this empty state.
        if (_results.Sections.Count == 0 && _results.Items.Count == 0)
        {
            builder.OpenComponent<EmptyState>(118);
            builder.AddComponentParameter(119, "Icon", "search");
            builder.AddComponentParameter(120, "Title", "Sin resultados");
            builder.AddComponentParameter(121, "Message", $"No encontramos nada para “{_resultsQuery}”. Prueba con otro título, categoría o revisa la ortografía.");
            builder.AddComponentParameter(122, "ActionText", "Limpiar búsqueda");
            builder.AddComponentParameter(123, "ActionIcon", "close");
            builder.AddComponentParameter(124, "OnAction", EventCallback.Factory.Create(this, ClearAsync));
            builder.AddComponentParameter(125, "SecondaryText", "Explorar películas");
            builder.AddComponentParameter(126, "SecondaryHref", "/movies");
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(127, "section");
        builder.AddAttribute(128, "class", "search-results");
        builder.OpenComponent<SectionHeading>(129);
        builder.AddComponentParameter(130, "Title", $"Resultados para “{_resultsQuery}”");
        builder.AddComponentParameter(131, "Subtitle", $"{ResultCount} coincidencias");
        builder.CloseComponent();

        // The filter controls are shown only when the setting allows them. BuildFilters still uses
        // persisted filters while they are hidden.
        if (Settings.EnableAdvancedSearch)
        {
            builder.OpenElement(132, "div");
            builder.AddAttribute(133, "class", "search-filters");
            builder.AddAttribute(134, "aria-label", "Filtros de búsqueda");

            builder.OpenElement(135, "label");
            builder.AddContent(136, "Tipo");
            builder.OpenElement(137, "select");
            builder.AddAttribute(138, "value", _kindFilter);
            // Kind, category, year and sort changes all go through OnFilterChangedAsync, keyed by
            // field name, and that method searches again on the server.
            builder.AddAttribute(139, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => OnFilterChangedAsync(nameof(_kindFilter), args)));
            AddOption(builder, 140, null, "Todos");
            AddOption(builder, 143, "Movie", "Películas");
            AddOption(builder, 146, "Series", "Series");
            AddOption(builder, 149, "Channel", "Canales");
            AddOption(builder, 152, "Episode", "Episodios");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(155, "label");
            builder.AddContent(156, "Biblioteca");
            builder.OpenElement(157, "select");
            builder.AddAttribute(158, "value", _libraryFilter);
            // The library filter has its own handler because it only narrows the current results
            // in memory.
            builder.AddAttribute(159, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnLibraryFilterChangedAsync));
            builder.AddAttribute(160, "aria-label", "Filtrar por biblioteca");
            AddOption(builder, 161, null, "Todo el catálogo");
            AddOption(builder, 164, "favorites", "Favoritos");
            AddOption(builder, 167, "history", "Historial");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(170, "label");
            builder.AddContent(171, "Categoría");
            builder.OpenElement(172, "select");
            builder.AddAttribute(173, "value", _categoryFilter);
            builder.AddAttribute(174, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => OnFilterChangedAsync(nameof(_categoryFilter), args)));
            AddOption(builder, 175, null, "Todas");
            foreach (var category in AvailableCategories)
            {
                AddOption(builder, 178, category, category);
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(181, "label");
            builder.AddContent(182, "Año");
            builder.OpenElement(183, "select");
            builder.AddAttribute(184, "value", _yearFilter);
            builder.AddAttribute(185, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => OnFilterChangedAsync(nameof(_yearFilter), args)));
            AddOption(builder, 186, null, "Todos");
            // Years are listed newest first and only for items that have a positive year.
            foreach (var year in AvailableYears)
            {
                builder.OpenElement(189, "option");
                builder.AddAttribute(190, "value", year);
                builder.AddContent(191, year);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(192, "label");
            builder.AddContent(193, "Ordenar");
            builder.OpenElement(194, "select");
            builder.AddAttribute(195, "value", _sortFilter);
            builder.AddAttribute(196, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => OnFilterChangedAsync(nameof(_sortFilter), args)));
            AddOption(builder, 197, "Relevance", "Relevancia");
            AddOption(builder, 200, "Title", "Título");
            AddOption(builder, 203, "Year", "Año");
            AddOption(builder, 206, "Rating", "Valoración");
            builder.CloseElement();
            builder.CloseElement();

            if (HasFilters)
            {
                builder.OpenElement(209, "button");
                builder.AddAttribute(210, "class", "btn btn--subtle btn--sm");
                builder.AddAttribute(211, "type", "button");
                builder.AddAttribute(212, "onclick", EventCallback.Factory.Create(this, ClearFiltersAsync));
                builder.AddContent(213, "Limpiar filtros");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        foreach (var section in DisplaySections)
        {
            builder.OpenElement(214, "div");
            builder.AddAttribute(215, "class", "search-section");
            // A per-section title appears only when there is more than one section to tell apart.
            if (DisplaySections.Count > 1)
            {
                builder.OpenElement(216, "h3");
                builder.AddAttribute(217, "class", "search-section__title");
                builder.AddContent(218, section.Title);
                builder.CloseElement();
            }
            builder.OpenElement(219, "div");
            builder.AddAttribute(220, "class", "catalog-grid");
            foreach (var item in section.Items)
            {
                builder.OpenComponent<MediaCard>(221);
                builder.AddComponentParameter(222, "Item", item);
                builder.AddComponentParameter(223, "ShowQuickActions", true);
                builder.CloseComponent();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Uses sequence, sequence + 1 and sequence + 2, so callers must leave the two numbers after
    /// the base unused.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name, int size)
    {
        builder.OpenComponent<Icon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        builder.AddComponentParameter(sequence + 2, "Size", size);
        builder.CloseComponent();
    }

    /// <summary>
    /// A null value adds a "value" attribute without a value, which is used for the option that
    /// stands for no filter; other options carry their code. Like AddIcon, it uses three
    /// consecutive sequence numbers.
    /// </summary>
    private static void AddOption(RenderTreeBuilder builder, int sequence, string? value, string text)
    {
        builder.OpenElement(sequence, "option");
        if (value is null) builder.AddAttribute(sequence + 1, "value");
        else builder.AddAttribute(sequence + 1, "value", value);
        builder.AddContent(sequence + 2, text);
        builder.CloseElement();
    }

    /// <summary>
    /// Recents and filters load synchronously so that the first render already shows them.
    /// Personalization is started without being awaited and re-renders the page when it finishes.
    /// </summary>
    protected override void OnInitialized()
    {
        LoadRecent();
        LoadFilters();
        _ = LoadPersonalizationAsync();
    }

    /// <summary>
    /// Awaits favorites and then history, swaps in the new id sets, and re-renders through
    /// InvokeAsync so that StateHasChanged runs on the component's dispatcher. On a failure other
    /// than cancellation, the empty sets stay and the metadata filters still work.
    /// </summary>
    private async Task LoadPersonalizationAsync()
    {
        try
        {
            var favorites = await Favorites.GetAllAsync();
            var history = await History.GetAllAsync();
            _favoriteIds = favorites.Select(item => item.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            _historyIds = history.Select(item => item.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Metadata filters can still work without local library state.
        }
    }

    /// <summary>
    /// Lazily filters by item id against the loaded sets, with no case distinction. DisplaySections
    /// runs it again each time it is read. Any library value other than "favorites" or "history",
    /// including an empty one, passes items through unchanged.
    /// </summary>
    private IEnumerable<MediaItem> ApplyLibraryFilter(IEnumerable<MediaItem> items) => _libraryFilter switch
    {
        "favorites" => items.Where(item => _favoriteIds.Contains(item.Id)),
        "history" => items.Where(item => _historyIds.Contains(item.Id)),
        _ => items
    };

    /// <summary>
    /// Only saves and re-renders, because DisplaySections applies the new value the next time it is
    /// read.
    /// </summary>
    private async Task OnLibraryFilterChangedAsync(ChangeEventArgs args)
    {
        _libraryFilter = args.Value?.ToString() ?? string.Empty;
        SaveFilters();
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The trimmed URL query is recorded even when it is too short to search. For example, ?q= a
    /// becomes "a", which is stored in _lastUrlQuery and not searched, so the same value does not
    /// trigger a search later either.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        var urlQuery = Q?.Trim();
        if (string.Equals(_lastUrlQuery, urlQuery, StringComparison.Ordinal)) return;

        _lastUrlQuery = urlQuery;
        if (string.IsNullOrWhiteSpace(urlQuery) || urlQuery.Length < 2) return;

        _query = urlQuery;
        await SearchAsync(urlQuery, addToHistory: true);
    }

    /// <summary>
    /// Focuses the input only once, and only on desktop devices.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender && Device.IsDesktop)
        {
            await Interop.FocusAsync("#search-input");
        }
    }

    /// <summary>
    /// Debounces suggestions. Each keystroke cancels and disposes the previous source, so when "ma"
    /// is followed by "mar" within 320 ms, the first wait throws OperationCanceledException and
    /// only "mar" is sent. Input shorter than two trimmed characters clears the suggestions right
    /// away, and the pending request for longer text has already been cancelled.
    /// </summary>
    private async Task OnInputAsync(ChangeEventArgs args)
    {
        _query = args.Value?.ToString() ?? string.Empty;
        _suggestCts?.Cancel();
        _suggestCts?.Dispose();
        _suggestCts = CancellationTokenSource.CreateLinkedTokenSource(_disposeCts.Token);
        var token = _suggestCts.Token;

        if (_query.Trim().Length < 2)
        {
            _suggestions = Array.Empty<string>();
            return;
        }

        try
        {
            // A cancelled delay or request is swallowed below, while any other failure just
            // empties the suggestions.
            await Task.Delay(320, token);
            var suggestions = await Catalog.SuggestAsync(_query, token);
            // The token is checked again because a superseded request can still complete, and its
            // stale list must not replace newer state. At most eight suggestions are kept.
            if (!token.IsCancellationRequested) _suggestions = suggestions.Take(8).ToArray();
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            _suggestions = Array.Empty<string>();
        }
    }

    /// <summary>
    /// Requires at least two characters after trimming and warns otherwise. After the search it
    /// replaces the URL without reloading; _lastUrlQuery is set first so that OnParametersSetAsync
    /// skips the resulting parameter change.
    /// </summary>
    private async Task SubmitAsync()
    {
        var query = _query.Trim();
        if (query.Length < 2)
        {
            Toasts.Warning("Escribe al menos dos letras para buscar.");
            return;
        }

        await SearchAsync(query, addToHistory: true);
        _lastUrlQuery = query;
        Nav.NavigateTo($"/search?q={Uri.EscapeDataString(query)}", forceLoad: false, replace: true);
    }

    /// <summary>
    /// Chips put their text into the input and follow the normal submit path, so recents and the
    /// URL update the same way.
    /// </summary>
    private async Task SearchFromChipAsync(string query)
    {
        _query = query;
        await SubmitAsync();
    }

    /// <summary>
    /// Cancels the previous search, resets state and calls StateHasChanged at once so the loading
    /// view appears before the await. The query is added to recents only after a successful call,
    /// when addToHistory is true. Filter changes and retries pass false so recents are not
    /// reordered.
    /// </summary>
    private async Task SearchAsync(string query, bool addToHistory)
    {
        _searchCts?.Cancel();
        _searchCts?.Dispose();
        _searchCts = CancellationTokenSource.CreateLinkedTokenSource(_disposeCts.Token);
        var token = _searchCts.Token;

        _searching = true;
        _hasSearched = true;
        _error = null;
        _errorDetails = null;
        _results = SearchResponse.Empty;
        _resultsQuery = query;
        _suggestions = Array.Empty<string>();
        StateHasChanged();

        try
        {
            _results = await UnifiedSearch.SearchAsync(query, BuildFilters(), token);

            if (addToHistory) SaveRecent(query);
        }
        catch (OperationCanceledException)
        {
            // Newer query superseded this one.
        }
        catch (Exception exception)
        {
            // An API exception supplies its own user message; anything else gets a generic text.
            // The raw exception message goes to the details panel.
            _error = exception is SeltaRelApiException apiException
                ? apiException.UserMessage
                : "No se pudo completar la búsqueda. Inténtalo de nuevo.";
            _errorDetails = exception.Message;
        }
        finally
        {
            // A cancelled search leaves _searching alone because the newer search that cancelled
            // it owns the flag. For example, if A is cancelled by B, A's finally does not clear
            // the spinner while B is still running.
            if (!token.IsCancellationRequested) _searching = false;
        }
    }

    /// <summary>
    /// An empty or unknown kind becomes null, and a non-numeric year becomes null. An unrecognized
    /// sort falls back to Relevance. The category string is passed as it is, including when it is
    /// empty.
    /// </summary>
    private SearchFilters BuildFilters() => new(
        Enum.TryParse<ContentKind>(_kindFilter, out var kind) ? kind : null,
        _categoryFilter,
        int.TryParse(_yearFilter, out var year) ? year : null,
        Enum.TryParse<SearchSort>(_sortFilter, out var sort) ? sort : SearchSort.Relevance);

    /// <summary>
    /// The field is chosen by its nameof key; an unmatched key changes nothing but still saves and
    /// searches. The search reuses the displayed query and skips it when there is none yet.
    /// </summary>
    private async Task OnFilterChangedAsync(string filter, ChangeEventArgs args)
    {
        var value = args.Value?.ToString() ?? string.Empty;
        switch (filter)
        {
            case nameof(_kindFilter): _kindFilter = value; break;
            case nameof(_categoryFilter): _categoryFilter = value; break;
            case nameof(_yearFilter): _yearFilter = value; break;
            case nameof(_sortFilter): _sortFilter = value; break;
        }

        SaveFilters();
        if (!string.IsNullOrWhiteSpace(_resultsQuery)) await SearchAsync(_resultsQuery, addToHistory: false);
    }

    /// <summary>
    /// Resets all five filters, including the library filter, then runs the displayed query again
    /// without touching recents.
    /// </summary>
    private async Task ClearFiltersAsync()
    {
        _kindFilter = string.Empty;
        _categoryFilter = string.Empty;
        _yearFilter = string.Empty;
        _sortFilter = "Relevance";
        _libraryFilter = string.Empty;
        SaveFilters();
        await SearchAsync(_resultsQuery, addToHistory: false);
    }

    /// <summary>
    /// Does nothing when no query has been searched yet.
    /// </summary>
    private async Task RetryAsync()
    {
        if (string.IsNullOrWhiteSpace(_resultsQuery)) return;
        await SearchAsync(_resultsQuery, addToHistory: false);
    }

    /// <summary>
    /// Returns to the start screen and cancels any running search. Clearing _lastUrlQuery lets the
    /// same q value trigger a search again later. The URL is reset only when it carried a q value,
    /// and focus goes back to the input.
    /// </summary>
    private async Task ClearAsync()
    {
        _query = string.Empty;
        _hasSearched = false;
        _searching = false;
        _results = SearchResponse.Empty;
        _kindFilter = string.Empty;
        _categoryFilter = string.Empty;
        _yearFilter = string.Empty;
        _sortFilter = "Relevance";
        _libraryFilter = string.Empty;
        SaveFilters();
        _suggestions = Array.Empty<string>();
        _lastUrlQuery = null;
        _error = null;
        _searchCts?.Cancel();
        if (!string.IsNullOrWhiteSpace(Q)) Nav.NavigateTo("/search", forceLoad: false, replace: true);
        await Interop.FocusAsync("#search-input");
    }

    /// <summary>
    /// Reads the persisted filters at startup. A sort that is not a SearchSort name falls back to
    /// "Relevance", and malformed JSON clears the stored setting so the next load starts clean.
    /// </summary>
    private void LoadFilters()
    {
        try
        {
            var filters = string.IsNullOrWhiteSpace(Settings.SearchFiltersJson)
                ? null
                : JsonSerializer.Deserialize<PersistedSearchFilters>(Settings.SearchFiltersJson);
            if (filters is null) return;

            _kindFilter = filters.Kind ?? string.Empty;
            _categoryFilter = filters.Category ?? string.Empty;
            _yearFilter = filters.Year ?? string.Empty;
            _sortFilter = Enum.TryParse<SearchSort>(filters.Sort, out _) ? filters.Sort! : "Relevance";
            _libraryFilter = filters.Library ?? string.Empty;
        }
        catch (JsonException)
        {
            Settings.SearchFiltersJson = null;
        }
    }

    /// <summary>
    /// Writes all five filters on every change, so the stored JSON always matches the fields.
    /// </summary>
    private void SaveFilters() => Settings.SearchFiltersJson = JsonSerializer.Serialize(
        new PersistedSearchFilters(_kindFilter, _categoryFilter, _yearFilter, _sortFilter, _libraryFilter));

    /// <summary>
    /// These strings double as the keys that IconFor matches.
    /// </summary>
    private readonly static string[] PopularCategories =
        { "Acción", "Comedia", "Drama", "Sci-Fi", "Familiar", "Deportes", "Documentales", "Series" };

    private void LoadRecent()
    {
        _recent = ReadRecent();
    }

    /// <summary>
    /// Reads the list from settings rather than _recent, removes any entry equal to the query
    /// without regard to case, puts the query first and keeps eight. For example, ["drama",
    /// "Acción"] plus "Drama" gives ["Drama", "Acción"].
    /// </summary>
    private void SaveRecent(string query)
    {
        var recent = ReadRecent()
            .Where(entry => !entry.Equals(query, StringComparison.OrdinalIgnoreCase))
            .ToList();
        recent.Insert(0, query);
        if (recent.Count > 8) recent.RemoveRange(8, recent.Count - 8);
        _recent = recent;
        try
        {
            Settings.RecentSearchesJson = System.Text.Json.JsonSerializer.Serialize(
                recent, SeltaRelJsonContext.Default.ListString);
        }
        catch (Exception)
        {
            // Recents are cosmetic; never fail a search.
        }
    }

    /// <summary>
    /// Clears both the displayed list and the stored setting and confirms with a toast; there is
    /// nothing to await.
    /// </summary>
    private async Task ClearRecentAsync()
    {
        _recent = Array.Empty<string>();
        Settings.RecentSearchesJson = null;
        Toasts.Success("Búsquedas recientes eliminadas.");
        await Task.CompletedTask;
    }

    /// <summary>
    /// Missing, blank or malformed JSON gives an empty list, and so does a JSON null, so callers
    /// never get null. It uses the source-generated list-of-string serializer.
    /// </summary>
    private List<string> ReadRecent()
    {
        var json = Settings.RecentSearchesJson;
        if (string.IsNullOrWhiteSpace(json)) return new List<string>();
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize(
                json, SeltaRelJsonContext.Default.ListString) ?? new List<string>();
        }
        catch (System.Text.Json.JsonException)
        {
            return new List<string>();
        }
    }

    /// <summary>
    /// Any category not listed gets the "movie" icon.
    /// </summary>
    private static string IconFor(string category) => category switch
    {
        "Acción" => "sparkles",
        "Comedia" => "sparkles",
        "Drama" => "heart",
        "Sci-Fi" => "sparkles",
        "Familiar" => "home",
        "Deportes" => "live",
        "Documentales" => "info",
        "Series" => "series",
        _ => "movie"
    };

    /// <summary>
    /// Cancels and disposes the search and suggestion sources first, then the linked parent source.
    /// Work still running sees cancellation through the linked tokens.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        _searchCts?.Cancel(); _searchCts?.Dispose();
        _suggestCts?.Cancel(); _suggestCts?.Dispose();
        _disposeCts.Cancel(); _disposeCts.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// The property names of this record form the keys of the stored filter JSON, so renaming them
    /// leaves saved values unread.
    /// </summary>
    private sealed record PersistedSearchFilters(string? Kind, string? Category, string? Year, string? Sort, string? Library);
}
