// CanvasLayoutPanel's popover: Escape, or a press outside the panel, closes it (CloseWorkflowPopover).
let attached = null; // { host, ref, onPointer, onKey }

export function attach(host, ref) {
    detach();
    if (!host) return;
    const close = () => ref.invokeMethodAsync("CloseWorkflowPopover").catch(() => { });
    const onPointer = e => { if (!host.contains(e.target)) close(); };
    const onKey = e => { if (e.key === "Escape") close(); };
    document.addEventListener("pointerdown", onPointer, true);
    document.addEventListener("keydown", onKey);
    attached = { host, ref, onPointer, onKey };
}

export function detach() {
    if (!attached) return;
    document.removeEventListener("pointerdown", attached.onPointer, true);
    document.removeEventListener("keydown", attached.onKey);
    attached = null;
}
