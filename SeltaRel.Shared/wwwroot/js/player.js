// Video player for PlayerView (Components/PlayerView.razor.cs). create() wraps one <video> and
// returns an object the component calls by name (load, togglePlay, seek, setLevel, ...). HLS plays
// natively where the browser can, otherwise through hls.js (npm, copied to wwwroot/lib by the
// project); other types play natively. Events go back through the component's [JSInvokable]
// methods: OnPlayerTime (at most once a second), OnPlayerPause, OnPlayerState, OnPlayerEnded,
// OnPlayerError, OnPlayerTracks and OnPlayerKey.

let hlsClass = null;

async function loadHls() {
    if (!hlsClass) {
        hlsClass = (await import('../lib/hls.js/hls.min.mjs')).default;
    }
    return hlsClass;
}

const HLS_MIME = 'application/vnd.apple.mpegurl';
const IDLE_MS = 3500;
const FORMAT_ERROR = 'El formato del video no es compatible con este reproductor.';
const LOAD_ERROR = 'No se pudo cargar la señal. Revisa tu conexión o inténtalo más tarde.';
const THREE_LETTER = { spa: 'es', esp: 'es', eng: 'en', por: 'pt', fre: 'fr', fra: 'fr', ita: 'it', ger: 'de', deu: 'de' };

function primary(lang) {
    const value = String(lang || '').trim().toLowerCase();
    if (!value) return '';
    const head = value.split(/[-_]/)[0];
    return THREE_LETTER[head] || head;
}

// Index of the track whose language fits the preference: the exact tag first, then the same
// primary language ("es-419" accepts "es" and "spa"). -1 when nothing fits.
function pickLanguage(tracks, preferred) {
    if (!preferred) return -1;
    const wanted = String(preferred).toLowerCase();
    let index = tracks.findIndex(t => String(t.language || '').toLowerCase() === wanted);
    if (index < 0) index = tracks.findIndex(t => t.language && primary(t.language) === primary(wanted));
    return index;
}

function isHlsUrl(url, mime) {
    if (mime && /mpegurl/i.test(mime)) return true;
    try { return /\.m3u8$/i.test(new URL(url, document.baseURI).pathname); } catch { return false; }
}

function cueText(cue) {
    return String(cue.text || '').replace(/<[^>]+>/g, '');
}

function levelLabel(level) {
    if (level.height) return level.height + 'p';
    if (level.bitrate) return Math.round(level.bitrate / 1000) + ' kbps';
    return 'Nivel';
}

class Player {
    constructor(root, video, subtitleBox, ref, prefs) {
        this.root = root;
        this.video = video;
        this.subtitleBox = subtitleBox;
        this.ref = ref;
        this.prefs = prefs || {};
        this.hls = null;
        this.lastTick = 0;
        this.mediaRecovered = false;
        this.subtitleMode = 'native';
        this.selectedSubtitle = -1;
        this.idleTimer = 0;
        this.disposed = false;
        this.handlers = [];

        const on = (target, name, fn, options) => {
            target.addEventListener(name, fn, options);
            this.handlers.push(() => target.removeEventListener(name, fn, options));
        };
        on(video, 'timeupdate', () => this.tick(false));
        on(video, 'durationchange', () => this.tick(true));
        on(video, 'pause', () => {
            if (!video.ended) this.call('OnPlayerPause', this.position(), this.duration());
            this.state();
        });
        on(video, 'playing', () => this.state());
        on(video, 'play', () => this.state());
        on(video, 'waiting', () => this.state(true));
        on(video, 'ended', () => { this.state(); this.call('OnPlayerEnded'); });
        on(video, 'loadedmetadata', () => this.metadata());
        on(video, 'error', () => {
            // hls.js reports its own failures; a media element error under hls.js is a decode fault.
            if (this.hls) return;
            const code = video.error ? video.error.code : 0;
            // Code 4 covers an unreachable address as well as an unknown format.
            this.fail(code === 3 ? FORMAT_ERROR : LOAD_ERROR);
        });
        on(video.textTracks, 'addtrack', event => this.watchTrack(event.track));
        on(video.textTracks, 'change', () => this.renderCues());
        for (const track of video.textTracks) this.watchTrack(track);
        if (video.audioTracks) on(video.audioTracks, 'addtrack', () => this.reportTracks());

        const wake = () => this.wake();
        on(root, 'mousemove', wake);
        on(root, 'pointerdown', wake);
        on(root, 'focusin', wake);
        // Capture phase, so the page-wide TV navigation sees the keys the player took as handled.
        on(document, 'keydown', event => this.key(event), true);
        this.wake();
    }

    call(method, ...args) {
        if (this.disposed) return;
        this.ref.invokeMethodAsync(method, ...args).catch(() => { });
    }

    position() { return Number.isFinite(this.video.currentTime) ? this.video.currentTime : 0; }

    duration() {
        const d = this.video.duration;
        return this.prefs.isLive || !Number.isFinite(d) ? 0 : d;
    }

    tick(force) {
        const now = Date.now();
        if (!force && now - this.lastTick < 1000) return;
        this.lastTick = now;
        this.call('OnPlayerTime', this.position(), this.duration());
    }

    state(buffering) {
        const playing = !this.video.paused && !this.video.ended;
        if (!playing) this.wake();
        this.call('OnPlayerState', playing, !!buffering && playing, this.video.muted);
    }

    wake() {
        // A data attribute, not a class: the component owns the class list and rewrites it on render.
        delete this.root.dataset.idle;
        clearTimeout(this.idleTimer);
        this.idleTimer = setTimeout(() => {
            if (!this.video.paused && !this.root.querySelector('.player__panel')) this.root.dataset.idle = 'true';
        }, IDLE_MS);
    }

    fail(message) {
        this.call('OnPlayerError', message);
    }

    async load(url, mime, start, autoplay) {
        this.reset();
        const video = this.video;
        this.start = start > 0 && !this.prefs.isLive ? start : 0;
        this.autoplay = autoplay !== false;
        this.addExternalSubtitles();
        const hls = isHlsUrl(url, mime);
        if (hls && !video.canPlayType(HLS_MIME)) {
            let Hls;
            try { Hls = await loadHls(); } catch { Hls = null; }
            if (this.disposed) return;
            if (!Hls || !Hls.isSupported()) {
                this.fail('Este navegador no puede reproducir la señal HLS.');
                return;
            }
            this.attachHls(Hls, url);
            return;
        }
        video.src = url;
        video.load();
        if (this.autoplay) this.play();
    }

    attachHls(Hls, url) {
        const video = this.video;
        const hls = new Hls({ autoStartLoad: false, enableWorker: true });
        this.hls = hls;
        hls.subtitleDisplay = false;
        hls.on(Hls.Events.MANIFEST_PARSED, () => {
            const levels = hls.levels || [];
            const start = this.startLevel(levels);
            if (start >= 0) hls.startLevel = start;
            if (this.prefs.dataSaver) {
                const cap = this.highestAtMost(levels, 480);
                if (cap >= 0) hls.autoLevelCapping = cap;
            }
            hls.startLoad(this.start > 0 ? this.start : -1);
            if (this.autoplay) this.play();
            this.reportTracks();
        });
        hls.on(Hls.Events.AUDIO_TRACKS_UPDATED, () => {
            const index = pickLanguage(hls.audioTracks.map(t => ({ language: t.lang })), this.prefs.audioLanguage);
            if (index >= 0 && index !== hls.audioTrack) hls.audioTrack = index;
            this.reportTracks();
        });
        hls.on(Hls.Events.SUBTITLE_TRACKS_UPDATED, () => {
            const index = pickLanguage(hls.subtitleTracks.map(t => ({ language: t.lang })), this.prefs.subtitleLanguage);
            hls.subtitleTrack = index;
            this.selectedSubtitle = index;
            this.reportTracks();
        });
        hls.on(Hls.Events.LEVEL_SWITCHED, () => this.reportTracks());
        hls.on(Hls.Events.AUDIO_TRACK_SWITCHED, () => this.reportTracks());
        hls.on(Hls.Events.SUBTITLE_TRACK_SWITCH, () => { this.reportTracks(); this.renderCues(); });
        hls.on(Hls.Events.ERROR, (_, data) => {
            if (!data || !data.fatal) return;
            if (data.type === Hls.ErrorTypes.MEDIA_ERROR && !this.mediaRecovered) {
                this.mediaRecovered = true;
                hls.recoverMediaError();
                return;
            }
            this.fail(data.type === Hls.ErrorTypes.MEDIA_ERROR ? FORMAT_ERROR : LOAD_ERROR);
        });
        hls.attachMedia(video);
        hls.loadSource(url);
    }

    // The level the preferred start quality names: the highest level at or under 720/1080 lines, the
    // top level for "max", none (automatic) otherwise.
    startLevel(levels) {
        if (!levels.length) return -1;
        switch (this.prefs.startQuality) {
            case '720': return Math.max(0, this.highestAtMost(levels, 720));
            case '1080': return Math.max(0, this.highestAtMost(levels, 1080));
            case 'max': return levels.reduce((best, l, i) => (l.bitrate || 0) > (levels[best].bitrate || 0) ? i : best, 0);
            default: return -1;
        }
    }

    highestAtMost(levels, height) {
        let found = -1;
        levels.forEach((level, index) => {
            if (level.height && level.height <= height && (found < 0 || level.height >= levels[found].height)) found = index;
        });
        return found;
    }

    metadata() {
        const video = this.video;
        const rate = this.prefs.isLive ? 1 : (this.prefs.rate || 1);
        video.defaultPlaybackRate = rate;
        video.playbackRate = rate;
        if (!this.hls && this.start > 0) {
            try { video.currentTime = this.start; } catch { }
        }
        if (!this.hls) this.applyNativePreferences();
        this.tick(true);
        this.reportTracks();
    }

    applyNativePreferences() {
        const audio = this.video.audioTracks;
        if (audio && audio.length > 1) {
            const list = [...audio].map((t, i) => ({ language: t.language || (this.prefs.audioTracks[i] || {}).language }));
            const index = pickLanguage(list, this.prefs.audioLanguage);
            if (index >= 0) [...audio].forEach((t, i) => { t.enabled = i === index; });
        }
        const subs = this.textTracks();
        this.setSubtitle(pickLanguage(subs.map(t => ({ language: t.language })), this.prefs.subtitleLanguage));
    }

    addExternalSubtitles() {
        const list = (this.prefs.subtitleTracks || []).filter(t => t.url);
        if (!list.length) return;
        this.video.crossOrigin = 'anonymous';
        for (const entry of list) {
            const track = document.createElement('track');
            track.kind = 'subtitles';
            track.label = entry.label || entry.language || 'Subtítulos';
            if (entry.language) track.srclang = entry.language;
            track.src = entry.url;
            track.dataset.player = 'external';
            this.video.appendChild(track);
        }
    }

    textTracks() {
        return [...this.video.textTracks].filter(t => t.kind === 'subtitles' || t.kind === 'captions');
    }

    watchTrack(track) {
        if (!track || track.playerWatched) return;
        track.playerWatched = true;
        if (this.subtitleMode === 'native' && !this.hls) track.mode = 'disabled';
        track.addEventListener('cuechange', () => this.renderCues());
        if (!this.hls) this.reportTracks();
    }

    // Subtitles are drawn by the page (subtitleBox), so the size, colour, background, outline and
    // position chosen in Settings apply; the browser keeps the active track "hidden".
    renderCues() {
        const box = this.subtitleBox;
        if (!box) return;
        const lines = [];
        for (const track of this.video.textTracks) {
            if (track.mode !== 'hidden' && track.mode !== 'showing') continue;
            if (track.mode === 'showing') track.mode = 'hidden';
            for (const cue of track.activeCues || []) lines.push(cueText(cue));
        }
        box.textContent = lines.join('\n');
        box.hidden = lines.length === 0;
    }

    reportTracks() {
        if (this.disposed) return;
        const hls = this.hls;
        let levels = [], audio = [], subtitles = [], level = -1, audioIndex = -1;
        if (hls) {
            levels = (hls.levels || []).map((l, i) => ({ index: i, label: levelLabel(l), height: l.height || null, bitrate: l.bitrate || null }));
            level = hls.autoLevelEnabled ? -1 : hls.currentLevel;
            audio = (hls.audioTracks || []).map((t, i) => ({ index: i, label: t.name || t.lang || ('Pista ' + (i + 1)), language: t.lang || '' }));
            audioIndex = hls.audioTrack;
        } else if (this.video.audioTracks) {
            audio = [...this.video.audioTracks].map((t, i) => {
                const known = (this.prefs.audioTracks || [])[i] || {};
                return { index: i, label: t.label || known.label || ('Pista ' + (i + 1)), language: t.language || known.language || '' };
            });
            audioIndex = [...this.video.audioTracks].findIndex(t => t.enabled);
        }
        if (hls && hls.subtitleTracks && hls.subtitleTracks.length) {
            this.subtitleMode = 'hls';
            subtitles = hls.subtitleTracks.map((t, i) => ({ index: i, label: t.name || t.lang || ('Subtítulos ' + (i + 1)), language: t.lang || '' }));
        } else {
            this.subtitleMode = 'native';
            subtitles = this.textTracks().map((t, i) => ({ index: i, label: t.label || t.language || ('Subtítulos ' + (i + 1)), language: t.language || '' }));
        }
        if (audio.length < 2) audio = [];
        this.call('OnPlayerTracks', levels, audio, subtitles, level, audioIndex, this.selectedSubtitle);
    }

    play() {
        const attempt = this.video.play();
        if (attempt && attempt.catch) {
            attempt.catch(() => {
                // Browsers may refuse sound without a gesture; start muted rather than not at all.
                if (this.disposed || !this.video.paused) return;
                this.video.muted = true;
                this.video.play().catch(() => this.state());
            });
        }
    }

    togglePlay() {
        if (this.video.paused || this.video.ended) this.play(); else this.video.pause();
    }

    seek(seconds) {
        if (this.prefs.isLive) return;
        const d = this.duration();
        this.video.currentTime = Math.max(0, d > 0 ? Math.min(seconds, d - 0.5) : seconds);
        this.tick(true);
    }

    seekBy(delta) { this.seek(this.position() + delta); }

    setLevel(index) {
        if (this.hls) { this.hls.currentLevel = index; this.reportTracks(); }
    }

    setAudio(index) {
        if (this.hls) this.hls.audioTrack = index;
        else if (this.video.audioTracks) [...this.video.audioTracks].forEach((t, i) => { t.enabled = i === index; });
        this.reportTracks();
    }

    setSubtitle(index) {
        this.selectedSubtitle = index;
        if (this.subtitleMode === 'hls' && this.hls) {
            this.hls.subtitleTrack = index;
        } else {
            this.textTracks().forEach((t, i) => { t.mode = i === index ? 'hidden' : 'disabled'; });
        }
        this.renderCues();
        this.reportTracks();
    }

    setRate(rate) {
        if (!this.prefs.isLive) this.video.playbackRate = rate;
    }

    toggleMute() {
        this.video.muted = !this.video.muted;
        return this.video.muted;
    }

    toggleFullscreen() {
        if (document.fullscreenElement) document.exitFullscreen().catch(() => { });
        else if (this.root.requestFullscreen) this.root.requestFullscreen().catch(() => { });
    }

    focus() {
        try { this.root.focus({ preventScroll: true }); } catch { }
    }

    key(event) {
        if (this.disposed || event.defaultPrevented || event.altKey || event.ctrlKey || event.metaKey) return;
        const target = event.target;
        if (target && target.closest && target.closest('input, select, textarea')) return;
        const onControl = target && target.closest && target.closest('button, a, [role="button"]');
        let handled = true;
        this.wake();
        switch (event.key) {
            case ' ':
            case 'k':
            case 'MediaPlayPause':
                if (event.key === ' ' && onControl) { handled = false; break; }
                this.togglePlay();
                break;
            case 'ArrowLeft':
                if (onControl || this.prefs.isLive) { handled = false; break; }
                this.seekBy(-10);
                break;
            case 'ArrowRight':
                if (onControl || this.prefs.isLive) { handled = false; break; }
                this.seekBy(10);
                break;
            case 'PageUp':
            case 'ChannelUp':
                this.call('OnPlayerKey', 'channel', 1);
                break;
            case 'PageDown':
            case 'ChannelDown':
                this.call('OnPlayerKey', 'channel', -1);
                break;
            case 'Escape':
            case 'GoBack':
            case 'BrowserBack':
            case 'Backspace':
                if (document.fullscreenElement && event.key === 'Escape') { handled = false; break; }
                this.call('OnPlayerKey', 'back', 0);
                break;
            case 'f':
                this.toggleFullscreen();
                break;
            case 'm':
                this.call('OnPlayerKey', 'mute', 0);
                break;
            default:
                if (/^[0-9]$/.test(event.key)) this.call('OnPlayerKey', 'digit', Number(event.key));
                else handled = false;
        }
        if (handled) event.preventDefault();
    }

    reset() {
        if (this.hls) {
            this.hls.destroy();
            this.hls = null;
        }
        this.mediaRecovered = false;
        this.selectedSubtitle = -1;
        this.subtitleMode = 'native';
        for (const track of [...this.video.querySelectorAll('track[data-player="external"]')]) track.remove();
        if (this.subtitleBox) { this.subtitleBox.textContent = ''; this.subtitleBox.hidden = true; }
        this.video.removeAttribute('src');
    }

    dispose() {
        if (this.disposed) return;
        this.disposed = true;
        clearTimeout(this.idleTimer);
        for (const off of this.handlers) off();
        this.handlers = [];
        try { this.video.pause(); } catch { }
        this.reset();
        try { this.video.load(); } catch { }
        if (document.fullscreenElement === this.root) document.exitFullscreen().catch(() => { });
    }
}

export function create(root, video, subtitleBox, dotNetRef, prefs) {
    return new Player(root, video, subtitleBox, dotNetRef, prefs);
}
