/*
 * Renders one detail page for a movie, series, channel or episode, chosen by the route's kind and
 * id, and builds its markup by hand in BuildRenderTree. OnParametersSet starts LoadAsync without
 * awaiting it. The page first shows a placeholder item built from the query string, then replaces
 * it with catalog detail, favorite, feedback, history and watched-key data, and for series also
 * loads the seasons. Computed properties such as PlayHref, PlayLabel, WatchedTargets and
 * ResumeEpisode derive the play link, the resume point and the watched state from these fields on
 * every render. Click handlers save changes through the injected services, use _busy to block
 * overlapping saves and report the outcome as toasts.
 */
using SeltaRel.Core.Http;
using SeltaRel.Core.Models;
using SeltaRel.Core.Services;
using SeltaRel.Shared.Components;
using SeltaRel.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SeltaRel.Shared.Pages;

/// <summary>
/// Ficha unificada para películas y series. Para series lista las temporadas y episodios reales.
/// </summary>
[Route("/title/{Kind}/{Id}")]
public class ContentDetail : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Owns the cancellation for every service call this page makes. DisposeAsync cancels it, so
    /// loads and saves still in flight stop, and LoadAsync skips its final repaint.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// The item being shown. LoadAsync first sets it to a placeholder built from route and query
    /// values, then replaces it with the catalog's enriched item. Most render branches and computed
    /// properties return early or fall back when it is null.
    /// </summary>
    private MediaItem? _item;
    private SeltaRel.Core.Models.ContentDetail? _detail;
    /// <summary>
    /// Stays null for non-series kinds, or when LoadSeriesAsync swallowed a failure. In that case a
    /// series shows the empty-episodes state instead of a season list.
    /// </summary>
    private SeriesDetail? _series;
    /// <summary>
    /// History entry for the title itself. For movies it may come from a different version id that
    /// has the same work key, and PlayHref then plays that id.
    /// </summary>
    private WatchProgress? _titleProgress;
    /// <summary>
    /// Selected season tab. LoadAsync sets it to the resume episode's season, else the first
    /// season's number, else 1. CurrentSeason falls back to the first season when no season has
    /// this number.
    /// </summary>
    private int _seasonNumber;
    /// <summary>
    /// Set while a favorite, feedback or season-watched save runs. Those handlers return early when
    /// it is set, and the matching buttons render disabled.
    /// </summary>
    private bool _busy;
    private bool _favorite;
    /// <summary>
    /// Three-state rating: true is liked, false is disliked, and null means the workspace feedback
    /// holds no entry for this id.
    /// </summary>
    private bool? _liked;
    private string? _error;
    private string? _errorDetails;
    /// <summary>
    /// Set on each new load so OnAfterRenderAsync moves TV focus once, after the first render that
    /// has finished loading.
    /// </summary>
    private bool _tvFocusPending;
    /// <summary>
    /// Key of the last request started by OnParametersSet. It lets repeated parameter sets with the
    /// same values skip reloading.
    /// </summary>
    private string? _loadedKey;
    /// <summary>
    /// History entries for this series' episodes, keyed by episode id with case-insensitive lookup.
    /// ProgressForEpisode and ResumeEpisode read it.
    /// </summary>
    private IReadOnlyDictionary<string, WatchProgress> _progressByEpisode = new Dictionary<string, WatchProgress>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts true so the very first render shows the loading view rather than an empty page.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Watched keys from WatchedService. It is refreshed after every mark or unmark so IsWatched
    /// reflects the saved state.
    /// </summary>
    private IReadOnlySet<string> _watchedKeys = new HashSet<string>();

    [Inject] private SessionState Session { get; set; } = null!;
    [Inject] private ToastService Toasts { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private InteropService Interop { get; set; } = null!;
    [Inject] private SeltaRel.Core.Services.IShareService ShareService { get; set; } = null!;
    [Inject] private SeltaRel.Core.Services.IExternalLauncher Launcher { get; set; } = null!;
    [Inject] private WatchedService Watched { get; set; } = null!;
    [Inject] private WatchHistoryService History { get; set; } = null!;
    [Inject] private ProfileWorkspaceService Workspace { get; set; } = null!;
    [Inject] private FavoritesService Favorites { get; set; } = null!;
    [Inject] private CatalogService Catalog { get; set; } = null!;

    /// <summary>
    /// Route text for the content kind. ParseKind maps it case-insensitively, with Spanish aliases,
    /// and falls back to Movie when nothing matches.
    /// </summary>
    [Parameter] public string Kind { get; set; } = "movie";
    [Parameter] public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Query values carry the card data the user clicked, so the hero can render before the catalog
    /// answers.
    /// </summary>
    [SupplyParameterFromQuery(Name = "title")]
    public string? Title { get; set; }

    [SupplyParameterFromQuery(Name = "poster")]
    public string? Poster { get; set; }

    [SupplyParameterFromQuery(Name = "backdrop")]
    public string? Backdrop { get; set; }

    [SupplyParameterFromQuery(Name = "year")]
    public int? Year { get; set; }

    [SupplyParameterFromQuery(Name = "category")]
    public string? Category { get; set; }

    /// <summary>
    /// Season matching _seasonNumber, else the first season. It is null when no series is loaded or
    /// the series has no seasons.
    /// </summary>
    private SeasonInfo? CurrentSeason =>
        _series?.Seasons.FirstOrDefault(season => season.Number == _seasonNumber)
        ?? _series?.Seasons.FirstOrDefault();

    /// <summary>
    /// Calidades disponibles de la película (vacía si solo hay una versión). Permite
    /// elegir entre, por ejemplo, 1080p o 4K antes de reproducir.
    /// </summary>
    private IReadOnlyList<MovieVersion> Versions =>
        _item?.Kind == ContentKind.Movie
            ? MovieVersion.Parse(_detail?.Item ?? _item)
            : Array.Empty<MovieVersion>();

    /// <summary>
    /// The version already showing links to PlayHref, so it keeps the resume logic. Any other
    /// version links to this same page under that version's id. That changes the request key in
    /// OnParametersSet and triggers a full reload.
    /// </summary>
    private string VersionHref(MovieVersion version)
    {
        if (version.Current)
        {
            return PlayHref;
        }

        return $"/title/{Kind}/{Uri.EscapeDataString(version.Id)}?title={Uri.EscapeDataString(_item?.Title ?? string.Empty)}";
    }
    /// <summary>
    /// Text of the primary button. It is chosen in the same order PlayHref uses to pick its target,
    /// so label and link agree.
    /// </summary>
    private string PlayLabel
    {
        get
        {
            if (_item?.Kind == ContentKind.Channel)
            {
                return "Ver en vivo";
            }

            // Series: no resume point gives "Reproducir" when there are no episodes, else "Ver
            // primer episodio". A resume episode with both numbers gives, for example, season 2
            // and episode 3 as "Continuar T2:E3".
            if (_item?.Kind == ContentKind.Series && _series is not null)
            {
                var resume = ResumeEpisode();
                return resume is null
                    ? _series.AllEpisodes.Count() == 0 ? "Reproducir" : "Ver primer episodio"
                    : resume.SeasonNumber is { } season && resume.EpisodeNumber is { } episode
                        ? $"Continuar T{season}:E{episode}"
                        : "Continuar viendo";
            }

            // Movies and other kinds show the truncated percent. Progress 0.456 becomes (int)45.6
            // = 45, shown as "Continuar · 45%".
            return _titleProgress is not null && ContinueWatching.IsResumable(_titleProgress)
                ? $"Continuar · {(int)(_titleProgress.Progress * 100)}%"
                : "Reproducir";
        }
    }
    /// <summary>
    /// Target of the primary play button. A null item sends the user home, channels use the live
    /// route, and series go to the resume episode or the first episode.
    /// </summary>
    private string PlayHref
    {
        get
        {
            if (_item is null)
            {
                return "/home";
            }

            // For a movie with resumable progress, this plays the id recorded in history. That id
            // can be another version found by work key, so playback resumes where it was left. All
            // other cases use the item's own id.
            var playId = Uri.EscapeDataString(_item.Kind == ContentKind.Movie && _titleProgress is not null && ContinueWatching.IsResumable(_titleProgress)
                ? _titleProgress.Id
                : _item.Id);
            if (_item.Kind == ContentKind.Channel)
            {
                return $"/watch/live/{playId}?name={Uri.EscapeDataString(_item.Title)}&logo={Uri.EscapeDataString(_item.PosterUrl ?? string.Empty)}&backdrop={Uri.EscapeDataString(_item.BackdropUrl ?? string.Empty)}&category={Uri.EscapeDataString(_item.CategoryName ?? string.Empty)}";
            }

            // A series with no episodes at all falls through to the generic title route below.
            if (_item.Kind == ContentKind.Series && _series is not null)
            {
                var resume = ResumeEpisode() ?? _series.AllEpisodes.FirstOrDefault();
                if (resume is not null)
                {
                    return EpisodeHref(resume);
                }
            }

            return $"/watch/title/{playId}?kind={_item.Kind}&title={Uri.EscapeDataString(_item.Title)}&poster={Uri.EscapeDataString(_item.PosterUrl ?? string.Empty)}&backdrop={Uri.EscapeDataString(_item.BackdropUrl ?? string.Empty)}";
        }
    }

    /// <summary>
    /// Sequence numbers passed to the builder are fixed literals per source position, as Blazor's
    /// diffing expects. The same numbers repeat on each loop iteration, and gaps between them are
    /// harmless.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddContent(2, (_item?.Title ?? "Detalle") + " · RaltaTec")));
        builder.CloseComponent();

        // Loading view first, then the full error panel only when no item exists. With an item
        // present, errors show inline further down.
        if (_loading)
        {
            builder.OpenComponent<LoadingView>(3);
            builder.AddComponentParameter(4, "Variant", "page");
            builder.AddComponentParameter(5, "Message", "Cargando ficha…");
            builder.AddComponentParameter(6, "Rows", 2);
            builder.AddComponentParameter(7, "ShowSkeleton", false);
            builder.CloseComponent();
            return;
        }

        // LoadAsync assigns a placeholder item before any call can fail, so this panel appears
        // only if the catalog detail itself supplied a null item.
        if (_error is not null && _item is null)
        {
            builder.OpenComponent<ErrorPanel>(8);
            builder.AddComponentParameter(9, "Title", "No pudimos abrir el contenido");
            builder.AddComponentParameter(10, "Message", _error);
            builder.AddComponentParameter(11, "Details", _errorDetails);
            builder.AddComponentParameter(12, "OnRetry", EventCallback.Factory.Create(this, ForceReloadAsync));
            builder.AddComponentParameter(13, "SecondaryText", "Volver al inicio");
            builder.AddComponentParameter(14, "SecondaryHref", "/home");
            builder.CloseComponent();
            return;
        }

        if (_item is null)
        {
            return;
        }

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "detail");

        builder.OpenElement(17, "section");
        builder.AddAttribute(18, "class", "detail-hero");

        builder.OpenComponent<CachedImage>(19);
        // Uses the poster as the hero background when the backdrop is blank.
        builder.AddComponentParameter(20, "Src", string.IsNullOrWhiteSpace(_item.BackdropUrl) ? _item.PosterUrl : _item.BackdropUrl);
        builder.AddComponentParameter(21, "Alt", _item.Title);
        builder.AddComponentParameter(22, "FallbackText", _item.Initial);
        builder.AddComponentParameter(23, "Class", "detail-hero__backdrop");
        builder.AddComponentParameter(24, "Loading", "eager");
        builder.CloseComponent();

        builder.OpenComponent<TrailerPreview>(26);
        builder.AddComponentParameter(27, "Url", _detail?.TrailerUrl);
        builder.CloseComponent();

        builder.AddMarkupContent(28, "<div class=\"detail-hero__scrim\"></div>");

        builder.OpenElement(29, "button");
        builder.AddAttribute(30, "class", "detail-back");
        builder.AddAttribute(31, "type", "button");
        builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        builder.OpenComponent<Icon>(33);
        builder.AddComponentParameter(34, "Name", "arrow-left");
        builder.AddComponentParameter(35, "Size", 20);
        builder.CloseComponent();
        builder.AddContent(36, "Volver");
        builder.CloseElement();

        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "detail-hero__body");

        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "detail-poster");
        builder.OpenComponent<CachedImage>(42);
        builder.AddComponentParameter(43, "Src", _item.PosterUrl);
        builder.AddComponentParameter(44, "Width", 500);
        builder.AddComponentParameter(45, "Alt", _item.Title);
        builder.AddComponentParameter(46, "FallbackText", _item.Initial);
        builder.AddComponentParameter(47, "Class", "detail-poster__image");
        builder.AddComponentParameter(48, "Loading", "eager");
        builder.CloseComponent();
        if (!string.IsNullOrWhiteSpace(_item.Badge))
        {
            builder.OpenElement(49, "span");
            builder.AddAttribute(50, "class", "badge badge--accent detail-poster__badge");
            builder.AddContent(51, _item.Badge);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "detail-copy");

        builder.OpenElement(55, "span");
        builder.AddAttribute(56, "class", "eyebrow");
        builder.AddContent(57, _item.Kind.DisplayName());
        if (!string.IsNullOrWhiteSpace(_item.CategoryName))
        {
            builder.AddContent(58, " · ");
            builder.AddContent(59, _item.CategoryName);
        }
        builder.CloseElement();

        builder.OpenElement(61, "h1");
        builder.AddAttribute(62, "class", "detail-title");
        builder.AddContent(63, _item.Title);
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(_detail?.Tagline))
        {
            builder.OpenElement(64, "p");
            builder.AddAttribute(65, "class", "detail-tagline");
            builder.AddContent(66, _detail.Tagline);
            builder.CloseElement();
        }

        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "class", "detail-meta");
        // Pattern "is > 0" hides both a null year and zero or negative years.
        if (_item.Year is > 0)
        {
            builder.OpenElement(69, "span");
            builder.AddAttribute(70, "class", "chip");
            builder.AddContent(71, _item.Year);
            builder.CloseElement();
        }
        if (!string.IsNullOrWhiteSpace(_item.Duration))
        {
            builder.OpenElement(72, "span");
            builder.AddAttribute(73, "class", "chip");
            builder.OpenComponent<Icon>(74);
            builder.AddComponentParameter(75, "Name", "clock");
            builder.AddComponentParameter(76, "Size", 14);
            builder.CloseComponent();
            builder.AddContent(78, _item.Duration);
            builder.CloseElement();
        }
        if (_item.RatingLabel is { } rating)
        {
            builder.OpenElement(79, "span");
            builder.AddAttribute(80, "class", "chip chip--rating");
            builder.AddContent(81, rating);
            builder.CloseElement();
        }
        if (!string.IsNullOrWhiteSpace(_item.ChannelNumber))
        {
            builder.OpenElement(82, "span");
            builder.AddAttribute(83, "class", "chip");
            builder.AddContent(84, "Canal ");
            builder.AddContent(85, _item.ChannelNumber);
            builder.CloseElement();
        }
        if (_item.Kind == ContentKind.Series && _series is not null)
        {
            builder.OpenElement(86, "span");
            builder.AddAttribute(87, "class", "chip");
            builder.AddContent(88, _series.Seasons.Count);
            builder.AddContent(89, " temporadas · ");
            builder.AddContent(90, _series.AllEpisodes.Count());
            builder.AddContent(91, " episodios");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(93, "p");
        builder.AddAttribute(94, "class", "detail-description");
        builder.AddContent(95, _item.Description);
        builder.CloseElement();

        // A selector only appears with two or more versions; a single version needs no choice.
        if (Versions.Count > 1)
        {
            builder.OpenElement(96, "div");
            builder.AddAttribute(97, "class", "detail-versions");
            builder.AddAttribute(98, "role", "group");
            builder.AddAttribute(99, "aria-label", "Calidad y audio");
            builder.AddMarkupContent(100, "<span class=\"detail-versions__title\">Calidad y audio</span>");
            foreach (var version in Versions)
            {
                builder.OpenElement(101, "a");
                builder.AddAttribute(102, "class", "filter-chip " + (version.Current ? "is-active" : string.Empty));
                builder.AddAttribute(103, "href", VersionHref(version));
                builder.AddContent(104, version.Label);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(105, "div");
        builder.AddAttribute(106, "class", "detail-actions");

        builder.OpenElement(107, "a");
        builder.AddAttribute(108, "class", "btn btn--primary btn--lg");
        builder.AddAttribute(109, "href", PlayHref);
        // Marks the play link as the TV focus target that OnAfterRenderAsync moves focus to.
        builder.AddAttribute(110, "data-tv-autofocus", "true");
        builder.OpenComponent<Icon>(111);
        builder.AddComponentParameter(112, "Name", "play");
        builder.AddComponentParameter(113, "Size", 20);
        builder.CloseComponent();
        builder.AddContent(115, PlayLabel);
        builder.CloseElement();

        builder.OpenElement(117, "button");
        builder.AddAttribute(118, "class", "btn btn--ghost " + (_favorite ? "is-active" : string.Empty));
        builder.AddAttribute(119, "type", "button");
        builder.AddAttribute(120, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleFavoriteAsync));
        builder.AddAttribute(121, "disabled", _busy);
        builder.OpenComponent<Icon>(122);
        builder.AddComponentParameter(123, "Name", "heart");
        builder.AddComponentParameter(124, "Size", 18);
        builder.CloseComponent();
        builder.AddContent(126, _favorite ? "En mi lista" : "Mi lista");
        builder.CloseElement();

        // Hidden when there is nothing to mark, for example a series whose current season is
        // missing or empty.
        if (WatchedTargets.Count > 0)
        {
            builder.OpenElement(127, "button");
            builder.AddAttribute(128, "class", "btn btn--ghost " + (AllWatched ? "is-active" : string.Empty));
            builder.AddAttribute(129, "type", "button");
            builder.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleWatchedAsync));
            builder.AddAttribute(131, "disabled", _busy);
            builder.AddAttribute(132, "title", _item?.Kind == ContentKind.Series
                ? "Marca todos los episodios de la temporada que ves"
                : "Marca esta película como vista");
            builder.OpenComponent<Icon>(133);
            builder.AddComponentParameter(134, "Name", "check");
            builder.AddComponentParameter(135, "Size", 18);
            builder.CloseComponent();
            builder.AddContent(137, WatchedLabel);
            builder.CloseElement();
        }

        builder.OpenElement(138, "button");
        builder.AddAttribute(139, "class", "btn btn--ghost " + (_liked == true ? "is-active" : string.Empty));
        builder.AddAttribute(140, "type", "button");
        builder.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetFeedbackAsync(true)));
        builder.AddAttribute(142, "disabled", _busy);
        builder.AddAttribute(143, "title", "Me gusta");
        builder.OpenComponent<Icon>(144);
        builder.AddComponentParameter(145, "Name", "like");
        builder.AddComponentParameter(146, "Size", 18);
        builder.CloseComponent();
        builder.AddContent(147, "Me gusta");
        builder.CloseElement();

        builder.OpenElement(149, "button");
        builder.AddAttribute(150, "class", "btn btn--ghost " + (_liked == false ? "is-active" : string.Empty));
        builder.AddAttribute(151, "type", "button");
        builder.AddAttribute(152, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetFeedbackAsync(false)));
        builder.AddAttribute(153, "disabled", _busy);
        builder.AddAttribute(154, "title", "No recomendar (oculta títulos parecidos)");
        builder.OpenComponent<Icon>(155);
        builder.AddComponentParameter(156, "Name", "dislike");
        builder.AddComponentParameter(157, "Size", 18);
        builder.CloseComponent();
        builder.AddContent(158, "No recomendar");
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(_detail?.TrailerUrl))
        {
            builder.OpenElement(159, "button");
            builder.AddAttribute(160, "class", "btn btn--ghost");
            builder.AddAttribute(161, "type", "button");
            builder.AddAttribute(162, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenTrailerAsync));
            builder.OpenComponent<Icon>(163);
            builder.AddComponentParameter(164, "Name", "external");
            builder.AddComponentParameter(165, "Size", 18);
            builder.CloseComponent();
            builder.AddContent(166, "Tráiler");
            builder.CloseElement();
        }

        builder.OpenElement(167, "button");
        builder.AddAttribute(168, "class", "btn btn--subtle");
        builder.AddAttribute(169, "type", "button");
        builder.AddAttribute(170, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShareAsync));
        builder.OpenComponent<Icon>(171);
        builder.AddComponentParameter(172, "Name", "copy");
        builder.AddComponentParameter(173, "Size", 18);
        builder.CloseComponent();
        builder.AddContent(174, "Compartir");
        builder.CloseElement();

        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(_item.Subtitle))
        {
            builder.OpenElement(175, "p");
            builder.AddAttribute(176, "class", "detail-subtitle");
            builder.AddContent(177, _item.Subtitle);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        if (_error is not null)
        {
            builder.OpenElement(178, "div");
            builder.AddAttribute(179, "class", "inline-message inline-message--error");
            builder.OpenComponent<Icon>(180);
            builder.AddComponentParameter(181, "Name", "alert");
            builder.AddComponentParameter(182, "Size", 18);
            builder.CloseComponent();
            builder.OpenElement(184, "span");
            builder.AddContent(185, "Algunos datos no se pudieron actualizar: ");
            builder.AddContent(186, _error);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(187, "section");
        builder.AddAttribute(188, "class", "detail-info");
        if (!string.IsNullOrWhiteSpace(_detail?.Genres))
        {
            builder.OpenElement(189, "div");
            builder.AddAttribute(190, "class", "detail-info__item");
            builder.AddMarkupContent(191, "<span>Géneros</span>");
            builder.OpenElement(192, "strong");
            builder.AddContent(193, _detail.Genres);
            builder.CloseElement();
            builder.CloseElement();
        }
        if (!string.IsNullOrWhiteSpace(_detail?.Director))
        {
            builder.OpenElement(194, "div");
            builder.AddAttribute(195, "class", "detail-info__item");
            builder.AddMarkupContent(196, "<span>Dirección</span>");
            builder.OpenElement(197, "strong");
            builder.AddContent(198, _detail.Director);
            builder.CloseElement();
            builder.CloseElement();
        }
        if (!string.IsNullOrWhiteSpace(_detail?.Cast))
        {
            builder.OpenElement(199, "div");
            builder.AddAttribute(200, "class", "detail-info__item");
            builder.AddMarkupContent(201, "<span>Reparto</span>");
            builder.OpenElement(202, "strong");
            builder.AddContent(203, _detail.Cast);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.AddMarkupContent(204, "<div class=\"detail-info__item\"><span>Formato</span><strong>HLS · ABR</strong></div>");
        builder.CloseElement();

        // A series with no loaded seasons falls to the EmptyState branch below; movies and
        // channels show neither.
        if (_series is not null && _series.Seasons.Count > 0)
        {
            builder.OpenElement(205, "section");
            builder.AddAttribute(206, "class", "episodes");

            builder.OpenComponent<SectionHeading>(207);
            builder.AddComponentParameter(208, "Title", "Episodios");
            builder.AddComponentParameter(209, "Subtitle", $"{_series.Seasons.Count} temporadas · {_series.AllEpisodes.Count()} episodios");
            builder.CloseComponent();

            builder.OpenElement(211, "div");
            builder.AddAttribute(212, "class", "filter-chips filter-chips--compact");
            builder.AddAttribute(213, "role", "group");
            builder.AddAttribute(214, "aria-label", "Temporadas");
            foreach (var season in _series.Seasons)
            {
                // Copies the season number into a local so each chip's click lambda keeps its own
                // value and not the loop's last one.
                var number = season.Number;
                builder.OpenElement(215, "button");
                builder.AddAttribute(216, "type", "button");
                builder.AddAttribute(217, "class", "filter-chip " + (_seasonNumber == number ? "is-active" : string.Empty));
                builder.AddAttribute(218, "aria-pressed", _seasonNumber == number ? "true" : "false");
                // Only changes the selected tab. The EventCallback re-renders the page afterwards,
                // and the episode list and the season-watched button follow CurrentSeason.
                builder.AddAttribute(219, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _seasonNumber = number; }));
                builder.AddContent(220, season.Title);
                builder.OpenElement(222, "span");
                builder.AddAttribute(223, "class", "filter-chip__count");
                builder.AddContent(224, season.Episodes.Count);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(226, "div");
            builder.AddAttribute(227, "class", "episode-list");
            // An unknown selected season falls back through CurrentSeason, and an empty list
            // renders no rows.
            foreach (var episode in CurrentSeason?.Episodes ?? Array.Empty<MediaItem>())
            {
                var progress = ProgressForEpisode(episode);

                builder.OpenElement(228, "a");
                builder.AddAttribute(229, "class", "episode-row");
                builder.AddAttribute(230, "href", EpisodeHref(episode));

                builder.OpenElement(231, "span");
                builder.AddAttribute(232, "class", "episode-row__number");
                // Format "00" pads single digits, so episode 3 shows "03"; a missing number shows
                // a dash.
                builder.AddContent(233, episode.EpisodeNumber?.ToString("00") ?? "—");
                builder.CloseElement();

                builder.OpenElement(235, "span");
                builder.AddAttribute(236, "class", "episode-row__thumb");
                builder.OpenComponent<CachedImage>(237);
                builder.AddComponentParameter(238, "Src", episode.PosterUrl ?? _item.BackdropUrl);
                builder.AddComponentParameter(239, "Width", 342);
                builder.AddComponentParameter(240, "Alt", episode.Title);
                builder.AddComponentParameter(241, "FallbackText", episode.EpisodeNumber?.ToString());
                builder.AddComponentParameter(242, "Class", "episode-row__thumb-image");
                builder.CloseComponent();
                builder.OpenElement(244, "span");
                builder.AddAttribute(245, "class", "episode-row__play");
                builder.OpenComponent<Icon>(246);
                builder.AddComponentParameter(247, "Name", "play");
                builder.AddComponentParameter(248, "Size", 18);
                builder.CloseComponent();
                builder.CloseElement();
                if (progress is { } barValue)
                {
                    builder.OpenElement(249, "span");
                    builder.AddAttribute(250, "class", "episode-row__progress");
                    builder.OpenElement(251, "span");
                    // Clamps the value to 0..1 and formats it with invariant culture so the CSS
                    // always uses a dot decimal. Progress 0.456 becomes "width:45.6%", and 1.3
                    // becomes "width:100%".
                    builder.AddAttribute(252, "style", FormattableString.Invariant($"width:{Math.Clamp(barValue, 0d, 1d) * 100d:0.#}%"));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(254, "span");
                builder.AddAttribute(255, "class", "episode-row__body");
                builder.OpenElement(256, "span");
                builder.AddAttribute(257, "class", "episode-row__title");
                builder.AddContent(258, episode.Title);
                builder.CloseElement();
                builder.OpenElement(260, "span");
                builder.AddAttribute(261, "class", "episode-row__description");
                builder.AddContent(262, episode.Description);
                builder.CloseElement();
                builder.OpenElement(264, "span");
                builder.AddAttribute(265, "class", "episode-row__meta");
                if (!string.IsNullOrWhiteSpace(episode.Duration))
                {
                    builder.OpenElement(266, "span");
                    builder.AddContent(267, episode.Duration);
                    builder.CloseElement();
                }
                if (progress is { } watchedValue)
                {
                    builder.OpenElement(268, "span");
                    builder.AddAttribute(269, "class", "episode-row__watched");
                    // Unlike the bar, this text is not clamped; 0.456 prints "45% visto".
                    builder.AddContent(270, $"{(int)(watchedValue * 100d)}% visto");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(272, "span");
                builder.AddAttribute(273, "class", "episode-row__action");
                builder.OpenElement(274, "span");
                // The watched toggle sits inside the episode link. It is a span with role button
                // and tabindex, which keeps it focusable without nesting a real button in the
                // anchor.
                builder.AddAttribute(275, "class", "episode-row__seen " + (IsWatched(episode) ? "is-on" : string.Empty));
                builder.AddAttribute(276, "role", "button");
                builder.AddAttribute(277, "tabindex", "0");
                builder.AddAttribute(278, "title", IsWatched(episode) ? "Quitar de vistos" : "Marcar como visto");
                builder.AddAttribute(279, "aria-label", IsWatched(episode) ? "Quitar de vistos" : "Marcar como visto");
                builder.AddAttribute(280, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleEpisodeWatchedAsync(episode)));
                // Preventing the default action and stopping propagation keeps a click on the
                // check from also following the surrounding episode link.
                builder.AddEventPreventDefaultAttribute(281, "onclick", true);
                builder.AddEventStopPropagationAttribute(282, "onclick", true);
                builder.OpenComponent<Icon>(283);
                builder.AddComponentParameter(284, "Name", "check");
                builder.AddComponentParameter(285, "Size", 18);
                builder.CloseComponent();
                builder.CloseElement();
                builder.OpenComponent<Icon>(287);
                builder.AddComponentParameter(288, "Name", "chevron-right");
                builder.AddComponentParameter(289, "Size", 20);
                builder.CloseComponent();
                builder.CloseElement();

                builder.CloseElement();

                // Version chips render after the row's anchor, outside it, and only when the
                // episode has more than one version. Each chip links straight to playback of that
                // version id.
                var episodeVersions = EpisodeVersions(episode);
                if (episodeVersions is not null && episodeVersions.Count > 1)
                {
                    builder.OpenElement(290, "div");
                    builder.AddAttribute(291, "class", "episode-versions-row");
                    builder.AddAttribute(292, "role", "group");
                    builder.AddAttribute(293, "aria-label", "Calidad y audio");
                    foreach (var version in episodeVersions)
                    {
                        builder.OpenElement(294, "a");
                        builder.AddAttribute(295, "class", "filter-chip " + (version.Current ? "is-active" : string.Empty));
                        builder.AddAttribute(296, "href", EpisodeHref(episode, version.Id));
                        builder.AddContent(297, version.Label);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
            }
            builder.CloseElement();

            builder.CloseElement();
        }
        else if (_item.Kind == ContentKind.Series)
        {
            builder.OpenComponent<EmptyState>(298);
            builder.AddComponentParameter(299, "Icon", "series");
            builder.AddComponentParameter(300, "Title", "Episodios no disponibles");
            builder.AddComponentParameter(301, "Message", "El proveedor no ha publicado episodios para esta serie. Vuelve a intentarlo más tarde.");
            builder.AddComponentParameter(302, "ActionText", "Volver al inicio");
            builder.AddComponentParameter(303, "ActionIcon", "home");
            builder.AddComponentParameter(304, "ActionHref", "/home");
            builder.CloseComponent();
        }

        // The null-conditional makes the comparison false when no detail is loaded, so the row is
        // skipped.
        if (_detail?.RelatedItems.Count > 0)
        {
            builder.OpenComponent<MediaRow>(305);
            builder.AddComponentParameter(306, "Title", "También te puede gustar");
            builder.AddComponentParameter(307, "Subtitle", "Basado en lo que estás viendo");
            builder.AddComponentParameter(308, "Items", _detail.RelatedItems);
            builder.CloseComponent();
        }

        builder.CloseElement();
    }


    protected override void OnParametersSet()
    {
        // Backdrop and Category are not part of the key, so a change to only those query values
        // reuses what is loaded. The "_item is not null" test still reloads when an earlier load
        // produced no item.
        var requestKey = $"{Kind}|{Id}|{Title}|{Poster}|{Year}";
        // Evita volver a pedir si el ítem ya está en pantalla.
        if (string.Equals(_loadedKey, requestKey, StringComparison.Ordinal) && _item is not null)
        {
            return;
        }

        _loadedKey = requestKey;
        _tvFocusPending = true;
        _loading = true;
        // Not awaited, so the framework renders the loading state right away. LoadAsync repaints
        // itself when it finishes.
        _ = LoadAsync();
    }

    // En TV la ficha arranca sin foco (el primer botón es "Volver"). Tras cargar,
    // lo coloca en la acción principal.
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Waits for a render that has finished loading and has an item. Clearing the flag before
        // the interop call means focus moves only once per load.
        if (!_tvFocusPending || _loading || _item is null)
        {
            return;
        }

        _tvFocusPending = false;
        await Interop.FocusTvContentAsync();
    }

    /// <summary>
    /// Works through the calls in a fixed order, and later steps rely on earlier ones. The detail
    /// replaces _item before the movie fallback runs. The series loads before the per-episode
    /// history is grouped, and that grouping comes before the season choice that needs
    /// ResumeEpisode. If a step throws, the steps after it are skipped and the page keeps whatever
    /// was already assigned.
    /// </summary>
    private async Task LoadAsync()
    {
        _loading = true;
        _error = null;
        _errorDetails = null;

        var kind = ParseKind(Kind);
        // Placeholder from route and query values so the hero can render with title and images
        // while details load. A blank title becomes "Contenido".
        _item = new MediaItem
        {
            Id = Id,
            Title = string.IsNullOrWhiteSpace(Title) ? "Contenido" : Title,
            Kind = kind,
            PosterUrl = EmptyToNull(Poster),
            BackdropUrl = EmptyToNull(Backdrop),
            Year = Year,
            CategoryName = EmptyToNull(Category)
        };

        try
        {
            // Ejecutamos en paralelo las llamadas independientes. El detalle parte de
            // los datos ya cargados de la tarjeta y solo enriquece la información.
            var detailTask = Catalog.GetDetailAsync(_item, _cts.Token);
            var favoriteTask = Favorites.IsFavoriteAsync(Id, _cts.Token);
            var titleProgressTask = History.GetAsync(Id, _cts.Token);

            // Detail, favorite and title-progress calls were all started above, so they overlap.
            // Feedback, watched keys and history are awaited one after another.
            _detail = await detailTask;
            _item = _detail.Item;
            _favorite = await favoriteTask;
            var feedback = await Workspace.GetFeedbackAsync(_cts.Token);
            // Feedback is a map from content id to liked; a missing id leaves the rating unset.
            _liked = feedback.TryGetValue(Id, out var isLiked) ? isLiked : null;
            _titleProgress = await titleProgressTask;
            _watchedKeys = await Watched.GetKeysAsync(_cts.Token);

            // When no progress exists under this exact id, this searches all history for a movie
            // with the same work key. A version of the same film played under another id still
            // supplies the resume point.
            if (_titleProgress is null && _item?.Kind == ContentKind.Movie)
            {
                var workKey = ContinueWatching.WorkKey(_item);
                var history = await History.GetAllAsync(_cts.Token);
                _titleProgress = history.FirstOrDefault(entry =>
                    entry.KindValue == ContentKind.Movie
                    && string.Equals(ContinueWatching.WorkKey(entry), workKey, StringComparison.OrdinalIgnoreCase));
            }

            if (kind == ContentKind.Series)
            {
                await LoadSeriesAsync();
            }

            // Progreso por episodio aparte de la ficha principal para no mezclar
            // una película, un canal o otra serie con el mismo identificador.
            if (_item is not null)
            {
                var history = await History.GetAllAsync(_cts.Token);
                // Keeps only episode entries whose SeriesId matches this item, case-insensitively.
                // Duplicate episode ids keep the first entry in the order history returns.
                _progressByEpisode = history
                    .Where(entry => entry.KindValue == ContentKind.Episode
                        && string.Equals(entry.SeriesId, _item.Id, StringComparison.OrdinalIgnoreCase))
                    .GroupBy(entry => entry.Id, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

                if (_series is not null)
                {
                    var resume = ResumeEpisode();
                    // The starting tab is the resume episode's season, else the first season, else
                    // 1.
                    _seasonNumber = resume?.SeasonNumber
                        ?? _series.Seasons.FirstOrDefault()?.Number
                        ?? 1;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Only SeltaRelApiException carries a message meant for viewers. Any other exception
            // gets a generic text, and its raw message goes to the details.
            _error = exception is SeltaRelApiException api
                ? api.UserMessage
                : "No se pudieron cargar todos los datos del contenido.";
            // Raw exception text goes to the error panel's Details, or is kept unused when the
            // inline message is shown.
            _errorDetails = exception.Message;
        }
        finally
        {
            // Runs on success, failure and cancellation, so the loading view never stays up.
            _loading = false;

            // Repinta en el hilo de render al terminar la carga.
            if (!_cts.IsCancellationRequested)
            {
                // InvokeAsync puts the repaint on the renderer's dispatcher. The un-awaited load
                // would otherwise never trigger one.
                await InvokeAsync(StateHasChanged);
            }
        }
    }

    /// <summary>
    /// Any failure other than cancellation leaves _series null, and the page then shows the
    /// empty-episodes state. Cancellation propagates to LoadAsync, which swallows it.
    /// </summary>
    private async Task LoadSeriesAsync()
    {
        try
        {
            _series = await Catalog.GetSeriesDetailAsync(Id, _cts.Token);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Sin episodios la ficha se muestra igualmente.
        }
    }

    /// <summary>
    /// Finds the episode to resume. It first takes the most recently updated per-episode history
    /// entry, then falls back to the season and episode numbers stored in the title's own progress.
    /// It returns null when neither matches an episode of the loaded series.
    /// </summary>
    private MediaItem? ResumeEpisode()
    {
        if (_series is null)
        {
            return null;
        }

        // Prioriza el episodio visto más recientemente; si el registro quedó viejo
        // o sin episodio emparejado, usa el progreso propio de serie/película.
        var latest = _progressByEpisode.Values.OrderByDescending(entry => entry.UpdatedAt).FirstOrDefault();
        if (latest is not null)
        {
            // Matches by episode id first, then by stable key. A stable key lets history written
            // under one server's id find the same season and episode from another.
            var matched = _series.AllEpisodes.FirstOrDefault(episode =>
                episode.Id.Equals(latest.Id, StringComparison.OrdinalIgnoreCase))
                ?? _series.AllEpisodes.FirstOrDefault(episode =>
                    StableKeyOf(episode).Equals(StableKeyOf(latest), StringComparison.OrdinalIgnoreCase));
            if (matched is not null)
            {
                // A stable-key match is returned as a copy carrying the history id (record
                // "with"), so playback reuses the id that progress was saved under.
                return string.Equals(matched.Id, latest.Id, StringComparison.OrdinalIgnoreCase)
                    ? matched
                    : matched with { Id = latest.Id };
            }
        }

        if (_titleProgress is not null && ContinueWatching.IsResumable(_titleProgress))
        {
            // Si no hay progreso por episodio, busca por temporada y número como último recurso.
            var resume = _series.AllEpisodes.FirstOrDefault(episode =>
                episode.SeasonNumber == _titleProgress.SeasonNumber
                && episode.EpisodeNumber == _titleProgress.EpisodeNumber);
            if (resume is not null)
            {
                return resume;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns null when no entry matches, and the row then shows neither bar nor percentage.
    /// Example: an episode with id "123", SeriesId "xsr:55", season 2 and episode 3 has no exact
    /// entry, so it takes the progress of a history entry under id "987" whose key is also
    /// "55|2|3".
    /// </summary>
    private double? ProgressForEpisode(MediaItem episode)
    {
        // Prioridad de coincidencia: identificador remoto real → clave estable →
        // clave sintética. Así dos servidores que publican la misma temporada con
        // identificadores distintos siguen compartiendo la barra de progreso.
        if (_progressByEpisode.TryGetValue(episode.Id, out var exact))
        {
            return exact.Progress;
        }

        var key = StableKeyOf(episode);
        // Linear scan over all grouped entries; the first entry whose key matches wins.
        return _progressByEpisode.Values.FirstOrDefault(entry =>
            StableKeyOf(entry).Equals(key, StringComparison.OrdinalIgnoreCase))?.Progress;
    }

    /// <summary>
    /// An explicit non-blank "stableKey" in Extra takes priority. Otherwise the key is built from
    /// the series id with the "xsr:" prefix removed case-insensitively, plus season and episode,
    /// with missing numbers as 0. SeriesId "xsr:55", season 2, episode 3 gives "55|2|3".
    /// </summary>
    private static string StableKeyOf(MediaItem episode)
    {
        if (episode.Extra.TryGetValue("stableKey", out var value) && !string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        var series = episode.SeriesId?.Replace("xsr:", string.Empty, StringComparison.OrdinalIgnoreCase);
        return $"{series}|{episode.SeasonNumber ?? 0}|{episode.EpisodeNumber ?? 0}";
    }

    /// <summary>
    /// History entries have no Extra check, so they always use the derived form. An episode that
    /// carries its own stableKey matches an entry only if that value equals the derived key.
    /// </summary>
    private static string StableKeyOf(WatchProgress entry)
    {
        var series = entry.SeriesId?.Replace("xsr:", string.Empty, StringComparison.OrdinalIgnoreCase);
        return $"{series}|{entry.SeasonNumber ?? 0}|{entry.EpisodeNumber ?? 0}";
    }

    private static IReadOnlyList<MovieVersion> EpisodeVersions(MediaItem episode) => MovieVersion.Parse(episode);

    /// <summary>
    /// The series id falls back to the page id, and the poster falls back to the series poster.
    /// Missing season or episode numbers add empty "season=" or "episode=" values.
    /// </summary>
    private string EpisodeHref(MediaItem episode, string? versionId = null)
    {
        // `versionId` elige una calidad concreta del episodio (1080p, 4K, audio…),
        // igual que ocurre con las películas.
        var playId = Uri.EscapeDataString(versionId ?? episode.Id);
        return $"/watch/episode/{playId}?series={Uri.EscapeDataString(episode.SeriesId ?? Id)}&title={Uri.EscapeDataString(episode.Title)}&poster={Uri.EscapeDataString(episode.PosterUrl ?? _item?.PosterUrl ?? string.Empty)}&backdrop={Uri.EscapeDataString(_item?.BackdropUrl ?? string.Empty)}&season={episode.SeasonNumber}&episode={episode.EpisodeNumber}&seriesTitle={Uri.EscapeDataString(_series?.Series.Title ?? _item?.Title ?? string.Empty)}";
    }

    /// <summary>
    /// Ignores clicks while another save runs. The rating changes only after the workspace saves
    /// it, so a failed save keeps the previous state.
    /// </summary>
    private async Task SetFeedbackAsync(bool liked)
    {
        if (_item is null || _busy)
        {
            return;
        }

        _busy = true;
        try
        {
            // Pulsar de nuevo sobre la opción activa lo retira (vuelve a "sin valorar").
            var next = _liked == liked ? (bool?)null : liked;
            await Workspace.SetFeedbackAsync(Id, next, _cts.Token);
            _liked = next;
            Toasts.Success(!next.HasValue
                ? "Valoración eliminada."
                : next.Value ? "Te gusta. Lo tendremos en cuenta." : "No te gusta. Lo tendremos en cuenta.");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Toasts.Error("No se pudo guardar tu valoración: " + exception.Message);
        }
        finally
        {
            _busy = false;
        }
    }


    /// <summary>
    /// Checks membership against the cached key set, so it reflects the last reload of watched
    /// keys.
    /// </summary>
    private bool IsWatched(MediaItem item) => WatchedService.Contains(_watchedKeys, item);

    /// <summary>
    /// Ítems sobre los que opera "marcar como visto": la película actual o todos
    /// los episodios de la temporada seleccionada (la pestaña que se está viendo).
    /// </summary>
    private IReadOnlyList<MediaItem> WatchedTargets =>
        _item is null
            ? Array.Empty<MediaItem>()
            : _item.Kind == ContentKind.Series
                ? CurrentSeason?.Episodes ?? Array.Empty<MediaItem>()
                : new[] { _item };

    /// <summary>
    /// All on an empty list would be true, so the count check keeps an empty season from showing as
    /// watched.
    /// </summary>
    private bool AllWatched => WatchedTargets.Count > 0 && WatchedTargets.All(IsWatched);

    private string WatchedLabel => _item?.Kind == ContentKind.Series
        ? AllWatched ? "Temporada vista" : "Marcar temporada como vista"
        : AllWatched ? "Visto" : "Marcar como visto";

    /// <summary>
    /// Marks or unmarks the whole current target list in one call, then reloads the watched keys so
    /// every row indicator matches.
    /// </summary>
    private async Task ToggleWatchedAsync()
    {
        var targets = WatchedTargets;
        if (_item is null || _busy || targets.Count == 0)
        {
            return;
        }

        // Con todo marcado lo deshace; si no, marca todo lo que falte.
        _busy = true;
        try
        {
            // Read before the save. After the keys reload the state has flipped, and the toast
            // must describe the action taken.
            var unmark = AllWatched;
            if (unmark)
            {
                await Watched.UnmarkAsync(targets, _cts.Token);
            }
            else
            {
                await Watched.MarkAsync(targets, _cts.Token);
            }

            _watchedKeys = await Watched.GetKeysAsync(_cts.Token);
            var noun = _item.Kind == ContentKind.Series ? "La temporada" : "La película";
            Toasts.Success(unmark ? $"{noun} ya no está como vista." : $"{noun} quedó marcada como vista.");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Toasts.Error("No se pudo guardar: " + exception.Message);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Toggles one episode from its row check. Unlike the season toggle it does not check or set
    /// _busy.
    /// </summary>
    private async Task ToggleEpisodeWatchedAsync(MediaItem episode)
    {
        try
        {
            var unmark = IsWatched(episode);
            if (unmark)
            {
                await Watched.UnmarkAsync(episode, _cts.Token);
            }
            else
            {
                await Watched.MarkAsync(episode, _cts.Token);
            }

            _watchedKeys = await Watched.GetKeysAsync(_cts.Token);
            Toasts.Success(unmark ? "Episodio quitado de vistos." : "Episodio marcado como visto.");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Toasts.Error("No se pudo guardar: " + exception.Message);
        }
    }

    /// <summary>
    /// The service returns the new favorite state, and the heart button follows that value.
    /// </summary>
    private async Task ToggleFavoriteAsync()
    {
        if (_item is null || _busy)
        {
            return;
        }

        _busy = true;
        try
        {
            _favorite = await Favorites.ToggleAsync(_item, _cts.Token);
            Toasts.Success(_favorite ? "Añadido a tu lista." : "Eliminado de tu lista.");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Toasts.Error("No se pudo actualizar tu lista: " + exception.Message);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Shares the current page URL. Copying to the clipboard is used when native share is not
    /// supported or the share call returns false. A false copy result shows a warning instead of an
    /// error.
    /// </summary>
    private async Task ShareAsync()
    {
        var title = _item?.Title ?? "RaltaTec";
        var link = Nav.Uri;

        // Usa la hoja de compartir nativa si está disponible; si no, copia el
        // enlace al portapapeles.
        if (ShareService.IsSupported && await ShareService.ShareAsync(title, title + " en RaltaTec", link, _cts.Token))
        {
            return;
        }

        if (await Interop.CopyAsync(link, _cts.Token))
        {
            Toasts.Success("Enlace copiado al portapapeles.");
        }
        else
        {
            Toasts.Warning("No se pudo copiar el enlace.");
        }
    }


    /// <summary>
    /// Both a false result from the launcher and an exception produce a toast. This button only
    /// renders when a trailer URL exists, but the blank check still guards direct calls.
    /// </summary>
    private async Task OpenTrailerAsync()
    {
        var trailerUrl = _detail?.TrailerUrl;
        if (string.IsNullOrWhiteSpace(trailerUrl))
        {
            return;
        }

        try
        {
            // Abre el tráiler fuera de la app con el lanzador externo.
            var opened = await Launcher.OpenAsync(trailerUrl, _cts.Token);
            if (!opened)
            {
                Toasts.Warning("No se pudo abrir el tráiler.");
            }
        }
        catch (Exception exception)
        {
            Toasts.Error("No se pudo abrir el tráiler: " + exception.Message);
        }
    }

    /// <summary>
    /// Goes to the path stored in the session, else home. It adds a history entry and keeps the app
    /// loaded.
    /// </summary>
    private void GoBack()
        => Nav.NavigateTo(Session.ReturnPath ?? "/home", replace: false, forceLoad: false);

    /// <summary>
    /// Clears the key so a later parameter set with the same values reloads. It awaits the load
    /// directly, and the event callback repaints when it finishes.
    /// </summary>
    private async Task ForceReloadAsync()
    {
        _loadedKey = null;
        await LoadAsync();
    }

    private static string? EmptyToNull(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Tries the enum names case-insensitively, then Spanish and English aliases after lowercasing.
    /// "Película" becomes "película", which maps to Movie. Unknown text also yields Movie.
    /// </summary>
    private static ContentKind ParseKind(string value) =>
        Enum.TryParse<ContentKind>(value, true, out var parsed)
            ? parsed
            : value.ToLowerInvariant() switch
            {
                "pelicula" or "película" => ContentKind.Movie,
                "serie" => ContentKind.Series,
                "canal" or "live" => ContentKind.Channel,
                "episodio" or "episode" => ContentKind.Episode,
                _ => ContentKind.Movie
            };

    /// <summary>
    /// Cancels first so pending service calls and LoadAsync's repaint stop, then releases the token
    /// source.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        _cts.Cancel();
        _cts.Dispose();
        return ValueTask.CompletedTask;
    }
}
