// Template layout repair: the frames MindMapStateService arranged are drawn on the canvas only if
// the canvas still shows the same board and render generation it captured before.
import { canvas } from "./canvas-layer.mjs";

export function capture(boardId) {
    const c = canvas();
    if (!c || (boardId && c.boardId() && c.boardId() !== boardId)) return 0;
    return c.generation();
}

export function synchronize(boardId, captured, sequence, states, frames) {
    const c = canvas();
    if (!c || captured <= 0 || c.generation() !== captured || (boardId && c.boardId() && c.boardId() !== boardId)) return false;
    const byId = new Map((frames ?? []).map(f => [String(f.id), f]));
    window.mindMap.syncNodeStates((states ?? []).map(s => {
        const f = byId.get(String(s.id));
        return f ? { ...s, x: f.x, y: f.y, width: f.width, height: f.height } : s;
    }));
    return true;
}
