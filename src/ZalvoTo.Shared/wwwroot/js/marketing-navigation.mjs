// MarketingNavigationRail: arrow keys move the focus between the rail's buttons and links, Home
// and End jump to the first and last.
const handlers = new WeakMap();

export function connect(rail) {
    if (!rail || handlers.has(rail)) return;
    const onKey = e => {
        const items = [...rail.querySelectorAll("button:not([disabled]),a[href]")];
        const index = items.indexOf(document.activeElement);
        if (index < 0 || !items.length) return;
        const next = { ArrowDown: index + 1, ArrowRight: index + 1, ArrowUp: index - 1, ArrowLeft: index - 1, Home: 0, End: items.length - 1 }[e.key];
        if (next === undefined) return;
        e.preventDefault();
        items[(next + items.length) % items.length].focus();
    };
    rail.addEventListener("keydown", onKey);
    handlers.set(rail, onKey);
}

export function disconnect(rail) {
    const onKey = rail && handlers.get(rail);
    if (onKey) rail.removeEventListener("keydown", onKey);
    if (rail) handlers.delete(rail);
}
