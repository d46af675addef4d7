// CanvasResultInbox's node notices: a badge on each node that has unread results; a click opens the
// notice (OpenNodeNotice). Read marks are kept in browser storage per board.
import { canvas, newId, layer, box } from "./canvas-layer.mjs";

const mounts = new Map(); // id -> { ref, snapshot }
const storageKey = boardId => `CanvasNodeNoticesRead.${boardId}`;

function readMarks(boardId) {
    try { return new Set(JSON.parse(localStorage.getItem(storageKey(boardId)) || "[]")); } catch { return new Set(); }
}

function render(id) {
    const m = mounts.get(id);
    const target = layer(id);
    if (!m || !target) return;
    target.replaceChildren();
    const s = m.snapshot;
    if (!s?.settled) return;
    const read = readMarks(s.boardId);
    for (const notice of s.items ?? []) {
        if (read.has(notice.id)) continue;
        const frame = canvas()?.frame(notice.rootId);
        if (!frame) continue;
        const badge = box(target, "node-notice-badge", frame.x + frame.width - 12, frame.y + 12);
        badge.textContent = notice.title || notice.kind || "!";
        badge.title = notice.title ?? "";
        badge.addEventListener("click", () => m.ref.invokeMethodAsync("OpenNodeNotice", s.boardId, s.epoch, notice.rootId, notice.id).catch(() => { }));
    }
}

export function mount(ref) {
    const id = newId("notices");
    mounts.set(id, { ref, snapshot: null });
    return id;
}

export function publish(id, snapshot) {
    const m = mounts.get(id);
    if (!m) return;
    m.snapshot = snapshot;
    render(id);
}

export function acknowledge(id, boardId, epoch, rootId, noticeId) {
    try {
        const read = readMarks(boardId);
        read.add(noticeId);
        localStorage.setItem(storageKey(boardId), JSON.stringify([...read].slice(-500)));
    } catch {
        return false;
    }
    render(id);
    return true;
}

export function unmount(id) {
    layer(id)?.remove();
    mounts.delete(id);
}
