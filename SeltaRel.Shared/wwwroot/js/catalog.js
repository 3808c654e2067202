// Infinite scroll for CatalogBrowser (Components/CatalogBrowser.razor.cs): each section with more
// items than it shows has a sentinel element below its grid; when that sentinel comes near the
// viewport the component is told through OnSectionSentinel(sectionId) to show the next page.

const watchers = new Map();

export function watch(sectionId, sentinelId, dotNetRef) {
    const sentinel = document.getElementById(sentinelId);
    if (!sentinel || !dotNetRef || typeof IntersectionObserver === 'undefined') {
        unwatch(sectionId);
        return;
    }
    let watcher = watchers.get(sectionId);
    if (!watcher || watcher.ref !== dotNetRef) {
        unwatch(sectionId);
        watcher = { ref: dotNetRef, sentinel: null, pending: false, observer: null };
        watcher.observer = new IntersectionObserver(entries => {
            if (watcher.pending || !entries.some(entry => entry.isIntersecting)) return;
            // One request per render: the next watch call (made after the component renders the
            // new page) clears the flag and looks again.
            watcher.pending = true;
            watcher.ref.invokeMethodAsync('OnSectionSentinel', sectionId).catch(() => { watcher.pending = false; });
        }, { rootMargin: '0px 0px 600px 0px' });
        watchers.set(sectionId, watcher);
    }
    // Observing afresh reports the sentinel's current state, so a sentinel still in view after a
    // page was added asks for the next one.
    if (watcher.sentinel) watcher.observer.unobserve(watcher.sentinel);
    watcher.sentinel = sentinel;
    watcher.pending = false;
    watcher.observer.observe(sentinel);
}

export function unwatch(sectionId) {
    const watcher = watchers.get(sectionId);
    if (!watcher) return;
    watcher.observer.disconnect();
    watchers.delete(sectionId);
}

export function unwatchAll() {
    for (const id of [...watchers.keys()]) unwatch(id);
}
