// CanvasBusinessAreaLabels' view: one label per business area, placed above its first node on the
// MindCanvas plane (Left/Top are pixel offsets from that node's top-left corner).
import { canvas, layer, box } from "./canvas-layer.mjs";

const LayerName = "business-area-labels";

export function setLabels(boardId, labels) {
    const target = layer(LayerName);
    if (!target) return;
    target.replaceChildren();
    if (boardId && canvas()?.boardId() && canvas().boardId() !== boardId) return;
    for (const label of labels ?? []) {
        const frame = canvas()?.frame(label.nodeId);
        if (!frame) continue;
        const el = box(target, "business-area-label", frame.x + (label.left ?? 0), frame.y - (label.top ?? 0));
        el.textContent = label.count > 1 ? `${label.text} (${label.count})` : label.text;
    }
}

export function clearLabels() {
    layer(LayerName)?.remove();
}
