// CanvasGrowthPresentation's view: each growing business node is outlined on the MindCanvas plane
// with its area and status. While following, the camera keeps the grown nodes in view; moving the
// view by hand turns following off and reports it (OnCanvasGrowthFollowChanged).
import { canvas, newId, layer, box, text } from "./canvas-layer.mjs";

const mounts = new Map(); // id -> { ref, sequence, follow, nodes, onUser }

export function mount(ref) {
    const id = newId("growth");
    const m = { ref, sequence: 0, follow: false, nodes: [] };
    m.onUser = e => {
        const viewport = document.getElementById("mind-map-viewport");
        if (!m.follow || !viewport || !viewport.contains(e.target)) return;
        m.follow = false;
        ref.invokeMethodAsync("OnCanvasGrowthFollowChanged", false, "user-moved").catch(() => { });
    };
    window.addEventListener("wheel", m.onUser, { passive: true });
    window.addEventListener("pointerdown", m.onUser);
    mounts.set(id, m);
    return id;
}

export function capture() {
    return document.getElementById("mind-map-viewport")?.clientWidth ?? 0;
}

export function publish(id, width, sequence, snapshot) {
    const m = mounts.get(id);
    const target = layer(id);
    if (!m || !target || sequence <= m.sequence) return;
    m.sequence = sequence;
    m.nodes = snapshot?.nodes ?? [];
    target.replaceChildren();
    for (const node of m.nodes) {
        const outline = box(target, "growth-node", node.x, node.y, node.width, node.height);
        outline.dataset.status = node.status ?? "";
        outline.classList.toggle("automated", !!node.automated);
        text(outline, "growth-node-label", [node.area, node.status].filter(Boolean).join(" · "));
    }
    if (m.follow && m.nodes.length) canvas()?.focus(m.nodes.map(n => n.id), false);
}

export function setFollow(id, follow) {
    const m = mounts.get(id);
    if (!m) return;
    m.follow = !!follow;
    if (m.follow && m.nodes.length) canvas()?.focus(m.nodes.map(n => n.id), false);
}

export function unmount(id) {
    const m = mounts.get(id);
    if (m) {
        window.removeEventListener("wheel", m.onUser);
        window.removeEventListener("pointerdown", m.onUser);
    }
    layer(id)?.remove();
    mounts.delete(id);
}
