// window.codeAgent: the /code project graph that CodeMaster drives, drawn into its
// #code-master-viewport. The lens picks the nodes drawn as boxes: Feature Map one box per group
// (feature) holding its files, All Class Map one per type or function a file declares, Annotated
// Code Flow one per member (a node declaring nothing) in source order, annotated with its
// signature, doc comment and place. Boxes are laid out in one column per group (the layout hint's
// group order first; per file in the code flow), descendant nodes are listed indented inside their
// box while method expansion is on, and edges are lines between the boxes holding their ends (a
// node without a box stands for its parent's, else its first child's), inheritance and import
// edges each shown only while their option is on. Drag pans,
// the wheel zooms, and a click on a box or member line (without a drag) asks the page to select
// that node.
// On /agent (execution mode) the same viewport shows the fleet's agents instead: one box per agent
// with its name and state at the agent's world place, centred on the world origin; a click selects
// the agent (shift or ctrl adds it), a drag moves it and tells the page the new place, and a click
// on its auto-continue control turns the agent's auto-continue on or off.
// The page's memo notes (its display:none list of "node-<id>" views, just before its style block)
// are shown in a row below the graph, moving with it; a click on one asks the page to select it.
// window.codeMaster: the memo notes CodeMasterStateService updates by id ("node-<id>").
(function () {
    const ColumnWidth = 280, ColumnGap = 80, RowGap = 24, LineHeight = 18, BoxPadding = 40;
    let snapshot = null, executionMode = false, lens = "all-class-map", recent = new Set();
    let options = { showInheritanceEdges: true, showImportEdges: true, showMethodExpansion: false };
    let view = { x: 40, y: 40, s: 1 }, boxes = new Map(), host = null, plane = null, gridType = "dot", page = null;
    let agents = [], agentView = { x: 0, y: 0 }, parentOf = new Map(), children = new Map(), notes = null, notesTop = 0;

    function viewport() {
        const el = document.getElementById("code-master-viewport");
        if (el !== host) {
            host = el;
            plane = null;
            if (el) bind(el);
        }
        return host;
    }

    function bind(el) {
        let pan = null;
        el.addEventListener("pointerdown", e => {
            if (e.button !== 0) return;
            const hit = e.target.closest && e.target.closest(executionMode ? "[data-agent-id]" : "[data-node-id]");
            const v = executionMode ? agentView : view;
            pan = { x: e.clientX, y: e.clientY, vx: v.x, vy: v.y, id: hit ? (executionMode ? hit.dataset.agentId : hit.dataset.nodeId) : null, box: hit };
            pan.autoContinue = executionMode && !!e.target.closest?.(".execution-agent-auto-continue");
            if (executionMode && hit) Object.assign(pan, { left: parseFloat(hit.style.left), top: parseFloat(hit.style.top) });
            el.setPointerCapture(e.pointerId);
        });
        el.addEventListener("pointermove", e => {
            if (!pan) return;
            const dx = e.clientX - pan.x, dy = e.clientY - pan.y;
            if (executionMode && pan.box) {
                pan.box.style.left = pan.left + dx + "px";
                pan.box.style.top = pan.top + dy + "px";
                return;
            }
            const v = executionMode ? agentView : view;
            v.x = pan.vx + dx;
            v.y = pan.vy + dy;
            executionMode ? applyAgentView() : applyView();
        });
        el.addEventListener("pointerup", e => {
            const moved = pan && Math.abs(e.clientX - pan.x) + Math.abs(e.clientY - pan.y) >= 5;
            if (pan && pan.id && page) {
                if (executionMode && moved && pan.box) {
                    const a = agents.find(x => x.id === pan.id);
                    if (a) { a.x += e.clientX - pan.x; a.y += e.clientY - pan.y; }
                    if (a) page.invokeMethodAsync("UpdateExecutionAgentPosition", a.id, a.x, a.y);
                } else if (executionMode && !moved && pan.autoContinue) {
                    const a = agents.find(x => x.id === pan.id);
                    if (a) page.invokeMethodAsync("SetExecutionAgentAutoContinueFromJs", a.id, !a.autoContinue);
                } else if (executionMode && !moved) {
                    page.invokeMethodAsync("SelectExecutionAgentFromJs", pan.id, e.shiftKey || e.ctrlKey || e.metaKey);
                } else if (!moved) {
                    page.invokeMethodAsync("SelectProjectGraphNodeFromJs", pan.id);
                }
            }
            pan = null;
        });
        el.addEventListener("wheel", e => {
            e.preventDefault();
            if (executionMode) return;
            const r = el.getBoundingClientRect(), px = e.clientX - r.left, py = e.clientY - r.top;
            const s = Math.min(3, Math.max(0.1, view.s * Math.exp(-e.deltaY * 0.0015)));
            view.x = px - (px - view.x) * s / view.s;
            view.y = py - (py - view.y) * s / view.s;
            view.s = s;
            applyView();
        }, { passive: false });
    }

    function applyView() {
        if (plane) plane.style.transform = `translate(${view.x}px, ${view.y}px) scale(${view.s})`;
        if (notes) notes.style.transform = `translate(${view.x}px, ${view.y + notesTop * view.s}px) scale(${view.s})`;
    }

    function notesLayer() {
        let el = viewport();
        while (el && el.tagName !== "STYLE") el = el.nextElementSibling;
        if (el && el.previousElementSibling !== notes) {
            notes = el.previousElementSibling;
            notes.style.cssText = "position: fixed; left: 0; top: 0; display: flex; gap: 20px; align-items: flex-start; transform-origin: 0 0;";
            notes.addEventListener("click", e => {
                const hit = e.target.closest && e.target.closest("[data-node-id]");
                if (hit && page) page.invokeMethodAsync("SelectCanvasNodeFromJs", hit.dataset.nodeId);
            });
        }
        return notes;
    }

    function applyAgentView() {
        const el = viewport(), layer = el && el.querySelector(".execution-agent-layer > div");
        if (layer) layer.style.transform = `translate(${el.clientWidth / 2 + agentView.x}px, ${el.clientHeight / 2 + agentView.y}px)`;
    }

    // The agents as boxes in a layer whose origin is the viewport centre; each box is centred on
    // its agent's world place.
    function renderAgents() {
        const el = viewport();
        if (!el) return;
        el.style.display = "block";
        el.replaceChildren();
        boxes.clear();
        plane = null;
        const layer = document.createElement("div");
        layer.className = "execution-agent-layer";
        const world = document.createElement("div");
        world.style.position = "absolute";
        layer.appendChild(world);
        el.appendChild(layer);
        for (const a of agents) {
            const box = document.createElement("button");
            box.type = "button";
            box.className = `execution-agent-node ${a.state || "idle"}` + (a.selected ? " selected" : "");
            box.dataset.agentId = a.id;
            box.style.position = "absolute";
            box.style.left = (a.x || 0) - 100 + "px";
            box.style.top = (a.y || 0) - 100 + "px";
            const ring = document.createElement("span");
            ring.className = "execution-agent-activity-ring";
            box.appendChild(ring);
            const text = document.createElement("div");
            text.className = "execution-agent-core-text";
            const parts = [["execution-agent-role", a.role], ["execution-agent-title", a.name], ["execution-agent-state", a.stateText], ["execution-agent-activity", a.activity]];
            for (const [cls, value] of parts) {
                if (!value) continue;
                const line = document.createElement("div");
                line.className = cls;
                line.textContent = value;
                text.appendChild(line);
            }
            const auto = document.createElement("span");
            auto.className = "execution-agent-auto-continue";
            auto.setAttribute("role", "switch");
            auto.setAttribute("aria-checked", String(!!a.autoContinue));
            auto.textContent = a.autoContinue ? "Auto-continue: on" : "Auto-continue: off";
            text.appendChild(auto);
            box.appendChild(text);
            world.appendChild(box);
        }
        applyAgentView();
    }

    const field = (o, name) => o ? (o[name] ?? o[name[0].toUpperCase() + name.slice(1)]) : undefined;

    function edgeShown(type) {
        const t = String(type || "").toLowerCase();
        if (t.includes("inherit") || t.includes("implement")) return options.showInheritanceEdges;
        if (t.includes("import") || t.includes("using") || t.includes("reference")) return options.showImportEdges;
        return true;
    }

    function render() {
        const el = viewport();
        if (!el) return;
        if (notesLayer()) notes.style.display = executionMode ? "none" : "flex";
        if (executionMode) return renderAgents();
        el.style.display = executionMode ? "none" : "block";
        el.dataset.lens = lens;
        el.dataset.grid = gridType;
        el.replaceChildren();
        boxes.clear();
        notesTop = 0;
        plane = document.createElement("div");
        plane.className = "code-graph-plane";
        const svg = document.createElementNS("http://www.w3.org/2000/svg", "svg");
        svg.setAttribute("class", "code-graph-edges");
        plane.appendChild(svg);
        el.appendChild(plane);
        applyView();
        if (!snapshot) return;

        const all = field(snapshot, "nodes") || [];
        const byId = new Map(all.map(n => [field(n, "id"), n]));
        parentOf = new Map();
        children = new Map();
        const top = [];
        for (const n of all) {
            const parent = field(n, "parentId");
            if (parent && byId.has(parent)) {
                parentOf.set(field(n, "id"), parent);
                if (!children.has(parent)) children.set(parent, []);
                children.get(parent).push(n);
            } else {
                top.push(n);
            }
        }
        const isFile = n => field(n, "kind") === "file", flow = lens === "annotated-code-flow";
        let shown = top;
        if (lens === "feature-map") {
            shown = [...new Set(top.map(n => field(n, "group") || ""))].map(g => ({ id: "group:" + g, label: g || "(root)", group: g, kind: "feature" }));
            for (const g of shown) children.set(g.id, top.filter(n => (field(n, "group") || "") === g.group));
        } else if (flow) {
            shown = all.filter(n => !isFile(n) && !children.has(field(n, "id")))
                .sort((a, b) => String(field(a, "filePath") || "").localeCompare(String(field(b, "filePath") || "")) || (field(a, "line") || 0) - (field(b, "line") || 0));
        } else {
            shown = all.filter(n => !isFile(n) && (!parentOf.has(field(n, "id")) || isFile(byId.get(parentOf.get(field(n, "id"))))));
        }
        const columnOf = n => String(field(n, flow ? "filePath" : "group") || "");
        const order = flow ? [] : [...(field(field(snapshot, "layoutHint"), "groups") || [])];
        for (const n of shown) if (!order.includes(columnOf(n))) order.push(columnOf(n));
        const columns = order.map(g => shown.filter(n => columnOf(n) === g)).filter(c => c.length);

        columns.forEach((column, ci) => {
            let y = 0;
            for (const n of column) {
                const id = field(n, "id");
                // Expanded, a box lists its whole subtree (a file's classes, their methods), indented by depth.
                const kids = [];
                const addKids = (parentId, depth) => {
                    for (const kid of children.get(parentId) || []) {
                        kids.push({ kid, depth });
                        addKids(field(kid, "id"), depth + 1);
                    }
                };
                if (options.showMethodExpansion) addKids(id, 0);
                const parent = byId.get(parentOf.get(id));
                const notes = flow ? [field(n, "signature"), field(n, "docComment"), `${field(n, "filePath") || ""}:${field(n, "line") || 0}`].filter(Boolean) : [];
                const box = document.createElement("div");
                box.className = `code-graph-node graph-view-${lens}`;
                box.dataset.nodeId = id;
                box.dataset.kind = field(n, "kind") || "";
                box.classList.toggle("recent", recent.has(id));
                box.style.left = ci * (ColumnWidth + ColumnGap) + "px";
                box.style.top = y + "px";
                box.style.width = ColumnWidth + "px";
                box.title = field(n, "filePath") || "";
                const label = document.createElement("div");
                label.className = "code-graph-label";
                label.textContent = (flow && parent && !isFile(parent) ? (field(parent, "label") || "") + "." : "") + (field(n, "label") || field(n, "symbolName") || id);
                box.appendChild(label);
                for (const note of notes) {
                    const line = document.createElement("div");
                    line.className = "code-graph-member graph-lens-flow-note";
                    line.textContent = note;
                    box.appendChild(line);
                }
                for (const { kid, depth } of kids) {
                    const line = document.createElement("div");
                    line.className = "code-graph-member";
                    line.dataset.nodeId = field(kid, "id");
                    line.style.paddingLeft = depth * 12 + "px";
                    line.textContent = field(kid, "label") || field(kid, "symbolName") || "";
                    box.appendChild(line);
                }
                plane.appendChild(box);
                const height = BoxPadding + (kids.length + notes.length) * LineHeight;
                boxes.set(id, { box, x: ci * (ColumnWidth + ColumnGap), y, h: height, node: n });
                for (const { kid } of kids) boxes.set(field(kid, "id"), { box, x: ci * (ColumnWidth + ColumnGap), y, h: height, node: kid });
                y += height + RowGap;
            }
            notesTop = Math.max(notesTop, y + ColumnGap);
        });
        applyView();

        for (const e of field(snapshot, "edges") || []) {
            if (!edgeShown(field(e, "type"))) continue;
            const a = boxOf(field(e, "from")), b = boxOf(field(e, "to"));
            if (!a || !b || a.box === b.box) continue;
            const line = document.createElementNS("http://www.w3.org/2000/svg", "line");
            line.setAttribute("x1", a.x + ColumnWidth / 2);
            line.setAttribute("y1", a.y + a.h / 2);
            line.setAttribute("x2", b.x + ColumnWidth / 2);
            line.setAttribute("y2", b.y + b.h / 2);
            line.setAttribute("data-type", field(e, "type") || "");
            svg.appendChild(line);
        }
    }

    // The box showing a node: its own, else its nearest boxed ancestor's, else its first child's.
    function boxOf(id) {
        for (let at = id; at; at = parentOf.get(at)) if (boxes.has(at)) return boxes.get(at);
        const kid = (children.get(id) || [])[0];
        return kid ? boxOf(field(kid, "id")) : undefined;
    }

    function focus(entry) {
        const el = viewport();
        if (!entry || !el) return false;
        boxes.forEach(b => b.box.classList.remove("focused"));
        entry.box.classList.add("focused");
        view.x = el.clientWidth / 2 - (entry.x + ColumnWidth / 2) * view.s;
        view.y = el.clientHeight / 2 - (entry.y + entry.h / 2) * view.s;
        applyView();
        return true;
    }

    window.codeAgent = {
        init(dotNetRef) { page = dotNetRef || null; },
        renderProjectGraph(graph) { snapshot = graph || null; render(); },
        hasProjectGraphSnapshot: () => !!snapshot && !!viewport() && !!plane,
        setExecutionMode(enabled) {
            const changed = executionMode !== !!enabled;
            executionMode = !!enabled;
            const el = viewport();
            if (el && changed) render();
            else if (el) el.style.display = "block";
        },
        renderExecutionAgents(list) { agents = Array.isArray(list) ? list : []; if (executionMode) renderAgents(); },
        setLensView(value) { lens = value || "all-class-map"; if (!executionMode) render(); },
        applyGraphViewOptions(value) { options = { ...options, ...(value || {}) }; render(); },
        applyRecentlyChangedIds(ids) {
            recent = new Set(ids || []);
            boxes.forEach((b, id) => { if (b.box.dataset.nodeId === id) b.box.classList.toggle("recent", recent.has(id)); });
        },
        focusGraphNode: id => focus(boxOf(id)),
        focusEvidenceFile(path, startLine, endLine) {
            const wanted = String(path || "").replace(/\\/g, "/").toLowerCase();
            let best = null;
            for (const entry of boxes.values()) {
                const file = String(field(entry.node, "filePath") || "").replace(/\\/g, "/").toLowerCase();
                if (!file || !(file === wanted || file.endsWith("/" + wanted) || wanted.endsWith("/" + file))) continue;
                const line = field(entry.node, "line") || 0;
                if (!best || (line >= startLine && line <= endLine)) best = entry;
            }
            return focus(best);
        },
        openInsightByQuery(query) {
            const q = String(query || "").toLowerCase();
            if (!q) return false;
            for (const entry of boxes.values()) {
                const text = `${field(entry.node, "label") || ""} ${field(entry.node, "filePath") || ""}`.toLowerCase();
                if (text.includes(q)) return focus(entry);
            }
            return false;
        },
        applySettings(value) { gridType = (value && value.gridType) || gridType; const el = viewport(); if (el) el.dataset.grid = gridType; }
    };

    window.codeMaster = {
        updateNodeContent(id, content) {
            const field = document.getElementById("node-response-" + id) || document.getElementById("node-textarea-" + id);
            if (field && document.activeElement !== field) field.value = content ?? "";
        },
        updateNodeSelection(oldId, newId) {
            // A new note's view is rendered after this call, so the marks wait for it.
            setTimeout(() => {
                for (const [id, on] of [[oldId, false], [newId, true]])
                    if (id) document.querySelectorAll(`#node-${id}, #node-${id} .map-node-bubble`).forEach(el => el.classList.toggle("selected", on));
            });
        }
    };
})();
