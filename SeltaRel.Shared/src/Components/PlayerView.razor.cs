/*
 * Plays one item at a time, either in a page video element driven through a JavaScript module or,
 * when chosen once at start, in the host's player through INativePlaybackService. Parameters from
 * the parent decide what to load: OnParametersSet notes a changed item or address, and
 * OnAfterRenderAsync first attaches the module and then reloads when a change is pending. The
 * module reports back through the JSInvokable methods for time, state, tracks, keys, errors and
 * the end; they update the private state and then raise the parent's callbacks. BuildRenderTree
 * draws the controls and panels from that state, and their buttons call back into the module
 * through CallAsync.
 */
using System.Globalization;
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
/// The video player of the Watch page. In the page it drives a &lt;video&gt; through
/// js/player.js (HLS through hls.js where the browser has none of its own); where the item needs
/// the host's native player and the host has one, the request goes to INativePlaybackService and
/// its result comes back through the same callbacks. Playback and subtitle preferences are read
/// from IAppSettings when the player starts.
/// </summary>
public class PlayerView : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Loaded once with a JavaScript dynamic import in AttachAsync; the module's create function
    /// returns the per-player object that every later call goes through.
    /// </summary>
    private const string PlayerModulePath = "./_content/SeltaRel.Shared/js/player.js?v=1";
    /// <summary>
    /// Playback speeds offered in the settings panel for non-live items; SetRateAsync stores the
    /// chosen one in _rate.
    /// </summary>
    private static readonly double[] Rates = { 0.5, 0.75, 1, 1.25, 1.5, 2 };
    /// <summary>Time the typed channel digits wait for another digit before they are sent.</summary>
    private static readonly TimeSpan DigitDelay = TimeSpan.FromMilliseconds(1500);

    /// <summary>
    /// Inline SVG markup for the buttons that draw their own glyph through AddIconButton instead of
    /// an Icon component.
    /// </summary>
    private const string PauseSvg = "<svg viewBox=\"0 0 24 24\" width=\"22\" height=\"22\" aria-hidden=\"true\" fill=\"currentColor\"><rect x=\"6\" y=\"5\" width=\"4\" height=\"14\" rx=\"1\"/><rect x=\"14\" y=\"5\" width=\"4\" height=\"14\" rx=\"1\"/></svg>";
    private const string BackTenSvg = "<svg viewBox=\"0 0 24 24\" width=\"22\" height=\"22\" aria-hidden=\"true\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\"><path d=\"M4 12a8 8 0 1 0 2.3-5.6\"/><path d=\"M4 4v4h4\"/><text x=\"12\" y=\"15.5\" font-size=\"7\" text-anchor=\"middle\" fill=\"currentColor\" stroke=\"none\">10</text></svg>";
    private const string ForwardTenSvg = "<svg viewBox=\"0 0 24 24\" width=\"22\" height=\"22\" aria-hidden=\"true\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\"><path d=\"M20 12a8 8 0 1 1-2.3-5.6\"/><path d=\"M20 4v4h-4\"/><text x=\"12\" y=\"15.5\" font-size=\"7\" text-anchor=\"middle\" fill=\"currentColor\" stroke=\"none\">10</text></svg>";
    private const string VolumeSvg = "<svg viewBox=\"0 0 24 24\" width=\"22\" height=\"22\" aria-hidden=\"true\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linejoin=\"round\"><path d=\"M4 9h4l5-4v14l-5-4H4z\"/><path d=\"M16.5 8.5a5 5 0 0 1 0 7\"/></svg>";
    private const string MutedSvg = "<svg viewBox=\"0 0 24 24\" width=\"22\" height=\"22\" aria-hidden=\"true\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linejoin=\"round\"><path d=\"M4 9h4l5-4v14l-5-4H4z\"/><path d=\"M17 9l5 6M22 9l-5 6\"/></svg>";
    private const string FullscreenSvg = "<svg viewBox=\"0 0 24 24\" width=\"22\" height=\"22\" aria-hidden=\"true\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\"><path d=\"M4 9V4h5M20 9V4h-5M4 15v5h5M20 15v5h-5\"/></svg>";

    /// <summary>
    /// Injected services: JS imports and calls the module, Settings supplies preferences, Native
    /// plays on the host, and ScreenAwake is switched on at attach and off at dispose.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IAppSettings Settings { get; set; } = default!;
    [Inject] private INativePlaybackService Native { get; set; } = default!;
    [Inject] private IScreenAwake ScreenAwake { get; set; } = default!;

    [Parameter] public string? Title { get; set; }
    [Parameter] public string? Subtitle { get; set; }
    /// <summary>
    /// A change to this, or to ContentId, is what triggers a reload once a page player exists.
    /// </summary>
    [Parameter] public string? StreamUrl { get; set; }
    [Parameter] public string? ContentId { get; set; }
    /// <summary>Gives a fresh address for the stream; null when none could be had.</summary>
    [Parameter] public Func<CancellationToken, Task<string?>>? RefreshStream { get; set; }
    [Parameter] public string? MimeType { get; set; }
    [Parameter] public bool IsLive { get; set; }
    /// <summary>
    /// Together with the NativePlayback setting, Native.IsSupported and a non-blank StreamUrl, this
    /// decides _native at the first parameter set only.
    /// </summary>
    [Parameter] public bool NativeEligible { get; set; }
    [Parameter] public Func<string, CancellationToken, Task<string?>>? ResolveNativeChannel { get; set; }
    [Parameter] public string? PosterUrl { get; set; }
    /// <summary>Seconds; ignored for live.</summary>
    [Parameter] public double StartPosition { get; set; }
    [Parameter] public bool Autoplay { get; set; } = true;
    [Parameter] public string? NowPlaying { get; set; }
    [Parameter] public SkipTimes? SkipTimes { get; set; }
    [Parameter] public IReadOnlyList<MediaTrack> AudioTracks { get; set; } = [];
    [Parameter] public IReadOnlyList<MediaTrack> SubtitleTracks { get; set; } = [];
    /// <summary>
    /// Shows the next button and, with credits times, turns the skip button into a next-episode
    /// button during the credits.
    /// </summary>
    [Parameter] public bool HasNext { get; set; }
    [Parameter] public string? NextLabel { get; set; }
    /// <summary>
    /// Shows the previous and next step buttons and lets the channel key action through; the step
    /// is -1 or +1.
    /// </summary>
    [Parameter] public bool HasChannelSteps { get; set; }
    [Parameter] public bool IsEpisodeList { get; set; }
    [Parameter] public string? ChannelListTitle { get; set; }
    /// <summary>
    /// Rows of the list panel; for live items they are also passed to the host's player as its
    /// channel list.
    /// </summary>
    [Parameter] public IReadOnlyList<PlayerChannel> Channels { get; set; } = [];
    [Parameter] public string? CurrentChannelId { get; set; }
    [Parameter] public IReadOnlyList<int> Seasons { get; set; } = [];
    [Parameter] public int? SelectedSeason { get; set; }
    [Parameter] public EventCallback<int> OnSeasonChanged { get; set; }
    [Parameter] public EventCallback<string> OnMarkWatched { get; set; }
    [Parameter] public EventCallback<int> OnChannelStep { get; set; }
    [Parameter] public EventCallback<string> OnChannelSelect { get; set; }
    [Parameter] public EventCallback<string> OnChannelNumber { get; set; }
    /// <summary>
    /// Raised only with a position above zero, from time reports and from a finished host playback.
    /// </summary>
    [Parameter] public EventCallback<PlayerProgress> OnProgress { get; set; }
    [Parameter] public EventCallback<PlayerProgress> OnPause { get; set; }
    [Parameter] public EventCallback OnEnded { get; set; }
    [Parameter] public EventCallback OnNext { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public EventCallback<string> OnPlaybackError { get; set; }

    /// <summary>
    /// Cancelled in DisposeAsync; every interop call, the native playback and stream refreshes take
    /// its token, so they stop when the component goes.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private ElementReference _root;
    private ElementReference _video;
    private ElementReference _subtitleBox;
    /// <summary>
    /// _module is the imported script and _player the object its create function returned; _player
    /// is null until an attach succeeds, and CallAsync does nothing until then.
    /// </summary>
    private IJSObjectReference? _module;
    private IJSObjectReference? _player;
    /// <summary>
    /// Lets the module call the JSInvokable methods on this instance; it is released last in
    /// DisposeAsync.
    /// </summary>
    private DotNetObjectReference<PlayerView>? _self;
    /// <summary>
    /// Set once a time report shows a position above zero; before that a playing state still counts
    /// as buffering.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Guards AttachAsync against a second attach while the first is still awaiting the module.
    /// </summary>
    private bool _attaching;
    private bool _disposed;
    /// <summary>Null until the first parameters decide between the host's player and the page.</summary>
    private bool? _native;
    /// <summary>
    /// True while a host playback is in progress, so later renders do not start another one.
    /// </summary>
    private bool _nativeRunning;
    /// <summary>
    /// The last StreamUrl and ContentId seen in OnParametersSet, compared with the next parameters
    /// to detect a change.
    /// </summary>
    private string? _paramUrl;
    private string? _paramContentId;
    /// <summary>
    /// Set when the pending reload is for another item, so OnAfterRenderAsync restarts at
    /// StartPosition rather than at the current position.
    /// </summary>
    private bool _newItemPending;
    /// <summary>
    /// The address last handed to the module's load, including a refreshed one from OnPlayerError
    /// or RetryAsync.
    /// </summary>
    private string? _loadedUrl;
    private bool _reloadPending;

    private double _position;
    private double _duration;
    /// <summary>
    /// Value of the seek bar while it is being dragged; null otherwise, so the bar then follows
    /// _position.
    /// </summary>
    private double? _seekValue;
    private bool _playing;
    /// <summary>
    /// Starts true so the spinner shows until the first state or time report says otherwise.
    /// </summary>
    private bool _buffering = true;
    private bool _muted;
    private string? _error;
    private bool _retrying;
    /// <summary>Set when a failure has used its one fresh address; cleared after steady playback.</summary>
    private bool _refreshUsed;
    /// <summary>
    /// Position at which the refresh was used; steady playback is judged from it in OnPlayerTime.
    /// </summary>
    private double _refreshedAt;
    /// <summary>
    /// Each load lets the intro and the recap be skipped automatically once; LoadAsync resets both.
    /// </summary>
    private bool _introSkipped;
    private bool _recapSkipped;

    /// <summary>
    /// Which panel is open: "settings", "list" or null for none.
    /// </summary>
    private string? _menu;
    private IReadOnlyList<PlayerLevel> _levels = [];
    private IReadOnlyList<PlayerTrack> _audio = [];
    private IReadOnlyList<PlayerTrack> _subtitles = [];
    /// <summary>
    /// Current indices as the module reports them; -1 means automatic quality, default audio or
    /// subtitles off.
    /// </summary>
    private int _level = -1;
    private int _audioIndex = -1;
    private int _subtitleIndex = -1;
    private double _rate = 1;

    /// <summary>
    /// Channel number typed so far with number keys; _digitsCts cancels the pending send when
    /// another digit comes.
    /// </summary>
    private string _digits = string.Empty;
    private CancellationTokenSource? _digitsCts;

    // Preferences, read once when the player starts.
    private bool _autoSkip;
    private string _subtitleStyle = string.Empty;
    private string _subtitlePosition = "bottom";

    /// <summary>
    /// Preferences are copied here once, so changes made in Settings while the player is open take
    /// effect on the next player, except for the subtitle language chosen in the panel.
    /// </summary>
    protected override void OnInitialized()
    {
        _autoSkip = Settings.AutoSkipIntro;
        _rate = Settings.PlaybackRate;
        _subtitlePosition = Settings.SubtitlePosition;
        _subtitleStyle = SubtitleStyle(Settings);
    }

    protected override void OnParametersSet()
    {
        // ??= makes the choice once for the life of the component; later parameters never switch
        // between host and page player.
        _native ??= NativeEligible && Settings.NativePlayback && Native.IsSupported && !string.IsNullOrWhiteSpace(StreamUrl);
        // Watch keeps this player for the next item: another item loads at its own start position,
        // even from the same address.
        var newItem = !string.Equals(_paramContentId, ContentId, StringComparison.Ordinal);
        // On the first parameter set _paramContentId is null, so any ContentId counts as new, but
        // with no _player yet no reload is flagged and AttachAsync loads the item itself.
        _paramContentId = ContentId;
        if (newItem || !string.Equals(_paramUrl, StreamUrl, StringComparison.Ordinal))
        {
            _paramUrl = StreamUrl;
            // A refresh the player asked for comes back as the address it already plays.
            if (_player is not null && (newItem || !string.Equals(StreamUrl, _loadedUrl, StringComparison.Ordinal)))
            {
                _reloadPending = true;
                _newItemPending |= newItem;
            }
        }
    }

    /// <summary>
    /// Runs after every render, so each branch must be a no-op when nothing is pending.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_disposed)
        {
            return;
        }

        if (_native == true)
        {
            // RunNativeAsync is not awaited, since the host playback lasts until the user leaves
            // it; _nativeRunning keeps later renders from starting a second one.
            if (!_nativeRunning)
            {
                _nativeRunning = true;
                _ = RunNativeAsync();
            }
            return;
        }

        // Attaching needs the element references captured during render, which is why it happens
        // here and not in OnInitialized.
        if (_player is null)
        {
            await AttachAsync();
            return;
        }

        // A reload waits for a non-blank address, so a change to an empty StreamUrl stays pending
        // until a usable one arrives.
        if (_reloadPending && !string.IsNullOrWhiteSpace(StreamUrl))
        {
            _reloadPending = false;
            if (_newItemPending)
            {
                // Read here, not when the parameters came: the old item's time reports may arrive
                // until this render is done.
                _newItemPending = false;
                _position = StartPosition;
            }
            // For the same item at a new address playback goes on from the last reported position;
            // for a live stream the start is always 0.
            await LoadAsync(StreamUrl, IsLive ? 0 : _position);
        }
    }

    private async Task AttachAsync()
    {
        // Without an address nothing is created; a later render with a StreamUrl attaches then.
        if (_attaching || string.IsNullOrWhiteSpace(StreamUrl))
        {
            return;
        }

        _attaching = true;
        try
        {
            // ??= reuses a module imported by an earlier attempt whose create call failed.
            _module ??= await JS.InvokeAsync<IJSObjectReference>("import", _cts.Token, PlayerModulePath);
            _self ??= DotNetObjectReference.Create(this);
            // Preferences handed to the module's create function; track lists come from the
            // parameters as they are at attach.
            var prefs = new
            {
                isLive = IsLive,
                rate = _rate,
                startQuality = Settings.PlayerStartQuality,
                dataSaver = Settings.DataSaver,
                audioLanguage = Settings.PreferredAudioLanguage,
                subtitleLanguage = Settings.PreferredSubtitleLanguage,
                audioTracks = AudioTracks,
                subtitleTracks = SubtitleTracks
            };
            // The root, video and subtitle elements are passed so the script can drive them; _self
            // lets it call back.
            _player = await _module.InvokeAsync<IJSObjectReference>("create", _cts.Token, _root, _video, _subtitleBox, _self, prefs);
            if (ScreenAwake.IsSupported)
            {
                ScreenAwake.Set(true);
            }
            // The load below already uses the current StreamUrl, so any reload noted by the
            // parameters before the attach is dropped.
            _reloadPending = false;
            await LoadAsync(StreamUrl!, StartPosition);
            // Moves focus to the player after loading.
            await _player.InvokeVoidAsync("focus", _cts.Token);
        }
        catch (Exception error) when (IsInteropFailure(error))
        {
        }
        finally
        {
            _attaching = false;
        }
    }

    /// <summary>
    /// All loads go through here: it records the address, shows the spinner and re-arms the
    /// automatic skips before calling the module.
    /// </summary>
    private async Task LoadAsync(string url, double start)
    {
        if (_player is null)
        {
            return;
        }

        _loadedUrl = url;
        _buffering = true;
        _introSkipped = false;
        _recapSkipped = false;
        await CallAsync("load", url, MimeType, IsLive ? 0 : start, Autoplay);
    }

    /// <summary>
    /// Fire-and-forget style wrapper for the module's void methods: no player means no call, and
    /// interop failures are dropped so a button press after disconnect does nothing.
    /// </summary>
    private async Task CallAsync(string method, params object?[] args)
    {
        if (_player is null)
        {
            return;
        }

        try
        {
            await _player.InvokeVoidAsync(method, _cts.Token, args);
        }
        catch (Exception error) when (IsInteropFailure(error))
        {
        }
    }

    /// <summary>
    /// The exceptions treated as a lost or failed script call; any other exception still propagates
    /// to the caller.
    /// </summary>
    private static bool IsInteropFailure(Exception error) =>
        error is JSException or JSDisconnectedException or TaskCanceledException or OperationCanceledException
            or ObjectDisposedException or InvalidOperationException;

    /// <summary>
    /// Hands the stream to the host's player. No result means no native engine ran, and the page
    /// plays it instead.
    /// </summary>
    private async Task RunNativeAsync()
    {
        // Subtitle tracks without a URL are left out; the channel list and current channel and the
        // channel resolver are sent only for live streams, the list only when it has entries.
        var request = new NativePlaybackRequest(
            StreamUrl!,
            Title ?? string.Empty,
            Subtitle,
            PosterUrl,
            IsLive ? 0 : StartPosition,
            IsLive,
            SubtitleTracks.Where(track => !string.IsNullOrWhiteSpace(track.Url))
                .Select(track => new NativeSubtitleTrack(track.Url!, track.Label, track.Language)).ToArray(),
            RefreshStream,
            IsLive && Channels.Count > 0
                ? Channels.Select(channel => new NativeChannel(channel.Id, channel.Name, channel.Number, channel.NowTitle)).ToArray()
                : null,
            IsLive ? CurrentChannelId : null,
            IsLive ? ResolveNativeChannel : null);

        NativePlaybackResult? result;
        try
        {
            // Awaits the whole host playback; the result says how it ended.
            result = await Native.PlayAsync(request, _cts.Token);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // A thrown error is turned into a failed result carrying its message, so it is shown
            // like any other failure.
            result = new NativePlaybackResult(0, 0, false, true, error.Message);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // The component may have been disposed while the host playback ran; nothing is rendered or
        // raised then.
        if (_disposed)
        {
            return;
        }

        // InvokeAsync brings the result back onto the renderer's context before state changes and
        // callbacks.
        await InvokeAsync(async () =>
        {
            if (result is null)
            {
                // Falling back: with _native false the next render attaches the page player, which
                // plays the same item.
                _native = false;
                StateHasChanged();
                return;
            }

            var progress = new PlayerProgress(result.PositionSeconds, result.DurationSeconds);
            if (result.Failed)
            {
                _error = string.IsNullOrWhiteSpace(result.ErrorMessage)
                    ? "El reproductor del sistema no pudo abrir la señal."
                    : result.ErrorMessage;
                // Clearing the running flag lets a later render start the host player again, as
                // RetryAsync relies on.
                _nativeRunning = false;
                StateHasChanged();
                await OnPlaybackError.InvokeAsync(_error);
                return;
            }

            if (result.Completed)
            {
                // A finished playback reports its final position before the end, so the parent can
                // save it first.
                await OnProgress.InvokeAsync(progress);
                await OnEnded.InvokeAsync();
                return;
            }

            // The window was closed before the end: keep the position and leave the page.
            await OnPause.InvokeAsync(progress);
            await OnClose.InvokeAsync();
        });
    }

    /// <summary>
    /// Called by the module with the current time in seconds; this is the only place _position
    /// advances during playback.
    /// </summary>
    [JSInvokable]
    public async Task OnPlayerTime(double position, double duration)
    {
        if (_disposed)
        {
            return;
        }

        _position = position;
        _duration = duration;
        // A report of zero, as a fresh load gives, neither ends buffering nor reaches OnProgress,
        // so a saved position is not overwritten with 0.
        if (position > 0)
        {
            _started = true;
            _buffering = false;
        }

        // The one refresh is re-armed after ten seconds of play past the point of failure; for
        // example, refreshed at 120 it is cleared once a report passes 130.
        if (_refreshUsed && position - _refreshedAt > 10)
        {
            _refreshUsed = false;
        }

        // Each segment is skipped once per load and the intro is checked first; a user who seeks
        // back into a skipped intro stays there.
        if (_autoSkip && !IsLive && SkipTimes is { } skip)
        {
            if (!_introSkipped && skip.HasIntro && InRange(position, skip.IntroStart, skip.IntroEnd))
            {
                _introSkipped = true;
                await CallAsync("seek", skip.IntroEnd!.Value);
            }
            else if (!_recapSkipped && skip.HasRecap && InRange(position, skip.RecapStart, skip.RecapEnd))
            {
                _recapSkipped = true;
                await CallAsync("seek", skip.RecapEnd!.Value);
            }
        }

        StateHasChanged();
        if (position > 0)
        {
            await OnProgress.InvokeAsync(new PlayerProgress(position, duration));
        }
    }

    [JSInvokable]
    public async Task OnPlayerPause(double position, double duration)
    {
        // Pauses at or before zero are ignored, for the same reason as zero time reports.
        if (_disposed || position <= 0)
        {
            return;
        }

        await OnPause.InvokeAsync(new PlayerProgress(position, duration));
    }

    [JSInvokable]
    public Task OnPlayerState(bool playing, bool buffering, bool muted)
    {
        if (_disposed)
        {
            return Task.CompletedTask;
        }

        // The video's own state: a start the browser refused with sound goes on muted.
        _muted = muted;
        _playing = playing;
        // Until the first time report above zero, a video that says it plays still shows the
        // spinner.
        _buffering = buffering || (!_started && playing);
        // Playing again clears an error left on screen.
        if (playing && _error is not null)
        {
            _error = null;
        }
        StateHasChanged();
        return Task.CompletedTask;
    }

    [JSInvokable]
    public async Task OnPlayerEnded()
    {
        if (_disposed)
        {
            return;
        }

        _playing = false;
        StateHasChanged();
        await OnEnded.InvokeAsync();
    }

    /// <summary>
    /// The first failure asks for a fresh address and plays it from where the stream was; a
    /// second one, or no address, shows the error.
    /// </summary>
    [JSInvokable]
    public async Task OnPlayerError(string message)
    {
        if (_disposed)
        {
            return;
        }

        // Only one refresh per failure streak: _refreshUsed stays set until OnPlayerTime sees ten
        // seconds of play or RetryAsync clears it.
        if (!_refreshUsed && RefreshStream is not null)
        {
            _refreshUsed = true;
            _refreshedAt = _position;
            _buffering = true;
            StateHasChanged();
            var fresh = await TryRefreshAsync();
            if (!string.IsNullOrWhiteSpace(fresh))
            {
                // Math.Max keeps a failure right after loading from restarting at zero; for
                // example, an error at 0 with StartPosition 300 resumes at 300.
                await LoadAsync(fresh, IsLive ? 0 : Math.Max(_position, StartPosition));
                return;
            }
        }

        // An empty message gets a general one; the spinner and play state are cleared so the error
        // panel is the only thing shown.
        _error = string.IsNullOrWhiteSpace(message) ? "No se pudo reproducir el contenido." : message;
        _buffering = false;
        _playing = false;
        StateHasChanged();
        await OnPlaybackError.InvokeAsync(_error);
    }

    /// <summary>
    /// Returns null when there is no refresh function, and also when it throws, including on
    /// cancellation.
    /// </summary>
    private async Task<string?> TryRefreshAsync()
    {
        if (RefreshStream is null)
        {
            return null;
        }

        try
        {
            return await RefreshStream(_cts.Token);
        }
        catch (Exception)
        {
            // A failed or cancelled refresh is the same as no fresh address.
            return null;
        }
    }

    [JSInvokable]
    public Task OnPlayerTracks(PlayerLevel[] levels, PlayerTrack[] audio, PlayerTrack[] subtitles, int level, int audioIndex, int subtitleIndex)
    {
        if (_disposed)
        {
            return Task.CompletedTask;
        }

        // The module may send null arrays; they are kept as empty lists so the counts used in
        // rendering stay valid.
        _levels = levels ?? [];
        _audio = audio ?? [];
        _subtitles = subtitles ?? [];
        _level = level;
        _audioIndex = audioIndex;
        _subtitleIndex = subtitleIndex;
        StateHasChanged();
        return Task.CompletedTask;
    }

    [JSInvokable]
    public async Task OnPlayerKey(string action, int value)
    {
        if (_disposed)
        {
            return;
        }

        // Key actions not listed, or whose condition is false, are ignored.
        switch (action)
        {
            case "channel" when HasChannelSteps:
                await OnChannelStep.InvokeAsync(value);
                break;
            case "digit" when IsLive && OnChannelNumber.HasDelegate:
                TypeDigit(value);
                break;
            case "mute":
                await ToggleMuteAsync();
                StateHasChanged();
                break;
            case "back":
                // Back closes an open panel first and leaves the player only when no panel is
                // open.
                if (_menu is not null)
                {
                    _menu = null;
                    StateHasChanged();
                }
                else
                {
                    await OnClose.InvokeAsync();
                }
                break;
        }
    }

    /// <summary>
    /// Builds a channel number of at most four digits; a fifth digit starts a new number. Each
    /// digit restarts the wait, so typing 1 then 2 sends "12" about 1.5 seconds after the 2.
    /// </summary>
    private void TypeDigit(int digit)
    {
        if (_digits.Length >= 4)
        {
            _digits = string.Empty;
        }

        _digits += digit.ToString(CultureInfo.InvariantCulture);
        // Cancelling the previous wait keeps only the last digit's send alive.
        _digitsCts?.Cancel();
        _digitsCts?.Dispose();
        _digitsCts = new CancellationTokenSource();
        _ = SendDigitsAsync(_digitsCts.Token);
        StateHasChanged();
    }

    private async Task SendDigitsAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(DigitDelay, token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // The digits are read and cleared on the renderer's context, so a digit typed during the
        // wait cannot be lost between reading and clearing.
        await InvokeAsync(async () =>
        {
            var digits = _digits;
            _digits = string.Empty;
            StateHasChanged();
            if (!_disposed && digits.Length > 0)
            {
                await OnChannelNumber.InvokeAsync(digits);
            }
        });
    }

    /// <summary>
    /// The window ends one second before the segment's end; for an intro from 30 to 90, 30 and 88.5
    /// are inside while 89.5 is not. Missing start or end means never in range.
    /// </summary>
    private static bool InRange(double position, double? start, double? end) =>
        start is { } s && end is { } e && position >= s && position < e - 1;

    /// <summary>
    /// The segment whose skip button is shown now; unlike the automatic skip it ignores the skipped
    /// flags, so the button reappears on seeking back. Intro wins over recap when both match.
    /// </summary>
    private SkipSegment? ActiveSkip
    {
        get
        {
            if (IsLive || SkipTimes is not { } skip)
            {
                return null;
            }

            if (skip.HasIntro && InRange(_position, skip.IntroStart, skip.IntroEnd))
            {
                return new SkipSegment("Saltar intro", skip.IntroEnd!.Value);
            }

            if (skip.HasRecap && InRange(_position, skip.RecapStart, skip.RecapEnd))
            {
                return new SkipSegment("Saltar resumen", skip.RecapEnd!.Value);
            }

            return null;
        }
    }

    private sealed record SkipSegment(string Label, double Target);

    /// <summary>Credits of an episode with a next one offer it in place of the skip button.</summary>
    private bool InCredits => !IsLive && HasNext && SkipTimes is { HasCredits: true } skip && _position >= skip.CreditsStart!.Value;

    /// <summary>
    /// The same translation Settings uses for its preview: size, colour, background and outline.
    /// The size is a variable the stylesheet scales to the player.
    /// </summary>
    private static string SubtitleStyle(IAppSettings settings)
    {
        // Unknown or missing size keys fall back to the medium size; for example "l" gives
        // 1.25rem.
        var size = settings.SubtitleSize switch
        {
            "s" => "0.85rem",
            "l" => "1.25rem",
            "xl" => "1.5rem",
            "xxl" => "1.8rem",
            _ => "1.05rem"
        };
        var background = settings.SubtitleBackground switch
        {
            "none" => "transparent",
            "solid" => "#000000",
            _ => "rgba(0, 0, 0, .62)"
        };
        // Outline on gives a stacked dark text shadow; off removes the shadow.
        var outline = settings.SubtitleOutline ? "0 0 3px #000, 0 0 6px #000, 1px 1px 2px #000" : "none";
        return $"--subtitle-size:{size};color:{settings.SubtitleColor};background:{background};text-shadow:{outline};";
    }

    /// <summary>
    /// Negative seconds are shown as zero.
    /// </summary>
    private static string Clock(double seconds) => TextUtil.FormatClock(TimeSpan.FromSeconds(Math.Max(0, seconds)));

    /// <summary>
    /// Invariant formatting with up to three decimals, so attribute values always use a dot;
    /// 95.1234 gives "95.123".
    /// </summary>
    private static string Number(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Sequence numbers are fixed per source position so the renderer can match elements between
    /// renders; helpers open a region so their own numbering starts at 0.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "player"
            + (IsLive ? " player--live" : string.Empty)
            + (_playing ? string.Empty : " player--paused")
            + (_menu is not null ? " player--menu" : string.Empty));
        builder.AddAttribute(2, "tabindex", "-1");
        builder.AddAttribute(3, "aria-label", "Reproductor: " + Title);
        // The captured references are set by the time OnAfterRenderAsync runs, which is when
        // AttachAsync passes them to the module.
        builder.AddElementReferenceCapture(4, element => _root = element);

        builder.OpenElement(5, "video");
        builder.AddAttribute(6, "class", "player__video");
        builder.AddAttribute(7, "playsinline", true);
        builder.AddAttribute(8, "poster", PosterUrl);
        // Click on the video toggles play and double click toggles fullscreen, both in the module.
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CallAsync("togglePlay")));
        builder.AddAttribute(10, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CallAsync("toggleFullscreen")));
        builder.AddElementReferenceCapture(11, element => _video = element);
        builder.CloseElement();

        // player.js writes the active cue text here; nothing else renders inside it.
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "player__subtitles player__subtitles--" + _subtitlePosition);
        builder.AddAttribute(14, "style", _subtitleStyle);
        // Starts hidden; the module manages its content.
        builder.AddAttribute(15, "hidden", true);
        builder.AddAttribute(16, "aria-live", "off");
        builder.AddElementReferenceCapture(17, element => _subtitleBox = element);
        builder.CloseElement();

        // While the host player runs, its status replaces the spinner; an error hides both.
        if (_native == true && _error is null)
        {
            RenderNative(builder, 18);
        }
        else if (_buffering && _error is null)
        {
            builder.AddMarkupContent(19, "<div class=\"player__spinner\" role=\"status\" aria-label=\"Cargando\"><span class=\"spinner\"></span></div>");
        }

        RenderTop(builder, 20);

        // The seek bar, controls and skip button drive the page video, so they are not drawn in
        // host mode.
        if (_native != true)
        {
            RenderSkip(builder, 21);
            RenderBar(builder, 22);
        }

        // Shows the channel number being typed until it is sent.
        if (_digits.Length > 0)
        {
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "player__digits");
            builder.AddAttribute(25, "role", "status");
            builder.AddContent(26, _digits);
            builder.CloseElement();
        }

        if (_menu == "settings")
        {
            RenderSettingsPanel(builder, 27);
        }
        else if (_menu == "list")
        {
            RenderListPanel(builder, 28);
        }

        // The error panel offers a retry, which refreshes the address first, and a way back
        // through OnClose.
        if (_error is not null)
        {
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "player__error");
            builder.OpenComponent<ErrorPanel>(31);
            builder.AddComponentParameter(32, "Title", "No se pudo reproducir");
            builder.AddComponentParameter(33, "Message", _error);
            builder.AddComponentParameter(34, "Busy", _retrying);
            builder.AddComponentParameter(35, "OnRetry", EventCallback.Factory.Create(this, RetryAsync));
            builder.AddComponentParameter(36, "SecondaryText", "Volver");
            builder.AddComponentParameter(37, "OnSecondary", OnClose);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderNative(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "player__native");
        builder.AddAttribute(2, "role", "status");
        builder.AddMarkupContent(3, "<span class=\"spinner\"></span>");
        builder.OpenElement(4, "p");
        builder.AddContent(5, "Reproduciendo en el reproductor del sistema…");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderTop(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "player__top");

        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "class", "icon-btn player__back");
        builder.AddAttribute(4, "type", "button");
        builder.AddAttribute(5, "aria-label", "Volver");
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnClose.InvokeAsync()));
        builder.OpenComponent<Icon>(7);
        builder.AddComponentParameter(8, "Name", "arrow-left");
        builder.AddComponentParameter(9, "Size", 22);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "player__heading");
        if (IsLive)
        {
            builder.AddMarkupContent(12, "<span class=\"badge player__live\"><span class=\"status-dot\"></span>EN VIVO</span>");
        }
        builder.OpenElement(13, "h1");
        builder.AddAttribute(14, "class", "player__title");
        builder.AddContent(15, Title);
        builder.CloseElement();
        if (!string.IsNullOrWhiteSpace(Subtitle))
        {
            builder.OpenElement(16, "p");
            builder.AddAttribute(17, "class", "player__subtitle muted");
            builder.AddContent(18, Subtitle);
            builder.CloseElement();
        }
        if (IsLive && !string.IsNullOrWhiteSpace(NowPlaying))
        {
            builder.OpenElement(19, "p");
            builder.AddAttribute(20, "class", "player__now");
            builder.AddContent(21, NowPlaying);
            builder.CloseElement();
        }
        builder.CloseElement();

        // The list button is hidden in host mode, where the host player gets the channels itself.
        if (Channels.Count > 0 && _native != true)
        {
            builder.OpenElement(22, "button");
            builder.AddAttribute(23, "class", "btn btn--ghost btn--sm player__list-toggle");
            builder.AddAttribute(24, "type", "button");
            builder.AddAttribute(25, "aria-expanded", _menu == "list" ? "true" : "false");
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleMenu("list")));
            builder.OpenComponent<Icon>(27);
            builder.AddComponentParameter(28, "Name", "list");
            builder.AddComponentParameter(29, "Size", 18);
            builder.CloseComponent();
            // Label order: an episode list wins, then live, then a general list.
            builder.AddContent(30, IsEpisodeList ? "Episodios" : IsLive ? "Canales" : "Lista");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderSkip(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        var segment = ActiveSkip;
        // During credits with a next item and no active skip segment, the same button offers the
        // next episode.
        if (segment is not null || InCredits)
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "class", "btn btn--primary player__skip");
            builder.AddAttribute(2, "type", "button");
            builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => segment is not null ? CallAsync("seek", segment.Target) : OnNext.InvokeAsync()));
            builder.AddContent(4, segment?.Label ?? NextLabel ?? "Siguiente episodio");
            builder.CloseElement();
        }
        builder.CloseRegion();
    }

    private void RenderBar(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "player__bar");

        if (!IsLive)
        {
            // While dragging, the time label and thumb follow the drag rather than incoming time
            // reports.
            var shown = _seekValue ?? _position;
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "player__seek");
            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "player__time");
            builder.AddContent(6, Clock(shown));
            builder.CloseElement();
            builder.OpenElement(7, "input");
            builder.AddAttribute(8, "type", "range");
            builder.AddAttribute(9, "class", "player__range");
            builder.AddAttribute(10, "min", "0");
            // The range spans 0 to the duration and the value is clamped to it; with no duration
            // yet the bar is disabled.
            builder.AddAttribute(11, "max", Number(Math.Max(_duration, 0)));
            builder.AddAttribute(12, "step", "1");
            builder.AddAttribute(13, "value", Number(Math.Min(shown, Math.Max(_duration, 0))));
            builder.AddAttribute(14, "aria-label", "Posición");
            builder.AddAttribute(15, "disabled", _duration <= 0);
            // Input only records the dragged value; the seek happens on change, when the drag
            // ends.
            builder.AddAttribute(16, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, args => { _seekValue = ParseNumber(args.Value); }));
            builder.AddAttribute(17, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SeekFromBarAsync));
            builder.CloseElement();
            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "player__time");
            builder.AddContent(20, _duration > 0 ? Clock(_duration) : "--:--");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "player__controls");

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "player__group");
        if (HasChannelSteps)
        {
            AddIconButton(builder, 25, IsLive ? "Canal anterior" : "Episodio anterior", IsLive ? "chevron-up" : "chevron-left",
                () => OnChannelStep.InvokeAsync(-1));
        }
        builder.OpenElement(26, "button");
        builder.AddAttribute(27, "class", "icon-btn player__play");
        builder.AddAttribute(28, "type", "button");
        builder.AddAttribute(29, "aria-label", _playing ? "Pausar" : "Reproducir");
        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CallAsync("togglePlay")));
        if (_playing)
        {
            builder.AddMarkupContent(31, PauseSvg);
        }
        else
        {
            builder.OpenComponent<Icon>(32);
            builder.AddComponentParameter(33, "Name", "play");
            builder.AddComponentParameter(34, "Size", 22);
            builder.CloseComponent();
        }
        builder.CloseElement();
        if (!IsLive)
        {
            AddIconButton(builder, 35, "Retroceder 10 segundos", null, () => CallAsync("seekBy", -10), BackTenSvg);
            AddIconButton(builder, 36, "Adelantar 10 segundos", null, () => CallAsync("seekBy", 10), ForwardTenSvg);
        }
        if (HasChannelSteps)
        {
            AddIconButton(builder, 37, IsLive ? "Canal siguiente" : "Episodio siguiente", IsLive ? "chevron-down" : "chevron-right",
                () => OnChannelStep.InvokeAsync(1));
        }
        AddIconButton(builder, 38, _muted ? "Activar sonido" : "Silenciar", null, ToggleMuteAsync, _muted ? MutedSvg : VolumeSvg);
        builder.CloseElement();

        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "player__group");
        if (HasNext)
        {
            builder.OpenElement(41, "button");
            builder.AddAttribute(42, "class", "btn btn--ghost btn--sm player__next");
            builder.AddAttribute(43, "type", "button");
            builder.AddAttribute(44, "title", NextLabel);
            builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnNext.InvokeAsync()));
            builder.AddContent(46, "Siguiente");
            builder.OpenComponent<Icon>(47);
            builder.AddComponentParameter(48, "Name", "chevron-right");
            builder.AddComponentParameter(49, "Size", 16);
            builder.CloseComponent();
            builder.CloseElement();
        }
        // Live streams without levels or tracks have nothing to set.
        if (!IsLive || _levels.Count > 1 || _audio.Count > 1 || _subtitles.Count > 0)
        {
            AddIconButton(builder, 50, "Ajustes de reproducción", "settings", () => ToggleMenu("settings"));
        }
        AddIconButton(builder, 51, "Pantalla completa", null, () => CallAsync("toggleFullscreen"), FullscreenSvg);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>An icon-only button: the named Icon glyph, or the player's own SVG markup when one is given.</summary>
    private void AddIconButton(RenderTreeBuilder builder, int sequence, string label, string? icon, Func<Task> action, string? svg = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", "icon-btn");
        builder.AddAttribute(2, "type", "button");
        builder.AddAttribute(3, "aria-label", label);
        builder.AddAttribute(4, "title", label);
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, action));
        // Given markup wins over the icon name.
        if (svg is not null)
        {
            builder.AddMarkupContent(6, svg);
        }
        else
        {
            builder.OpenComponent<Icon>(7);
            builder.AddComponentParameter(8, "Name", icon);
            builder.AddComponentParameter(9, "Size", 22);
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderSettingsPanel(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "player__panel player__panel--settings");
        builder.AddAttribute(2, "role", "dialog");
        builder.AddAttribute(3, "aria-label", "Ajustes de reproducción");
        RenderPanelHeader(builder, 4, "Ajustes");

        if (_levels.Count > 1)
        {
            // Automatic is listed first as level -1 and selected while _level is negative; the
            // levels follow from highest to lowest, by height and then bitrate.
            var options = new List<(string Label, bool Selected, Func<Task> Pick)>
            {
                ("Automática", _level < 0, () => CallAsync("setLevel", -1))
            };
            foreach (var level in _levels.OrderByDescending(level => level.Height ?? 0).ThenByDescending(level => level.Bitrate ?? 0))
            {
                // The closure captures this level's own index, which is what the module expects to
                // select.
                var index = level.Index;
                options.Add((level.Label, _level == index, () => CallAsync("setLevel", index)));
            }
            RenderOptions(builder, 5, "Calidad", options);
        }

        if (_audio.Count > 1)
        {
            RenderOptions(builder, 6, "Audio", _audio.Select(track =>
            {
                var index = track.Index;
                return (track.Label, _audioIndex == index, (Func<Task>)(() => CallAsync("setAudio", index)));
            }).ToList());
        }

        if (_subtitles.Count > 0)
        {
            // The off option sends -1 through PickSubtitleAsync; it is selected while
            // _subtitleIndex is negative.
            var options = new List<(string Label, bool Selected, Func<Task> Pick)>
            {
                ("Desactivados", _subtitleIndex < 0, () => PickSubtitleAsync(null))
            };
            foreach (var track in _subtitles)
            {
                var chosen = track;
                options.Add((track.Label, _subtitleIndex == track.Index, () => PickSubtitleAsync(chosen)));
            }
            RenderOptions(builder, 7, "Subtítulos", options);
        }

        if (!IsLive)
        {
            // Speeds are labelled in Spanish number format, so 1.25 reads "1,25×" and 1 reads
            // "Normal"; the selected speed is matched within 0.001 to allow for floating point.
            RenderOptions(builder, 8, "Velocidad", Rates.Select(rate =>
                (rate == 1 ? "Normal" : rate.ToString("0.##", CultureInfo.GetCultureInfo("es")) + "×",
                    Math.Abs(_rate - rate) < 0.001,
                    (Func<Task>)(() => SetRateAsync(rate)))).ToList());
        }

        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderPanelHeader(RenderTreeBuilder builder, int sequence, string? title)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "player__panel-head");
        builder.OpenElement(2, "h2");
        builder.AddContent(3, title);
        builder.CloseElement();
        AddIconButton(builder, 4, "Cerrar", "close", () => ToggleMenu(null));
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Draws one group of choice chips; every chip reuses the same sequence numbers inside the
    /// loop, and the chip marked Selected gets the active class and aria-pressed.
    /// </summary>
    private void RenderOptions(RenderTreeBuilder builder, int sequence, string title, IReadOnlyList<(string Label, bool Selected, Func<Task> Pick)> options)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "player__options");
        builder.AddAttribute(2, "role", "group");
        builder.AddAttribute(3, "aria-label", title);
        builder.OpenElement(4, "h3");
        builder.AddContent(5, title);
        builder.CloseElement();
        foreach (var option in options)
        {
            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "class", "chip" + (option.Selected ? " chip--active" : string.Empty));
            builder.AddAttribute(8, "type", "button");
            builder.AddAttribute(9, "aria-pressed", option.Selected ? "true" : "false");
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, option.Pick));
            builder.AddContent(11, option.Label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderListPanel(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "player__panel player__panel--list");
        builder.AddAttribute(2, "role", "dialog");
        builder.AddAttribute(3, "aria-label", ChannelListTitle ?? "Lista");
        RenderPanelHeader(builder, 4, ChannelListTitle);

        // The season picker appears only for episode lists with more than one season; a change is
        // parsed in ChangeSeasonAsync.
        if (IsEpisodeList && Seasons.Count > 1)
        {
            builder.OpenElement(5, "label");
            builder.AddAttribute(6, "class", "field player__season");
            builder.AddMarkupContent(7, "<span>Temporada</span>");
            builder.OpenElement(8, "select");
            builder.AddAttribute(9, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeSeasonAsync));
            foreach (var season in Seasons)
            {
                builder.OpenElement(10, "option");
                builder.AddAttribute(11, "value", season.ToString(CultureInfo.InvariantCulture));
                builder.AddAttribute(12, "selected", season == SelectedSeason);
                builder.AddContent(13, "Temporada " + season.ToString(CultureInfo.InvariantCulture));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // The highlighted row is the current channel for live streams and the current item
        // otherwise, compared without regard to case.
        var current = IsLive ? CurrentChannelId : ContentId;
        // Entries are filtered by season only when a season is selected and at least one entry has
        // a season; entries without one are then hidden. Otherwise every entry is listed.
        var entries = IsEpisodeList && SelectedSeason is { } selected && Channels.Any(entry => entry.Season is not null)
            ? Channels.Where(entry => entry.Season == selected).ToList()
            : Channels;

        builder.OpenElement(14, "ul");
        builder.AddAttribute(15, "class", "player__channels");
        foreach (var entry in entries)
        {
            var id = entry.Id;
            var isCurrent = string.Equals(id, current, StringComparison.OrdinalIgnoreCase);
            builder.OpenElement(16, "li");
            // Keying each row by id lets the renderer keep rows matched when the list or filter
            // changes.
            builder.SetKey(id);
            builder.AddAttribute(17, "class", "player__channel"
                + (isCurrent ? " player__channel--current" : string.Empty)
                + (entry.IsWatched ? " player__channel--watched" : string.Empty));

            builder.OpenElement(18, "button");
            builder.AddAttribute(19, "class", "player__channel-main");
            builder.AddAttribute(20, "type", "button");
            builder.AddAttribute(21, "aria-current", isCurrent ? "true" : null);
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectChannelAsync(id)));
            builder.OpenElement(23, "span");
            builder.AddAttribute(24, "class", "player__channel-number");
            builder.AddContent(25, entry.Number);
            builder.CloseElement();
            builder.OpenElement(26, "span");
            builder.AddAttribute(27, "class", "player__channel-logo");
            if (!string.IsNullOrWhiteSpace(entry.Logo))
            {
                builder.OpenElement(28, "img");
                builder.AddAttribute(29, "src", entry.Logo);
                builder.AddAttribute(30, "alt", string.Empty);
                builder.AddAttribute(31, "loading", "lazy");
                builder.CloseElement();
            }
            else
            {
                builder.AddContent(32, entry.Initial);
            }
            builder.CloseElement();
            builder.OpenElement(33, "span");
            builder.AddAttribute(34, "class", "player__channel-text");
            builder.OpenElement(35, "strong");
            builder.AddContent(36, entry.Name);
            builder.CloseElement();
            builder.OpenElement(37, "small");
            builder.AddContent(38, entry.NowTitle);
            builder.CloseElement();
            if (entry.Progress > 0)
            {
                builder.OpenElement(39, "span");
                builder.AddAttribute(40, "class", "epg-progress");
                builder.OpenElement(41, "span");
                // Progress is a fraction clamped to 0..1 and shown as a percentage width; 0.42
                // gives "width:42%", and 1.7 gives 100%.
                builder.AddAttribute(42, "style", "width:" + Number(Math.Clamp(entry.Progress, 0, 1) * 100) + "%");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // Episode lists get a mark-watched button, disabled once the entry is watched.
            if (IsEpisodeList)
            {
                builder.OpenElement(43, "button");
                builder.AddAttribute(44, "class", "icon-btn player__watched");
                builder.AddAttribute(45, "type", "button");
                builder.AddAttribute(46, "disabled", entry.IsWatched);
                builder.AddAttribute(47, "aria-label", entry.IsWatched ? "Visto" : "Marcar como visto");
                builder.AddAttribute(48, "title", entry.IsWatched ? "Visto" : "Marcar como visto");
                builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnMarkWatched.InvokeAsync(id)));
                builder.OpenComponent<Icon>(50);
                builder.AddComponentParameter(51, "Name", "check");
                builder.AddComponentParameter(52, "Size", 18);
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Opening the menu that is already open closes it; passing null always closes. It returns a
    /// Task only to fit the button action type.
    /// </summary>
    private Task ToggleMenu(string? menu)
    {
        _menu = _menu == menu ? null : menu;
        return Task.CompletedTask;
    }

    private async Task SelectChannelAsync(string id)
    {
        // The panel closes before the parent is told, so the choice is not left covered by the
        // list.
        _menu = null;
        await OnChannelSelect.InvokeAsync(id);
    }

    private async Task ChangeSeasonAsync(ChangeEventArgs args)
    {
        // An unparsable value is ignored and raises nothing.
        if (int.TryParse(args.Value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var season))
        {
            await OnSeasonChanged.InvokeAsync(season);
        }
    }

    private async Task SeekFromBarAsync(ChangeEventArgs args)
    {
        // Committing the drag: the value is cleared so the bar follows _position again, and
        // _position is set at once so the bar does not jump back before the next time report.
        var target = ParseNumber(args.Value);
        _seekValue = null;
        if (target is { } seconds)
        {
            _position = seconds;
            await CallAsync("seek", seconds);
        }
    }

    private static double? ParseNumber(object? value) =>
        double.TryParse(value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : null;

    /// <summary>The choice is remembered as the preferred subtitle language, as Settings says.</summary>
    private async Task PickSubtitleAsync(PlayerTrack? track)
    {
        // Turning subtitles off sends -1 and clears the preferred language; a track without a
        // language keeps the stored preference unchanged.
        _subtitleIndex = track?.Index ?? -1;
        if (track is null)
        {
            Settings.PreferredSubtitleLanguage = null!;
        }
        else if (!string.IsNullOrWhiteSpace(track.Language))
        {
            Settings.PreferredSubtitleLanguage = track.Language;
        }
        await CallAsync("setSubtitle", _subtitleIndex);
    }

    private async Task SetRateAsync(double rate)
    {
        _rate = rate;
        await CallAsync("setRate", rate);
    }

    /// <summary>
    /// The module returns the new mute state, which is stored as reported rather than flipped here.
    /// </summary>
    private async Task ToggleMuteAsync()
    {
        if (_player is null)
        {
            return;
        }

        try
        {
            // Unlike CallAsync this reads a result, so it calls the player directly with the same
            // failure handling.
            _muted = await _player.InvokeAsync<bool>("toggleMute", _cts.Token);
        }
        catch (Exception error) when (IsInteropFailure(error))
        {
        }
    }

    /// <summary>
    /// The retry from the error panel; _retrying ignores repeated presses and is passed to the
    /// panel as Busy while it runs.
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
            var fresh = await TryRefreshAsync();
            // A failed or missing refresh falls back to the current StreamUrl.
            var url = string.IsNullOrWhiteSpace(fresh) ? StreamUrl : fresh;
            _error = null;
            // Clearing the flag gives the retried playback its own refresh on the next failure.
            _refreshUsed = false;
            // For the host player, clearing the running flag lets the render that follows the
            // retry start the host playback again.
            if (_native == true)
            {
                _nativeRunning = false;
                return;
            }

            if (!string.IsNullOrWhiteSpace(url))
            {
                // Resumes from the later of the last position and StartPosition, or from 0 for
                // live.
                await LoadAsync(url, IsLive ? 0 : Math.Max(_position, StartPosition));
            }
        }
        finally
        {
            _retrying = false;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Repeated disposal does nothing after the first.
        if (_disposed)
        {
            return;
        }

        // _disposed is set first so callbacks and the host result that arrive during teardown
        // return early.
        _disposed = true;
        _digitsCts?.Cancel();
        _digitsCts?.Dispose();
        // Cancelling ends the host playback, any refresh in flight and pending interop calls.
        _cts.Cancel();
        // The screen was kept awake only once a player was created, so it is released only then.
        if (ScreenAwake.IsSupported && _player is not null)
        {
            ScreenAwake.Set(false);
        }

        try
        {
            if (_player is not null)
            {
                // The module's own dispose runs before the references are released; failures from
                // a lost connection are swallowed.
                await _player.InvokeVoidAsync("dispose");
                await _player.DisposeAsync();
            }
            if (_module is not null)
            {
                await _module.DisposeAsync();
            }
        }
        catch (Exception error) when (IsInteropFailure(error))
        {
        }

        // The .NET reference is released only after the script side is torn down, so it is not
        // released while the module may still call back.
        _self?.Dispose();
        _cts.Dispose();
    }
}
