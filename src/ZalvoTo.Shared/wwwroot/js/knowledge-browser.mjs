// BusinessNavigationPanel's endless list: when the end of the panel's list scrolls into view and
// loading is allowed, the next page is requested once (LoadNext); each render re-arms the watch.
let observer = null;

export function observeNext(panel, ref, enabled) {
    disconnect();
    if (!panel || !enabled) return;
    const target = panel.querySelector("[data-knowledge-next]") ?? panel.lastElementChild ?? panel;
    observer = new IntersectionObserver(entries => {
        if (!entries.some(e => e.isIntersecting)) return;
        disconnect();
        ref.invokeMethodAsync("LoadNext").catch(() => { });
    }, { root: panel.scrollHeight > panel.clientHeight ? panel : null, rootMargin: "120px" });
    observer.observe(target);
}

export function disconnect() {
    observer?.disconnect();
    observer = null;
}
