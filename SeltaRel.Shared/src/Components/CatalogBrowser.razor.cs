/*
 * Renders a browsable catalog for one content kind as a hand-built Blazor component. It loads
 * aggregated pages of sections through CatalogService and merges later pages into them. It can
 * hide titles repeated across sections, and it caps the cards each section shows, raising the cap
 * when a JavaScript module reports that a section's sentinel element was reached. A side panel
 * switches to a single category, a trending list, a collection or a platform grid; collection and
 * trending views keep their own item list with client-side filters and sort. A hero carousel on
 * top shows personalized picks or the best-rated loaded titles, and one shared cancellation token
 * stops pending loads when the component is disposed.
 */
using System.Globalization;
using SeltaRel.Core.Http;
using SeltaRel.Core.Models;
using SeltaRel.Core.Services;
using SeltaRel.Core.Utilities;
using SeltaRel.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace SeltaRel.Shared.Components;

/// <summary>
/// Implements IAsyncDisposable so the JS module, its watchers and the .NET reference are released
/// and pending loads cancelled when the component goes away.
/// </summary>
public class CatalogBrowser : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Step by which each section's visible card cap starts and grows: 24, then 48, then 72, as
    /// ShowMore or the sentinel callback fires.
    /// </summary>
    private const int SectionPageSize = 24;
    /// <summary>
    /// Module imported once in OnAfterRenderAsync; the code calls its watch, unwatch and unwatchAll
    /// functions by name.
    /// </summary>
    private const string CatalogModulePath = "./_content/SeltaRel.Shared/js/catalog.js?v=5";

    /// <summary>
    /// One token shared by every service call; DisposeAsync cancels it, and LoadInitialAsync skips
    /// its final render once it is cancelled.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Sidebar category chips, filled by LoadCategoriesAsync and unique by id ignoring case.
    /// </summary>
    private readonly List<CategoryChip> _categories = [];
    /// <summary>
    /// Per-section visible card cap keyed by section id ignoring case; a missing entry means
    /// SectionPageSize. Cleared whenever a fresh first page replaces the sections, but kept across
    /// LoadMoreAsync merges.
    /// </summary>
    private readonly Dictionary<string, int> _sectionLimits = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Raw sections as merged from every loaded page; _displaySections is what renders, either
    /// these or their de-duplicated form depending on _dedupe.
    /// </summary>
    private IReadOnlyList<CatalogSection> _sections = [];
    private IReadOnlyList<CatalogSection> _displaySections = [];
    private string? _selectedCategory;
    /// <summary>
    /// Page number last reported by the server, not a local counter; LoadMoreAsync requests this
    /// plus one.
    /// </summary>
    private int _page = 1;
    private bool _hasMore;
    /// <summary>
    /// Starts true so the first render shows skeletons before LoadInitialAsync has returned
    /// anything.
    /// </summary>
    private bool _loading = true;
    private bool _loadingMore;
    /// <summary>
    /// On by default; ToggleDedupe flips it and rebuilds the displayed sections from the unchanged
    /// raw list.
    /// </summary>
    private bool _dedupe = true;
    private string? _error;
    private string? _errorDetails;
    /// <summary>
    /// Distinct item ids across the raw sections, compared ignoring case, so it does not depend on
    /// the de-duplication toggle.
    /// </summary>
    private int _totalCount;
    // Total real del servidor.
    private int? _serverTotal;
    /// <summary>
    /// Imported module and the .NET reference handed to it; both are created lazily on the first
    /// render that has sections and released in DisposeAsync.
    /// </summary>
    private IJSObjectReference? _catalogModule;
    private DotNetObjectReference<CatalogBrowser>? _self;

    /// <summary>
    /// Collection groups other than platforms show this many entries until expanded.
    /// </summary>
    private const int CollapsedRows = 6;
    private IReadOnlyList<CollectionGroup> _collections = [];
    private readonly HashSet<string> _expanded = new(StringComparer.Ordinal);
    private bool _groupsOpen;
    /// <summary>
    /// Main view: "all", "platforms", "collection" or "trending". RenderMain checks this before the
    /// loading and error state of the sectioned grid.
    /// </summary>
    private string _view = "all";
    /// <summary>
    /// For a collection view, the "type:id" key that was opened; IsActive compares sidebar keys
    /// against it.
    /// </summary>
    private string? _activeKey;
    private string _trendList = "week";
    /// <summary>
    /// Items of the current collection or trending view; filters and sort work on this list and
    /// never on the sections.
    /// </summary>
    private IReadOnlyList<MediaItem> _viewItems = [];
    private bool _viewLoading;
    /// <summary>
    /// "rel" is the default sort; ResetFilters returns to this state and the sort select marks any
    /// other value as set.
    /// </summary>
    private CatalogFilterState _filter = new("", "", "", "rel");
    private CatalogFilterOptions _filterOptions = new([], [], []);
    private IReadOnlyList<MediaItem> _filtered = [];
    private const int ViewPageSize = 60;
    /// <summary>
    /// Number of _filtered items the alternate view renders; every filter change resets it to
    /// ViewPageSize and the show-more button adds the same amount.
    /// </summary>
    private int _viewShown = ViewPageSize;

    /// <summary>
    /// Each pair is the id sent to GetTrendingAsync and the label of its chip in the trending view.
    /// </summary>
    private static readonly (string Id, string Title)[] TrendingLists =
    [
        ("day", "Hoy"),
        ("week", "Semana"),
        ("popular", "Popular"),
        ("top_rated", "Mejor valoradas"),
        ("cinema", "En cines"),
    ];

    // Al cambiar de vista (datos nuevos) vuelven los filtros a "todos".
    private void ResetFilters()
    {
        _filter = new("", "", "", "rel");
        // Options are computed from the new items rather than the previous view's, and the full
        // list is shown until a select changes.
        _filterOptions = CatalogFilters.OptionsFor(_viewItems);
        _filtered = _viewItems;
        _viewShown = ViewPageSize;
    }

    // Cualquier cambio de filtro o de orden reinicia la cuenta y la ventana mostrada.
    private void SetFilter(string? genre = null, string? decade = null, string? language = null, string? sort = null)
    {
        // A null argument keeps that field and an empty string clears it, which is how
        // ClearFilters and the chip buttons drop a filter. Sort differs: null and empty both keep
        // the current sort, so it can be switched to another value but never cleared.
        _filter = _filter with
        {
            Genre = genre ?? _filter.Genre,
            Decade = decade ?? _filter.Decade,
            Language = language ?? _filter.Language,
            Sort = string.IsNullOrEmpty(sort) ? _filter.Sort : sort,
        };
        // Filtering always starts again from the full _viewItems with every field of _filter
        // applied, so removing one filter widens the result again.
        _filtered = CatalogFilters.Apply(_viewItems, _filter);
        _viewShown = ViewPageSize;
    }

    /// <summary>
    /// Sort is left untouched, so clearing the filters keeps the chosen order.
    /// </summary>
    private void ClearFilters() => SetFilter(string.Empty, string.Empty, string.Empty);

    /// <summary>
    /// Example: with a genre set and 12 of 340 items matching, the bar reads "12 de 340 títulos";
    /// with no filter it reads "340 títulos".
    /// </summary>
    private string FilterCountLabel => _filter.HasFilters
        ? $"{_filtered.Count:N0} de {_viewItems.Count:N0} títulos"
        : $"{_viewItems.Count:N0} títulos";

    /// <summary>
    /// Key sent to the collection, collections and trending calls; every kind other than Series
    /// maps to "movie".
    /// </summary>
    private string KindKey => Kind == ContentKind.Series ? "series" : "movie";

    /// <summary>
    /// Entries of the first group typed "platform", or an empty list while no such group is loaded.
    /// </summary>
    private IReadOnlyList<CollectionEntry> PlatformEntries =>
        _collections.FirstOrDefault(group => group.Type == "platform")?.Items ?? [];

    /// <summary>
    /// Decides which sidebar entry is highlighted. A key such as "saga:12" is active while that
    /// collection is open, a category id while the grid shows that category, and null means the
    /// aggregated grid with no category.
    /// </summary>
    private bool IsActive(string? key) => key switch
    {
        null => _view == "all" && _selectedCategory is null,
        "trending" => _view == "trending",
        "platforms" => _view == "platforms",
        _ => (_view == "collection" && _activeKey == key)
             || (_view == "all" && _selectedCategory == key),
    };

    /// <summary>
    /// Maps a collection group type to an icon name; unknown types fall back to "grid".
    /// </summary>
    private static string CollectionIcon(string type) => type switch
    {
        "saga" => "movie",
        "studio" => "sparkles",
        "decade" => "calendar",
        "country" => "globe",
        "length" => "clock",
        "age" => "user",
        "gem" => "star",
        "quality" => "tv",
        "list" => "plus",
        _ => "grid",
    };

    private void ToggleGroup(string type)
    {
        // Add returns false when the type is already expanded, so a single call both opens and
        // closes a group.
        if (!_expanded.Add(type))
        {
            _expanded.Remove(type);
        }
    }

    /// <summary>
    /// Returns to the sectioned grid. Data is reloaded only when a category was selected; otherwise
    /// the already loaded aggregated sections come back as they were.
    /// </summary>
    private async Task OpenAllAsync()
    {
        _groupsOpen = false;
        _view = "all";
        _activeKey = null;
        if (_selectedCategory is not null)
        {
            await SelectCategoryAsync(null);
        }
    }

    private async Task OpenPlatformsAsync()
    {
        _groupsOpen = false;
        _view = "platforms";
        _activeKey = "platforms";
        await Task.CompletedTask;
    }

    private async Task OpenCollectionAsync(string key)
    {
        _groupsOpen = false;
        // The key is "type:id" split at the first colon, so "list:a:b" gives type "list" and id
        // "a:b". With no colon, or an empty type, the method returns after only closing the panel.
        var separator = key.IndexOf(':');
        if (separator <= 0)
        {
            return;
        }

        _view = "collection";
        _activeKey = key;
        // Items are emptied and a render is forced before awaiting, so skeletons replace the
        // previous view's cards while the request runs.
        _viewLoading = true;
        _viewItems = [];
        StateHasChanged();
        try
        {
            _viewItems = await Catalog.GetCollectionAsync(
                KindKey,
                key[..separator],
                key[(separator + 1)..],
                _cts.Token);
            // Filters reset only after items arrive; if the request throws, the list stays empty
            // and the old filter state remains.
            ResetFilters();
        }
        finally
        {
            // Cleared whatever happened to the request, so the view does not stay on skeletons.
            _viewLoading = false;
        }
    }

    private async Task OpenTrendingAsync(string list)
    {
        _groupsOpen = false;
        _view = "trending";
        // Stored before loading so the matching chip is already highlighted while the list loads.
        _trendList = list;
        _viewLoading = true;
        _viewItems = [];
        StateHasChanged();
        try
        {
            // The list id, such as "week" or "top_rated", goes to the service unchanged.
            _viewItems = await Catalog.GetTrendingAsync(KindKey, list, _cts.Token);
            ResetFilters();
        }
        finally
        {
            _viewLoading = false;
        }
    }

    private async Task LoadCollectionsAsync()
    {
        try
        {
            // Started without being awaited by LoadInitialAsync; the explicit render through
            // InvokeAsync is what makes the sidebar groups appear when they arrive.
            var set = await Catalog.GetCollectionsAsync(KindKey, _cts.Token);
            _collections = set.Groups;
            await InvokeAsync(StateHasChanged);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private int TotalCount => _totalCount;

    // El total del servidor manda; la suma por categorías solo sirve de respaldo
    // cuando el servidor no devuelve total.
    private int CatalogTotal => _serverTotal ?? Math.Max(_totalCount, _categories.Sum(category => category.Count));

    /// <summary>
    /// The hero only appears in the "all" view. Personalized picks are used once there are at least
    /// three; otherwise the five best-rated loaded titles are used.
    /// </summary>
    private IReadOnlyList<MediaItem> HeroItems =>
        _view != "all" ? [] : _personalHero.Count >= 3 ? _personalHero : TopRatedHero;

    /// <summary>
    /// Candidates need a backdrop or poster; the first occurrence per id is kept, then they are
    /// ordered by rating and, on ties, by newer year, and cut to five. It is built from
    /// _displaySections, so the de-duplication toggle can change it.
    /// </summary>
    private IReadOnlyList<MediaItem> TopRatedHero =>
        _displaySections
            .SelectMany(section => section.Items)
            .Where(item => !string.IsNullOrWhiteSpace(item.BackdropUrl) || !string.IsNullOrWhiteSpace(item.PosterUrl))
            .DistinctBy(item => item.Id)
            .OrderByDescending(item => ParseRating(item.Rating))
            .ThenByDescending(item => item.Year ?? 0)
            .Take(5)
            .ToList();

    /// <summary>
    /// Parsed with invariant culture so "7.5" reads as 7.5 under any UI culture; null or
    /// unparseable ratings count as 0 and sort last.
    /// </summary>
    private static double ParseRating(string? rating) =>
        double.TryParse(rating, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;

    /// <summary>
    /// Channels go to the live player; other kinds go to a title page with the kind lowercased and
    /// the title, poster, backdrop, year and category passed in the query, for example
    /// "/title/movie/abc?title=…". Each text value is escaped; a null year yields an empty year
    /// parameter.
    /// </summary>
    private static string HeroLink(MediaItem item)
    {
        var id = Uri.EscapeDataString(item.Id);
        return item.Kind == ContentKind.Channel
            ? $"/watch/live/{id}"
            : $"/title/{item.Kind.ToString().ToLowerInvariant()}/{id}" +
              $"?title={Uri.EscapeDataString(item.Title)}&poster={Uri.EscapeDataString(item.PosterUrl ?? string.Empty)}" +
              $"&backdrop={Uri.EscapeDataString(item.BackdropUrl ?? string.Empty)}&year={item.Year}&category={Uri.EscapeDataString(item.CategoryName ?? string.Empty)}";
    }

    /// <summary>
    /// Supplies EnableCatalogVirtualization, read when the section grids are rendered.
    /// </summary>
    [Inject] private IAppSettings Settings { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ToastService Toasts { get; set; } = default!;
    [Inject] private SessionState Session { get; set; } = default!;
    [Inject] private CatalogService Catalog { get; set; } = default!;

    /// <summary>
    /// Decides which catalog pages, categories, collections and trending lists are requested, and
    /// the eyebrow text in the header.
    /// </summary>
    [Parameter, EditorRequired] public ContentKind Kind { get; set; } = ContentKind.Movie;
    [Parameter] public string Heading { get; set; } = "Catálogo";
    [Parameter] public string Subtitle { get; set; } = string.Empty;
    [Parameter] public string Icon { get; set; } = "movie";

    // El "+" indica que, sin total del servidor, aún quedan páginas por cargar
    // y la cifra visible todavía puede crecer.
    private string CatalogTotalLabel
    {
        get
        {
            var exact = CatalogTotal;
            // A "+" is added only when there is no server total, more pages remain, and the
            // category sum did not exceed the loaded count. Example: 120 loaded ids, categories
            // summing to 80, more pages left: "120 títulos+"; with categories summing to 900 the
            // label is "900 títulos" with no sign.
            var growing = _serverTotal is null && _hasMore && exact == _totalCount ? "+" : string.Empty;
            // Formatted with the fixed Spanish culture, so 12345 shows as "12.345" whatever the UI
            // culture is.
            return exact.ToString("N0", Spanish) + " títulos" + growing;
        }
    }

    private string SectionCountLabel(CatalogSection section)
    {
        var count = section.Items.Count;
        // With a single section in the aggregated grid, its heading shows the catalog total, never
        // less than the items actually loaded.
        if (_displaySections.Count == 1 && _selectedCategory is null)
        {
            count = Math.Max(count, CatalogTotal);
        }
        return count.ToString("N0", Spanish) + " títulos";
    }

    private static readonly CultureInfo Spanish = new("es-ES");

    protected override void OnInitialized()
    {
        // Not awaited, so the first render shows skeletons at once; LoadInitialAsync triggers its
        // own render when it finishes.
        _ = LoadInitialAsync();
    }

    private async Task LoadInitialAsync(bool forceRefresh = false)
    {
        // Selection and paging are reset before the request, so a retry or a refresh always starts
        // at page one of the aggregated grid.
        _loading = true;
        _error = null;
        _errorDetails = null;
        _selectedCategory = null;
        _page = 1;
        _hasMore = false;

        try
        {
            // Sin categoría se pide la primera página agregada del catálogo.
            var initial = await Catalog.GetAllCatalogPageAsync(1, 50, Kind, _cts.Token);
            _sections = initial.Sections;
            _hasMore = initial.HasMore;
            _page = initial.Page;
            // May be null, in which case CatalogTotal falls back to counts. It is only set here,
            // so while a category is shown the header still reports this aggregated total.
            _serverTotal = initial.Total;
            // Old caps are dropped because the sections are new.
            _sectionLimits.Clear();
            RebuildDisplaySections();
            // Categories are awaited before the final render, while collections load in the
            // background; forceRefresh reaches only the category request.
            await LoadCategoriesAsync(forceRefresh);
            _ = LoadCollectionsAsync();
        }
        catch (OperationCanceledException)
        {
            // The view was navigated away from. Nothing to do.
        }
        catch (Exception ex)
        {
            // API errors carry their own user message; anything else gets a generic one, and the
            // raw message goes to the error panel's details.
            _error = ex is SeltaRelApiException api ? api.UserMessage : "No se pudo cargar el catálogo. Revisa tu conexión.";
            _errorDetails = ex.Message;
        }
        finally
        {
            _loading = false;
            // Skipped once the token is cancelled, which happens only in DisposeAsync.
            if (!_cts.IsCancellationRequested)
            {
                await InvokeAsync(StateHasChanged);
            }
        }
    }

    private async Task SelectCategoryAsync(string? categoryId)
    {
        _groupsOpen = false;
        _view = "all";
        _activeKey = null;
        // The panel closes and the grid view returns first. Re-selecting the current category then
        // loads nothing, unless a load is still running, in which case it is requested again.
        if (_selectedCategory == categoryId && !_loading)
        {
            return;
        }

        // "null" es la cuadrícula inicial agregada, no una categoría.
        if (categoryId is null)
        {
            await LoadInitialAsync();
            return;
        }

        // The grid switches to skeletons while the category's first page loads; sections, caps and
        // paging are then replaced, not merged.
        _loading = true;
        _error = null;
        _selectedCategory = categoryId;
        _page = 1;
        _hasMore = false;

        try
        {
            // Category pages are requested without a page size, unlike the 50 passed for
            // aggregated pages.
            var page = await Catalog.GetCatalogPageAsync(Kind, categoryId, 1, _cts.Token);
            _sections = page.Sections;
            _sectionLimits.Clear();
            RebuildDisplaySections();
            _hasMore = page.HasMore;
            _page = page.Page;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _error = ex is SeltaRelApiException api ? api.UserMessage : "No se pudo cargar esta categoría.";
            _errorDetails = ex.Message;
        }
        finally
        {
            _loading = false;
        }
    }

    private async Task LoadMoreAsync()
    {
        // Guards against repeated clicks and against calls after the last page; the button is also
        // disabled while _loadingMore is set.
        if (_loadingMore || !_hasMore)
        {
            return;
        }

        _loadingMore = true;

        try
        {
            // Example: after page 3 the request is for page 4, in the aggregated grid and in a
            // category alike.
            var nextPage = _page + 1;
            // Mismo criterio que la carga inicial: sin categoría seleccionada se
            // pide la agregación global.
            var page = _selectedCategory is null
                ? await Catalog.GetAllCatalogPageAsync(nextPage, 50, Kind, _cts.Token)
                : await Catalog.GetCatalogPageAsync(Kind, _selectedCategory, nextPage, _cts.Token);
            // Merged rather than replaced, so the loaded cards and per-section caps survive.
            Merge(page.Sections);
            _hasMore = page.HasMore;
            _page = page.Page;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Failures only show a toast; _hasMore and _page keep their values, so pressing the
            // button again requests the same page. Cancellation is excluded by the filter and
            // leaves the method before the render below.
            Toasts.Error(ex is SeltaRelApiException api ? api.UserMessage : "No se pudieron cargar más títulos.");
        }
        finally
        {
            _loadingMore = false;
        }

        await InvokeAsync(StateHasChanged);
    }

    private void Merge(IReadOnlyList<CatalogSection> incoming)
    {
        // Sections are matched by id ignoring case. An unknown section is appended at the end; for
        // a known one, only items whose id is not already present are appended after the existing
        // items, keeping order. Example: existing [a, b] and incoming [b, c] give [a, b, c].
        var merged = _sections.ToList();

        foreach (var section in incoming)
        {
            var existingIndex = merged.FindIndex(candidate => candidate.Id.Equals(section.Id, StringComparison.OrdinalIgnoreCase));
            if (existingIndex < 0)
            {
                merged.Add(section);
                continue;
            }

            var existingIds = merged[existingIndex].Items.Select(item => item.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var newItems = section.Items.Where(item => !existingIds.Contains(item.Id)).ToArray();
            // The section record is replaced through a with expression instead of being changed in
            // place.
            merged[existingIndex] = merged[existingIndex] with { Items = merged[existingIndex].Items.Concat(newItems).ToArray() };
        }

        _sections = merged;
        RebuildDisplaySections();
    }

    private void RebuildDisplaySections()
    {
        // The toggle chooses between the raw sections and SectionDeduplicator's result; the raw
        // list is kept, so turning the toggle off shows every repeat again.
        _displaySections = _dedupe ? SectionDeduplicator.Deduplicate(_sections) : _sections;
        _totalCount = _sections.SelectMany(section => section.Items).Select(item => item.Id)
            .Distinct(StringComparer.OrdinalIgnoreCase).Count();
        // Each rebuild may refresh the personalized hero; PersonalizeHeroAsync decides for itself
        // whether the data grew enough.
        _ = PersonalizeHeroAsync();
    }

    private IReadOnlyList<MediaItem> _personalHero = [];
    private int _heroIndex;
    /// <summary>
    /// Candidate count that the last personalization request was based on.
    /// </summary>
    private int _heroBasis;

    private async Task PersonalizeHeroAsync()
    {
        var newArrivals = _displaySections
            .SelectMany(section => section.Items)
            .Where(item => !string.IsNullOrWhiteSpace(item.BackdropUrl) || !string.IsNullOrWhiteSpace(item.PosterUrl))
            .DistinctBy(item => item.Id)
            .Take(400)
            .ToList();
        // Personalizes only with at least 8 candidates, and once picks exist only when the
        // candidate count at least doubled. Example: basis 50, a merge reaching 80 candidates is
        // skipped and one reaching 100 triggers a new request. Candidates are capped at 400.
        if (newArrivals.Count < 8 || (_personalHero.Count > 0 && newArrivals.Count < _heroBasis * 2))
        {
            return;
        }

        // Recorded before the request, so a short or failed result still raises the threshold for
        // the next attempt.
        _heroBasis = newArrivals.Count;
        try
        {
            var picks = await Catalog.PersonalizeAsync(newArrivals, 5, _cts.Token);
            // Fewer than three picks keep whatever hero source was in use.
            if (picks.Count >= 3)
            {
                _personalHero = picks;
                _heroIndex = 0;
                // The index resets so the carousel starts at the first new pick.
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void ToggleDedupe()
    {
        _dedupe = !_dedupe;
        RebuildDisplaySections();
    }

    private int LimitFor(CatalogSection section) => _sectionLimits.TryGetValue(section.Id, out var limit) ? limit : SectionPageSize;

    private void ShowMore(CatalogSection section)
    {
        // Example: a section at the default 24 grows to 48.
        _sectionLimits[section.Id] = LimitFor(section) + SectionPageSize;
    }

    /// <summary>
    /// Must match the id given to the sentinel element in RenderSections; the JS module receives
    /// both the section id and this id.
    /// </summary>
    private static string SentinelId(CatalogSection section) => "catalog-more-" + section.Id;

    private async Task LoadCategoriesAsync(bool forceRefresh)
    {
        _categories.Clear();

        // La lista "Categorías" es propia del tipo abierto: nunca mezcla categorías de otro tipo.
        var wanted = Kind switch
        {
            ContentKind.Movie => "movie",
            ContentKind.Series => "series",
            _ => null,
        };

        // Empty categories are dropped and the rest ordered by count, then by name ignoring case,
        // so the duplicate check below keeps the largest entry for each id.
        foreach (var category in (await Catalog.GetVodCategoriesAsync(_cts.Token, forceRefresh))
                     .Where(category => category.Count > 0)
                     .Where(category => wanted is null || string.Equals(category.Kind, wanted, StringComparison.OrdinalIgnoreCase))
                     .OrderByDescending(category => category.Count)
                     .ThenBy(category => category.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            if (!_categories.Any(existing => existing.Id.Equals(category.Id, StringComparison.OrdinalIgnoreCase)))
            {
                _categories.Add(new CategoryChip(category.Id, category.Name, category.Count));
            }
        }
    }

    private async Task RefreshAsync()
    {
        Toasts.Show("Actualizando catálogo…", ToastKind.Info);
        await LoadInitialAsync(forceRefresh: true);
        // Success is announced only when the reload left no error; failures show in the error
        // panel instead.
        if (_error is null)
        {
            Toasts.Success("Catálogo actualizado.");
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Watching waits until real sections are on screen; skeletons and empty states have no
        // sentinels.
        if (_loading || _displaySections.Count == 0)
        {
            return;
        }

        try
        {
            // The import and the reference are created once and reused on later renders.
            _catalogModule ??= await JS.InvokeAsync<IJSObjectReference>("import", CatalogModulePath);
            _self ??= DotNetObjectReference.Create(this);
            foreach (var section in _displaySections)
            {
                // Fully shown sections are unwatched, the rest get their sentinel watched with
                // this component as callback target. This runs after every such render, so grown
                // caps and merged pages are reflected.
                if (section.Items.Count <= LimitFor(section))
                {
                    await _catalogModule.InvokeVoidAsync("unwatch", section.Id);
                }
                else
                {
                    await _catalogModule.InvokeVoidAsync("watch", section.Id, SentinelId(section), _self);
                }
            }
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Called by the JS module when a section's sentinel is reached. The work goes through
    /// InvokeAsync so state changes and the render run on the component's dispatcher.
    /// </summary>
    [JSInvokable]
    public void OnSectionSentinel(string sectionId)
    {
        _ = InvokeAsync(() =>
        {
            var section = _displaySections.FirstOrDefault(candidate => candidate.Id.Equals(sectionId, StringComparison.OrdinalIgnoreCase));
            // Unknown ids and fully shown sections are ignored, but a render still happens.
            if (section is not null && section.Items.Count > LimitFor(section))
            {
                ShowMore(section);
            }
            StateHasChanged();
        });
    }

    public async ValueTask DisposeAsync()
    {
        if (_catalogModule is not null)
        {
            try
            {
                // Watchers are removed before the module is disposed; interop errors are ignored
                // here as in OnAfterRenderAsync.
                await _catalogModule.InvokeVoidAsync("unwatchAll");
                await _catalogModule.DisposeAsync();
            }
            catch (Exception ex) when (ex is JSException or JSDisconnectedException or ObjectDisposedException)
            {
            }
        }

        _catalogModule = null;
        _self?.Dispose();
        _self = null;
        // Cancelling stops pending loads and tells LoadInitialAsync to skip its final render; the
        // source is disposed right after.
        _cts.Cancel();
        _cts.Dispose();
    }

    // Cambia de categoría o de lista y vuelve a pintar lo que pertoque.
    private string GridKey(CatalogSection section)
    {
        // Example: section "recent" in the aggregated movie grid gives "Movie:all:recent".
        return $"{Kind}:{_selectedCategory ?? "all"}:{section.Id}";
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Built by hand; each helper opens a region, so its child sequence numbers restart at 0
        // and stay the same from render to render, which the renderer's diffing relies on.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "catalog");
        RenderHeader(builder, 2);
        RenderHero(builder, 3);
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "live-shell " + (_groupsOpen ? "is-open" : string.Empty));
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "live-shell__backdrop");
        // Clicking the backdrop closes the side panel.
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _groupsOpen = false));
        builder.CloseElement();
        RenderGroups(builder, 9);
        RenderMain(builder, 10);
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderHeader(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "catalog-header");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "catalog-header__copy");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "eyebrow");
        builder.AddContent(6, Kind.DisplayName());
        builder.CloseElement();
        builder.OpenElement(7, "h1");
        builder.AddContent(8, Heading);
        builder.CloseElement();
        builder.OpenElement(9, "p");
        builder.AddContent(10, Subtitle);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "catalog-header__meta");
        builder.OpenElement(13, "span");
        builder.AddAttribute(14, "class", "catalog-count");
        builder.AddContent(15, CatalogTotalLabel);
        builder.CloseElement();

        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "class", "btn btn--ghost btn--sm");
        builder.AddAttribute(18, "type", "button");
        builder.AddAttribute(19, "title", _dedupe ? "Mostrar títulos repetidos entre secciones" : "Ocultar títulos repetidos entre secciones");
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleDedupe));
        RenderIcon(builder, 21, _dedupe ? "eye-off" : "eye", 16);
        builder.AddContent(22, _dedupe ? " Sin repetidos" : " Con repetidos");
        builder.CloseElement();

        builder.OpenElement(23, "button");
        builder.AddAttribute(24, "class", "btn btn--ghost btn--sm");
        builder.AddAttribute(25, "type", "button");
        builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
        // Refresh is disabled and shows a spinner while an initial or category load is running.
        builder.AddAttribute(27, "disabled", _loading);
        if (_loading)
        {
            builder.AddMarkupContent(28, "<span class=\"spinner spinner--sm\"></span>");
        }
        else
        {
            RenderIcon(builder, 29, "refresh", 16);
        }
        builder.AddContent(30, " Actualizar");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderHero(RenderTreeBuilder builder, int sequence)
    {
        var heroes = HeroItems;
        if (heroes.Count == 0)
        {
            return;
        }

        // The index is clamped because the hero list can shrink, for example when three personal
        // picks replace five top-rated titles while slide 4 was showing.
        var hero = heroes[Math.Min(_heroIndex, heroes.Count - 1)];
        // Backdrop is preferred and the poster used otherwise; with neither, no image element is
        // rendered.
        var image = string.IsNullOrWhiteSpace(hero.BackdropUrl) ? hero.PosterUrl : hero.BackdropUrl;

        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "browse-hero");
        builder.AddAttribute(2, "aria-roledescription", "carrusel");
        builder.AddAttribute(3, "aria-label", "Recomendados");
        if (!string.IsNullOrWhiteSpace(image))
        {
            builder.OpenElement(4, "img");
            builder.AddAttribute(5, "class", "browse-hero__img");
            builder.AddAttribute(6, "src", image);
            builder.AddAttribute(7, "alt");
            builder.AddAttribute(8, "loading", "lazy");
            builder.CloseElement();
        }

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "browse-hero__body");
        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "browse-hero__eyebrow");
        builder.AddContent(13, "Recomendado para ti");
        builder.AddContent(14, string.IsNullOrWhiteSpace(hero.CategoryName) ? string.Empty : " · " + hero.CategoryName);
        builder.CloseElement();
        builder.OpenElement(15, "h2");
        builder.AddContent(16, hero.Title);
        builder.CloseElement();
        builder.OpenElement(17, "p");
        builder.AddContent(18, hero.Year);
        builder.AddContent(19, string.IsNullOrWhiteSpace(hero.RatingLabel) ? string.Empty : " · ★ " + hero.RatingLabel);
        builder.CloseElement();
        if (!string.IsNullOrWhiteSpace(hero.Description))
        {
            builder.OpenElement(20, "p");
            builder.AddAttribute(21, "class", "browse-hero__desc");
            builder.AddContent(22, hero.Description);
            builder.CloseElement();
        }

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "browse-hero__actions");
        builder.OpenElement(25, "a");
        builder.AddAttribute(26, "class", "btn btn--primary");
        builder.AddAttribute(27, "href", HeroLink(hero));
        RenderIcon(builder, 28, "play", 18);
        builder.AddContent(29, " Ver ahora");
        builder.CloseElement();
        builder.CloseElement();

        if (heroes.Count > 1)
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "browse-hero__dots");
            builder.AddAttribute(32, "role", "tablist");
            for (var index = 0; index < heroes.Count; index++)
            {
                // target copies the loop index so each dot's lambda jumps to its own slide.
                var target = index;
                builder.OpenElement(33, "button");
                builder.AddAttribute(34, "type", "button");
                builder.AddAttribute(35, "class", "browse-hero__dot " + (target == _heroIndex ? "is-active" : string.Empty));
                builder.AddAttribute(36, "aria-label", "Recomendado " + (target + 1));
                builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _heroIndex = target));
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        if (heroes.Count > 1)
        {
            // Arrows wrap around: from slide 0, previous goes to the last slide, as (0 - 1 + 5) %
            // 5 = 4.
            RenderHeroArrow(builder, 38, "browse-hero__arrow--prev", "Anterior", "chevron-left",
                () => _heroIndex = (_heroIndex - 1 + heroes.Count) % heroes.Count);
            RenderHeroArrow(builder, 39, "browse-hero__arrow--next", "Siguiente", "chevron-right",
                () => _heroIndex = (_heroIndex + 1) % heroes.Count);
        }

        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderHeroArrow(RenderTreeBuilder builder, int sequence, string modifier, string label, string icon, Action onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "browse-hero__arrow " + modifier);
        builder.AddAttribute(3, "aria-label", label);
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        RenderIcon(builder, 5, icon, 22);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderGroups(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "aside");
        builder.AddAttribute(1, "class", "live-groups");
        builder.AddAttribute(2, "aria-label", "Categorías");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "live-groups__scroll");

        RenderGroupLink(builder, 5, "/search", "search", "Búsqueda");
        RenderGroupButton(builder, 6, IsActive(null), OpenAllAsync, "grid", "Todo", CatalogTotal);
        RenderGroupLink(builder, 7, "/mylist", "list", "Mi lista");
        RenderGroupButton(builder, 8, IsActive("trending"), () => OpenTrendingAsync("week"), "stats", "Tendencias", null);

        foreach (var group in _collections)
        {
            builder.OpenElement(9, "h3");
            builder.AddAttribute(10, "class", "live-groups__title");
            builder.AddContent(11, group.Title);
            builder.CloseElement();

            if (group.Type == "platform")
            {
                // A platform group renders as one entry that opens the platform grid, not as a
                // list of platforms.
                RenderGroupButton(builder, 12, IsActive("platforms"), OpenPlatformsAsync, "tv", "Plataformas de streaming", group.Items.Count);
            }
            else
            {
                // Un grupo plegado se despliega solo cuando la entrada activa queda fuera de las primeras filas.
                var expanded = _expanded.Contains(group.Type)
                    || (group.Items.Take(CollapsedRows).All(entry => !IsActive(group.Type + ":" + entry.Id))
                        && group.Items.Any(entry => IsActive(group.Type + ":" + entry.Id)));
                // Example: when the active entry is tenth in a group, the group shows every entry
                // even if not toggled open, so the highlight stays visible.
                var entries = expanded ? group.Items : group.Items.Take(CollapsedRows).ToList();

                foreach (var entry in entries)
                {
                    var key = group.Type + ":" + entry.Id;
                    RenderGroupButton(builder, 13, IsActive(key), () => OpenCollectionAsync(key), CollectionIcon(group.Type), entry.Name, entry.Count);
                }

                // The toggle appears only when some entries lie beyond the first CollapsedRows.
                if (group.Items.Count > CollapsedRows)
                {
                    builder.OpenElement(14, "button");
                    builder.AddAttribute(15, "type", "button");
                    builder.AddAttribute(16, "class", "lg-more");
                    builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleGroup(group.Type)));
                    builder.AddContent(18, expanded ? "Ver menos" : $"Ver todo ({group.Items.Count})");
                    builder.CloseElement();
                }
            }
        }

        // Plain categories are listed only when the collections contain no genre group.
        if (_categories.Count > 0 && !_collections.Any(collection => collection.Type == "genre"))
        {
            builder.AddMarkupContent(19, "<h3 class=\"live-groups__title\">Categorías</h3>");
            foreach (var chip in _categories)
            {
                // Copied into a local so each button's lambda selects its own category.
                var categoryId = chip.Id;
                RenderGroupButton(builder, 20, IsActive(categoryId), () => SelectCategoryAsync(categoryId), "grid", chip.Title, chip.Count);
            }
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void RenderGroupLink(RenderTreeBuilder builder, int sequence, string href, string icon, string label)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "a");
        builder.AddAttribute(1, "class", "lg-item");
        builder.AddAttribute(2, "href", href);
        RenderGroupIcon(builder, 3, icon);
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "lg-item__label");
        builder.AddContent(6, label);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// A null count hides the badge; Tendencias passes null.
    /// </summary>
    private void RenderGroupButton(RenderTreeBuilder builder, int sequence, bool active, Func<Task> onClick, string icon, string label, int? count)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "lg-item " + (active ? "is-active" : string.Empty));
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        RenderGroupIcon(builder, 4, icon);
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "lg-item__label");
        builder.AddContent(7, label);
        builder.CloseElement();
        if (count is not null)
        {
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "lg-item__count");
            builder.AddContent(10, count.Value);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void RenderGroupIcon(RenderTreeBuilder builder, int sequence, string icon)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "lg-item__icon");
        builder.AddAttribute(2, "aria-hidden", "true");
        RenderIcon(builder, 3, icon, 19);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderMain(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "live-main");
        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "type", "button");
        builder.AddAttribute(4, "class", "btn btn--ghost btn--sm live-groups-toggle");
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _groupsOpen = !_groupsOpen));
        builder.AddContent(6, "☰ ");
        builder.AddMarkupContent(7, "<span>Categorías</span>");
        builder.CloseElement();

        // Order matters: the alternate views render even while the grid is loading or in error,
        // and the grid's own states are checked only in the other views.
        if (_view == "collection" || _view == "trending")
        {
            RenderView(builder, 8);
        }
        else if (_view == "platforms")
        {
            RenderPlatforms(builder, 9);
        }
        else if (_loading)
        {
            RenderSkeletons(builder, 10);
        }
        else if (_error is not null)
        {
            builder.OpenComponent<ErrorPanel>(11);
            builder.AddComponentParameter(12, "Title", "No pudimos cargar el catálogo");
            builder.AddComponentParameter(13, "Message", _error);
            builder.AddComponentParameter(14, "Details", _errorDetails);
            // Retry reruns the initial load without forcing a category refresh.
            builder.AddComponentParameter(15, "OnRetry", EventCallback.Factory.Create(this, () => LoadInitialAsync()));
            builder.AddComponentParameter(16, "SecondaryText", "Volver al inicio");
            builder.AddComponentParameter(17, "SecondaryHref", "/home");
            builder.CloseComponent();
        }
        else if (TotalCount == 0)
        {
            builder.OpenComponent<EmptyState>(18);
            builder.AddComponentParameter(19, "Icon", Icon);
            builder.AddComponentParameter(20, "Title", "Aún no hay " + Kind.DisplayName().ToLowerInvariant() + "s disponibles");
            builder.AddComponentParameter(21, "Message", "Actualiza el catálogo o vuelve más tarde. Tu distribuidor publica contenido nuevo con frecuencia.");
            builder.AddComponentParameter(22, "ActionText", "Actualizar catálogo");
            builder.AddComponentParameter(23, "ActionIcon", "refresh");
            builder.AddComponentParameter(24, "OnAction", EventCallback.Factory.Create(this, RefreshAsync));
            builder.AddComponentParameter(25, "SecondaryText", "Buscar contenido");
            builder.AddComponentParameter(26, "SecondaryHref", "/search");
            builder.CloseComponent();
        }
        else
        {
            RenderSections(builder, 27);
        }

        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderView(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        if (_view == "trending")
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "filter-chips");
            builder.AddAttribute(2, "role", "group");
            builder.AddAttribute(3, "aria-label", "Lista de tendencias");
            foreach (var (id, title) in TrendingLists)
            {
                builder.OpenElement(4, "button");
                builder.AddAttribute(5, "type", "button");
                builder.AddAttribute(6, "class", "filter-chip " + (_trendList == id ? "is-active" : string.Empty));
                // Choosing a chip refetches that list and resets the filters.
                builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenTrendingAsync(id)));
                builder.AddContent(8, title);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        if (_viewLoading)
        {
            RenderSkeletons(builder, 9);
        }
        else if (_viewItems.Count == 0)
        {
            RenderEmptyState(builder, 10, "Sin títulos", "Esta lista todavía no tiene títulos en tu catálogo.");
        }
        else
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "fbar");
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "fbar__row");
            // Genre shows with any option; decade and language need at least two options, so a
            // single decade or language produces no select.
            if (_filterOptions.Genres.Count > 0)
            {
                RenderFilterSelect(builder, 15, "Género", _filter.Genre, _filterOptions.Genres, value => SetFilter(genre: value));
            }
            if (_filterOptions.Decades.Count > 1)
            {
                RenderFilterSelect(builder, 16, "Año", _filter.Decade, _filterOptions.Decades, value => SetFilter(decade: value));
            }
            if (_filterOptions.Languages.Count > 1)
            {
                RenderFilterSelect(builder, 17, "Idioma", _filter.Language, _filterOptions.Languages, value => SetFilter(language: value));
            }
            RenderSortSelect(builder, 18);
            builder.CloseElement();

            if (_filter.HasFilters)
            {
                RenderFilterChips(builder, 19);
            }

            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "muted fbar__count");
            builder.AddContent(22, FilterCountLabel);
            builder.CloseElement();
            builder.CloseElement();

            if (_filtered.Count == 0)
            {
                RenderEmptyState(builder, 23, "Nada con esos filtros", "Prueba quitando alguno.");
            }
            else
            {
                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "catalog-grid");
                // Only the first _viewShown filtered items are rendered; for example 150 matches
                // with 60 shown give a button reading "Mostrar más (90)".
                foreach (var item in _filtered.Take(_viewShown))
                {
                    builder.OpenComponent<MediaCard>(26);
                    builder.AddComponentParameter(27, "Item", item);
                    builder.CloseComponent();
                }
                builder.CloseElement();

                if (_filtered.Count > _viewShown)
                {
                    builder.OpenElement(28, "div");
                    builder.AddAttribute(29, "class", "loadmore");
                    builder.OpenElement(30, "button");
                    builder.AddAttribute(31, "type", "button");
                    builder.AddAttribute(32, "class", "btn btn--glass");
                    builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _viewShown += ViewPageSize));
                    builder.AddContent(34, $"Mostrar más ({_filtered.Count - _viewShown})");
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
        }
        builder.CloseRegion();
    }

    private void RenderFilterSelect(RenderTreeBuilder builder, int sequence, string label, string selected, IReadOnlyList<CatalogFilterOption> options, Action<string?> onChange)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        // The select is marked as set whenever a non-empty value is chosen; its change hands the
        // new value, possibly null, to the callback.
        builder.AddAttribute(1, "class", "fsel " + (selected.Length > 0 ? "is-set" : string.Empty));
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "fsel__label");
        builder.AddContent(4, label);
        builder.CloseElement();
        builder.OpenElement(5, "select");
        builder.AddAttribute(6, "aria-label", label);
        builder.AddAttribute(7, "value", selected);
        builder.AddAttribute(8, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => onChange(e.Value?.ToString())));
        builder.OpenElement(9, "option");
        builder.AddAttribute(10, "value");
        builder.AddContent(11, "Todos");
        builder.CloseElement();
        foreach (var option in options)
        {
            builder.OpenElement(12, "option");
            builder.AddAttribute(13, "value", option.Value);
            // Each option also carries its own selected flag, so the rendered choice follows
            // _filter.
            builder.AddAttribute(14, "selected", option.Value == selected);
            builder.AddContent(15, $"{option.Label} ({option.Count})");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderSortSelect(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "fsel " + (_filter.Sort != "rel" ? "is-set" : string.Empty));
        builder.AddMarkupContent(2, "<span class=\"fsel__label\">Ordenar</span>");
        builder.OpenElement(3, "select");
        builder.AddAttribute(4, "aria-label", "Ordenar");
        // There is no empty sort option, and SetFilter ignores a null or empty sort anyway.
        builder.AddAttribute(5, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetFilter(sort: e.Value?.ToString())));
        foreach (var (value, label) in CatalogFilters.Sorts)
        {
            builder.OpenElement(6, "option");
            builder.AddAttribute(7, "value", value);
            builder.AddAttribute(8, "selected", value == _filter.Sort);
            builder.AddContent(9, label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderFilterChips(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fbar__chips");
        // One chip per active filter; each clears only its own field through SetFilter.
        if (_filter.Genre.Length > 0)
        {
            RenderFilterChip(builder, 2, _filter.Genre, () => SetFilter(genre: string.Empty));
        }
        if (_filter.Decade.Length > 0)
        {
            RenderFilterChip(builder, 3, _filter.Decade, () => SetFilter(decade: string.Empty));
        }
        if (_filter.Language.Length > 0)
        {
            RenderFilterChip(builder, 4, _filter.Language, () => SetFilter(language: string.Empty));
        }
        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "type", "button");
        builder.AddAttribute(7, "class", "fchip fchip--all");
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearFilters));
        builder.AddContent(9, "Limpiar todo");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderFilterChip(RenderTreeBuilder builder, int sequence, string text, Action onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "fchip");
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddContent(4, text);
        builder.AddContent(5, " ✕");
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderPlatforms(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "platform-grid");
        foreach (var entry in PlatformEntries)
        {
            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "type", "button");
            builder.AddAttribute(4, "class", "platform-tile");
            // Each tile opens the collection "platform:<id>" through the same path as the sidebar
            // collections, which leaves the platform view.
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenCollectionAsync("platform:" + entry.Id)));
            if (!string.IsNullOrWhiteSpace(entry.Logo))
            {
                builder.OpenElement(6, "img");
                // The logo is a path appended to a fixed image host prefix; entries without one
                // get a tv icon instead.
                builder.AddAttribute(7, "src", "https://image.tmdb.org/t/p/w185" + entry.Logo);
                builder.AddAttribute(8, "alt", entry.Name);
                builder.AddAttribute(9, "width", "92");
                builder.AddAttribute(10, "height", "92");
                builder.AddAttribute(11, "loading", "lazy");
                builder.AddAttribute(12, "referrerpolicy", "no-referrer");
                builder.CloseElement();
            }
            else
            {
                RenderIcon(builder, 13, "tv", 42);
            }
            builder.OpenElement(14, "strong");
            builder.AddContent(15, entry.Name);
            builder.CloseElement();
            builder.OpenElement(16, "small");
            builder.AddContent(17, entry.Count);
            builder.AddContent(18, " títulos");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(19, "<p class=\"muted platform-note\">Datos y logos de TMDB. Este producto usa la API de TMDB pero no está avalado ni certificado por TMDB.</p>");
        builder.CloseRegion();
    }

    private void RenderSections(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        // Empty sections are skipped entirely, heading included.
        foreach (var section in _displaySections.Where(candidate => candidate.Items.Count > 0))
        {
            // Visible cards are cut to the section's current cap.
            var visible = section.Items.Take(LimitFor(section)).ToArray();
            builder.OpenElement(0, "section");
            builder.AddAttribute(1, "class", "catalog-section");
            // Sections are keyed by id so merges and toggles keep each section's existing elements
            // and components.
            builder.SetKey(section.Id);
            // The heading is left out only for a single section whose title equals the page
            // heading, ignoring case.
            if (_displaySections.Count > 1 || !string.Equals(section.Title, Heading, StringComparison.OrdinalIgnoreCase))
            {
                builder.OpenComponent<SectionHeading>(2);
                builder.AddComponentParameter(3, "Title", section.Title);
                builder.AddComponentParameter(4, "Subtitle", SectionCountLabel(section));
                builder.CloseComponent();
            }

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "catalog-grid " + (Settings.EnableCatalogVirtualization ? "catalog-grid--virtualized" : string.Empty));
            builder.SetKey(GridKey(section));
            foreach (var item in visible)
            {
                builder.OpenComponent<MediaCard>(7);
                builder.AddComponentParameter(8, "Item", item);
                builder.CloseComponent();
            }
            builder.CloseElement();

            // Example: 60 items with a cap of 48 show "Mostrar 12 más" and "48 de 60"; this div
            // carries the sentinel id that the JS module watches.
            if (section.Items.Count > visible.Length)
            {
                builder.OpenElement(9, "div");
                builder.AddAttribute(10, "class", "catalog-more");
                builder.AddAttribute(11, "id", SentinelId(section));
                builder.OpenElement(12, "button");
                builder.AddAttribute(13, "class", "btn btn--ghost btn--sm");
                builder.AddAttribute(14, "type", "button");
                builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowMore(section)));
                RenderIcon(builder, 16, "plus", 16);
                builder.AddContent(17, $" Mostrar {Math.Min(SectionPageSize, section.Items.Count - visible.Length)} más");
                builder.CloseElement();
                builder.OpenElement(18, "span");
                builder.AddAttribute(19, "class", "muted");
                builder.AddContent(20, $"{visible.Length} de {section.Items.Count}");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // Server paging button, separate from the per-section caps; it shows the page last loaded.
        if (_hasMore)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "catalog-more");
            builder.OpenElement(23, "button");
            builder.AddAttribute(24, "class", "btn btn--primary");
            builder.AddAttribute(25, "type", "button");
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadMoreAsync));
            builder.AddAttribute(27, "disabled", _loadingMore);
            if (_loadingMore)
            {
                builder.AddMarkupContent(28, "<span class=\"spinner spinner--sm\"></span>");
            }
            else
            {
                RenderIcon(builder, 29, "plus", 18);
            }
            builder.AddContent(30, " Cargar más");
            builder.CloseElement();
            builder.OpenElement(31, "span");
            builder.AddAttribute(32, "class", "muted");
            builder.AddContent(33, "Página " + _page);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseRegion();
    }

    private void RenderEmptyState(RenderTreeBuilder builder, int sequence, string title, string message)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<EmptyState>(0);
        builder.AddComponentParameter(1, "Icon", Icon);
        builder.AddComponentParameter(2, "Title", title);
        builder.AddComponentParameter(3, "Message", message);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void RenderSkeletons(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "catalog-grid catalog-grid--loading");
        // Twelve placeholder posters stand in while data loads.
        for (var index = 0; index < 12; index++)
        {
            builder.AddMarkupContent(2, "<div class=\"skeleton skeleton--poster\"></div>");
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Wraps the Icon component in its own region so callers can place it at any sequence number.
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

    /// <summary>
    /// Sidebar entry for a plain category: the id handed to SelectCategoryAsync, its label and its
    /// title count.
    /// </summary>
    private sealed record CategoryChip(string Id, string Title, int Count);
}
