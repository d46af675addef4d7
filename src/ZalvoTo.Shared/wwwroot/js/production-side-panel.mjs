// ProductionSidePanel's pane slides in when opened and out when closed; the call returns when the
// animation ends. A suspended panel (or reduced motion) changes without animating.
const running = new WeakMap(); // host -> Animation

export async function present(host, opening, suspended) {
    if (!host) return;
    running.get(host)?.cancel();
    if (suspended || window.matchMedia("(prefers-reduced-motion: reduce)").matches) return;
    const frames = [{ transform: "translateX(24px)", opacity: 0 }, { transform: "none", opacity: 1 }];
    const animation = host.animate(opening ? frames : frames.reverse(), { duration: 180, easing: "ease-out", fill: "forwards" });
    running.set(host, animation);
    try { await animation.finished; } catch { }
    if (running.get(host) === animation) running.delete(host);
}

export function release(host) {
    if (!host) return;
    running.get(host)?.cancel();
    running.delete(host);
}
