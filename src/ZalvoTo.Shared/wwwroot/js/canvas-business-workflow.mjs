// Business map layout for MindMapStateService: nodes are placed left to right by dependency
// depth (each node one column after the latest of its After sources) and stacked downward within
// a column, keeping every size; Y grows upward, so the map sits at X >= 0, Y <= 0.
import { canvas, layer, box } from "./canvas-layer.mjs";

const ColumnGap = 120, RowGap = 80;

export function layoutBusinessWorkflow(nodes) {
    const list = nodes ?? [];
    const byId = new Map(list.map(n => [n.id, n]));
    const depth = new Map();
    const visiting = new Set();
    const depthOf = node => {
        if (depth.has(node.id)) return depth.get(node.id);
        if (visiting.has(node.id)) throw new Error("The business map has a dependency cycle.");
        visiting.add(node.id);
        const d = Math.max(-1, ...(node.after ?? []).filter(id => byId.has(id)).map(id => depthOf(byId.get(id)))) + 1;
        visiting.delete(node.id);
        depth.set(node.id, d);
        return d;
    };
    list.forEach(depthOf);
    const columns = [];
    for (const node of list) (columns[depth.get(node.id)] ??= []).push(node);
    const placed = [];
    let x = 0;
    for (const column of columns) {
        if (!column) continue;
        let y = 0;
        for (const node of column) {
            placed.push({ id: node.id, x, y, width: node.width, height: node.height });
            y -= node.height + RowGap;
        }
        x += Math.max(...column.map(n => n.width)) + ColumnGap;
    }
    return { engine: "task-workflow-v1", orientation: "horizontal", nodes: placed };
}

export function showBusinessWorkflow(boardId, frames) {
    const c = canvas();
    if (!c || (boardId && c.boardId() && c.boardId() !== boardId)) return false;
    const target = layer("business-workflow");
    target.replaceChildren();
    for (const f of frames ?? []) box(target, "business-workflow-frame", f.x, f.y, f.width, f.height);
    setTimeout(() => target.replaceChildren(), 4000);
    return c.focus((frames ?? []).map(f => f.id), false) || true;
}
