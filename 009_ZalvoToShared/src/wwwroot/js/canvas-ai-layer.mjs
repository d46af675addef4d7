// CanvasAiLayer's view: the AI task groups and their work items drawn on the MindCanvas plane at
// the positions the snapshot gives. Groups that are running or drafted always show; settled earlier
// flows show only while the layer is made visible. A shown Task's workflow objects are drawn below
// its card; a click on one opens the production space focused on it ("mindmap:task-workflow-detail").
// Reports when the canvas finished loading a board.
import { syncDialog, disposeDialog as disposeInboxDialog } from "./canvas-result-inbox.mjs";
import { canvas, newId, layer, box, text } from "./canvas-layer.mjs";
import { parseLayout, depthOf } from "./production-space.mjs";

const mounts = new Map(); // id -> { host, ref, sequence, snapshot, visible, references, onReady }

function render(id) {
    const m = mounts.get(id);
    const target = layer(id);
    if (!m || !target) return;
    target.replaceChildren();
    target.dataset.references = m.references ? "shown" : "hidden";
    const shown = new Map();
    for (const group of m.snapshot?.groups ?? []) {
        if (!(group.busy || group.draft || m.visible)) continue;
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
    mounts.set(id, { host, ref, sequence: 0, snapshot: null, visible: false, references: false, onReady });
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
    layer(id)?.remove();
    mounts.delete(id);
}
