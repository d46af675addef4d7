// CanvasAiLayer's view: the AI task groups and their work items on the MindCanvas plane at the
// positions the snapshot gives. While the layer is made visible, the component's own group and card
// elements stand for them: each group is moved and scaled with the plane, its cards placed inside it,
// then host and cards are shown. Otherwise groups that are running or drafted are drawn here. A shown
// Task's workflow objects are drawn below its card; a click on one opens the production space
// focused on it ("mindmap:task-workflow-detail"). Reports when the canvas finished loading a board.
import { syncDialog, disposeDialog as disposeInboxDialog } from "./canvas-result-inbox.mjs";
import { canvas, newId, layer, box, text } from "./canvas-layer.mjs";
import { parseLayout, depthOf } from "./production-space.mjs";

const mounts = new Map(); // id -> { host, ref, sequence, snapshot, visible, references, onReady, plane, observer }

function render(id) {
    const m = mounts.get(id);
    const target = layer(id);
    if (!m || !target) return;
    target.replaceChildren();
    target.dataset.references = m.references ? "shown" : "hidden";
    const shown = new Map();
    for (const group of m.snapshot?.groups ?? []) {
        if (m.visible) {
            for (const item of group.items ?? []) shown.set(item.id, item);
            continue;
        }
        if (!(group.busy || group.draft)) continue;
        const frame = box(target, "ai-layer-group", group.x, group.y, group.width, group.height);
        frame.dataset.status = group.status ?? "";
        text(frame, "ai-layer-group-title", group.title);
        if (group.notice) text(frame, "ai-layer-notice", group.notice);
        for (const item of group.items ?? []) {
            const card = box(target, "ai-layer-item", item.x, item.y, item.width, item.height);
            card.dataset.status = item.status ?? "";
            card.dataset.kind = item.kind ?? "";
            text(card, "ai-layer-item-title", item.title);
            text(card, "ai-layer-item-text", item.text);
            shown.set(item.id, item);
        }
    }
    for (const workflow of m.snapshot?.workflows ?? []) {
        const root = shown.get(workflow.rootId);
        if (root) drawWorkflow(target, m.snapshot, workflow, root);
    }
    if (m.visible) lay(m);
    place(id);
}

// The component's group sections take their frames' size, and their cards the world positions
// inside them (Y up), with the title, status and text written into the card's button.
function lay(m) {
    for (const group of m.snapshot?.groups ?? []) {
        const section = m.host.querySelector(`[data-ai-group="${CSS.escape(String(group.rootId))}"]`);
        if (!section) continue;
        section.style.width = group.width + "px";
        section.style.height = group.height + "px";
        for (const item of group.items ?? []) {
            const card = section.querySelector(`:scope > [data-ai-node="${CSS.escape(item.id)}"]`);
            const button = card?.querySelector(":scope > .ps-object");
            if (!button) continue;
            Object.assign(card.style, {
                left: item.x - group.x + "px", top: group.y - item.y + "px",
                width: item.width + "px", height: item.height + "px", visibility: "visible"
            });
            const title = document.createElement("strong"), status = document.createElement("small");
            const activity = document.createElement("span");
            title.textContent = item.title ?? "";
            // The button's label is "title — status", the status in the component's words.
            status.textContent = (button.getAttribute("aria-label") ?? "").slice(title.textContent.length + 3);
            activity.className = "ps-object-activity";
            activity.textContent = item.text ?? "";
            button.replaceChildren(title, status, activity);
        }
    }
}

// Each group section is moved and scaled as the plane is, to its frame's world point (relative
// to the host); then the host is shown. Runs again on every camera move of the plane.
function place(id) {
    const m = mounts.get(id), origin = layer(id);
    if (!m || !origin || !m.visible) return;
    watch(id, m, origin.parentElement);
    if (m.host.hidden) return;
    const s = new DOMMatrix(getComputedStyle(origin.parentElement).transform).a;
    const o = origin.getBoundingClientRect(), h = m.host.getBoundingClientRect();
    for (const group of m.snapshot?.groups ?? []) {
        const section = m.host.querySelector(`[data-ai-group="${CSS.escape(String(group.rootId))}"]`);
        if (section) section.style.transform = `translate(${o.left - h.left + group.x * s}px, ${o.top - h.top - group.y * s}px) scale(${s})`;
    }
    m.host.style.visibility = "visible";
}

// Places again when the camera moves the plane (or a new plane is built) and when the host is shown.
function watch(id, m, plane) {
    if (m.plane === plane) return;
    m.observer?.disconnect();
    m.plane = plane;
    m.observer = new MutationObserver(() => place(id));
    m.observer.observe(plane, { attributes: true, attributeFilter: ["style"] });
    m.observer.observe(m.host, { attributes: true, attributeFilter: ["hidden"] });
}

// As the production space lays them out: one lane per dependency depth, lanes are columns when
// horizontal and rows when vertical.
function drawWorkflow(target, snapshot, workflow, root) {
    const horizontal = parseLayout(workflow.layout).orientation === "horizontal";
    const depth = depthOf(workflow.objects), counts = [];
    for (const o of workflow.objects) {
        const d = depth.get(o.id), i = counts[d] = (counts[d] ?? -1) + 1;
        const [column, row] = horizontal ? [d, i] : [i, d];
        const card = box(target, "ai-layer-item ai-layer-workflow-object", root.x + column * 260, root.y - root.height - 40 - row * 120, 220, 90);
        card.dataset.status = o.status ?? "";
        text(card, "ai-layer-item-title", o.title);
        text(card, "ai-layer-item-text", [o.kind, o.status].filter(Boolean).join(" · "));
        card.addEventListener("click", () => window.dispatchEvent(new CustomEvent("mindmap:task-workflow-detail", {
            detail: { boardId: snapshot.boardId, epoch: snapshot.epoch, rootId: workflow.rootId, objectId: o.id, focusId: o.id }
        })));
    }
}

export function mount(host, ref) {
    const id = newId("ai-layer");
    const onReady = e => ref.invokeMethodAsync("OnCanvasPresentationReady", e.detail.boardId, e.detail.generation).catch(() => { });
    window.addEventListener("mindmap:board-ready", onReady);
    mounts.set(id, { host, ref, sequence: 0, snapshot: null, visible: false, references: false, onReady, plane: null, observer: null });
    return id;
}

export function capture() {
    return canvas()?.generation() ?? 1;
}

export function publish(id, epoch, sequence, snapshot, showPrevious) {
    const m = mounts.get(id);
    if (!m || sequence <= m.sequence) return;
    m.sequence = sequence;
    m.snapshot = snapshot;
    m.visible = !!showPrevious;
    render(id);
}

export function setVisible(id, visible) {
    const m = mounts.get(id);
    if (m) { m.visible = !!visible; render(id); }
}

export function setReferences(id, shown) {
    const m = mounts.get(id);
    if (m) { m.references = !!shown; render(id); }
}

export function openTask(id, nodeId) {
    canvas()?.focus([nodeId]);
    window.dispatchEvent(new CustomEvent("mindmap:task-workflow", { detail: { rootId: nodeId } }));
}

export function overview(id, ids) {
    return canvas()?.focus(ids ?? [], false) ?? false;
}

export function dialog(element, ref, open) {
    syncDialog(element, ref, open);
}

export function disposeDialog(element) {
    disposeInboxDialog(element);
}

export function unmount(id) {
    const m = mounts.get(id);
    if (m) window.removeEventListener("mindmap:board-ready", m.onReady);
    m?.observer?.disconnect();
    layer(id)?.remove();
    mounts.delete(id);
}
