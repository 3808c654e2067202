/*
 * A Blazor page at /sports that shows a three-day sports schedule (yesterday, today, tomorrow)
 * from SportsEventsService together with the user's favorite teams, and builds its markup by hand
 * through a RenderTreeBuilder. OnInitialized starts LoadAsync, which fetches favorites and the
 * active day, renders, and then fetches the other two days in the background; it also starts a
 * 30-second loop that refetches the active day. Every data or selection change goes through
 * Rebuild, which recomputes all derived lists from _days[_day], _sport, _league and _favorites,
 * and BuildRenderTree only reads those lists. Fetched days are cached in _days, so switching tabs
 * never refetches. Dispose cancels the shared token source, which stops feed calls in flight, and
 * stops the refresh loop.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Linq;
using SeltaRel.Core.Models;
using SeltaRel.Core.Services;
using SeltaRel.Shared.Components;
using SeltaRel.Shared.Services;
using SportsMatchModel = SeltaRel.Core.Models.SportsMatch;

namespace SeltaRel.Shared.Pages;

[Route("/sports")]
public class Sports : ComponentBase, IDisposable
{
    /// <summary>
    /// Blazor sets the injected services before OnInitialized runs, so the null! placeholders are
    /// never read.
    /// </summary>
    [Inject] private ToastService Toasts { get; set; } = null!;
    [Inject] private SportsTeamFavoritesService Favorites { get; set; } = null!;
    [Inject] private SportsEventsService SportsFeed { get; set; } = null!;

    /// <summary>
    /// Every feed and favorites call shares this token. Dispose cancels it, and LoadAsync then
    /// skips its final render.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Cache keyed by day offset (-1, 0, 1). Each fetch writes its entry only after it succeeds.
    /// When a fetch throws, the earlier entry for that day stays in place.
    /// </summary>
    private readonly Dictionary<int, SportsMatchDay> _days = new();
    private IReadOnlyList<SportsMatchModel> _matches = Array.Empty<SportsMatchModel>();
    /// <summary>
    /// The current day's matches after the sport and league filters, sorted by start time. Every
    /// row, the ticker, the featured items and the team rows are built from this list.
    /// </summary>
    private List<SportsMatchModel> _visible = new();
    private IReadOnlyList<FavoriteTeamInfo> _favorites = Array.Empty<FavoriteTeamInfo>();
    /// <summary>
    /// Rebuild fills these lists, and BuildRenderTree passes them unchanged as component
    /// parameters.
    /// </summary>
    private List<MediaItem> _ticker = new();
    private List<MediaItem> _featured = new();
    private List<Row> _rows = new();
    private List<(string Name, IReadOnlyList<MediaItem> Matches)> _teamRows = new();
    /// <summary>
    /// One entry per sport kind that has at least one match today, in KindCatalog order, with its
    /// match count.
    /// </summary>
    private List<(string Key, string Label, string Icon, int Count)> _sportFilters = new();
    /// <summary>
    /// Maps a MediaItem.Id back to its match model, using exact ordinal comparison. Rebuild refills
    /// it, and MatchesOf, MatchClass and ProgressFor depend on it.
    /// </summary>
    private readonly Dictionary<string, SportsMatchModel> _byId = new(StringComparer.Ordinal);
    /// <summary>
    /// "all" is the sentinel for "no filter", and _league uses the same value. Rebuild resets
    /// either one to "all" once the chosen value no longer appears in the day's data.
    /// </summary>
    private string _sport = "all";
    private string _league = "all";
    private List<(string Name, int Count)> _leagues = new();
    /// <summary>
    /// Stays true until the first LoadAsync finishes. The skeleton renders meanwhile, and the
    /// auto-refresh loop skips its ticks.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Offset in days from today, matching the DayTabs keys. The default of 0 selects "Hoy".
    /// </summary>
    private int _day;
    /// <summary>
    /// A snapshot taken in each Rebuild, so every label built in one pass uses the same moment.
    /// </summary>
    private DateTimeOffset _now = DateTimeOffset.Now;
    /// <summary>
    /// Opens the side panel of sports and leagues. Picking a sport or a league closes it again.
    /// </summary>
    private bool _groupsOpen;
    private bool _leaguesOpen;
    private const int LeagueLimit = 6;
    /// <summary>
    /// Blocks a second RefreshAsync from starting. It also disables the refresh button, shows the
    /// spinner and makes the auto-refresh tick skip.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Set only when LoadAsync fails. While it is non-null, the whole page renders as the error
    /// panel. A successful RefreshAsync clears it.
    /// </summary>
    private string? _error;
    /// <summary>
    /// A token kept apart from _cts that ends the periodic refresh loop.
    /// </summary>
    private CancellationTokenSource? _autoRefreshCts;

    /// <summary>
    /// The order of this array sets the order of the sport rows in the side panel. Keys are
    /// compared with the match's kind from KindOf, and unmatched kinds fall under "generic".
    /// </summary>
    private static readonly (string Key, string Label, string Icon)[] KindCatalog =
    {
        ("soccer", "Fútbol", "sport-soccer"),
        ("basketball", "Baloncesto", "sport-basketball"),
        ("americanFootball", "NFL", "sport-football"),
        ("baseball", "Béisbol", "sport-baseball"),
        ("hockey", "Hockey", "sport-hockey"),
        ("tennis", "Tenis", "sport-tennis"),
        ("golf", "Golf", "sport-golf"),
        ("racing", "Motor", "sport-racing"),
        ("boxing", "Combate", "sport-boxing"),
        ("generic", "Otros", "sport-generic")
    };

    /// <summary>Pestañas en orden deportivo: lo que pasó, lo de hoy y lo de mañana.</summary>
    private static readonly (int Day, string Label)[] DayTabs =
    {
        (-1, "Ayer"),
        (0, "Hoy"),
        (1, "Mañana")
    };

    /// <summary>
    /// Renders one of three exclusive states: the skeleton while loading, the error panel when
    /// _error is set, or the full page. Each sequence number is fixed to its place in the code, as
    /// the renderer's diffing expects, so loop iterations reuse the same numbers instead of
    /// counting up.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // Sets the browser tab title through the PageTitle component's child content.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Deportes · JadaTv")));
        builder.CloseComponent();

        if (_loading)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "sports-skeleton");
            builder.AddAttribute(5, "role", "status");
            builder.AddAttribute(6, "aria-live", "polite");
            builder.AddAttribute(7, "aria-label", "Cargando la agenda deportiva");
            builder.AddMarkupContent(8, "<div class=\"sports-hero sports-hero--skeleton\"><span class=\"skeleton sports-skeleton__badge\"></span>\n            <div class=\"sports-skeleton__copy\"><span class=\"skeleton skeleton--line sports-skeleton--eyebrow\"></span>\n                <span class=\"skeleton skeleton--line sports-skeleton--title\"></span>\n                <span class=\"skeleton skeleton--line sports-skeleton--short\"></span></div></div>");
            // The placeholder is two rows of four tiles each, shown while the first load runs.
            for (var row = 0; row < 2; row++)
            {
                builder.OpenElement(9, "div");
                builder.AddAttribute(10, "class", "sports-skeleton__row");
                builder.AddMarkupContent(11, "<span class=\"skeleton skeleton--line sports-skeleton--heading\"></span>\n                ");
                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "sports-skeleton__tiles");
                for (var tile = 0; tile < 4; tile++)
                    builder.AddMarkupContent(14, "<span class=\"skeleton sports-skeleton__tile\"></span>");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            // Returning here keeps the rest of the page from rendering on top of the skeleton.
            return;
        }

        // Retry calls RefreshAsync, which reloads all three days plus favorites. Busy mirrors
        // _refreshing so the panel can show progress.
        if (_error != null)
        {
            builder.OpenComponent<ErrorPanel>(15);
            builder.AddComponentParameter(16, "Title", "No pudimos cargar los deportes");
            builder.AddComponentParameter(17, "Message", _error);
            builder.AddComponentParameter(18, "Busy", _refreshing);
            builder.AddComponentParameter(19, "OnRetry", EventCallback.Factory.Create(this, RefreshAsync));
            builder.AddComponentParameter(20, "SecondaryText", "Volver al inicio");
            builder.AddComponentParameter(21, "SecondaryHref", "/home");
            builder.CloseComponent();
            return;
        }

        // The carousel appears only when Rebuild picked at least one featured match. Its links go
        // through MatchHref and carry the current day.
        if (_featured.Count > 0)
        {
            builder.OpenComponent<SpotlightCarousel>(22);
            builder.AddComponentParameter(23, "Items", _featured);
            builder.AddComponentParameter(24, "HrefSelector", new Func<MediaItem, string>(MatchHref));
            builder.CloseComponent();
        }

        // Cabecera con resumen de la jornada y acciones.
        builder.OpenElement(25, "header");
        builder.AddAttribute(26, "class", "sports-hero");
        builder.OpenElement(27, "span");
        builder.AddAttribute(28, "class", "sports-hero__badge");
        builder.AddAttribute(29, "aria-hidden", "true");
        builder.OpenComponent<Icon>(30);
        builder.AddComponentParameter(31, "Name", "sports");
        builder.AddComponentParameter(32, "Size", 30);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(33, "\n        ");
        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "sports-hero__copy");
        builder.AddMarkupContent(36, "<span class=\"eyebrow\">Agenda deportiva</span>\n            ");
        builder.AddMarkupContent(37, "<h1>Deportes</h1>\n            ");
        builder.OpenElement(38, "p");
        // Builds the summary with a plural suffix: 1 gives "1 partido hoy", while 0 or 3 give
        // "partidos".
        builder.AddContent(39, _matches.Count);
        builder.AddContent(40, " partido");
        builder.AddContent(41, _matches.Count == 1 ? string.Empty : "s");
        builder.AddContent(42, " ");
        builder.AddContent(43, DayWord);
        // Yesterday counts finished results. Today and tomorrow count live matches and those whose
        // State is "pre".
        if (_day == -1)
        {
            builder.OpenElement(44, "span");
            builder.AddMarkupContent(45, " · ");
            builder.AddContent(46, _matches.Count(item => item.IsFinished));
            builder.AddContent(47, " resultados");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(48, "span");
            builder.AddMarkupContent(49, " · ");
            builder.AddContent(50, _matches.Count(item => item.IsLive));
            builder.AddMarkupContent(51, " en vivo · ");
            builder.AddContent(52, _matches.Count(item => item.State == "pre"));
            builder.AddMarkupContent(53, " próximos");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(54, "\n            ");
        builder.OpenElement(55, "p");
        // The stale flag comes from the cached day object. When the day is stale, the text says
        // the saved agenda is shown and lowercases the updated label so it reads as part of the
        // sentence.
        builder.AddAttribute(56, "class", "sports-hero__freshness " + (Current.IsStale ? "is-stale" : string.Empty));
        builder.AddAttribute(57, "aria-live", "polite");
        if (Current.IsStale)
        {
            builder.OpenComponent<Icon>(58);
            builder.AddComponentParameter(59, "Name", "alert");
            builder.AddComponentParameter(60, "Size", 14);
            builder.CloseComponent();
            builder.AddMarkupContent(61, "\n                    ");
            builder.OpenElement(62, "span");
            builder.AddMarkupContent(63, "Sin conexión con el servidor · mostrando la agenda guardada · ");
            builder.AddContent(64, SportsTiming.UpdatedLabel(Current.UpdatedAt, _now).ToLowerInvariant());
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(65, "span");
            builder.AddContent(66, SportsTiming.UpdatedLabel(Current.UpdatedAt, _now));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(67, "\n        ");
        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "class", "sports-hero__actions");
        builder.OpenElement(70, "a");
        builder.AddAttribute(71, "class", "btn btn--ghost btn--sm");
        builder.AddAttribute(72, "href", "/sports/teams");
        builder.OpenComponent<Icon>(73);
        builder.AddComponentParameter(74, "Name", "heart");
        builder.AddComponentParameter(75, "Size", 16);
        builder.CloseComponent();
        builder.AddMarkupContent(76, "\n                Equipos\n            ");
        builder.CloseElement();
        builder.AddMarkupContent(77, "\n            ");
        builder.OpenElement(78, "button");
        builder.AddAttribute(79, "class", "btn btn--ghost btn--sm");
        builder.AddAttribute(80, "type", "button");
        // An EventCallback whose receiver is this component makes the page re-render once
        // RefreshAsync completes. The button is disabled while a refresh runs.
        builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
        builder.AddAttribute(82, "disabled", _refreshing);
        if (_refreshing)
        {
            builder.AddMarkupContent(83, "<span class=\"spinner spinner--sm\"></span>");
        }
        else
        {
            builder.OpenComponent<Icon>(84);
            builder.AddComponentParameter(85, "Name", "refresh");
            builder.AddComponentParameter(86, "Size", 16);
            builder.CloseComponent();
        }
        builder.AddMarkupContent(87, "                Actualizar\n            ");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Pestañas de jornada.
        builder.OpenElement(88, "div");
        builder.AddAttribute(89, "class", "sport-days");
        builder.AddAttribute(90, "role", "tablist");
        builder.AddAttribute(91, "aria-label", "Día de la agenda");
        // A tab's count comes from the cache, so a day that is not fetched yet shows 0 until
        // LoadOtherDaysAsync stores it.
        foreach (var (key, label) in DayTabs)
        {
            var count = _days.TryGetValue(key, out var tabDay) ? tabDay.Matches.Count : 0;
            builder.OpenElement(92, "button");
            builder.AddAttribute(93, "class", "sport-day " + (_day == key ? "is-active" : string.Empty));
            builder.AddAttribute(94, "type", "button");
            builder.AddAttribute(95, "role", "tab");
            builder.AddAttribute(96, "aria-selected", _day == key ? "true" : "false");
            // Each iteration captures its own key, so every tab button switches to its own day.
            builder.AddAttribute(97, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetDayAsync(key)));
            builder.AddContent(98, label);
            builder.AddMarkupContent(99, "\n                ");
            builder.OpenElement(100, "span");
            builder.AddAttribute(101, "class", "sport-chip__count");
            builder.AddContent(102, count);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // The ticker gets only live matches that have a signal.
        builder.OpenComponent<SportsTicker>(103);
        builder.AddComponentParameter(104, "Items", _ticker);
        builder.CloseComponent();

        builder.OpenElement(105, "button");
        builder.AddAttribute(106, "type", "button");
        builder.AddAttribute(107, "class", "btn btn--ghost btn--sm live-groups-toggle");
        builder.AddAttribute(108, "aria-expanded", _groupsOpen ? "true" : "false");
        // Inline toggles need no StateHasChanged call, because the component-bound callback
        // re-renders the page after the handler runs.
        builder.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _groupsOpen = !_groupsOpen; }));
        builder.AddMarkupContent(110, "\n        ☰ ");
        builder.OpenElement(111, "span");
        builder.AddContent(112, ScopeTitle);
        builder.CloseElement();
        builder.CloseElement();

        // Panel lateral de deportes y ligas, y contenido principal.
        builder.OpenElement(113, "div");
        builder.AddAttribute(114, "class", "live-shell " + (_groupsOpen ? "is-open" : string.Empty));
        builder.OpenElement(115, "div");
        builder.AddAttribute(116, "class", "live-shell__backdrop");
        // Clicking the backdrop closes the side panel.
        builder.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _groupsOpen = false; }));
        builder.CloseElement();
        builder.AddMarkupContent(118, "\n        ");
        builder.OpenElement(119, "aside");
        builder.AddAttribute(120, "class", "live-groups");
        builder.AddAttribute(121, "aria-label", "Deportes y ligas");
        builder.OpenElement(122, "div");
        builder.AddAttribute(123, "class", "live-groups__scroll");
        builder.OpenElement(124, "button");
        builder.AddAttribute(125, "type", "button");
        builder.AddAttribute(126, "class", "lg-item " + (_sport == "all" && _league == "all" ? "is-active" : string.Empty));
        builder.AddAttribute(127, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetSport("all")));
        builder.OpenElement(128, "span");
        builder.AddAttribute(129, "class", "lg-item__icon");
        builder.AddAttribute(130, "aria-hidden", "true");
        builder.OpenComponent<Icon>(131);
        builder.AddComponentParameter(132, "Name", "grid");
        builder.AddComponentParameter(133, "Size", 19);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(134, "\n                    ");
        builder.AddMarkupContent(135, "<span class=\"lg-item__label\">Todos</span>\n                    ");
        builder.OpenElement(136, "span");
        builder.AddAttribute(137, "class", "lg-item__count");
        builder.AddContent(138, _matches.Count);
        builder.CloseElement();
        builder.CloseElement();

        // The "Por deporte" section appears only when at least one sport kind has matches.
        if (_sportFilters.Count > 0)
        {
            builder.AddMarkupContent(139, "<h3 class=\"live-groups__title\">Por deporte</h3>");
            foreach (var filter in _sportFilters)
            {
                builder.OpenElement(140, "button");
                builder.AddAttribute(141, "type", "button");
                builder.AddAttribute(142, "class", "lg-item " + (_sport == filter.Key && _league == "all" ? "is-active" : string.Empty));
                builder.AddAttribute(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetSport(filter.Key)));
                builder.OpenElement(144, "span");
                builder.AddAttribute(145, "class", "lg-item__icon");
                builder.AddAttribute(146, "aria-hidden", "true");
                builder.OpenComponent<Icon>(147);
                builder.AddComponentParameter(148, "Name", SportIcon(filter.Key));
                builder.AddComponentParameter(149, "Size", 19);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(150, "\n                            ");
                builder.OpenElement(151, "span");
                builder.AddAttribute(152, "class", "lg-item__label");
                builder.AddContent(153, filter.Label);
                builder.CloseElement();
                builder.AddMarkupContent(154, "\n                            ");
                builder.OpenElement(155, "span");
                builder.AddAttribute(156, "class", "lg-item__count");
                builder.AddContent(157, filter.Count);
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        // The league list appears only when the sport-filtered matches span two or more leagues,
        // because a single league offers no choice.
        if (_leagues.Count > 1)
        {
            builder.AddMarkupContent(158, "<h3 class=\"live-groups__title\">Ligas</h3>");
            // Shows every league when expanded, or when the selected league sits past the limit,
            // so the active league stays visible. For example, a selection at index 7 with a limit
            // of 6 shows the full list. With "all" selected, FindIndex returns -1 and the list is
            // cut to 6.
            var shownLeagues = _leaguesOpen || _leagues.FindIndex(entry => entry.Name == _league) >= LeagueLimit
                ? _leagues
                : _leagues.Take(LeagueLimit).ToList();
            foreach (var entry in shownLeagues)
            {
                builder.OpenElement(159, "button");
                builder.AddAttribute(160, "type", "button");
                builder.AddAttribute(161, "class", "lg-item " + (_league == entry.Name ? "is-active" : string.Empty));
                builder.AddAttribute(162, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetLeague(entry.Name)));
                builder.OpenElement(163, "span");
                builder.AddAttribute(164, "class", "lg-item__icon");
                builder.AddAttribute(165, "aria-hidden", "true");
                builder.OpenComponent<Icon>(166);
                // The icon follows the selected sport, not each league's own sport. With "all"
                // selected, every league shows the generic icon.
                builder.AddComponentParameter(167, "Name", SportIcon(_sport));
                builder.AddComponentParameter(168, "Size", 19);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(169, "\n                            ");
                builder.OpenElement(170, "span");
                builder.AddAttribute(171, "class", "lg-item__label");
                builder.AddContent(172, entry.Name);
                builder.CloseElement();
                builder.AddMarkupContent(173, "\n                            ");
                builder.OpenElement(174, "span");
                builder.AddAttribute(175, "class", "lg-item__count");
                builder.AddContent(176, entry.Count);
                builder.CloseElement();
                builder.CloseElement();
            }
            if (_leagues.Count > LeagueLimit)
            {
                builder.OpenElement(177, "button");
                builder.AddAttribute(178, "type", "button");
                builder.AddAttribute(179, "class", "lg-more");
                builder.AddAttribute(180, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _leaguesOpen = !_leaguesOpen; }));
                builder.AddContent(181, _leaguesOpen ? "Ver menos" : $"Ver todo ({_leagues.Count})");
                builder.CloseElement();
            }
        }

        // Links to team selection and shows how many favorites are stored.
        builder.AddMarkupContent(182, "<h3 class=\"live-groups__title\">Mis equipos</h3>\n                ");
        builder.OpenElement(183, "a");
        builder.AddAttribute(184, "class", "lg-item");
        builder.AddAttribute(185, "href", "/sports/teams");
        builder.OpenElement(186, "span");
        builder.AddAttribute(187, "class", "lg-item__icon");
        builder.AddAttribute(188, "aria-hidden", "true");
        builder.OpenComponent<Icon>(189);
        builder.AddComponentParameter(190, "Name", "heart");
        builder.AddComponentParameter(191, "Size", 19);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(192, "\n                    ");
        builder.AddMarkupContent(193, "<span class=\"lg-item__label\">Elegir equipos</span>\n                    ");
        builder.OpenElement(194, "span");
        builder.AddAttribute(195, "class", "lg-item__count");
        builder.AddContent(196, _favorites.Count);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(197, "\n        ");

        builder.OpenElement(198, "section");
        builder.AddAttribute(199, "class", "live-main");
        // There are three cases: the day has no matches at all, the filters leave none, or there
        // is content. The second case offers a reset to every sport.
        if (_matches.Count == 0)
        {
            builder.OpenComponent<EmptyState>(200);
            builder.AddComponentParameter(201, "Icon", "sports");
            builder.AddComponentParameter(202, "Title", "Sin partidos " + DayWord);
            builder.AddComponentParameter(203, "Message", EmptyMessage);
            builder.AddComponentParameter(204, "ActionText", "Actualizar agenda");
            builder.AddComponentParameter(205, "ActionIcon", "refresh");
            builder.AddComponentParameter(206, "OnAction", EventCallback.Factory.Create(this, RefreshAsync));
            builder.AddComponentParameter(207, "SecondaryText", "Elegir equipos");
            builder.AddComponentParameter(208, "SecondaryHref", "/sports/teams");
            builder.CloseComponent();
        }
        else if (_visible.Count == 0)
        {
            builder.OpenComponent<EmptyState>(209);
            builder.AddComponentParameter(210, "Icon", "sport-generic");
            builder.AddComponentParameter(211, "Title", "Sin partidos de ese deporte");
            builder.AddComponentParameter(212, "Message", "Prueba con otro filtro o mira toda la agenda del día.");
            builder.AddComponentParameter(213, "ActionText", "Ver todos");
            builder.AddComponentParameter(214, "ActionIcon", "grid");
            builder.AddComponentParameter(215, "OnAction", EventCallback.Factory.Create(this, () => SetSport("all")));
            builder.CloseComponent();
        }
        else
        {
            // Favorite-team rows come first. When none of the visible matches involve a favorite,
            // including when favorites exist but don't play, a hint to choose teams appears
            // instead.
            if (_teamRows.Count > 0)
            {
                foreach (var (name, items) in _teamRows)
                {
                    builder.OpenComponent<SportsMatchRow>(216);
                    builder.AddComponentParameter(217, "Title", "Tu equipo · " + name);
                    builder.AddComponentParameter(218, "Subtitle", $"{items.Count} partido{(items.Count == 1 ? string.Empty : "s")} {DayWord}");
                    // MatchesOf turns the row's MediaItems back into match models through _byId.
                    builder.AddComponentParameter(219, "Matches", MatchesOf(items));
                    builder.AddComponentParameter(220, "HrefOf", new Func<SportsMatchModel, string>(match => MatchHref(match.Id)));
                    builder.CloseComponent();
                }
            }
            else
            {
                builder.OpenElement(221, "section");
                builder.AddAttribute(222, "class", "sports-hint");
                builder.OpenElement(223, "span");
                builder.AddAttribute(224, "class", "sports-hint__icon");
                builder.OpenComponent<Icon>(225);
                builder.AddComponentParameter(226, "Name", "heart");
                builder.AddComponentParameter(227, "Size", 20);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(228, "\n                ");
                builder.AddMarkupContent(229, "<div><strong>Elige tus equipos</strong>\n                    <p>Marca tus equipos favoritos y sus partidos aparecerán primero, con sus escudos.</p></div>\n                ");
                builder.AddMarkupContent(230, "<a class=\"btn btn--ghost btn--sm\" href=\"/sports/teams\">Elegir equipos</a>");
                builder.CloseElement();
            }

            // Rows are built by Rebuild in their final order.
            foreach (var row in _rows)
            {
                builder.OpenComponent<SportsMatchRow>(231);
                builder.AddComponentParameter(232, "Title", row.Title);
                builder.AddComponentParameter(233, "Subtitle", row.Subtitle);
                builder.AddComponentParameter(234, "Matches", MatchesOf(row.Items));
                builder.AddComponentParameter(235, "HrefOf", new Func<SportsMatchModel, string>(match => MatchHref(match.Id)));
                builder.CloseComponent();
            }

            // The standings panel gets the current sport key, "all" included.
            builder.OpenComponent<SportsStandingsPanel>(236);
            builder.AddComponentParameter(237, "Sport", _sport);
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Any unknown key, including "all" and "generic", maps to the generic icon.
    /// </summary>
    private static string SportIcon(string key) => key switch
    {
        "soccer" => "sport-soccer",
        "basketball" => "sport-basketball",
        "americanFootball" => "sport-football",
        "baseball" => "sport-baseball",
        "hockey" => "sport-hockey",
        "tennis" => "sport-tennis",
        "golf" => "sport-golf",
        "racing" => "sport-racing",
        "boxing" => "sport-boxing",
        _ => "sport-generic"
    };

    /// <summary>
    /// A selected league takes priority. Otherwise the sport's label is looked up in _sportFilters.
    /// When no filter matches, FirstOrDefault returns a default tuple whose Label is null, so the
    /// pattern fails and "Deportes" is used.
    /// </summary>
    private string ScopeTitle =>
        _league != "all"
            ? _league
            : _sport == "all"
                ? "Todos los deportes"
                : _sportFilters.FirstOrDefault(filter => filter.Key == _sport).Label is { } label
                    ? label
                    : "Deportes";

    private static string SportEmoji(string key) => key switch
    {
        "soccer" => "⚽",
        "basketball" => "🏀",
        "americanFootball" => "🏈",
        "baseball" => "⚾",
        "hockey" => "🏒",
        "tennis" => "🎾",
        "golf" => "⛳",
        "racing" => "🏎\uFE0F",
        "boxing" => "🥊",
        _ => "🏅"
    };

    /// <summary>
    /// A blank league becomes "Otros" for the league list and the league filter. ByLeague labels
    /// the same matches "Otros deportes" in its row titles.
    /// </summary>
    private static string LeagueOf(SportsMatchModel match) =>
        string.IsNullOrWhiteSpace(match.League) ? "Otros" : match.League;

    /// <summary>Jornada mostrada. Conserva siempre la última correcta si una carga falla.</summary>
    private SportsMatchDay Current =>
        _days.TryGetValue(_day, out var day) ? day : new SportsMatchDay(_day, Array.Empty<SportsMatchModel>(), DateTimeOffset.Now, false);

    /// <summary>
    /// Any offset other than -1 or 1 reads as "hoy".
    /// </summary>
    private string DayWord => _day switch { -1 => "ayer", 1 => "mañana", _ => "hoy" };

    private string EmptyMessage => _day switch
    {
        -1 => "No hay resultados de ayer en las ligas que seguimos.",
        1 => "Aún no hay partidos de mañana en la agenda. Vuelve más tarde.",
        _ => "Hoy no hay partidos en la agenda. Mira mañana, elige tus equipos o vuelve a intentarlo más tarde."
    };

    /// <summary>
    /// Both tasks are fire-and-forget, and each one handles its own exceptions. The first render
    /// shows the skeleton because _loading starts true.
    /// </summary>
    protected override void OnInitialized()
    {
        _ = LoadAsync();
        _autoRefreshCts = new CancellationTokenSource();
        _ = AutoRefreshAsync(_autoRefreshCts.Token);
    }

    /// <summary>
    /// Every 30 seconds, this refetches only the active day on the renderer's context through
    /// InvokeAsync. Fetch errors are swallowed, so the loop keeps going and the current data stays
    /// on screen. Cancelling ct makes WaitForNextTickAsync throw OperationCanceledException, which
    /// the filtered catch absorbs to end the loop.
    /// </summary>
    private async Task AutoRefreshAsync(CancellationToken ct)
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
            while (await timer.WaitForNextTickAsync(ct))
            {
                await InvokeAsync(async () =>
                {
                    // A tick skips its work while the first load or a manual refresh is running,
                    // so the two fetches don't overlap.
                    if (_loading || _refreshing) return;
                    try
                    {
                        // The index _day is evaluated before the await, so the result is stored
                        // under the day it was requested for even if the user switches tabs
                        // mid-fetch. Rebuild then uses whatever day is current.
                        _days[_day] = await SportsFeed.GetMatchesAsync(_day, _cts.Token);
                        Rebuild();
                        StateHasChanged();
                    }
                    catch (Exception) { }
                });
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    /// <summary>
    /// Fetches the two days other than the active one in parallel. Task.WhenAll throws if either
    /// fetch fails, and then neither result is stored. The error is swallowed, so those tabs keep
    /// their old count or 0.
    /// </summary>
    private async Task LoadOtherDaysAsync()
    {
        try
        {
            var results = await Task.WhenAll(DayTabs
                .Where(tab => tab.Day != _day)
                .Select(tab => SportsFeed.GetMatchesAsync(tab.Day, _cts.Token)));
            foreach (var day in results)
                _days[day.Day] = day;
            // Rebuild and render run on the renderer's context, because this continuation is not
            // guaranteed to be on it.
            await InvokeAsync(() => { Rebuild(); StateHasChanged(); });
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Refetches all three days and the favorites in parallel. Days are stored only if every day
    /// fetch succeeds. Because favorites are awaited after that, a favorites failure still leaves
    /// the new days stored but skips Rebuild. Every failure propagates to RefreshAsync.
    /// </summary>
    private async Task LoadAllAsync()
    {
        var dayTasks = DayTabs.Select(tab => SportsFeed.GetMatchesAsync(tab.Day, _cts.Token)).ToArray();
        var favoritesTask = Favorites.GetAsync(_cts.Token);
        foreach (var day in await Task.WhenAll(dayTasks))
            _days[day.Day] = day;
        _favorites = await favoritesTask;
        Rebuild();
    }

    /// <summary>
    /// The favorites fetch starts before the day fetch so both run at once, and only the active day
    /// is awaited before the first real render. Any exception other than cancellation is stored in
    /// _error, which switches the page to the error panel.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            // El fallo es de la parrilla activa, no de los favoritos ni de las otras jornadas.
            var favoritesTask = Favorites.GetAsync(_cts.Token);
            _days[_day] = await SportsFeed.GetMatchesAsync(_day, _cts.Token);
            _favorites = await favoritesTask;
            Rebuild();
            _error = null;
            // The other two days load in the background without being awaited, so their tabs fill
            // in after the page appears.
            _ = LoadOtherDaysAsync();
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { _error = e.Message; }
        finally
        {
            // _loading clears on every outcome so the skeleton never stays. The render is skipped
            // once Dispose has cancelled _cts.
            _loading = false;
            if (!_cts.IsCancellationRequested)
                await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// The _refreshing guard drops clicks that arrive while a refresh runs. On success, the error
    /// state clears and a toast confirms. On failure, the old data stays and an error toast shows
    /// the exception message. Cancellation is not caught and passes to the caller. The callback
    /// that invoked this method re-renders the page afterwards.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (_refreshing) return;
        _refreshing = true;
        try
        {
            await LoadAllAsync();
            _error = null;
            Toasts.Success("Agenda deportiva actualizada.");
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Toasts.Error("No se pudo actualizar la agenda: " + e.Message);
        }
        finally { _refreshing = false; }
    }

    /// <summary>Cambia de jornada. Reinicia deporte y liga porque cada día trae una agenda propia.</summary>
    private Task SetDayAsync(int day)
    {
        // Choosing the current day does nothing. Any other day is rebuilt from the cache with no
        // fetch.
        if (_day == day) return Task.CompletedTask;
        _day = day;
        _sport = "all";
        _league = "all";
        Rebuild();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reselecting the current sport does nothing. A new sport clears the league and closes the
    /// panel.
    /// </summary>
    private void SetSport(string key)
    {
        if (_sport == key) return;
        _sport = key;
        _league = "all";
        _groupsOpen = false;
        Rebuild();
    }

    /// <summary>
    /// No equality check here, so choosing the same league rebuilds again and closes the panel.
    /// </summary>
    private void SetLeague(string name)
    {
        _league = name;
        _groupsOpen = false;
        Rebuild();
    }

    /// <summary>
    /// The order of the steps matters. Sport filters are counted before the chosen sport is checked
    /// against them, leagues come from the sport-filtered list before the chosen league is checked,
    /// and _visible is built only after both checks. For example, moving to a day with no tennis
    /// matches resets "tennis" to "all".
    /// </summary>
    private void Rebuild()
    {
        _now = DateTimeOffset.Now;
        _matches = Current.Matches;
        _byId.Clear();
        foreach (var match in _matches)
            _byId[match.Id] = match;

        // Renglones de la barra por deporte, en orden fijo, solo con agenda.
        _sportFilters = KindCatalog
            .Select(kind => (kind.Key, kind.Label, kind.Icon,
                Count: _matches.Count(item => KindOf(item) == kind.Key)))
            .Where(filter => filter.Count > 0)
            .ToList();
        // A sport with no matches on this day falls back to "all".
        if (_sport != "all" && _sportFilters.All(filter => filter.Key != _sport)) _sport = "all";

        var byKind = _matches.Where(item => _sport == "all" || KindOf(item) == _sport).ToList();

        // Leagues are sorted with the most matches first and ties alphabetical, ignoring case. For
        // example, C with 5, A with 3 and B with 3 give C, A, B.
        _leagues = byKind
            .GroupBy(LeagueOf)
            .Select(group => (Name: group.Key, Count: group.Count()))
            .OrderByDescending(entry => entry.Count)
            .ThenBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // A league that is missing after a day or sport change falls back to "all".
        if (_league != "all" && _leagues.All(entry => entry.Name != _league)) _league = "all";

        _visible = byKind
            .Where(item => _league == "all" || LeagueOf(item) == _league)
            .OrderBy(item => item.StartsAt)
            .ToList();

        // There are four buckets: live with a signal, "pre" with a signal, finished whatever its
        // signal, and unfinished without a signal. A live match without a signal goes to noSignal.
        // An unfinished match with a signal whose state is neither live nor "pre" lands in none of
        // the four lists.
        var live = _visible.Where(item => item.IsLive && item.HasSignal).ToList();
        var upcoming = _visible.Where(item => item.State == "pre" && item.HasSignal).ToList();
        var finished = _visible.Where(item => item.IsFinished).ToList();
        var noSignal = _visible.Where(item => !item.IsFinished && !item.HasSignal).ToList();
        // The ticker lists live matches with a signal, in start order.
        _ticker = live.Select(ToItem).ToList();
        _rows = new List<Row>();

        // Yesterday shows only finished matches, one row per league. Live, upcoming and no-signal
        // rows are not built for that day.
        if (_day == -1)
        {
            _rows.AddRange(ByLeague(finished));
        }
        else
        {
            // The live row appears only without a league filter. Live matches also reappear in the
            // agenda rows below.
            if (_league == "all")
                AddRow("En vivo ahora", "Marcadores en directo", live);
            // Hoy y mañana son agenda: jamás se separan por si ya empezaron, van mezclados por hora.
            var agenda = live.Concat(upcoming).ToList();
            // The agenda is a single row when a league is selected or when it spans only one
            // league. Otherwise it gets one row per league, for example two leagues give two rows.
            if (_league != "all" || ByLeague(agenda).Count() == 1)
                AddRow(_day == 0 ? "Partidos de hoy" : "Partidos de mañana", "Ordenados por hora de inicio", agenda);
            else
                _rows.AddRange(ByLeague(agenda));
            // AddRow skips empty lists, so days with no results or no unsignalled matches show no
            // such section.
            AddRow(_day == 0 ? "Resultados de hoy" : "Resultados", null, finished);
            AddRow("Sin señal en tus canales", "Puedes añadirlos al calendario", noSignal, "media-row--nosignal");
        }

        // Favorite names are normalized the same way as team names in Matches. Featured then picks
        // up to 6 visible matches, with favorites passed as a predicate, and each one is turned
        // into a banner item.
        var favoriteKeys = _favorites.Select(favorite => SportsTeamFavoritesService.Normalize(favorite.Name)).ToHashSet();
        _featured = SportsMatchBuilder
            .Featured(_visible, _now, item => favoriteKeys.Any(key => Matches(item, key)), 6)
            .Select(BannerItem)
            .ToList();
        // Builds one row per favorite that has at least one visible match, so these rows follow
        // the sport and league filters too. Favorites with no match are dropped.
        _teamRows = _favorites
            .Select(favorite =>
            {
                var key = SportsTeamFavoritesService.Normalize(favorite.Name);
                return (favorite.Name, Matches: (IReadOnlyList<MediaItem>)_visible
                    .Where(item => Matches(item, key))
                    .Select(ToItem)
                    .ToArray());
            })
            .Where(row => row.Matches.Count > 0)
            .ToList();
    }

    /// <summary>
    /// Adds a row only when its match list is non-empty, converting each match to a card item.
    /// </summary>
    private void AddRow(string title, string? subtitle, IReadOnlyList<SportsMatchModel> matches, string cssClass = "")
    {
        if (matches.Count > 0)
        {
            _rows.Add(new Row(title, subtitle, new MediaItem[0].Concat(matches.Select(ToItem))
                .ToList().AsReadOnly(), cssClass));
        }
    }

    /// <summary>
    /// Groups matches by league, with blank leagues titled "Otros deportes", and sorts the groups
    /// alphabetically under the current culture, ignoring case. The subtitle counts the group, for
    /// example "1 partido" or "3 partidos". The result is lazy, so each enumeration regroups the
    /// matches and converts them again.
    /// </summary>
    private IEnumerable<Row> ByLeague(IEnumerable<SportsMatchModel> matches) =>
        matches
            .GroupBy(item => string.IsNullOrWhiteSpace(item.League) ? "Otros deportes" : item.League)
            .OrderBy(group => group.Key, StringComparer.CurrentCultureIgnoreCase)
            .Select(group =>
            {
                var title = group.Key;
                var subtitle = $"{group.Count()} partido{(group.Count() == 1 ? string.Empty : "s")}";
                return new Row(title, subtitle, group.Select(ToItem).ToList().AsReadOnly());
            });

    /// <summary>
    /// Compares the normalized home or away team name with a key that must already be normalized. A
    /// blank team name never matches.
    /// </summary>
    private static bool Matches(SportsMatchModel match, string key) =>
        (!string.IsNullOrWhiteSpace(match.HomeTeam) && SportsTeamFavoritesService.Normalize(match.HomeTeam) == key) ||
        (!string.IsNullOrWhiteSpace(match.AwayTeam) && SportsTeamFavoritesService.Normalize(match.AwayTeam) == key);

    /// <summary>
    /// A blank kind becomes "generic", the last entry in KindCatalog.
    /// </summary>
    private static string KindOf(SportsMatchModel match) =>
        string.IsNullOrWhiteSpace(match.SportKind) ? "generic" : match.SportKind;

    /// <summary>
    /// The channel text depends on the channel count. Zero channels on an unfinished match give
    /// "Sin señal". Zero on a finished match give null, which is then left out of the subtitle. One
    /// channel gives its name, and three give "3 señales". The subtitle joins clock, league and
    /// channels with " · ", skipping blank parts.
    /// </summary>
    private MediaItem ToItem(SportsMatchModel match)
    {
        var eventInfo = SportsMatchBuilder.ToEventInfo(match);
        var schedule = TimeDisplay.Clock(match.StartsAt);
        var channels = match.Channels.Count switch
        {
            0 when !match.IsFinished => "Sin señal",
            0 => null,
            1 => match.Channels[0].ChannelName,
            var count => $"{count} señales"
        };
        return new MediaItem
        {
            Id = match.Id,
            Title = match.Title,
            Kind = ContentKind.Event,
            Subtitle = string.Join(" · ", new[] { schedule, match.League, channels }.Where(value => !string.IsNullOrWhiteSpace(value))),
            Description = match.League,
            Badge = SportsTiming.MatchLabel(match, _now),
            PosterUrl = SportsPoster.GeneratedDataUri(eventInfo),
            BackdropUrl = SportsPoster.GeneratedBackdropDataUri(eventInfo),
            CategoryName = match.League,
            Extra = new Dictionary<string, string?>
            {
                ["event"] = "true",
                ["sports"] = "true",
                ["live"] = match.IsLive ? "true" : "false",
                ["startsAt"] = match.StartsAt.ToString("O"),
                ["endsAt"] = match.EndsAt.ToString("O"),
                ["league"] = match.League,
                ["homeTeam"] = match.HomeTeam,
                ["awayTeam"] = match.AwayTeam,
                ["homeTeamLogo"] = match.HomeTeamLogo,
                ["awayTeamLogo"] = match.AwayTeamLogo,
                ["homeScore"] = match.HomeScore?.ToString(),
                ["awayScore"] = match.AwayScore?.ToString()
            }
        };
    }

    /// <summary>
    /// Reuses the card item through a with copy. The backdrop prefers the feed's own poster URL and
    /// falls back to the generated backdrop. Description is cleared, and Extra gets a new
    /// dictionary before the banner keys are added.
    /// </summary>
    private MediaItem BannerItem(SportsMatchModel match)
    {
        var eventInfo = SportsMatchBuilder.ToEventInfo(match);
        var item = ToItem(match) with
        {
            BackdropUrl = string.IsNullOrWhiteSpace(match.PosterUrl) ? SportsPoster.GeneratedBackdropDataUri(eventInfo) : match.PosterUrl,
            Description = null,
            Extra = new Dictionary<string, string?>(ToItem(match).Extra!)
        };
        // The kicker uppercases the league, or uses "DEPORTES" when it is blank.
        item.Extra["kicker"] = $"DESTACADO · {(string.IsNullOrWhiteSpace(match.League) ? "DEPORTES" : match.League.ToUpperInvariant())}";
        item.Extra["statusLabel"] = SportsTiming.MatchLabel(match, _now);
        // A finished match always offers its result. Otherwise 0 channels give "Ver ficha", 1
        // channel gives "Ver en vivo" only while live, and n channels give "Elegir canal (n)".
        item.Extra["actionLabel"] = match.Channels.Count switch
        {
            _ when match.IsFinished => "Ver resultado",
            0 => "Ver ficha",
            1 => match.IsLive ? "Ver en vivo" : "Ver ficha",
            var count => $"Elegir canal ({count})"
        };
        return item;
    }

    /// <summary>
    /// A row passed to SportsMatchRow. Class defaults to empty, and ByLeague rows keep that
    /// default.
    /// </summary>
    private sealed record Row(string Title, string? Subtitle, IReadOnlyList<MediaItem> Items, string Class = "");

    /// <summary>Destino que recuerda de qué día venimos para el botón "Volver a los deportes".</summary>
    private string MatchHref(MediaItem item) => MatchHref(item.Id);
    /// <summary>
    /// Uri.EscapeDataString keeps slashes or spaces inside one path segment, and the day goes in
    /// the query string. For example, id "a b" on day -1 gives "/sports/match/a%20b?day=-1".
    /// </summary>
    private string MatchHref(string id) => $"/sports/match/{Uri.EscapeDataString(id)}?day={_day}";

    /// <summary>
    /// Ids missing from _byId become null and are removed by OfType, and the remaining items keep
    /// their order.
    /// </summary>
    private IReadOnlyList<SportsMatchModel> MatchesOf(IReadOnlyList<MediaItem> items) =>
        items.Select(item => _byId.TryGetValue(item.Id, out var match) ? match : null).OfType<SportsMatchModel>().ToList();

    /// <summary>
    /// The first matching pattern wins: live with a signal, then finished, then no signal, then
    /// upcoming. A live match without a signal therefore gets the no-signal class, and an unknown
    /// id gets the plain "event-card".
    /// </summary>
    private string MatchClass(MediaItem item) => _byId.TryGetValue(item.Id, out var match) ? match switch
    {
        { IsLive: true, HasSignal: true } => "event-card event-card--live",
        { IsFinished: true } => "event-card event-card--final",
        { HasSignal: false } => "event-card event-card--nosignal",
        _ => "event-card event-card--upcoming"
    } : "event-card";

    /// <summary>
    /// Returns the share of the scheduled time that has elapsed, only for known live matches. For
    /// example, a start at 18:00, an end at 20:00 and now at 19:30 give 5400/7200 = 0.75. At 20:30
    /// the raw value is 1.25, which is clamped to 1. A zero or negative duration returns null. This
    /// uses the live clock, not _now.
    /// </summary>
    private double? ProgressFor(MediaItem item)
    {
        if (!_byId.TryGetValue(item.Id, out var match) || !match.IsLive) return null;
        var duration = (match.EndsAt - match.StartsAt).TotalSeconds;
        return duration <= 0 ? null : Math.Clamp((DateTimeOffset.Now - match.StartsAt).TotalSeconds / duration, 0, 1);
    }

    /// <summary>
    /// Cancelling _cts first stops feed calls in flight and makes LoadAsync skip its render.
    /// Cancelling the refresh token then ends the timer loop. _autoRefreshCts is set to null so a
    /// second Dispose skips it.
    /// </summary>
    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
        _autoRefreshCts?.Cancel();
        _autoRefreshCts?.Dispose();
        _autoRefreshCts = null;
    }
}
