/*
 * Plays one live channel, one series episode or one movie in a full-screen player, and builds its
 * markup by hand in BuildRenderTree. Each change of route or query parameters makes
 * OnParametersSet queue a load through LoadAfterAsync, and loads run strictly one after another. A
 * load checks the profile session, builds a placeholder item from the query string, asks the
 * catalog for channel, series or movie data and a stream link, and writes the results into private
 * fields that the render reads. Player callbacks save progress, step between channels or episodes,
 * and close the page; every step or close navigates, which re-enters OnParametersSet. _cts lives
 * as long as the component, while _epgCts and _detailsCts are replaced on every load so that
 * background work from the previous item stops.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using SeltaRel.Core.Http;
using SeltaRel.Core.Models;
using SeltaRel.Core.Services;
using SeltaRel.Core.Utilities;
using SeltaRel.Shared.Components;
using SeltaRel.Shared.Layout;
using SeltaRel.Shared.Services;

namespace SeltaRel.Shared.Pages;

/// <summary>
/// The route that matches decides the mode: the live route sets only ChannelId, which alone makes
/// IsLive true; the episode and title routes set EpisodeId or MovieId. The blank layout leaves the
/// whole screen to the player.
/// </summary>
[Layout(typeof(BlankLayout))]
[Route("/watch/live/{ChannelId}")]
[Route("/watch/episode/{EpisodeId}")]
[Route("/watch/title/{MovieId}")]
public class Watch : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Cancelled only in DisposeAsync. It is passed to catalog, history and watched calls, and it
    /// is checked before each late StateHasChanged so that no render is requested after disposal.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Guards the once-a-minute guide loop. LoadAsync cancels, disposes and replaces it on every
    /// load, so a loop started for an earlier channel stops before a new one starts.
    /// </summary>
    private CancellationTokenSource _epgCts = new();
    /// <summary>
    /// Guards the series or movie metadata started by LoadVodPlaybackAsync. It is replaced on each
    /// load, so CompleteDetailsAsync skips its re-render when the details belong to an item that is
    /// no longer shown.
    /// </summary>
    private CancellationTokenSource _detailsCts = new();
    /// <summary>
    /// Holds a single slot, so stream refreshes requested by the player run one at a time; a second
    /// request waits until the first has stored its link.
    /// </summary>
    private readonly SemaphoreSlim _streamRefreshGate = new(1, 1);
    /// <summary>
    /// SaveProgressAsync persists progress at most once per interval. Reports that arrive sooner
    /// still update _lastProgress and presence.
    /// </summary>
    private static readonly TimeSpan ProgressSaveInterval = TimeSpan.FromSeconds(15);

    private MediaItem? _item;
    private StreamLink? _stream;
    private LiveChannel? _channel;
    private SeriesDetail? _series;
    private MediaItem? _nextEpisode;
    private string? _seriesTitle;
    private string? _nowPlaying;
    private string? _error;
    private string? _errorDetails;
    private string? _errorCode;
    /// <summary>
    /// The parameter key of the load that was last queued. OnParametersSet compares it to skip
    /// reloading the same content, and RetryAsync clears it so that the same key loads again.
    /// </summary>
    private string? _loadedKey;
    /// <summary>
    /// The most recently queued load; each new load waits for it so loads never overlap.
    /// </summary>
    private Task _pendingLoad = Task.CompletedTask;
    /// <summary>Numbers the queued loads; a queued load that is no longer the latest is skipped.</summary>
    private int _loadVersion;
    /// <summary>
    /// Starts true, so the loading view is shown until the first LoadAsync reaches its finally
    /// block.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Set while RetryAsync runs. It stops repeated retry clicks and is passed to the error panel
    /// as Busy.
    /// </summary>
    private bool _retrying;
    /// <summary>
    /// Set by the first CloseAsync and never reset. A later close, from a button or from a lost
    /// profile session, does nothing after it.
    /// </summary>
    private bool _closing;
    private bool _sessionLostSubscribed;
    /// <summary>
    /// Seconds at which the player starts. It stays 0 while the resume prompt is shown, and one of
    /// the prompt's buttons sets it.
    /// </summary>
    private double _startPosition;
    /// <summary>
    /// Reset at the start of every load. SaveProgressAsync subtracts it from the time of the first
    /// positive position to get the player-start metric in milliseconds.
    /// </summary>
    private DateTimeOffset _playbackLoadStartedAt = DateTimeOffset.UtcNow;
    private bool _startMetricReported;
    /// <summary>
    /// Last position and duration reported by the player. The end, next-episode and close paths use
    /// it to write a final history entry.
    /// </summary>
    private PlayerProgress? _lastProgress;
    /// <summary>
    /// MinValue means no save has happened yet, so the first progress report of a load is always
    /// persisted.
    /// </summary>
    private DateTimeOffset _lastProgressSavedAt = DateTimeOffset.MinValue;
    /// <summary>
    /// When true, the render shows the resume card instead of the player. _resumePosition holds the
    /// saved offset, and _resumeDuration is non-zero only when history supplied a duration.
    /// </summary>
    private bool _resumePrompt;
    private double _resumePosition;
    private double _resumeDuration;
    /// <summary>
    /// Seconds left before the next episode plays. Null hides the countdown overlay.
    /// </summary>
    private int? _nextCountdown;
    private CancellationTokenSource? _nextCountdownCts;

    /// <summary>
    /// Channels the live player can step through. _channelIndex stays -1 when the current channel
    /// is not in the list, which turns channel stepping off.
    /// </summary>
    private LiveChannel[] _channelSequence = [];
    private int _channelIndex = -1;
    /// <summary>
    /// The list scope. The label switch in ChannelListLabel names "events", "sports" and "category"
    /// and treats any other value as all channels. BuildSequenceAsync can change it to match the
    /// list it actually built.
    /// </summary>
    private string _channelScope = "all";
    /// <summary>
    /// The entries shown in the player's side list. In live mode it holds channels from
    /// RebuildChannelOptions; in episode mode RebuildEpisodeOptions refills it with episodes.
    /// </summary>
    private List<PlayerChannel> _channelOptions = [];

    /// <summary>
    /// LoadSeriesAsync sets both arrays to the same ordered episode list, sorted by season and then
    /// by episode number. Stepping uses _episodeSequence and season changes search _allEpisodes.
    /// </summary>
    private MediaItem[] _episodeSequence = [];
    private MediaItem[] _allEpisodes = [];
    private int _episodeIndex = -1;
    /// <summary>
    /// Saved history entries, filtered to episodes of the current series and keyed by episode id
    /// without regard to case. They drive the progress bar of each episode entry.
    /// </summary>
    private readonly Dictionary<string, WatchProgress> _episodeProgress = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Episode ids marked as watched on this page. RebuildEpisodeOptions ORs them with _watchedKeys
    /// when it sets each entry's watched flag.
    /// </summary>
    private readonly HashSet<string> _markedWatched = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlySet<string> _watchedKeys = new HashSet<string>();

    /// <summary>
    /// Route values. OnParametersSet uses the first non-null of ChannelId, EpisodeId and MovieId as
    /// the content id.
    /// </summary>
    [Parameter] public string? ChannelId { get; set; }
    [Parameter] public string? EpisodeId { get; set; }
    [Parameter] public string? MovieId { get; set; }

    /// <summary>
    /// Query values passed by the page that links here. They fill the placeholder item that is
    /// shown before the catalog answers, and several of them are part of the load key.
    /// </summary>
    [SupplyParameterFromQuery(Name = "title")] public string? Title { get; set; }
    [SupplyParameterFromQuery(Name = "poster")] public string? Poster { get; set; }
    [SupplyParameterFromQuery(Name = "backdrop")] public string? Backdrop { get; set; }
    [SupplyParameterFromQuery(Name = "series")] public string? SeriesId { get; set; }
    [SupplyParameterFromQuery(Name = "seriesTitle")] public string? SeriesTitle { get; set; }
    [SupplyParameterFromQuery(Name = "season")] public int? SeasonNumber { get; set; }
    [SupplyParameterFromQuery(Name = "episode")] public int? EpisodeNumber { get; set; }
    [SupplyParameterFromQuery(Name = "kind")] public string? Kind { get; set; }
    [SupplyParameterFromQuery(Name = "name")] public string? ChannelName { get; set; }
    [SupplyParameterFromQuery(Name = "logo")] public string? ChannelLogo { get; set; }
    [SupplyParameterFromQuery(Name = "category")] public string? Category { get; set; }
    [SupplyParameterFromQuery(Name = "number")] public string? ChannelNumber { get; set; }
    [SupplyParameterFromQuery(Name = "list")] public string? ListScope { get; set; }
    /// <summary>
    /// Explicit start offset in seconds. A positive value wins over saved history, and any value at
    /// all suppresses the resume prompt.
    /// </summary>
    [SupplyParameterFromQuery(Name = "t")] public double? StartAt { get; set; }

    [Inject] private PresenceReporter Presence { get; set; } = default!;
    [Inject] private SportsEventsService SportsEvents { get; set; } = default!;
    [Inject] private IDeviceEnvironment Device { get; set; } = default!;
    [Inject] private SyncApiClient Sync { get; set; } = default!;
    [Inject] private ProfileSessionClient ProfileSessions { get; set; } = default!;
    [Inject] private ILogger<Watch> Logger { get; set; } = default!;
    [Inject] private IScreenBrightness ScreenBrightness { get; set; } = default!;
    [Inject] private ToastService Toasts { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private SessionState Session { get; set; } = default!;
    [Inject] private IAppSettings Settings { get; set; } = default!;
    [Inject] private WatchedService Watched { get; set; } = default!;
    [Inject] private WatchHistoryService History { get; set; } = default!;
    [Inject] private CatalogService Catalog { get; set; } = default!;

    /// <summary>
    /// Chooses one screen in a fixed order: loading, error, resume prompt, player, and finally a
    /// "content not available" panel. The page title is always emitted first. Each sequence number
    /// is a constant tied to its source position, as render-tree diffing expects.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The title shows the item's title, or a generic playback word before an item exists,
        // followed by a fixed suffix.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddContent(2, (_item?.Title ?? "Reproducción") + " · RaltaTec")));
        builder.CloseComponent();

        // Loading is checked first, so a retry that is in progress hides the previous error until
        // the new load finishes.
        if (_loading)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "watch-loading");
            builder.OpenComponent<LoadingView>(5);
            builder.AddComponentParameter(6, "Variant", "page");
            builder.AddComponentParameter(7, "Message", LoadingMessage);
            builder.AddComponentParameter(8, "Rows", 2);
            builder.AddComponentParameter(9, "ShowSkeleton", false);
            builder.CloseComponent();
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "class", "btn btn--ghost btn--sm");
            builder.AddAttribute(13, "type", "button");
            // Cancel goes through CloseAsync, so it saves progress and releases the stream just
            // like the other exits.
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
            builder.OpenComponent<Icon>(15);
            builder.AddComponentParameter(16, "Name", "arrow-left");
            builder.AddComponentParameter(17, "Size", 16);
            builder.CloseComponent();
            builder.AddContent(18, "Cancelar");
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        // Shows the message and code recorded by LoadAsync, and _errorDetails holds the raw
        // exception text when there was one. Retry queues a fresh load of the same content.
        if (_error is not null)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "watch-error");
            builder.OpenComponent<ErrorPanel>(21);
            builder.AddComponentParameter(22, "Title", "No se pudo iniciar la reproducción");
            builder.AddComponentParameter(23, "Message", _error);
            builder.AddComponentParameter(24, "Details", _errorDetails);
            builder.AddComponentParameter(25, "Code", _errorCode);
            builder.AddComponentParameter(26, "Busy", _retrying);
            builder.AddComponentParameter(27, "OnRetry", EventCallback.Factory.Create(this, RetryAsync));
            builder.AddComponentParameter(28, "SecondaryText", "Volver");
            builder.AddComponentParameter(29, "OnSecondary", EventCallback.Factory.Create(this, CloseAsync));
            builder.CloseComponent();
            builder.CloseElement();
            return;
        }

        // Shown before the player is created, so the player's StartPosition only receives the
        // offset the viewer picked. Each button updates fields, and the next render replaces the
        // card with the player.
        if (_resumePrompt && _item is not null)
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "watch-prompt");
            builder.AddAttribute(32, "role", "dialog");
            builder.AddAttribute(33, "aria-modal", "true");
            builder.AddAttribute(34, "aria-labelledby", "resume-title");
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "watch-prompt__card");
            builder.AddMarkupContent(37, "<span class=\"eyebrow\">Continuar viendo</span>");
            builder.OpenElement(38, "h1");
            builder.AddAttribute(39, "id", "resume-title");
            builder.AddContent(40, _item.Title);
            builder.CloseElement();
            builder.AddMarkupContent(42, "<p>Ya empezaste este contenido. ¿Seguimos donde lo dejaste?</p>");
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "watch-prompt__actions");

            builder.OpenElement(45, "button");
            builder.AddAttribute(46, "class", "btn btn--primary");
            builder.AddAttribute(47, "type", "button");
            builder.AddAttribute(48, "data-tv-autofocus", "true");
            builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ContinueFromResumeAsync));
            builder.OpenComponent<Icon>(50);
            builder.AddComponentParameter(51, "Name", "play");
            builder.AddComponentParameter(52, "Size", 18);
            builder.CloseComponent();
            builder.AddContent(53, "Continuar desde ");
            builder.AddContent(54, Clock(_resumePosition));
            builder.CloseElement();

            builder.OpenElement(56, "button");
            builder.AddAttribute(57, "class", "btn btn--ghost");
            builder.AddAttribute(58, "type", "button");
            builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartFromBeginningAsync));
            builder.AddContent(60, "Empezar de nuevo");
            builder.CloseElement();

            builder.OpenElement(62, "button");
            builder.AddAttribute(63, "class", "btn btn--ghost");
            builder.AddAttribute(64, "type", "button");
            builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
            builder.AddContent(66, "Volver");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        // The player is built only with an item and a stream marked playable. A later stream
        // refresh changes _stream.Url without a render request of its own.
        if (_item is not null && _stream?.IsPlayable == true)
        {
            builder.OpenComponent<PlayerView>(67);
            builder.AddComponentParameter(68, "Title", _item.Title);
            builder.AddComponentParameter(69, "Subtitle", PlayerSubtitle);
            builder.AddComponentParameter(70, "StreamUrl", _stream.Url);
            builder.AddComponentParameter(71, "ContentId", _item.Id);
            // Lets the player ask for a new link, for example after its current one stops working.
            // A null result means no new link was obtained.
            builder.AddComponentParameter(72, "RefreshStream", new Func<CancellationToken, Task<string?>>(RefreshStreamAsync));
            builder.AddComponentParameter(73, "MimeType", _stream.MimeType);
            builder.AddComponentParameter(74, "IsLive", IsLive);
            // True when the item's metadata names a container or codec listed in
            // NeedsNativePlayback.
            builder.AddComponentParameter(75, "NativeEligible", NeedsNativePlayback(_item));
            builder.AddComponentParameter(76, "ResolveNativeChannel", new Func<string, CancellationToken, Task<string?>>(ResolveNativeChannelAsync));
            builder.AddComponentParameter(77, "PosterUrl", string.IsNullOrWhiteSpace(_item.BackdropUrl) ? _item.PosterUrl : _item.BackdropUrl);
            // Read at each render. It is 0 while a resume choice is pending and later holds either
            // the saved offset or an explicit start.
            builder.AddComponentParameter(78, "StartPosition", _startPosition);
            builder.AddComponentParameter(79, "Autoplay", true);
            builder.AddComponentParameter(80, "NowPlaying", _nowPlaying);
            builder.AddComponentParameter(81, "SkipTimes", _item.SkipTimes);
            builder.AddComponentParameter(82, "AudioTracks", _item.AudioTracks);
            builder.AddComponentParameter(83, "SubtitleTracks", _item.SubtitleTracks);
            // HasNext and NextLabel depend on _nextEpisode, which only LoadSeriesAsync sets, so
            // live channels and movies never offer a next item.
            builder.AddComponentParameter(84, "HasNext", _nextEpisode is not null);
            builder.AddComponentParameter(85, "NextLabel", NextLabel);
            builder.AddComponentParameter(86, "HasChannelSteps", HasChannelSteps);
            builder.AddComponentParameter(87, "IsEpisodeList", IsEpisodeList);
            builder.AddComponentParameter(88, "ChannelListTitle", ChannelListLabel);
            builder.AddComponentParameter(89, "Channels", _channelOptions);
            builder.AddComponentParameter(90, "CurrentChannelId", ChannelId);
            // Season numbers come sorted ascending from the series detail, and the selected season
            // is the current episode's season.
            builder.AddComponentParameter(91, "Seasons", _seasonNumbers);
            builder.AddComponentParameter(92, "SelectedSeason", SelectedSeason);
            builder.AddComponentParameter(93, "OnSeasonChanged", EventCallback.Factory.Create<int>(this, ChangeSeasonAsync));
            builder.AddComponentParameter(94, "OnMarkWatched", EventCallback.Factory.Create<string>(this, MarkEpisodeWatchedAsync));
            builder.AddComponentParameter(95, "OnChannelStep", EventCallback.Factory.Create<int>(this, StepChannelAsync));
            builder.AddComponentParameter(96, "OnChannelSelect", EventCallback.Factory.Create<string>(this, OpenChannelAsync));
            builder.AddComponentParameter(97, "OnChannelNumber", EventCallback.Factory.Create<string>(this, OpenChannelNumberAsync));
            builder.AddComponentParameter(98, "OnProgress", EventCallback.Factory.Create<PlayerProgress>(this, SaveProgressAsync));
            builder.AddComponentParameter(99, "OnPause", EventCallback.Factory.Create<PlayerProgress>(this, SaveProgressNowAsync));
            builder.AddComponentParameter(100, "OnEnded", EventCallback.Factory.Create(this, HandleEndedAsync));
            builder.AddComponentParameter(101, "OnNext", EventCallback.Factory.Create(this, PlayNextAsync));
            builder.AddComponentParameter(102, "OnClose", EventCallback.Factory.Create(this, CloseAsync));
            builder.AddComponentParameter(103, "OnPlaybackError", EventCallback.Factory.Create<string>(this, HandlePlaybackError));
            builder.CloseComponent();

            // The countdown overlay is drawn on top of the player while RunNextCountdownAsync
            // counts from 5 down to 1.
            if (_nextCountdown is { } countdown)
            {
                builder.OpenElement(104, "div");
                builder.AddAttribute(105, "class", "next-countdown");
                builder.AddAttribute(106, "role", "status");
                builder.AddAttribute(107, "aria-live", "polite");
                builder.OpenElement(108, "span");
                builder.AddContent(109, NextLabel);
                builder.AddContent(110, " en ");
                builder.AddContent(111, countdown);
                builder.AddContent(112, " s");
                builder.CloseElement();

                builder.OpenElement(114, "button");
                builder.AddAttribute(115, "class", "btn btn--primary btn--sm");
                builder.AddAttribute(116, "type", "button");
                builder.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PlayNextNowAsync));
                builder.AddContent(118, "Ver ahora");
                builder.CloseElement();

                builder.OpenElement(120, "button");
                builder.AddAttribute(121, "class", "btn btn--ghost btn--sm");
                builder.AddAttribute(122, "type", "button");
                builder.AddAttribute(123, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelNextCountdown));
                builder.AddContent(124, "Cancelar");
                builder.CloseElement();
                builder.CloseElement();
            }

            return;
        }

        // Reached when no error was recorded but there is still no item or no playable stream.
        builder.OpenElement(125, "div");
        builder.AddAttribute(126, "class", "watch-error");
        builder.OpenComponent<ErrorPanel>(127);
        builder.AddComponentParameter(128, "Title", "Contenido no disponible");
        builder.AddComponentParameter(129, "Message", "La dirección de reproducción no es válida o el contenido fue retirado.");
        builder.AddComponentParameter(130, "OnRetry", EventCallback.Factory.Create(this, RetryAsync));
        builder.AddComponentParameter(131, "SecondaryText", "Volver");
        builder.AddComponentParameter(132, "OnSecondary", EventCallback.Factory.Create(this, CloseAsync));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Live mode depends only on the route value, not on the item's kind.
    /// </summary>
    private bool IsLive => ChannelId is not null;
    /// <summary>
    /// An episode list needs the current episode to be found in the sequence and at least two
    /// episodes in it; a one-episode series shows no list.
    /// </summary>
    private bool IsEpisodeList => !IsLive && _episodeIndex >= 0 && _episodeSequence.Length > 1;
    /// <summary>
    /// In live mode, stepping needs the current channel in a sequence of two or more. Otherwise
    /// stepping follows the episode list.
    /// </summary>
    private bool HasChannelSteps => IsLive ? _channelIndex >= 0 && _channelSequence.Length > 1 : IsEpisodeList;
    /// <summary>
    /// Empty until series details are loaded, and always empty for movies and channels.
    /// </summary>
    private IReadOnlyList<int> _seasonNumbers => _series?.Seasons.OrderBy(item => item.Number).Select(item => item.Number).ToArray() ?? [];
    private int? SelectedSeason => _item?.SeasonNumber;
    /// <summary>
    /// Example: with the current channel at _channelIndex 2 in a 10-channel list, the label ends
    /// with "3 de 10". In episode mode the series title is used, with a generic word when it is
    /// missing.
    /// </summary>
    private string? ChannelListLabel
    {
        get
        {
            if (IsEpisodeList)
            {
                return $"{_seriesTitle ?? "Episodios"} · {_episodeIndex + 1} de {_episodeSequence.Length}";
            }

            // Maps the scope to a heading. The category scope shows the Category query value,
            // which may be null.
            var scope = _channelScope switch
            {
                "events" => "Eventos del día",
                "sports" => "Deportes en vivo",
                "category" => Category,
                _ => "Todos los canales"
            };
            return $"{scope} · {_channelIndex + 1} de {_channelSequence.Length}";
        }
    }

    private string LoadingMessage => !IsLive
        ? "Preparando el contenido…"
        : "Conectando con el canal…";

    /// <summary>
    /// Live items show the channel number and category; episodes show the series title and a code
    /// such as "T2 E5"; other items show year, duration and category. Only the last case returns
    /// null when nothing is found; the first two may return an empty string.
    /// </summary>
    private string? PlayerSubtitle
    {
        get
        {
            if (_item is null)
            {
                return null;
            }

            if (IsLive)
            {
                var parts = new List<string>(2);
                if (!string.IsNullOrWhiteSpace(_item.ChannelNumber))
                {
                    parts.Add("Canal " + _item.ChannelNumber);
                }

                if (!string.IsNullOrWhiteSpace(_item.CategoryName))
                {
                    parts.Add(_item.CategoryName!);
                }

                return string.Join(" · ", parts);
            }

            if (_item.Kind == ContentKind.Episode)
            {
                var parts = new List<string>(2);
                if (!string.IsNullOrWhiteSpace(_seriesTitle ?? _item.SeriesTitle))
                {
                    parts.Add(_seriesTitle ?? _item.SeriesTitle!);
                }

                // The season-and-episode code is added only when both numbers are known.
                if (_item.SeasonNumber is { } season && _item.EpisodeNumber is { } episode)
                {
                    parts.Add($"T{season} E{episode}");
                }

                return string.Join(" · ", parts);
            }

            var vod = new List<string>(3);
            // A year of 0 or a missing year is left out.
            if (_item.Year is > 0)
            {
                vod.Add(_item.Year.Value.ToString());
            }

            if (!string.IsNullOrWhiteSpace(_item.Duration))
            {
                vod.Add(_item.Duration);
            }

            if (!string.IsNullOrWhiteSpace(_item.CategoryName))
            {
                vod.Add(_item.CategoryName);
            }

            return vod.Count > 0 ? string.Join(" · ", vod) : null;
        }
    }

    private string? NextLabel => _nextEpisode is null ? null : "A continuación: " + _nextEpisode.Title;

    /// <summary>
    /// Builds the load key from the route ids and the query values that change what is played.
    /// Changing only the poster, backdrop or name does not reload. Example: ChannelId "42" with
    /// nothing else gives "42|||||||".
    /// </summary>
    protected override void OnParametersSet()
    {
        var id = ChannelId ?? EpisodeId ?? MovieId ?? string.Empty;
        var key = $"{ChannelId}|{EpisodeId}|{MovieId}|{Title}|{SeriesId}|{SeasonNumber}|{EpisodeNumber}|{StartAt}";
        // Skips only when an item is already loaded for this key, so a key whose earlier load
        // produced no item is tried again.
        if (string.Equals(_loadedKey, key, StringComparison.Ordinal) && _item is not null)
        {
            return;
        }

        // Without any id the error is set directly and no load is queued.
        if (string.IsNullOrWhiteSpace(id))
        {
            _error = "No se indicó el contenido a reproducir.";
            _errorCode = "INVALID_REQUEST";
            _loading = false;
            return;
        }

        _loadedKey = key;
        // Subscribes only once for the life of the component; DisposeAsync unsubscribes.
        if (!_sessionLostSubscribed)
        {
            ProfileSessions.SessionLost += OnProfileSessionLost;
            _sessionLostSubscribed = true;
        }

        _loading = true;
        // Chains the new load onto the previous one and gives it the next version number, so loads
        // never overlap and stale ones can drop out.
        _pendingLoad = LoadAfterAsync(_pendingLoad, ++_loadVersion, id);
    }

    /// <summary>
    /// Waits for the load ahead of it, then runs only if it is still the newest. Example: three
    /// quick navigations queue versions 1, 2 and 3; once 1 finishes, 2 sees _loadVersion is 3 and
    /// returns, and only 3 calls LoadAsync.
    /// </summary>
    private async Task LoadAfterAsync(Task previous, int version, string id)
    {
        // A failure or cancellation of the previous load is swallowed here so that it cannot stop
        // this one.
        try
        {
            await previous;
        }
        catch (Exception)
        {
        }

        // Only the latest queued load runs, and none once DisposeAsync has cancelled _cts.
        if (version != _loadVersion || _cts.IsCancellationRequested)
        {
            return;
        }

        await LoadAsync(id);
    }

    /// <summary>
    /// Clears every per-item field before any await, so nothing from the previous channel or
    /// episode is rendered with the new one. It then checks the session, replaces the background
    /// tokens, and branches by mode.
    /// </summary>
    private async Task LoadAsync(string id)
    {
        _loading = true;
        _retrying = false;
        _playbackLoadStartedAt = DateTimeOffset.UtcNow;
        _startMetricReported = false;
        _error = null;
        _errorDetails = null;
        _errorCode = null;
        _stream = null;
        _channel = null;
        _channelSequence = [];
        _channelOptions = [];
        _channelIndex = -1;
        _episodeSequence = [];
        _allEpisodes = [];
        _episodeIndex = -1;
        _series = null;
        _nextEpisode = null;
        _nowPlaying = null;
        _lastProgress = null;
        _lastProgressSavedAt = DateTimeOffset.MinValue;
        _startPosition = 0;
        _resumePrompt = false;
        _resumePosition = 0;
        _resumeDuration = 0;
        // A countdown still running for the previous episode must not navigate after the switch.
        _nextCountdownCts?.Cancel();
        _nextCountdownCts?.Dispose();
        _nextCountdownCts = null;
        _nextCountdown = null;

        // The profile session is checked only when sync is configured and the session is not a
        // demo. A cancellation is not caught here and ends the load.
        if (Sync.IsConfigured && !Session.IsDemo)
        {
            try
            {
                await ProfileSessions.EnsureValidAsync(_cts.Token);
            }
            catch (ProfileSessionInUseException error)
            {
                // A profile in use elsewhere gets its own message, and the code line is shown only
                // when the error info says so.
                _loading = false;
                var info = ClientErrorInfo.FromException(error);
                _error = info.Message;
                _errorCode = info.ShowCode ? info.CodeLine : null;
                if (!_cts.IsCancellationRequested)
                {
                    await InvokeAsync(StateHasChanged);
                }
                return;
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                Logger.LogWarning(error, "No se pudo validar la sesión del perfil antes de reproducir");
                _loading = false;
                var info = ClientErrorInfo.FromException(error);
                // Errors with the UNKNOWN code get a generic connection message; other codes keep
                // their own message.
                _error = info.Code == "UNKNOWN"
                    ? "No se pudo validar la conexión con el servidor. Inténtalo de nuevo."
                    : info.Message;
                _errorCode = info.ShowCode ? info.CodeLine : null;
                if (!_cts.IsCancellationRequested)
                {
                    await InvokeAsync(StateHasChanged);
                }
                return;
            }
        }

        // Una navegación nueva puede ocurrir antes de que terminen timers en segundo plano.
        // Se reemplazan los tokens del EPG, pero se conserva _cts mientras el componente viva
        // para cancelar correctamente cualquier carga iniciada durante el botón Atrás.
        _epgCts.Cancel();
        _epgCts.Dispose();
        _epgCts = new CancellationTokenSource();
        _detailsCts.Cancel();
        _detailsCts.Dispose();
        _detailsCts = new CancellationTokenSource();

        try
        {
            try
            {
                // The placeholder item from the query string is set before any network call. It
                // gives the screens a title and poster, and it is what the catalog resolves if
                // nothing better arrives.
                _item = BuildFallbackItem(id);
                // LoadChannelAsync swallows its own failures, so the placeholder channel is
                // resolved when the catalog lookup fails.
                if (IsLive)
                {
                    await LoadChannelAsync(id);
                    if (_item is not null)
                    {
                        _startPosition = await ResolveStartPositionAsync(_item);
                        _stream = await ResolveItemStreamAsync(_item, _cts.Token);
                    }
                }
                else if (_item.Kind == ContentKind.Series && await TryRedirectSeriesToEpisodeAsync(_item))
                {
                    // The redirect has already navigated to the first episode. The finally block
                    // still runs, and the navigation queues the episode load.
                    return;
                }
                else
                {
                    // Movies, episodes and series whose redirect failed all take the
                    // video-on-demand path.
                    await LoadVodPlaybackAsync();
                }

                // A missing or unplayable stream becomes an error, with the provider's message
                // when it gave one. The error code is the same in both cases.
                if (_stream?.IsPlayable != true)
                {
                    _error = string.IsNullOrWhiteSpace(_stream?.Message)
                        ? "El servidor no devolvió una dirección de reproducción válida."
                        : _stream.Message;
                    _errorCode = "PROVIDER_NO_URL";
                }

                if (IsLive)
                {
                    // Muestra el posible programa actual apenas entre la miniatura y termina
                    // la primera petición de EPG. Luego se revalida con el endpoint canónico
                    // del proveedor para actualizar carátula, horario y estado.
                    SaveLiveHistoryIfPlaying();
                    // Not awaited: the guide loop runs until the next load or DisposeAsync cancels
                    // _epgCts.
                    _ = UpdateEpgLoopAsync(_epgCts.Token);
                }
            }
            catch (OperationCanceledException)
            {
            }
            // Cualquier falla fuera del stream debe terminar en la pantalla de error;
            // si no, la página quedaría cargando de forma indefinida.
            catch (Exception error)
            {
                // Maps an API failure to an error code. Status codes are checked first, then the
                // circuit flag, then the network flag. Example: a 403 gives PROVIDER_AUTH; any
                // exception that is not an API exception gives PLAYBACK_ERROR.
                var fallbackCode = error is SeltaRelApiException api
                    ? api.StatusCode is 401 or 403 ? "PROVIDER_AUTH"
                    : api.StatusCode == 404 ? "PROVIDER_NOT_FOUND"
                    : api.StatusCode == 429 ? "PROVIDER_RATE_LIMITED"
                    : api.IsCircuitOpen ? "PROVIDER_ERROR"
                    : api.IsNetworkError ? "NETWORK_ERROR"
                    : "PLAYBACK_ERROR"
                    : "PLAYBACK_ERROR";
                // The API's user message is used when present. The raw exception text goes to the
                // details area.
                var info = ClientErrorInfo.Describe(
                    fallbackCode,
                    (error as SeltaRelApiException)?.UserMessage);
                _error = info.Message;
                _errorCode = info.ShowCode ? info.CodeLine : null;
                _errorDetails = error.Message;
            }
        }
        finally
        {
            // Always leaves the loading state, even after a cancellation. The render request is
            // skipped once the component is disposed.
            _loading = false;
            if (!_cts.IsCancellationRequested)
            {
                await InvokeAsync(StateHasChanged);
            }
        }
    }

    /// <summary>
    /// Jumps to the first episode of the chosen season, by ordered position. A season with no
    /// episodes does nothing.
    /// </summary>
    private async Task ChangeSeasonAsync(int season)
    {
        var first = _allEpisodes.FirstOrDefault(item => item.SeasonNumber == season);
        if (first is not null)
        {
            Nav.NavigateTo(EpisodeWatchHref(first), forceLoad: false);
        }
    }

    /// <summary>
    /// Records the id locally first, so its entry shows as watched even when it is not in the
    /// sequence. It then marks the episode, reloads the watched keys, removes the history entry,
    /// and rebuilds the list.
    /// </summary>
    private async Task MarkEpisodeWatchedAsync(string episodeId)
    {
        _markedWatched.Add(episodeId);
        var episode = _episodeSequence.FirstOrDefault(entry => entry.Id.Equals(episodeId, StringComparison.OrdinalIgnoreCase));
        if (episode is not null)
        {
            await Watched.MarkAsync(episode, _cts.Token);
            _watchedKeys = await Watched.GetKeysAsync(_cts.Token);
        }

        await History.RemoveAsync(episodeId, false, _cts.Token);
        RebuildEpisodeOptions();
        await InvokeAsync(StateHasChanged);
        Toasts.Success("Episodio marcado como visto.");
    }

    /// <summary>
    /// Only channels in the current sequence can be resolved. The result is a playable URL or null.
    /// Errors are logged as null, while a cancellation is passed on to the player.
    /// </summary>
    private async Task<string?> ResolveNativeChannelAsync(string channelId, CancellationToken cancellationToken)
    {
        if (_channelSequence.FirstOrDefault(entry => string.Equals(entry.Id, channelId, StringComparison.Ordinal)) is not { } channel)
        {
            return null;
        }

        try
        {
            var stream = await ResolveItemStreamAsync(channel.Channel, cancellationToken);
            return stream?.IsPlayable == true && !string.IsNullOrWhiteSpace(stream.Url) ? stream.Url : null;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            Logger.LogWarning(error, "No se pudo resolver el canal {ChannelId} para el reproductor nativo", channelId);
            return null;
        }
    }

    /// <summary>
    /// Returns a fresh playable URL or null. Creating the linked token throws once _cts has been
    /// disposed, and that case also returns null.
    /// </summary>
    private async Task<string?> RefreshStreamAsync(CancellationToken cancellationToken)
    {
        if (_item is null)
        {
            return null;
        }

        CancellationTokenSource linked;
        try
        {
            linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _cts.Token);
        }
        catch (ObjectDisposedException)
        {
            return null;
        }

        using (linked)
        {
            try
            {
                // The wait can be cancelled by the player or by disposal; either ends in the
                // OperationCanceledException catch below.
                await _streamRefreshGate.WaitAsync(linked.Token);
                try
                {
                    Logger.LogInformation("RefreshStreamAsync: solicitando stream para {ItemId}", _item.Id);
                    // forceRefresh asks the catalog for a new link rather than its earlier answer.
                    var refreshed = await ResolveItemStreamAsync(_item, linked.Token, forceRefresh: true);
                    Logger.LogInformation("RefreshStreamAsync: resuelto Playable={Playable} host={Host}",
                        refreshed?.IsPlayable ?? false, HostOf(refreshed?.Url));
                    if (refreshed?.IsPlayable != true || string.IsNullOrWhiteSpace(refreshed.Url))
                    {
                        return null;
                    }

                    // Stored without a render request; the player uses the returned URL directly.
                    _stream = refreshed;
                    return refreshed.Url;
                }
                finally
                {
                    _streamRefreshGate.Release();
                }
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            // Evita que una falla silenciosa durante un refresco dispare OnEnded y
            // navegue al siguiente episodio aunque el anterior aún no haya terminado.
            catch (Exception error)
            {
                Logger.LogError(error, "RefreshStreamAsync: no se pudo renovar el enlace");
                return null;
            }
        }
    }

    /// <summary>
    /// Builds the placeholder item from query values, in one of three shapes. Blank strings become
    /// null. In the general shape an unrecognised kind becomes Movie; a kind that parses to Series
    /// makes LoadAsync redirect to the first episode.
    /// </summary>
    private MediaItem BuildFallbackItem(string id)
    {
        if (IsLive)
        {
            return new MediaItem
            {
                Id = id,
                Title = string.IsNullOrWhiteSpace(ChannelName) ? "Canal en vivo" : ChannelName!,
                Kind = ContentKind.Channel,
                PosterUrl = EmptyToNull(ChannelLogo),
                BackdropUrl = EmptyToNull(Backdrop) ?? EmptyToNull(ChannelLogo),
                CategoryName = EmptyToNull(Category),
                ChannelNumber = EmptyToNull(ChannelNumber),
                Subtitle = EmptyToNull(Category)
            };
        }

        if (EpisodeId is not null)
        {
            return new MediaItem
            {
                Id = id,
                Title = string.IsNullOrWhiteSpace(Title) ? "Episodio" : Title!,
                Kind = ContentKind.Episode,
                PosterUrl = EmptyToNull(Poster),
                BackdropUrl = EmptyToNull(Backdrop) ?? EmptyToNull(Poster),
                SeriesId = EmptyToNull(SeriesId),
                SeriesTitle = EmptyToNull(SeriesTitle),
                SeasonNumber = SeasonNumber,
                EpisodeNumber = EpisodeNumber
            };
        }

        return new MediaItem
        {
            Id = id,
            Title = string.IsNullOrWhiteSpace(Title) ? "Contenido" : Title!,
            Kind = ParseKind(Kind),
            PosterUrl = EmptyToNull(Poster),
            BackdropUrl = EmptyToNull(Backdrop) ?? EmptyToNull(Poster),
            CategoryName = EmptyToNull(Category)
        };
    }

    /// <summary>
    /// A channel found in the catalog replaces the placeholder item and is remembered in settings
    /// as the last channel. Errors other than cancellation leave the placeholder in place.
    /// </summary>
    private async Task LoadChannelAsync(string channelId)
    {
        try
        {
            _channel = await Catalog.GetChannelAsync(channelId, _cts.Token);
            if (_channel is not null)
            {
                _item = _channel.Channel;
                Settings.LastChannelId = channelId;
                Settings.LastChannelName = _channel.Channel.Title;
                UpdateNowPlaying();
                await LoadChannelSequenceAsync(channelId);
            }
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Builds the navigable channel list around the current channel, and runs again each minute for
    /// the sports scope. Failures keep the earlier list.
    /// </summary>
    private async Task LoadChannelSequenceAsync(string channelId)
    {
        try
        {
            var catalog = await Catalog.GetLiveAsync(false, _cts.Token);
            // The scope comes from the list query value and the category, and BuildSequenceAsync
            // may narrow or widen it.
            _channelScope = ChannelSequence.ResolveScope(ListScope, Category);
            _channelSequence = await BuildSequenceAsync(catalog, channelId);
            // Lookup ignores case; -1 means the channel is outside the list.
            _channelIndex = Array.FindIndex(_channelSequence, channel => channel.Id.Equals(channelId, StringComparison.OrdinalIgnoreCase));
            RebuildChannelOptions();
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Moves one step in either direction and wraps around the ends. Math.Sign turns any step size
    /// into one. Example: index 0, direction -1, five entries: (0 - 1 + 5) % 5 = 4, the last entry.
    /// </summary>
    private async Task StepChannelAsync(int direction)
    {
        if (!HasChannelSteps)
        {
            return;
        }

        if (IsEpisodeList)
        {
            var count = _episodeSequence.Length;
            var episode = _episodeSequence[(_episodeIndex + Math.Sign(direction) + count) % count];
            Nav.NavigateTo(EpisodeWatchHref(episode), forceLoad: false);
            return;
        }

        var channelCount = _channelSequence.Length;
        var channel = _channelSequence[(_channelIndex + Math.Sign(direction) + channelCount) % channelCount];
        Nav.NavigateTo(ChannelSequence.WatchHref(channel, _channelScope), forceLoad: false);
        await Task.CompletedTask;
    }

    /// <summary>
    /// The id names an episode in episode mode and a channel otherwise. Picking the item already
    /// playing, or an unknown id, does nothing.
    /// </summary>
    private async Task OpenChannelAsync(string channelId)
    {
        if (IsEpisodeList)
        {
            var episode = _episodeSequence.FirstOrDefault(item => item.Id.Equals(channelId, StringComparison.OrdinalIgnoreCase));
            if (episode is not null && !string.Equals(episode.Id, EpisodeId, StringComparison.OrdinalIgnoreCase))
            {
                Nav.NavigateTo(EpisodeWatchHref(episode), forceLoad: false);
            }
            return;
        }

        var channel = _channelSequence.FirstOrDefault(channel => channel.Id.Equals(channelId, StringComparison.OrdinalIgnoreCase));
        if (channel is null || string.Equals(channelId, ChannelId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        Nav.NavigateTo(ChannelSequence.WatchHref(channel, _channelScope), forceLoad: false);
        await Task.CompletedTask;
    }

    /// <summary>
    /// Searches the whole live catalog, not just the current list. The current scope is kept only
    /// if the target channel is in it; otherwise the link uses the all-channels scope.
    /// </summary>
    private async Task OpenChannelNumberAsync(string digits)
    {
        if (!IsLive || string.IsNullOrWhiteSpace(digits))
        {
            return;
        }

        try
        {
            var catalog = await Catalog.GetLiveAsync(false, _cts.Token);
            var target = catalog.Channels.FirstOrDefault(channel => ChannelNumberMatches(channel.Channel.ChannelNumber, digits));
            if (target is null)
            {
                Toasts.Warning("No existe el canal " + digits + ".");
                return;
            }

            var scope = _channelSequence.Any(channel => channel.Id.Equals(target.Id, StringComparison.OrdinalIgnoreCase))
                ? _channelScope : "all";
            Nav.NavigateTo(ChannelSequence.WatchHref(target, scope), forceLoad: false);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            Toasts.Error("No se pudo cambiar de canal.");
        }
    }

    /// <summary>
    /// Leading zeros and spaces are ignored, so "007" matches "7". An all-zero number like "000" is
    /// empty once trimmed and never matches.
    /// </summary>
    private static bool ChannelNumberMatches(string? channelNumber, string digits)
    {
        if (string.IsNullOrWhiteSpace(channelNumber))
        {
            return false;
        }

        var normalized = channelNumber!.Trim().TrimStart('0');
        var typed = digits.Trim().TrimStart('0');
        return normalized.Length > 0
            && string.Equals(normalized, typed, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// For the sports and events scopes it falls back step by step: live sports events, then the
    /// events list, then all channels. The scope field is updated to match the list actually
    /// returned.
    /// </summary>
    private async Task<LiveChannel[]> BuildSequenceAsync(LiveCatalog catalog, string channelId)
    {
        var now = DateTimeOffset.Now;
        if (_channelScope is "sports" or "events")
        {
            try
            {
                // A failure of the sports service is swallowed, and the events list is used
                // instead.
                var sports = await SportsEvents.GetSportsEventsAsync(_cts.Token);
                var liveSports = SportsLiveList.Build(sports, catalog.Channels, channelId, now);
                if (liveSports.Count > 0)
                {
                    _channelScope = "sports";
                    return liveSports.ToArray();
                }
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
            }

            // Mientras el servicio arranca o si la consulta falla, conservar
            // una lista navegable evita bloquear el reproductor en directo.
            _channelScope = "events";
            var eventChannels = ChannelSequence.Build(catalog, _channelScope, Category, now).ToArray();
            if (eventChannels.Length > 0)
            {
                return eventChannels;
            }

            _channelScope = "all";
        }

        return ChannelSequence.Build(catalog, _channelScope, Category, now).ToArray();
    }

    /// <summary>
    /// Turns each channel into a player entry using the guide at the current time. Sports entries
    /// with a program show the event title with teams, the score when both are known (for example "
    /// · 2–1"), and the channel name plus league.
    /// </summary>
    private void RebuildChannelOptions()
    {
        var now = DateTimeOffset.Now;
        _channelOptions = _channelSequence.Select(channel =>
        {
            var epg = channel.NowPlaying(now);
            if (SportsLiveList.IsSportsEntry(channel) && epg.Program is { } program)
            {
                channel.Channel.Extra.TryGetValue("homeTeam", out var home);
                channel.Channel.Extra.TryGetValue("awayTeam", out var away);
                channel.Channel.Extra.TryGetValue("league", out var league);
                var live = SportsPoster.DisplayTitle(program.Title, home, away);
                if (program.HomeScore is { } hs && program.AwayScore is { } @as)
                {
                    live += $" · {hs}–{@as}";
                }

                var sportsName = ChannelNames.Display(channel.Name);
                return new PlayerChannel(
                    channel.Id,
                    live,
                    channel.Channel.ChannelNumber,
                    channel.Channel.PosterUrl ?? channel.Channel.BackdropUrl,
                    string.IsNullOrWhiteSpace(league) ? sportsName : sportsName + " · " + league);
            }

            // Other channels show their name and the current program, or a default live label when
            // the guide has nothing.
            return new PlayerChannel(
                channel.Id,
                channel.Name,
                channel.Channel.ChannelNumber,
                channel.Channel.PosterUrl ?? channel.Channel.BackdropUrl,
                epg.HasProgram ? epg.Title : "Señal en directo");
        }).ToList();
    }

    /// <summary>
    /// Starts details, saved position and stream lookup together. The details may replace _item
    /// with a catalog version that carries its own stream URL, which becomes a second source when
    /// the first lookup throws or returns nothing playable.
    /// </summary>
    private async Task LoadVodPlaybackAsync()
    {
        if (_item is null)
        {
            return;
        }

        var requested = _item;
        var detailsToken = _detailsCts.Token;
        var detailsTask = requested.Kind == ContentKind.Episode
            ? LoadSeriesAsync(requested.SeriesId, detailsToken)
            : LoadMovieMetadataAsync(detailsToken);

        var startTask = ResolveStartPositionAsync(requested);
        var streamTask = ResolveItemStreamAsync(requested, _cts.Token);

        _startPosition = await startTask;

        // Prompt only without an explicit t, with more than 30 s saved, and a known duration.
        // Example: history at 600 s of 2700 s sets _resumePosition to 600 and starts at 0 until
        // the viewer chooses.
        if (StartAt is null && _startPosition > 30 && _resumeDuration > 0)
        {
            _resumePosition = _startPosition;
            _resumePrompt = true;
            _startPosition = 0;
        }

        try
        {
            _stream = await streamTask;
            Logger.LogInformation(
                "LoadVodPlaybackAsync: stream resuelto Playable={Playable} host={Host}",
                _stream?.IsPlayable ?? false,
                HostOf(_stream?.Url));
        }
        catch (SeltaRelApiException error)
        {
            Logger.LogWarning(error,
                "LoadVodPlaybackAsync: error al resolver stream");
            // Waits for the details so that _item holds the catalog version before the two stream
            // URLs are compared. Without a different URL the original error is rethrown.
            await detailsTask;
            if (!HasCatalogFallback(requested))
            {
                throw;
            }

            // Resolves from the updated _item rather than from the requested placeholder.
            _stream = await ResolveItemStreamAsync(_item, _cts.Token);
            Logger.LogInformation(
                "LoadVodPlaybackAsync: fallback de catálogo resuelto Playable={Playable} host={Host}",
                _stream?.IsPlayable ?? false,
                HostOf(_stream?.Url));
            return;
        }

        if (_stream?.IsPlayable != true)
        {
            Logger.LogWarning(
                "LoadVodPlaybackAsync: stream no es playable; se intenta fallback de detalle");
            // Same second-source rule as the error case; with no other URL the unplayable stream
            // stays and LoadAsync reports it.
            await detailsTask;
            if (HasCatalogFallback(requested))
            {
                _stream = await ResolveItemStreamAsync(_item, _cts.Token);
                Logger.LogInformation(
                    "LoadVodPlaybackAsync: detalle resuelto Playable={Playable} host={Host}",
                    _stream?.IsPlayable ?? false,
                    HostOf(_stream?.Url));
            }
            return;
        }

        // Not awaited, so playback starts before the details finish, and the list and subtitle
        // render once they arrive.
        CompleteDetailsAsync(detailsTask, detailsToken);
    }
    /// <summary>
    /// True only when the details gave _item a non-blank stream URL that differs from the one in
    /// the requested item.
    /// </summary>
    private bool HasCatalogFallback(MediaItem requested)
    {
        return _item is not null && !string.IsNullOrWhiteSpace(_item.StreamUrl)
            && _item.StreamUrl != requested.StreamUrl;
    }

    /// <summary>
    /// Re-renders when the details complete unless a newer load or disposal cancelled their token.
    /// Both detail loaders catch their other errors, so a cancellation is what can escape here.
    /// </summary>
    private async Task CompleteDetailsAsync(Task detailsTask, CancellationToken token)
    {
        try
        {
            await detailsTask;
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (!token.IsCancellationRequested)
        {
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// The first episode is the one with the lowest season number and the lowest episode number. An
    /// empty series or any failure returns false, and the series then goes down the movie path.
    /// </summary>
    private async Task<bool> TryRedirectSeriesToEpisodeAsync(MediaItem seriesItem)
    {
        try
        {
            var detail = await Catalog.GetSeriesDetailAsync(seriesItem.Id, _cts.Token);
            var first = detail?.Seasons
                .OrderBy(season => season.Number)
                .SelectMany(season => season.Episodes.OrderBy(item => item.EpisodeNumber))
                .FirstOrDefault();
            if (first is null)
            {
                return false;
            }

            _series = detail;
            _seriesTitle = detail?.Series.Title ?? seriesItem.Title;
            Nav.NavigateTo(EpisodeWatchHref(first), forceLoad: false);
            return true;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            Logger.LogDebug(error, "No se pudo resolver el primer episodio de la serie");
            return false;
        }
    }

    /// <summary>
    /// All stream lookups go through this one catalog call, including refreshes and native channel
    /// lookups.
    /// </summary>
    private async Task<StreamLink?> ResolveItemStreamAsync(MediaItem item, CancellationToken cancellationToken, bool forceRefresh = false)
    {
        return await Catalog.ResolveStreamAsync(item, cancellationToken, forceRefresh);
    }

    /// <summary>
    /// Flattens the seasons into one ordered episode list and keeps only this series' history. It
    /// finds the current episode by id, then by season and number, copies catalog fields onto
    /// _item, and sets the next episode. Failures leave the list empty.
    /// </summary>
    private async Task LoadSeriesAsync(string? seriesId, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(seriesId) || _item is null)
        {
            return;
        }

        try
        {
            _series = await Catalog.GetSeriesDetailAsync(seriesId, token);
            _seriesTitle = _series?.Series.Title ?? _item?.SeriesTitle ?? SeriesTitle;

            var ordered = _series?.Seasons
                .OrderBy(season => season.Number)
                .SelectMany(season => season.Episodes.OrderBy(item => item.EpisodeNumber))
                .ToArray() ?? [];
            _episodeSequence = ordered;
            _allEpisodes = ordered;

            var saved = await History.GetAllAsync(token);
            _episodeProgress.Clear();
            foreach (var item in saved.Where(item => ordered.Any(episode => episode.Id.Equals(item.Id, StringComparison.OrdinalIgnoreCase))))
            {
                _episodeProgress[item.Id] = item;
            }

            _watchedKeys = await Watched.GetKeysAsync(token);

            _episodeIndex = Array.FindIndex(_episodeSequence, episode =>
                episode.Id.Equals(_item!.Id, StringComparison.OrdinalIgnoreCase));

            // Falls back to season and number when the id is not in the list, for example with a
            // link that carries another id form.
            if (_episodeIndex < 0 && _item!.SeasonNumber is { } currentSeason
                && _item.EpisodeNumber is { } currentNumber)
            {
                _episodeIndex = Array.FindIndex(_episodeSequence, episode =>
                    episode.SeasonNumber == currentSeason && episode.EpisodeNumber == currentNumber);
            }

            RebuildEpisodeOptions();

            var index = Array.FindIndex(ordered, episode =>
                episode.Id.Equals(_item!.Id, StringComparison.OrdinalIgnoreCase));

            if (index < 0 && _item!.SeasonNumber is { } seasonNumber && _item.EpisodeNumber is { } number)
            {
                index = Array.FindIndex(ordered, episode =>
                    episode.SeasonNumber == seasonNumber && episode.EpisodeNumber == number);
            }

            // Renders the list before _item is updated from the catalog episode.
            await InvokeAsync(StateHasChanged);

            if (index >= 0)
            {
                // Completar temporada/número si la ruta llegó incompleta (p. ej. link externo).
                // No se usa NavigateTo para no reiniciar el reproductor.
                var match = ordered[index];
                // The catalog episode wins, but blank or missing titles and images keep the values
                // from the placeholder.
                _item = match with
                {
                    Title = string.IsNullOrWhiteSpace(match.Title) ? _item!.Title : match.Title,
                    BackdropUrl = match.BackdropUrl ?? _item!.BackdropUrl,
                    PosterUrl = match.PosterUrl ?? _item!.PosterUrl,
                    SeriesTitle = _seriesTitle ?? match.SeriesTitle ?? _item!.SeriesTitle
                };
            }

            // The next episode is the following entry in the flattened order, so the last episode
            // of a season leads to the first of the next; the final episode has none.
            if (index >= 0 && index + 1 < ordered.Length)
            {
                _nextEpisode = ordered[index + 1];
            }
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
        }
    }

    private string EpisodeWatchHref(MediaItem episode)
    {
        // La serie indicada por el origen controla el contexto de la reproducción.
        // No se recupera por el título porque los títulos pueden repetirse.

        var seriesIdValue = episode.SeriesId ?? _series?.Series.Id ?? SeriesId ?? string.Empty;
        // A missing season or episode number gives an empty query value.
        var seriesTitle = episode.SeriesTitle ?? _seriesTitle ?? SeriesTitle ?? string.Empty;
        return $"/watch/episode/{Uri.EscapeDataString(episode.Id)}?series={Uri.EscapeDataString(seriesIdValue)}&" +
               $"seriesTitle={Uri.EscapeDataString(seriesTitle)}&" +
               $"title={Uri.EscapeDataString(episode.Title)}&" +
               $"season={episode.SeasonNumber}&episode={episode.EpisodeNumber}&" +
               $"poster={Uri.EscapeDataString(episode.PosterUrl ?? episode.BackdropUrl ?? string.Empty)}";
    }

    /// <summary>
    /// Builds episode entries. Example: season 1 with no episode number at position 2 gives "T01
    /// E03". History at 900 s of 2700 s gives a fraction of 0.33, and the fraction is clamped to 0
    /// to 1.
    /// </summary>
    private void RebuildEpisodeOptions()
    {
        _channelOptions = _episodeSequence.Select((episode, index) =>
        {
            var title = episode.Title;
            var code = $"T{episode.SeasonNumber.GetValueOrDefault():D2} E{episode.EpisodeNumber ?? index + 1:D2}";
            _episodeProgress.TryGetValue(episode.Id, out var progress);
            var fraction = progress is not null && progress.DurationSeconds > 0
                ? Math.Clamp(progress.PositionSeconds / progress.DurationSeconds, 0, 1) : 0;
            var watched = _markedWatched.Contains(episode.Id)
                || WatchedService.Contains(_watchedKeys!, episode);
            return new PlayerChannel(
                episode.Id, title, code,
                episode.PosterUrl ?? episode.BackdropUrl,
                episode.Description ?? "Episodio",
                fraction, watched, episode.SeasonNumber);
        }).ToList();
    }

    /// <summary>
    /// Skips channels. A metadata result replaces _item, while blank titles and missing images or
    /// categories keep the earlier values; failures leave _item as it was.
    /// </summary>
    private async Task LoadMovieMetadataAsync(CancellationToken token)
    {
        if (_item is null || _item.Kind == ContentKind.Channel)
        {
            return;
        }

        try
        {
            var detail = await Catalog.GetPlaybackMetadataAsync(_item, token);
            if (detail is null)
            {
                return;
            }

            _item = detail with
            {
                Title = string.IsNullOrWhiteSpace(detail.Title) ? _item.Title : detail.Title,
                BackdropUrl = detail.BackdropUrl ?? _item.BackdropUrl,
                PosterUrl = detail.PosterUrl ?? _item.PosterUrl,
                CategoryName = detail.CategoryName ?? _item.CategoryName
            };
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // El reproductor ya cuenta con título y carátula enviados desde el detalle.
        }
    }

    /// <summary>
    /// True when the metadata names a Matroska container or extension, HEVC video, or AC3, EAC3 or
    /// DTS audio, compared without regard to case. Without metadata it returns false.
    /// </summary>
    private static bool NeedsNativePlayback(MediaItem item)
    {
        if (item?.Extra is null)
        {
            return false;
        }

        // A missing key or a null value reads as an empty string, which matches none of the
        // checks.
        string Read(string key)
        {
            return item.Extra.TryGetValue(key, out var value) ? (value ?? string.Empty).Trim() : string.Empty;
        }

        var container = Read("container");
        var extension = Read("extension");
        var videoCodec = Read("videoCodec");
        var audioCodec = Read("audioCodec");
        var isMatroska = container.Equals("mkv", StringComparison.OrdinalIgnoreCase)
            || container.Equals("matroska", StringComparison.OrdinalIgnoreCase)
            || extension.Equals("mkv", StringComparison.OrdinalIgnoreCase);
        var requiresHevc = videoCodec.Equals("hevc", StringComparison.OrdinalIgnoreCase)
            || videoCodec.Equals("h265", StringComparison.OrdinalIgnoreCase);
        var requiresDolby = audioCodec.Equals("ac3", StringComparison.OrdinalIgnoreCase)
            || audioCodec.Equals("eac3", StringComparison.OrdinalIgnoreCase)
            || audioCodec.Equals("dts", StringComparison.OrdinalIgnoreCase);
        return isMatroska || requiresHevc || requiresDolby;
    }

    /// <summary>
    /// Live content starts at 0 and a positive t is used as given. Otherwise resumable history is
    /// used, which also sets _resumeDuration for the prompt check. Errors fall back to 0.
    /// </summary>
    private async Task<double> ResolveStartPositionAsync(MediaItem item)
    {
        if (IsLive)
        {
            return 0;
        }

        if (StartAt is > 0)
        {
            return StartAt.Value;
        }

        try
        {
            var progress = await History.GetAsync(item.Id, _cts.Token);
            if (progress is not null && ContinueWatching.IsResumable(progress))
            {
                _resumeDuration = progress.DurationSeconds;
                return progress.PositionSeconds;
            }
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
        }

        return 0;
    }

    /// <summary>
    /// The first positive position of a load sends the player-start metric once. For non-live items
    /// each report updates presence, and a report is persisted only when 15 s have passed since the
    /// last save. Example: reports at 0, 5 and 16 s persist at 0 and 16.
    /// </summary>
    private async Task SaveProgressAsync(PlayerProgress progress)
    {
        _lastProgress = progress;
        if (!_startMetricReported && progress.Position > 0 && _item is not null && Sync.IsConfigured && !Session.IsDemo)
        {
            _startMetricReported = true;
            var kind = _item.Kind.ToString().ToLowerInvariant();
            var elapsed = Math.Max(0,
                (DateTimeOffset.UtcNow - _playbackLoadStartedAt).TotalMilliseconds);
            _ = Sync.ReportClientMetricAsync(
                "player-start", $"{kind}:{_item.Id}", elapsed,
                Nav.Uri, Device.DeviceName, Device.PlatformName);
        }
        if (IsLive || _item is null)
        {
            return;
        }

        Presence.ReportAsync(_item, progress.Position, progress.Duration, true, false);

        var now = DateTimeOffset.UtcNow;
        if (now - _lastProgressSavedAt < ProgressSaveInterval)
        {
            return;
        }

        _lastProgressSavedAt = now;
        await PersistProgressAsync(progress);
    }

    /// <summary>
    /// Pause saves at once, ignores the throttle, and restarts the 15 s interval.
    /// </summary>
    private async Task SaveProgressNowAsync(PlayerProgress progress)
    {
        _lastProgress = progress;
        if (IsLive || _item is null)
        {
            return;
        }

        Presence.ReportAsync(_item, progress.Position, progress.Duration, false, false);
        _lastProgressSavedAt = DateTimeOffset.UtcNow;
        await PersistProgressAsync(progress);
    }

    /// <summary>
    /// Save failures and cancellations are swallowed, so a history error never reaches the player
    /// callback.
    /// </summary>
    private async Task PersistProgressAsync(PlayerProgress progress)
    {
        if (_item is null)
        {
            return;
        }

        try
        {
            await History.SaveAsync(_item, progress.Position, progress.Duration, _cts.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // Guardar un avance no debe interrumpir la reproducción.
        }
    }

    /// <summary>
    /// Saves the position as the full duration so the item reads as finished. The countdown runs
    /// only when the setting allows it and a next episode exists.
    /// </summary>
    private async Task HandleEndedAsync()
    {
        if (IsLive)
        {
            return;
        }

        if (_lastProgress is not null && _item is not null)
        {
            await History.SaveAsync(_item, _lastProgress.Duration, _lastProgress.Duration, _cts.Token);
        }

        // El avance automático sólo aplica a episodios con un siguiente real.
        if (Settings.AutoplayNext && _nextEpisode is not null)
        {
            await RunNextCountdownAsync();
        }
    }

    /// <summary>
    /// Replaces any earlier countdown, shows 5 down to 1 one second apart, and then plays the next
    /// episode. Cancel, Play now and a new load all cancel it through its own token.
    /// </summary>
    private async Task RunNextCountdownAsync()
    {
        _nextCountdownCts?.Cancel();
        _nextCountdownCts?.Dispose();
        var cts = new CancellationTokenSource();
        _nextCountdownCts = cts;
        var expectedId = _item?.Id;
        try
        {
            for (var seconds = 5; seconds > 0; seconds--)
            {
                _nextCountdown = seconds;
                await InvokeAsync(StateHasChanged);
                await Task.Delay(TimeSpan.FromSeconds(1), cts.Token);
            }

            _nextCountdown = null;
            await InvokeAsync(StateHasChanged);

            // No reproducir `_nextEpisode` si durante el temporizador el usuario
            // ya avanzó a otro episodio (siguiente manual, selector o botón Atrás).
            if (!string.Equals(_item?.Id, expectedId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // PlayNextAsync returns early if a load has cleared _nextEpisode by now.
            await PlayNextAsync();
        }
        catch (OperationCanceledException)
        {
            _nextCountdown = null;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Stops the countdown and goes straight to the next episode.
    /// </summary>
    private async Task PlayNextNowAsync()
    {
        _nextCountdownCts?.Cancel();
        _nextCountdown = null;
        await PlayNextAsync();
    }

    private void CancelNextCountdown()
    {
        _nextCountdownCts?.Cancel();
        _nextCountdown = null;
    }

    /// <summary>
    /// Both resume choices clear the prompt; the next render creates the player at the chosen
    /// offset.
    /// </summary>
    private async Task ContinueFromResumeAsync()
    {
        _startPosition = _resumePosition;
        _resumePrompt = false;
        await Task.CompletedTask;
    }

    private async Task StartFromBeginningAsync()
    {
        _startPosition = 0;
        _resumePrompt = false;
        await Task.CompletedTask;
    }

    /// <summary>
    /// Negative seconds are shown as zero.
    /// </summary>
    private static string Clock(double seconds)
    {
        return TextUtil.FormatClock(TimeSpan.FromSeconds(Math.Max(0, seconds)));
    }

    /// <summary>
    /// Saves the last progress before leaving, then navigates to the next episode. The navigation
    /// re-enters OnParametersSet and queues its load.
    /// </summary>
    private async Task PlayNextAsync()
    {
        if (_nextEpisode is null)
        {
            return;
        }

        if (_lastProgress is not null && _item is not null && !IsLive)
        {
            await SaveProgressForExitAsync();
        }

        var next = _nextEpisode;
        Nav.NavigateTo(EpisodeHref(next), forceLoad: false);
    }

    /// <summary>
    /// A position within 1.5 s of the end is saved as the full duration. Example: 2698.8 of 2700 s
    /// saves 2700.
    /// </summary>
    private async Task SaveProgressForExitAsync()
    {
        if (_lastProgress is null || _item is null || IsLive)
        {
            return;
        }

        var position = _lastProgress.Position;
        var duration = _lastProgress.Duration;
        if (duration > 0 && position >= duration - 1.5)
        {
            position = duration;
        }

        await History.SaveAsync(_item, position, duration, _cts.Token);
    }

    /// <summary>
    /// Only sends a metric with the item and the player's message; the screen state does not
    /// change.
    /// </summary>
    private async Task HandlePlaybackError(string message)
    {
        if (_item is not null && Sync.IsConfigured && !Session.IsDemo)
        {
            var kind = _item.Kind.ToString().ToLowerInvariant();
            _ = Sync.ReportClientMetricAsync(
                "player-error", $"{kind}:{_item.Id}:{message}", 1,
                Nav.Uri, Device.DeviceName, Device.PlatformName);
        }
        await Task.CompletedTask;
    }

    /// <summary>
    /// Clears the load key and queues a new load of the current id, waiting for it so that Busy
    /// stays set until it is done.
    /// </summary>
    private async Task RetryAsync()
    {
        if (_retrying)
        {
            return;
        }

        _retrying = true;
        try
        {
            var id = ChannelId ?? EpisodeId ?? MovieId ?? string.Empty;
            _loadedKey = null;
            _pendingLoad = LoadAfterAsync(_pendingLoad, ++_loadVersion, id);
            await _pendingLoad;
        }
        finally
        {
            _retrying = false;
        }
    }

    /// <summary>
    /// The event may be raised outside the render context, so the close runs through InvokeAsync.
    /// </summary>
    private void OnProfileSessionLost(ClientErrorInfo error)
    {
        _ = InvokeAsync(async () => await CloseAsync());
    }

    /// <summary>
    /// Saves progress once, starts the stream release without waiting, and navigates back. A failed
    /// save does not stop the navigation.
    /// </summary>
    private async Task CloseAsync()
    {
        if (_closing)
        {
            return;
        }

        _closing = true;
        try
        {
            if (_lastProgress is not null && _item is not null && !IsLive)
            {
                await SaveProgressForExitAsync();
            }
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
        }
        // Libera inmediatamente el reproductor nativo en vez
        // de esperar a un DisposeAsync perezoso del Shell.
        _ = Catalog.ReleaseStreamAsync(CancellationToken.None);
        Nav.NavigateTo(BackHref, forceLoad: false);
    }

    /// <summary>
    /// Live goes back to the sports or live list, following the list value. Episodes go to their
    /// series page, or to the series list without a series id. Other items go to their title page
    /// by kind, or home when there is no item.
    /// </summary>
    private string BackHref
    {
        get
        {
            if (IsLive)
            {
                return string.Equals(ListScope, "sports", StringComparison.OrdinalIgnoreCase)
                    ? "/sports" : "/live";
            }

            if (_item?.Kind == ContentKind.Episode)
            {
                var seriesId = _item.SeriesId ?? SeriesId;
                if (!string.IsNullOrWhiteSpace(seriesId))
                {
                    return $"/title/series/{Uri.EscapeDataString(seriesId)}?title={Uri.EscapeDataString(_seriesTitle ?? _item.SeriesTitle ?? "Serie")}&poster={Uri.EscapeDataString(_series?.Series.PosterUrl ?? _item.PosterUrl ?? string.Empty)}&backdrop={Uri.EscapeDataString(_series?.Series.BackdropUrl ?? _item.BackdropUrl ?? string.Empty)}";
                }

                return "/series";
            }

            return _item is null
                ? "/home"
                : $"/title/{_item.Kind.ToString().ToLowerInvariant()}/{Uri.EscapeDataString(_item.Id)}?title={Uri.EscapeDataString(_item.Title)}&poster={Uri.EscapeDataString(_item.PosterUrl ?? string.Empty)}&backdrop={Uri.EscapeDataString(_item.BackdropUrl ?? string.Empty)}";
        }
    }

    /// <summary>
    /// Unlike EpisodeWatchHref, it also passes a backdrop, falling back to the series or current
    /// item images.
    /// </summary>
    private string EpisodeHref(MediaItem episode)
    {
        var itemId = Uri.EscapeDataString(episode.Id);
        return $"/watch/episode/{itemId}?series={Uri.EscapeDataString(episode.SeriesId ?? _series?.Series.Id ?? SeriesId ?? string.Empty)}&title={Uri.EscapeDataString(episode.Title)}&poster={Uri.EscapeDataString(episode.PosterUrl ?? _item?.PosterUrl ?? string.Empty)}&backdrop={Uri.EscapeDataString(episode.BackdropUrl ?? _series?.Series.BackdropUrl ?? _item?.BackdropUrl ?? string.Empty)}&season={episode.SeasonNumber}&episode={episode.EpisodeNumber}&seriesTitle={Uri.EscapeDataString(_seriesTitle ?? _item?.SeriesTitle ?? string.Empty)}";
    }

    /// <summary>
    /// Builds the now-playing text from the guide: title, time range and any detail lines, each on
    /// its own line. It then records live history, so a guide change updates the history entry.
    /// </summary>
    private void UpdateNowPlaying()
    {
        if (_channel is null)
        {
            return;
        }

        var epg = _channel.NowPlaying(DateTimeOffset.Now);
        if (!epg.HasProgram || epg.Program is null)
        {
            _nowPlaying = "Programación no disponible";
            SaveLiveHistoryIfPlaying();
            return;
        }

        var baseText = "Ahora: " + epg.Title + " · " + epg.Program.TimeRange("");
        // Sinopsis/detalles del programa, cuando la guía los trae.
        if (epg.Program.DetailLines.Count > 0)
        {
            baseText += "\n" + string.Join('\n', epg.Program.DetailLines);
        }

        _nowPlaying = baseText;
        SaveLiveHistoryIfPlaying();
    }

    // La miniatura/programa del en-vivo conviene adjuntarlos tan pronto estén resueltos,
    // no sólo al cerrar.
    private void SaveLiveHistoryIfPlaying()
    {
        // History is written only for live content with a playable stream.
        if (!IsLive || _item is null || _stream?.IsPlayable != true)
        {
            return;
        }

        _ = History.SaveLiveAsync(_item, _nowPlaying, _cts.Token);
    }

    /// <summary>
    /// Ticks once a minute, with the first tick one minute after start. The sports scope rebuilds
    /// its list each tick, then the guide text and entries are refreshed and rendered. Cancellation
    /// ends the loop quietly.
    /// </summary>
    private async Task UpdateEpgLoopAsync(CancellationToken token)
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
            while (await timer.WaitForNextTickAsync(token))
            {
                if (_channelScope == "sports" && !string.IsNullOrWhiteSpace(ChannelId))
                {
                    // Los eventos y la compuerta de señal de los deportes se reevalúan
                    // periódicamente, sin requerir navegación para aparecer o salir.
                    await InvokeAsync(() => LoadChannelSequenceAsync(ChannelId));
                }

                await InvokeAsync(() =>
                {
                    UpdateNowPlaying();
                    RebuildChannelOptions();
                    StateHasChanged();
                });
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Treats whitespace the same as null.
    /// </summary>
    private static string? EmptyToNull(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// Parsing ignores case; anything unrecognised becomes Movie.
    /// </summary>
    private static ContentKind ParseKind(string? value)
    {
        return Enum.TryParse<ContentKind>(value, true, out var kind) ? kind : ContentKind.Movie;
    }

    /// <summary>
    /// Stops presence, unsubscribes, releases the stream and resets brightness. It then cancels and
    /// disposes every token source, so queued loads return in LoadAfterAsync and background loops
    /// end.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        _ = Presence.StopAsync();
        if (_sessionLostSubscribed)
        {
            ProfileSessions.SessionLost -= OnProfileSessionLost;
            _sessionLostSubscribed = false;
        }
        _ = Catalog.ReleaseStreamAsync(CancellationToken.None);
        ScreenBrightness.Set(null);
        _nextCountdownCts?.Cancel();
        _nextCountdownCts?.Dispose();
        _cts.Cancel();
        _cts.Dispose();
        _epgCts.Cancel();
        _epgCts.Dispose();
        _detailsCts.Cancel();
        _detailsCts.Dispose();
        return ValueTask.CompletedTask;
    }

    // Sólo el host de una URL (para diagnóstico; no expone el enlace completo).
    private static string HostOf(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : "(sin url)";
}
