// Browser side of InteropService (Services/InteropService.cs) and OfflineBanner.
// Every export is called from C#; a missing element or an unsupported browser API makes the call a
// no-op (or false), matching the C# wrappers, which turn failures into defaults.

const FOCUSABLE = 'a[href], button:not([disabled]), input:not([disabled]):not([type="hidden"]), select:not([disabled]), textarea:not([disabled]), [tabindex]:not([tabindex="-1"])';
const TEXT_INPUT = 'input:not([type="checkbox"]):not([type="radio"]):not([type="range"]):not([type="button"]):not([type="submit"]), textarea, [contenteditable="true"]';

// ---- Lazy images (CachedImage) -------------------------------------------------------------

const visibleRefs = new WeakMap();
let visibleObserver = null;

function getVisibleObserver() {
    if (visibleObserver) return visibleObserver;
    // scrollMargin widens the clip of horizontal rows too, so the next cards load just before
    // they are scrolled in; browsers without it ignore the option.
    visibleObserver = new IntersectionObserver(entries => {
        for (const entry of entries) {
            if (!entry.isIntersecting) continue;
            const ref = visibleRefs.get(entry.target);
            visibleObserver.unobserve(entry.target);
            visibleRefs.delete(entry.target);
            if (ref) ref.invokeMethodAsync('LoadWhenVisibleAsync').catch(() => { });
        }
    }, { rootMargin: '300px 300px', scrollMargin: '300px' });
    return visibleObserver;
}

export function observeVisible(element, dotNetRef) {
    if (!element || !dotNetRef || typeof IntersectionObserver === 'undefined') return false;
    visibleRefs.set(element, dotNetRef);
    getVisibleObserver().observe(element);
    return true;
}

export function unobserveVisible(element) {
    if (!element || !visibleObserver) return;
    visibleObserver.unobserve(element);
    visibleRefs.delete(element);
}

const imageUrls = new WeakMap();

function base64ToBlob(base64, contentType) {
    const binary = atob(base64 || '');
    const bytes = new Uint8Array(binary.length);
    for (let i = 0; i < binary.length; i++) bytes[i] = binary.charCodeAt(i);
    return new Blob([bytes], { type: contentType || 'application/octet-stream' });
}

export function setImage(img, key, base64, contentType) {
    if (!img) return;
    releaseImage(img);
    const url = URL.createObjectURL(base64ToBlob(base64, contentType));
    imageUrls.set(img, url);
    img.src = url;
}

export function releaseImage(img) {
    if (!img) return;
    const url = imageUrls.get(img);
    if (!url) return;
    imageUrls.delete(img);
    URL.revokeObjectURL(url);
}

export function createVideoBlob(base64, contentType) {
    return URL.createObjectURL(base64ToBlob(base64, contentType || 'video/mp4'));
}

export function revokeVideoBlob(url) {
    if (url) URL.revokeObjectURL(url);
}

// ---- Rows that scroll sideways ---------------------------------------------------------------

export function scrollRow(elementId, direction) {
    const track = document.getElementById(elementId);
    if (!track) return;
    const step = Math.max(track.clientWidth * 0.85, 200);
    track.scrollBy({ left: (direction < 0 ? -1 : 1) * step, behavior: 'smooth' });
}

function trackOf(arrow) {
    const wrap = arrow.parentElement;
    return wrap ? [...wrap.children].find(child => !child.classList.contains('row-arrow')) : null;
}

function updateArrows(root) {
    const arrows = (root || document).querySelectorAll('.row-arrow');
    for (const arrow of arrows) {
        const track = trackOf(arrow);
        if (!track) continue;
        const left = arrow.classList.contains('row-arrow--left');
        const atEdge = left
            ? track.scrollLeft <= 2
            : track.scrollLeft + track.clientWidth >= track.scrollWidth - 2;
        arrow.disabled = atEdge;
        arrow.classList.toggle('is-hidden', atEdge);
    }
}

let arrowsWatched = false;
let arrowsFrame = 0;

function scheduleArrows() {
    if (arrowsFrame) return;
    arrowsFrame = requestAnimationFrame(() => { arrowsFrame = 0; updateArrows(); });
}

export function watchRowArrows() {
    if (arrowsWatched) { scheduleArrows(); return; }
    arrowsWatched = true;
    // Scroll events do not bubble, so one capturing listener sees every row's track.
    document.addEventListener('scroll', scheduleArrows, { capture: true, passive: true });
    window.addEventListener('resize', scheduleArrows, { passive: true });
    new MutationObserver(scheduleArrows).observe(document.body, { childList: true, subtree: true });
    scheduleArrows();
}

// ---- Focus and TV navigation ----------------------------------------------------------------

function isVisible(el) {
    if (!el || el.closest('[hidden], [aria-hidden="true"]')) return false;
    const rect = el.getBoundingClientRect();
    if (rect.width === 0 && rect.height === 0) return false;
    const style = getComputedStyle(el);
    return style.visibility !== 'hidden' && style.display !== 'none';
}

function focusables(scope) {
    return [...(scope || document).querySelectorAll(FOCUSABLE)].filter(isVisible);
}

// The open dialog (last modal on the page) or menu panel holds focus; otherwise the whole page.
function navigationScope(active) {
    const panel = active && active.closest('[data-tv-menu-panel]');
    if (panel) return panel;
    const modals = [...document.querySelectorAll('[aria-modal="true"]')].filter(isVisible);
    return modals.length ? modals[modals.length - 1] : document;
}

function focusEl(el) {
    if (!el) return false;
    el.focus({ preventScroll: true });
    el.scrollIntoView({ block: 'nearest', inline: 'nearest', behavior: 'smooth' });
    return document.activeElement === el;
}

export function focusElement(selector) {
    const el = document.querySelector(selector);
    if (!el) return;
    el.focus();
}

export function focusTvContent(avoidTextInput) {
    requestAnimationFrame(() => {
        const scope = navigationScope(null);
        const root = scope === document ? (document.getElementById('page-content') || document) : scope;
        const allowed = el => !(avoidTextInput && el.matches(TEXT_INPUT));
        const marked = [...root.querySelectorAll('[data-tv-autofocus]')].filter(el => isVisible(el) && allowed(el));
        const first = marked[0] || focusables(root).find(allowed)
            || [...document.querySelectorAll('[data-tv-autofocus]')].find(el => isVisible(el) && allowed(el));
        const active = document.activeElement;
        if (first && !(active && root.contains(active) && active.matches(FOCUSABLE))) focusEl(first);
    });
}

const DIRECTIONS = { ArrowUp: [0, -1], ArrowDown: [0, 1], ArrowLeft: [-1, 0], ArrowRight: [1, 0] };

function nearest(from, direction, scope) {
    const [dx, dy] = direction;
    const a = from.getBoundingClientRect();
    let best = null, bestScore = Infinity;
    for (const el of focusables(scope)) {
        if (el === from || from.contains(el) || el.contains(from)) continue;
        const b = el.getBoundingClientRect();
        // Gap from the edge we leave to the candidate's near edge; behind us is never a target.
        const along = dx > 0 ? b.left - a.right : dx < 0 ? a.left - b.right : dy > 0 ? b.top - a.bottom : a.top - b.bottom;
        const centreAlong = dx ? (b.left + b.width / 2 - (a.left + a.width / 2)) * dx : (b.top + b.height / 2 - (a.top + a.height / 2)) * dy;
        if (along < -4 || centreAlong <= 0) continue;
        // Sideways offset: zero when the two overlap across the direction of travel.
        const across = dx
            ? Math.max(0, b.top - a.bottom, a.top - b.bottom)
            : Math.max(0, b.left - a.right, a.left - b.right);
        const centreAcross = dx ? Math.abs(b.top + b.height / 2 - (a.top + a.height / 2)) : Math.abs(b.left + b.width / 2 - (a.left + a.width / 2));
        // Elements in line with the focused one win over closer ones off to the side.
        const score = (across > 0 ? 100000 : 0) + Math.max(0, along) + across * 2 + centreAcross * 0.05;
        if (score < bestScore) { bestScore = score; best = el; }
    }
    return best;
}

let tvEnabled = false;
let tvAvoidTextFocus = false;

function onTvKeyDown(event) {
    if (event.defaultPrevented || event.altKey || event.ctrlKey || event.metaKey) return;
    const active = document.activeElement && document.activeElement !== document.body ? document.activeElement : null;
    const key = event.key;

    if (key === 'Escape' || key === 'GoBack' || key === 'BrowserBack' || (key === 'Backspace' && !(active && active.matches(TEXT_INPUT)))) {
        const panel = active && active.closest('[data-tv-menu-panel]');
        if (panel) {
            const trigger = panel.parentElement && panel.parentElement.querySelector('[data-tv-menu-trigger]');
            if (trigger) { event.preventDefault(); trigger.click(); trigger.focus(); return; }
        }
        if (key !== 'Escape' && history.length > 1) { event.preventDefault(); history.back(); }
        return;
    }

    if (key === 'Enter' && active) {
        if (active.matches('[data-tv-switch]')) { event.preventDefault(); active.click(); return; }
        if (active.matches('[data-tv-menu-trigger]')) {
            setTimeout(() => {
                const panel = active.parentElement && active.parentElement.querySelector('[data-tv-menu-panel]');
                if (panel) focusEl(focusables(panel)[0]);
            }, 60);
        }
        return;
    }

    const direction = DIRECTIONS[key];
    if (!direction) return;
    if (active && active.matches(TEXT_INPUT) && direction[0] !== 0) {
        // Left/right move the caret inside a text field until it reaches an end.
        const atStart = active.selectionStart === 0 && active.selectionEnd === 0;
        const atEnd = active.selectionStart === (active.value || '').length;
        if (!(direction[0] < 0 ? atStart : atEnd)) return;
    }
    if (!active) {
        event.preventDefault();
        focusTvContent(tvAvoidTextFocus);
        return;
    }
    if (key === 'ArrowDown' && active.dataset.tvDown) {
        const target = [...document.querySelectorAll(active.dataset.tvDown)].find(isVisible);
        if (target && focusEl(target)) { event.preventDefault(); return; }
    }
    const next = nearest(active, direction, navigationScope(active));
    if (next) { event.preventDefault(); focusEl(next); }
}

export function enableTvNavigation(enabled, avoidAutomaticTextFocus) {
    tvAvoidTextFocus = !!avoidAutomaticTextFocus;
    if (enabled && !tvEnabled) document.addEventListener('keydown', onTvKeyDown);
    if (!enabled && tvEnabled) document.removeEventListener('keydown', onTvKeyDown);
    tvEnabled = !!enabled;
    document.documentElement.classList.toggle('tv-navigation', tvEnabled);
}

// ---- Keyboard avoidance (on-screen keyboards) -----------------------------------------------

let avoidance = null;

export function enableKeyboardAvoidance(containerSelector) {
    disableKeyboardAvoidance();
    const container = document.querySelector(containerSelector);
    if (!container) return;
    const viewport = window.visualViewport;
    const update = () => {
        const inset = viewport ? Math.max(0, window.innerHeight - viewport.height - viewport.offsetTop) : 0;
        container.style.setProperty('--keyboard-inset', inset + 'px');
        const active = document.activeElement;
        if (inset > 80 && active && container.contains(active) && active.matches(TEXT_INPUT)) {
            active.scrollIntoView({ block: 'center', behavior: 'smooth' });
        }
    };
    const onFocus = event => {
        if (event.target.matches && event.target.matches(TEXT_INPUT)) setTimeout(update, 250);
    };
    container.addEventListener('focusin', onFocus);
    if (viewport) viewport.addEventListener('resize', update);
    avoidance = { container, viewport, update, onFocus };
    update();
}

export function disableKeyboardAvoidance() {
    if (!avoidance) return;
    const { container, viewport, update, onFocus } = avoidance;
    container.removeEventListener('focusin', onFocus);
    if (viewport) viewport.removeEventListener('resize', update);
    container.style.removeProperty('--keyboard-inset');
    avoidance = null;
}

// ---- Clipboard, share, external links -------------------------------------------------------

export async function copyText(text) {
    try {
        if (navigator.clipboard && window.isSecureContext) {
            await navigator.clipboard.writeText(text ?? '');
            return true;
        }
    } catch { /* falls back to the selection below */ }
    const area = document.createElement('textarea');
    area.value = text ?? '';
    area.setAttribute('readonly', '');
    area.style.cssText = 'position:fixed;top:0;left:0;opacity:0;';
    document.body.appendChild(area);
    area.select();
    let ok = false;
    try { ok = document.execCommand('copy'); } catch { ok = false; }
    area.remove();
    return ok;
}

export async function shareText(title, text) {
    if (!navigator.share) return false;
    try {
        await navigator.share({ title, text });
        return true;
    } catch {
        return false;
    }
}

export function openExternal(url) {
    if (url) window.open(url, '_blank', 'noopener');
}

// ---- QR codes (npm qrcode-generator, copied to lib/ at build) -------------------------------

let qrModule = null;

export async function renderQrCode(selector, value) {
    const host = document.querySelector(selector);
    if (!host || !value) return;
    qrModule ??= import('../lib/qrcode-generator/qrcode.mjs');
    const qrcode = (await qrModule).default;
    const qr = qrcode(0, 'M');
    qr.addData(unescape(encodeURIComponent(value)), 'Byte');
    qr.make();
    const count = qr.getModuleCount();
    const margin = 2, size = count + margin * 2;
    let path = '';
    for (let r = 0; r < count; r++) {
        for (let c = 0; c < count; c++) {
            if (qr.isDark(r, c)) path += `M${c + margin} ${r + margin}h1v1h-1z`;
        }
    }
    host.innerHTML = `<svg class="qr-code" xmlns="http://www.w3.org/2000/svg" viewBox="0 0 ${size} ${size}" shape-rendering="crispEdges" role="img" aria-hidden="true">`
        + `<rect width="${size}" height="${size}" fill="#fff"/><path d="${path}" fill="#000"/></svg>`;
}

// ---- Connectivity (OfflineBanner) -----------------------------------------------------------

let connectivityRef = null;

// The event's own type tells the new state (navigator.onLine can lag behind it in some webviews).
function onConnectivity(event) {
    if (connectivityRef) connectivityRef.invokeMethodAsync('OnConnectivityChanged', event.type === 'online').catch(() => { });
}

export function watchConnectivity(dotNetRef) {
    if (!connectivityRef) {
        window.addEventListener('online', onConnectivity);
        window.addEventListener('offline', onConnectivity);
    }
    connectivityRef = dotNetRef;
    return navigator.onLine;
}

export function unwatchConnectivity() {
    window.removeEventListener('online', onConnectivity);
    window.removeEventListener('offline', onConnectivity);
    connectivityRef = null;
}

// ---- Device and page ------------------------------------------------------------------------

export function isLowEndDevice() {
    const memory = navigator.deviceMemory;
    const cores = navigator.hardwareConcurrency;
    const connection = navigator.connection;
    return (typeof memory === 'number' && memory <= 2)
        || (typeof cores === 'number' && cores <= 2)
        || !!(connection && connection.saveData);
}

export function scrollToTop() {
    window.scrollTo({ top: 0, left: 0, behavior: 'instant' });
    const page = document.getElementById('page-content');
    if (page) page.scrollTop = 0;
}
