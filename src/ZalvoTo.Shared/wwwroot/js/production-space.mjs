// CanvasProductionSpace's scene: the Task's steps as cards laid out by dependency (columns when
// horizontal, rows when vertical), with status, optional detail text and output chips. Updates
// arrive as sequenced deltas on one channel; a delta that does not follow the last one is refused,
// and so is a partial one for another Task (a full one replaces the scene).
// Drawn in the panel's workflow area (.ps-world). Clicks select a step or an output; the
// orientation and focused step are the scene's layout, saved through SaveProductionLayout.
const scenes = new WeakMap(); // host -> scene

export function parseLayout(json) {
    try { return JSON.parse(json || "{}") ?? {}; } catch { return {}; }
}

function layoutJson(s) {
    return JSON.stringify({ version: 1, orientation: s.orientation, selected: s.focused });
}

export function depthOf(objects) {
    const byId = new Map(objects.map(o => [o.id, o]));
    const depth = new Map();
    const visit = (o, seen) => {
        if (depth.has(o.id)) return depth.get(o.id);
        if (seen.has(o.id)) return 0;
        seen.add(o.id);
        const d = Math.max(-1, ...(o.after ?? []).filter(id => byId.has(id)).map(id => visit(byId.get(id), seen))) + 1;
        depth.set(o.id, d);
        return d;
    };
    objects.forEach(o => visit(o, new Set()));
    return depth;
}

function el(tag, className, text) {
    const e = document.createElement(tag);
    if (className) e.className = className;
    if (text != null) e.textContent = text;
    return e;
}

function render(host) {
    const s = scenes.get(host);
    if (!s) return;
    try {
        const scene = el("div", "production-scene");
        scene.dataset.orientation = s.orientation;
        scene.dataset.detail = s.detailMode;
        scene.dataset.theme = s.theme;
        scene.classList.toggle("exiting", s.exiting);
        const header = el("div", "production-scene-header");
        header.append(el("strong", null, s.header?.title ?? ""), el("span", "production-scene-status", s.header?.status ?? ""));
        const close = el("button", "production-scene-close", "×");
        close.type = "button";
        close.title = "Close";
        close.addEventListener("click", () => s.ref.invokeMethodAsync("CloseProduction").catch(() => { }));
        header.appendChild(close);
        scene.appendChild(header);

        const depth = depthOf(s.objects);
        const lanes = [];
        for (const o of s.objects) (lanes[depth.get(o.id)] ??= []).push(o);
        const board = el("div", "production-scene-lanes");
        for (const lane of lanes.filter(Boolean)) {
            const column = el("div", "production-scene-lane");
            for (const o of lane) {
                const card = el("div", "production-step");
                card.dataset.stepId = o.id;
                card.dataset.status = o.status ?? "";
                card.classList.toggle("focused", s.focused === o.id);
                card.classList.toggle("revised", s.highlighted.has(o.id));
                card.append(el("div", "production-step-title", o.title), el("div", "production-step-status", [o.kind, o.status].filter(Boolean).join(" · ")));
                if (s.detailMode === "all") {
                    const detail = o.error || o.activity || o.result || o.instruction;
                    if (detail) card.appendChild(el("div", "production-step-detail", String(detail).slice(0, 280)));
                }
                card.addEventListener("click", () => s.ref.invokeMethodAsync("SelectProductionStep", o.id).catch(() => { }));
                column.appendChild(card);
            }
            board.appendChild(column);
        }
        scene.appendChild(board);

        if (s.showArtifacts && s.artifacts.length) {
            const outputs = el("div", "production-scene-outputs");
            for (const a of s.artifacts) {
                const chip = el("button", "production-output", a.title || a.path || a.id);
                chip.type = "button";
                chip.addEventListener("click", () => s.ref.invokeMethodAsync("SelectProductionArtifact", a.id).catch(() => { }));
                outputs.appendChild(chip);
            }
            scene.appendChild(outputs);
        }
        // The scene lives in the panel's workflow area; the rest of the panel is Blazor's markup.
        const world = host.querySelector(".ps-world") ?? host;
        world.querySelector(":scope > .production-scene")?.remove();
        world.appendChild(scene);
        if (s.focused) host.querySelector(`[data-step-id="${CSS.escape(s.focused)}"]`)?.scrollIntoView({ block: "nearest", inline: "nearest" });
    } catch (e) {
        console.error("[production-space]", e);
        s.ref.invokeMethodAsync("OnProductionRenderError").catch(() => { });
    }
}

function saveLayout(s) {
    s.ref.invokeMethodAsync("SaveProductionLayout", String(s.header?.rootId ?? ""), s.header?.sceneMode ?? "task", layoutJson(s)).catch(() => { });
}

export function mount(host, ref, snapshot) {
    const layout = parseLayout(snapshot?.layout);
    scenes.set(host, {
        ref, header: snapshot, objects: [...(snapshot?.objects ?? [])], artifacts: [...(snapshot?.artifacts ?? [])],
        tasks: [...(snapshot?.tasks ?? [])], channel: null, sequence: 0,
        orientation: layout.orientation === "horizontal" ? "horizontal" : "vertical",
        detailMode: "all", theme: "graphite",
        showArtifacts: false, highlighted: new Set(), focused: typeof layout.selected === "string" ? layout.selected : "", exiting: false
    });
    render(host);
}

export function updateChanges(host, delta) {
    const s = scenes.get(host);
    if (!s || !delta) return false;
    if (s.channel !== null && delta.channel !== s.channel) return false;
    if (delta.baseSequence !== s.sequence) return false;
    if (s.header && delta.rootId !== s.header.rootId) {
        // Another Task: only a full frame replaces the scene, which takes that Task's saved layout.
        if (!delta.full) return false;
        const layout = parseLayout(delta.state?.layout);
        s.orientation = layout.orientation === "horizontal" ? "horizontal" : "vertical";
        s.focused = typeof layout.selected === "string" ? layout.selected : "";
        s.highlighted = new Set();
    }
    s.channel = delta.channel;
    s.sequence = delta.sequence;
    if (delta.state) s.header = delta.state;
    if (delta.full) {
        s.objects = [...(delta.changedObjects ?? [])];
    } else {
        for (const changed of delta.changedObjects ?? []) {
            const index = s.objects.findIndex(o => o.id === changed.id);
            if (index >= 0) s.objects[index] = changed; else s.objects.push(changed);
        }
    }
    if (delta.artifacts) s.artifacts = [...delta.artifacts];
    if (delta.tasks) s.tasks = [...delta.tasks];
    render(host);
    return true;
}

export function getTheme(host) {
    return scenes.get(host)?.theme ?? "graphite";
}

export function changeTheme(host, id) {
    const s = scenes.get(host);
    if (!s) return "graphite";
    if (typeof id === "string" && /^[a-z-]{1,40}$/.test(id)) s.theme = id;
    render(host);
    return s.theme;
}

export function getOrientation(host) {
    return scenes.get(host)?.orientation ?? "vertical";
}

export function setOrientation(host, value, rootId) {
    const s = scenes.get(host);
    if (!s) return "vertical";
    if ((value === "vertical" || value === "horizontal") && String(s.header?.rootId ?? "") === rootId) {
        s.orientation = value;
        render(host);
        saveLayout(s);
    }
    return s.orientation;
}

export function getDetailMode(host) {
    return scenes.get(host)?.detailMode ?? "all";
}

export function setDetailMode(host, value, rootId) {
    const s = scenes.get(host);
    if (!s) return "all";
    if ((value === "important" || value === "all") && String(s.header?.rootId ?? "") === rootId) {
        s.detailMode = value;
        render(host);
    }
    return s.detailMode;
}

export function getLayout(host) {
    const s = scenes.get(host);
    return s ? layoutJson(s) : null;
}

// The step of this Task that shows the canvas object the user opened it from, or "".
export function inspectOriginal(host, rootId, sourceId, objectId) {
    const s = scenes.get(host);
    if (!s || String(s.header?.rootId ?? "") !== rootId) return "";
    const step = s.objects.find(o => o.id === objectId || o.detailId === objectId || o.components?.includes(objectId))
        ?? s.objects.find(o => o.id === sourceId || o.detailId === sourceId);
    if (!step) return "";
    focus(host, step.id);
    return step.id;
}

export function focus(host, id) {
    const s = scenes.get(host);
    if (!s) return;
    s.focused = s.objects.some(o => o.id === id || o.detailId === id) ? (s.objects.find(o => o.id === id || o.detailId === id).id) : "";
    render(host);
}

export function overview(host) {
    const s = scenes.get(host);
    if (!s) return;
    s.focused = "";
    render(host);
    host.scrollTo?.({ top: 0, left: 0, behavior: "smooth" });
}

export function setArtifacts(host, shown) {
    const s = scenes.get(host);
    if (s) { s.showArtifacts = !!shown; render(host); }
}

export function highlightRevision(host, owner, ids) {
    const s = scenes.get(host);
    if (s) { s.highlighted = new Set(ids ?? []); render(host); }
}

export function beginExit(host) {
    const s = scenes.get(host);
    if (s) { s.exiting = true; render(host); }
}

export function close(host) {
    scenes.delete(host);
    host?.querySelector(".production-scene")?.remove();
}
