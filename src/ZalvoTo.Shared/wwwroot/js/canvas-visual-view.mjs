// CanvasVisualPresentation's view: the reviewed visual elements (title, text, items and rows) as
// cards on the MindCanvas plane at their given frames, shown or hidden as a whole.
import { canvas, newId, layer, box, text } from "./canvas-layer.mjs";

const mounts = new Map(); // id -> { sequence, visible }

export function mount() {
    const id = newId("visual");
    mounts.set(id, { sequence: 0, visible: true });
    return id;
}

export function capture() {
    return canvas()?.generation() ?? 0;
}

export function publish(id, generation, sequence, snapshot) {
    const m = mounts.get(id);
    const target = layer(id);
    if (!m || !target || sequence <= m.sequence) return;
    m.sequence = sequence;
    target.replaceChildren();
    target.style.display = m.visible ? "" : "none";
    for (const element of snapshot?.elements ?? []) {
        const card = box(target, "visual-card", element.x, element.y, element.width, element.height);
        card.dataset.kind = element.kind ?? "";
        card.classList.toggle("stale", !!element.stale);
        text(card, "visual-card-title", element.title);
        if (element.text) text(card, "visual-card-text", element.text);
        if (element.items?.length) {
            const list = document.createElement("ul");
            for (const item of element.items) {
                const li = document.createElement("li");
                li.textContent = item;
                list.appendChild(li);
            }
            card.appendChild(list);
        }
        for (const row of element.rows ?? []) text(card, "visual-card-row", Object.values(row).filter(v => typeof v === "string").join(" · "));
    }
}

export function setVisible(id, visible) {
    const m = mounts.get(id);
    if (!m) return;
    m.visible = !!visible;
    const target = layer(id);
    if (target) target.style.display = m.visible ? "" : "none";
}

export function unmount(id) {
    layer(id)?.remove();
    mounts.delete(id);
}
