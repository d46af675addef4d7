// window.mindMap: the MindCanvas canvas that MindMap (Pages/MindMap*.cs) drives. One DOM renderer:
// a plane inside #mind-map-viewport, moved and scaled by the camera, holds one positioned box per
// node. World Y points up, a node's (PositionX, PositionY) is its top-left corner, and camera
// (x, y) is the world point at the centre of the view; z is the camera distance (1200 = scale 1).
// Where MindMap renders a node's own view (MapNode in .mind-map-upper-layer, found through
// data-node-id), that view is laid over the box at the same spot and the box only frames it.
// Pointer, key, paste and drop input call back MindMap's [JSInvokable] methods.
(function () {
    const DefaultZ = 1200, MinZ = 150, MaxZ = 12000;
    const nodes = new Map(); // id -> { data, el }
    const selected = new Set();
    let dotNet = null, stateRef = null, viewport = null, plane = null, edges = null, upper = null, observer = null;
    let camera = { x: 0, y: 0, z: DefaultZ, cursorX: 0, cursorY: 0 };
    let activeBoardId = null, authToken = "", ready = false, inputBound = false;
    let drag = null, capture = null, generation = 1;
    let settings = { gridSnap: false, gridType: "dot", swapWheelZoomControls: false };
    // The debug popup's render switches (PromptDebugPopup), kept as set. Of the paths they name,
    // this DOM renderer has the MapNode views (DOM overlay), the company and selection bars (menu
    // and multi-select overlay UI) and the node boxes (node frame debug).
    const renderFlags = { enableFramePerfProbe: false, enableDomOverlay: true, enableMenuOverlayUi: true,
        enableMultiSelectOverlayUi: true, enableNodeFrameDebug: false };
    const flagOn = key => renderFlags[key] !== false;
    // Frame readings: recent frame gaps, this frame's canvas work by section, the probe's last and
    // peak frame profiles; the loop runs while the probe, a capture or the popup's polling wants them.
    const perf = { gaps: [], last: 0, work: {}, profile: null, peak: null, pollUntil: 0, running: false, wheelAt: 0 };
    const GridSize = 20;
    const textTimers = new Map();

    const scale = () => DefaultZ / camera.z;
    const call = (method, ...args) => dotNet
        ? dotNet.invokeMethodAsync(method, ...args).catch(e => console.warn(`[mindMap] ${method} failed:`, e))
        : Promise.resolve(null);
    const hidden = () => !viewport || viewport.offsetParent === null;
    const isEditable = el => !!el && (el.isContentEditable || /^(INPUT|TEXTAREA|SELECT|BUTTON|A|OPTION)$/.test(el.tagName));
    const isImage = t => /^(image|imagestack)$/i.test(t || "");
    const isVideo = t => /^video$/i.test(t || "");
    const loadable = url => /^(blob:|data:|https?:)/i.test(url || "");

    function applyCamera() {
        if (!plane) return;
        const s = scale();
        const w = viewport.clientWidth, h = viewport.clientHeight;
        const transform = `translate(${w / 2 - camera.x * s}px, ${h / 2 + camera.y * s}px) scale(${s})`;
        plane.style.transform = transform;
        if (upper) {
            const vr = viewport.getBoundingClientRect(), pr = upper.offsetParent ? upper.offsetParent.getBoundingClientRect() : vr;
            upper.style.left = (vr.left - pr.left) + "px";
            upper.style.top = (vr.top - pr.top) + "px";
            upper.style.transform = transform;
        }
    }

    function screenToWorld(sx, sy) {
        if (!viewport) return [0, 0];
        const r = viewport.getBoundingClientRect(), s = scale();
        return [camera.x + (sx - r.left - r.width / 2) / s, camera.y - (sy - r.top - r.height / 2) / s];
    }

    // The MapNode view of a node, if MindMap renders one.
    function viewOf(id) {
        if (!upper) return null;
        for (const wrapper of upper.children) {
            const tagged = wrapper.querySelector("[data-node-id]");
            if (tagged && tagged.getAttribute("data-node-id") === id) return wrapper;
        }
        return null;
    }

    function placeViews() {
        if (!upper) return;
        const withView = new Set();
        for (const wrapper of upper.children) {
            const tagged = wrapper.querySelector("[data-node-id]");
            const node = tagged && nodes.get(tagged.getAttribute("data-node-id"));
            wrapper.style.position = "absolute";
            if (!node) { wrapper.style.display = "none"; continue; }
            wrapper.style.display = "";
            wrapper.style.left = node.data.x + "px";
            wrapper.style.top = -node.data.y + "px";
            wrapper.style.outline = selected.has(node.data.id) ? "2px solid #2563eb" : "";
            withView.add(node.data.id);
        }
        for (const [id, node] of nodes) node.el.classList.toggle("mm-has-view", withView.has(id));
        showSelectionBar();
        showCompanyBar();
    }

    // A selected note's CompanyCore controls, drawn from the binding MapNode puts on the note
    // (data-company-*) or, until it does, from the state MindMap answered.
    const companyStates = new Map();
    const companyCalls = {
        run: "RunNodeAsCompanyFromJs", sync: "SyncCompanyGoalFromJs", open: "OpenCompanyGraphFromJs",
        refresh: "RefreshCompanyBindingFromJs", pause: "PauseCompanyFromJs", resume: "ResumeCompanyFromJs",
        archive: "ArchiveCompanyFromJs", detach: "DetachCompanyFromJs", remove: "RemoveCompanyFromJs"
    };
    function showCompanyBar() {
        if (!plane) return;
        const layer = window.mindMap.canvas.layer("company");
        const id = selected.size === 1 && flagOn("enableMenuOverlayUi") ? [...selected][0] : null;
        const node = id && nodes.get(id);
        const view = node && node.data.contentType === "note" && viewOf(id)?.querySelector(".map-node-note[data-node-id]");
        if (!view) { layer.replaceChildren(); layer.dataset.key = ""; return; }
        const answered = companyStates.get(id) || {};
        const companyId = view.dataset.companyId || answered.companyId || "";
        const status = view.dataset.companyStatus || answered.status || "";
        const message = view.dataset.companyMessage || answered.lastMessage || "";
        const actions = !companyId ? ["run"]
            : /^archived$/i.test(status) ? ["refresh", "detach", "remove"]
            : ["open", "sync", "refresh", /^paused$/i.test(status) ? "resume" : "pause", "archive", "detach", "remove"];
        const key = [id, companyId, status, message, node.data.x, node.data.y, node.data.height].join("|");
        if (layer.dataset.key === key) return;
        layer.dataset.key = key;
        const bar = document.createElement("div");
        bar.className = "mm-company-bar";
        bar.style.left = node.data.x + "px";
        bar.style.top = (-node.data.y + node.data.height + 8) + "px";
        const label = document.createElement("span");
        label.textContent = companyId ? `Company · ${status || "linked"}` : "Company";
        label.title = message;
        bar.appendChild(label);
        for (const action of actions) {
            const button = document.createElement("button");
            button.type = "button";
            button.dataset.companyAction = action;
            button.textContent = { run: "Run as company", open: "Open graph", sync: "Sync goal" }[action] || action[0].toUpperCase() + action.slice(1);
            bar.appendChild(button);
        }
        if (message) {
            const note = document.createElement("small");
            note.textContent = message;
            bar.appendChild(note);
        }
        bar.addEventListener("click", async e => {
            const action = e.target.closest("button")?.dataset.companyAction;
            if (!action) return;
            bar.classList.add("mm-busy");
            // Run and sync take the execution mode and sub-agent choice: MindMap's defaults.
            const state = await call(companyCalls[action], id, ...(action === "run" ? [null, true] : action === "sync" ? [null, null] : []));
            if (state && typeof state === "object") companyStates.set(id, state);
            else if (action === "detach" || action === "remove") companyStates.delete(id);
            layer.dataset.key = "";
            showCompanyBar();
        });
        layer.replaceChildren(bar);
    }

    // With several nodes selected, a bar over the canvas offers MindMap's tidy layout, and, for
    // images, stacking them into one node.
    let selectionBar = null;
    function showSelectionBar() {
        if (!viewport || !viewport.parentElement) return;
        const ids = [...selected].filter(id => nodes.has(id));
        if (!selectionBar) {
            selectionBar = document.createElement("div");
            selectionBar.className = "mm-selection-bar";
            selectionBar.innerHTML = '<span></span><button type="button" data-action="tidy">Tidy layout</button><button type="button" data-action="stack">Stack images</button>';
            selectionBar.addEventListener("click", e => {
                const action = e.target.closest("button")?.dataset.action;
                if (action === "tidy") tidy([...selected]);
                else if (action === "stack") mergeImages([...selected]);
            });
        }
        if (selectionBar.parentElement !== viewport.parentElement) viewport.parentElement.appendChild(selectionBar);
        selectionBar.hidden = ids.length < 2 || !flagOn("enableMultiSelectOverlayUi");
        selectionBar.querySelector("span").textContent = `${ids.length} selected`;
        selectionBar.querySelector('[data-action="stack"]').hidden = ids.filter(id => nodes.get(id).data.contentType === "image").length < 2;
    }

    function applyFrames(updates) {
        for (const u of updates || []) {
            const node = nodes.get(String(u.nodeId));
            if (!node) continue;
            Object.assign(node.data, { x: u.x, y: u.y, width: u.width || node.data.width, height: u.height || node.data.height });
            renderBody(node);
        }
        placeViews();
    }

    async function tidy(ids) {
        if (ids.length > 1) applyFrames(await call("ApplyTidyLayoutFromJs", { nodeIds: ids, options: null }));
    }

    // The first id is the stack that keeps its place; the others are folded into it.
    async function mergeImages(ids) {
        const images = ids.filter(id => nodes.get(id)?.data.contentType === "image");
        if (images.length < 2) return false;
        const result = await call("MergeImageStacksFromJs", { nodeIds: images });
        (result?.removedNodeIds || []).forEach(removeNode);
        return !!result;
    }

    function normalize(raw) {
        const d = raw || {};
        const id = String(d.id ?? d.Id ?? d.nodeId ?? "");
        return {
            id,
            contentType: d.contentType ?? d.ContentType ?? "text",
            prompt: d.prompt ?? d.Prompt ?? "",
            response: d.response ?? d.Response ?? "",
            x: Number(d.positionX ?? d.PositionX ?? d.x ?? d.X ?? 0),
            y: Number(d.positionY ?? d.PositionY ?? d.y ?? d.Y ?? 0),
            width: Number(d.width ?? d.Width ?? 0) || 400,
            height: Number(d.height ?? d.Height ?? 0) || 300,
            isLoading: !!(d.isLoading ?? d.IsLoading),
            scrollOffset: Number(d.scrollOffset ?? d.ScrollOffset ?? 0),
            metadata: d.metadata ?? d.Metadata ?? {}
        };
    }

    function renderBody(node) {
        const { data, el } = node;
        el.style.left = data.x + "px";
        el.style.top = -data.y + "px";
        el.style.width = data.width + "px";
        el.style.height = data.height + "px";
        el.dataset.contentType = data.contentType;
        el.classList.toggle("mm-loading", data.isLoading);
        el.classList.toggle("selected", selected.has(data.id));
        el.style.outline = renderFlags.enableNodeFrameDebug ? "1px dashed #e11d48" : "";
        const title = el.querySelector(".mm-node-title");
        title.textContent = data.prompt || "";
        const body = el.querySelector(".mm-node-body");
        body.replaceChildren();
        if (isImage(data.contentType) && loadable(data.response)) {
            const img = document.createElement("img");
            img.src = data.response;
            img.alt = data.prompt || "";
            img.draggable = false;
            img.onerror = () => call("ReportMissingNodeAsset", data.id, data.response);
            body.appendChild(img);
        } else if (isVideo(data.contentType) && loadable(data.response)) {
            const video = document.createElement("video");
            video.src = data.response;
            video.controls = true;
            body.appendChild(video);
        } else if (isImage(data.contentType) || isVideo(data.contentType) || /^pdf$/i.test(data.contentType)) {
            body.textContent = data.prompt ? "" : "…";
            // A stored image path is no URL: MindMap resolves the preview to draw.
            if (isImage(data.contentType) && data.response && node.previewFor !== data.response) {
                node.previewFor = data.response;
                call("ResolveNodePreviewAssetUrl", data.id).then(url => {
                    if (loadable(url) && nodes.get(data.id) === node && !loadable(node.data.response)) { node.data.response = url; renderBody(node); }
                });
            }
        } else {
            body.textContent = data.isLoading && !data.response ? "…" : data.response;
        }
        // Once typed in, a note's text area no longer follows its markup, so text that .NET sets
        // (undo, redo, replies) is put into it here, unless the user is typing in it.
        const field = document.getElementById("node-textarea-" + data.id);
        if (field && field !== document.activeElement && field.value !== data.response) field.value = data.response;
        if (field && !node.scrolled && data.scrollOffset) { node.scrolled = true; field.scrollTop = data.scrollOffset; }
    }

    function upsert(raw) {
        const data = normalize(raw);
        if (!data.id || !plane) return;
        let node = nodes.get(data.id);
        if (!node) {
            const el = document.createElement("div");
            el.className = "mm-node";
            el.setAttribute("data-node-id", data.id);
            el.innerHTML = '<div class="mm-node-title"></div><div class="mm-node-body"></div>';
            plane.appendChild(el);
            node = { data, el };
            nodes.set(data.id, node);
        } else {
            // A stored asset path cannot be drawn: an image or video keeps the URL it shows.
            if ((isImage(data.contentType) || isVideo(data.contentType)) && !loadable(data.response) && loadable(node.data.response))
                data.response = node.data.response;
            node.data = data;
        }
        renderBody(node);
    }

    function removeNode(id) {
        id = String(id);
        const node = nodes.get(id);
        if (node) node.el.remove();
        nodes.delete(id);
        selected.delete(id);
        placeViews();
    }

    function clearNodes() {
        generation++;
        for (const node of nodes.values()) node.el.remove();
        nodes.clear();
        select([], false);
        if (edges) edges.replaceChildren();
    }

    function select(ids, notify) {
        selected.clear();
        ids.forEach(id => selected.add(id));
        for (const node of nodes.values()) node.el.classList.toggle("selected", selected.has(node.data.id));
        placeViews();
        if (notify) call("SelectNodeInBlazor", ids.length ? ids[ids.length - 1] : null);
        window.dispatchEvent(new CustomEvent("mindmap:selection", { detail: { ids: [...selected], userActivated: !!notify } }));
    }

    function nodeIdAt(target) {
        if (!(target instanceof Element)) return null;
        if (!viewport.contains(target) && !(upper && upper.contains(target))) return null;
        const tagged = target.closest("[data-node-id]");
        return tagged ? tagged.getAttribute("data-node-id") : null;
    }

    function onPointerDown(e) {
        if (!ready || e.button !== 0 || hidden()) return;
        const inCanvas = viewport.contains(e.target) || (upper && upper.contains(e.target));
        if (!inCanvas) return;
        if (isEditable(e.target) || e.target.closest(".node-menu-wrapper")) return;
        // The press is not let through to the page (no focus change), so a note's text area or
        // the prompt box gives up the focus here; Delete and the shortcuts then reach the canvas.
        if (isEditable(document.activeElement)) document.activeElement.blur();
        const id = nodeIdAt(e.target);
        const handle = e.target.closest(".resize-handle");
        if (handle) {
            const node = nodes.get(id);
            const view = viewOf(id);
            const bubble = view && view.querySelector(".map-node-bubble");
            if (node) drag = { kind: "resize", id, sx: e.clientX, sy: e.clientY, w: node.data.width, h: node.data.height, bubble, moved: false };
            e.preventDefault();
            return;
        }
        if (id && nodes.has(id)) {
            if (e.shiftKey || e.ctrlKey || e.metaKey) {
                const ids = [...selected];
                if (selected.has(id)) ids.splice(ids.indexOf(id), 1); else ids.push(id);
                select(ids, true);
            } else if (!selected.has(id)) {
                select([id], true);
            }
            drag = { kind: "nodes", sx: e.clientX, sy: e.clientY, moved: false,
                start: [...selected].filter(n => nodes.has(n)).map(n => ({ id: n, x: nodes.get(n).data.x, y: nodes.get(n).data.y })) };
        } else {
            if (selected.size) select([], true);
            drag = { kind: "pan", sx: e.clientX, sy: e.clientY, cx: camera.x, cy: camera.y, moved: false };
        }
        e.preventDefault();
    }

    function onPointerMove(e) {
        if (!ready) return;
        const [wx, wy] = screenToWorld(e.clientX, e.clientY);
        camera.cursorX = wx;
        camera.cursorY = wy;
        if (!drag) return;
        const s = scale(), dx = (e.clientX - drag.sx) / s, dy = (e.clientY - drag.sy) / s;
        if (Math.abs(e.clientX - drag.sx) + Math.abs(e.clientY - drag.sy) > 3) drag.moved = true;
        if (drag.kind === "resize") {
            const node = nodes.get(drag.id);
            if (!node) return;
            node.data.width = Math.max(80, Math.round(drag.w + dx));
            node.data.height = Math.max(40, Math.round(drag.h + dy));
            node.el.style.width = node.data.width + "px";
            node.el.style.height = node.data.height + "px";
            if (drag.bubble) { drag.bubble.style.width = node.data.width + "px"; drag.bubble.style.height = node.data.height + "px"; }
        } else if (drag.kind === "pan") {
            camera.x = drag.cx - dx;
            camera.y = drag.cy + dy;
            applyCamera();
        } else if (drag.moved) {
            for (const item of drag.start) {
                const node = nodes.get(item.id);
                if (!node) continue;
                node.data.x = item.x + dx;
                node.data.y = item.y - dy;
                node.el.style.left = node.data.x + "px";
                node.el.style.top = -node.data.y + "px";
            }
            placeViews();
        }
    }

    function onPointerUp(e) {
        const done = drag;
        drag = null;
        if (!done || !done.moved || done.kind === "pan") return;
        const moved = done.kind === "resize" ? [{ id: done.id }] : done.start;
        if (settings.gridSnap && done.kind === "nodes") {
            for (const item of moved) {
                const node = nodes.get(item.id);
                if (!node) continue;
                node.data.x = Math.round(node.data.x / GridSize) * GridSize;
                node.data.y = Math.round(node.data.y / GridSize) * GridSize;
                renderBody(node);
            }
            placeViews();
        }
        const send = () => {
            const updates = moved.filter(item => nodes.has(item.id)).map(item => {
                const d = nodes.get(item.id).data;
                return { nodeId: d.id, x: d.x, y: d.y, width: d.width, height: d.height };
            });
            if (updates.length) call("UpdateMultipleNodesPositionFromJs", updates);
        };
        // Images dropped onto another image are stacked into it; a refused stack keeps the move.
        if (done.kind === "nodes" && done.start.every(item => nodes.get(item.id)?.data.contentType === "image")) {
            const [wx, wy] = screenToWorld(e.clientX, e.clientY);
            const target = [...nodes.values()].find(n => n.data.contentType === "image" && !done.start.some(item => item.id === n.data.id) &&
                wx >= n.data.x && wx <= n.data.x + n.data.width && wy <= n.data.y && wy >= n.data.y - n.data.height);
            if (target) { mergeImages([target.data.id, ...done.start.map(item => item.id)]).then(stacked => { if (!stacked) send(); }); return; }
        }
        send();
    }

    // A double-click on a node goes to MindMap, which hands it to the node's plug-in.
    function onDoubleClick(e) {
        if (!ready || hidden() || isEditable(e.target)) return;
        const id = nodeIdAt(e.target);
        if (id && nodes.has(id)) call("NodeDoubleClickedFromJs", id);
    }

    function onWheel(e) {
        if (!ready || !viewport.contains(e.target) && !(upper && upper.contains(e.target))) return;
        if (e.target.closest && e.target.closest("textarea") && !e.ctrlKey) return;
        e.preventDefault();
        // Wheel zooms; with swapped controls, Ctrl+wheel zooms and the wheel alone pans.
        if (settings.swapWheelZoomControls && !e.ctrlKey) {
            const s = scale();
            camera.x += (e.shiftKey ? e.deltaY : e.deltaX) / s;
            camera.y -= (e.shiftKey ? 0 : e.deltaY) / s;
            applyCamera();
            return;
        }
        perf.wheelAt = performance.now();
        const [wx, wy] = screenToWorld(e.clientX, e.clientY);
        camera.z = Math.min(MaxZ, Math.max(MinZ, camera.z * Math.exp(e.deltaY * 0.0015)));
        const [nx, ny] = screenToWorld(e.clientX, e.clientY);
        camera.x += wx - nx;
        camera.y += wy - ny;
        applyCamera();
    }

    function snapshotOf(id) {
        const node = nodes.get(id);
        const textarea = document.getElementById("node-textarea-" + id) || document.getElementById("node-response-" + id);
        return { nodeId: id, content: textarea ? textarea.value : null, prompt: null, contentType: node ? node.data.contentType : null };
    }

    function onKeyDown(e) {
        if (!ready || hidden()) return;
        // Ctrl+S saves the board also while text is edited; a note's text waiting for its pause is sent first.
        if ((e.ctrlKey || e.metaKey) && e.key.toLowerCase() === "s") {
            e.preventDefault();
            const pending = [...textTimers.keys()].map(snapshotOf).filter(s => s.content !== null).map(s => {
                clearTimeout(textTimers.get(s.nodeId));
                textTimers.delete(s.nodeId);
                return call("UpdateNodeContentFromJs", s.nodeId, s.content);
            });
            Promise.all(pending).then(() => call("TriggerBoardSave"));
            return;
        }
        if (isEditable(document.activeElement)) return;
        if ((e.key === "Delete" || e.key === "Backspace") && selected.size) {
            e.preventDefault();
            const ids = [...selected];
            if (ids.length === 1) call("DeleteSingleNodeSnapshotFromJs", snapshotOf(ids[0]));
            else call("DeleteMultipleNodeSnapshotsFromJs", ids.map(snapshotOf));
        } else if ((e.ctrlKey || e.metaKey) && (e.key.toLowerCase() === "z" || e.key.toLowerCase() === "y")) {
            e.preventDefault();
            call(e.key.toLowerCase() === "y" || e.shiftKey ? "RedoFromJs" : "UndoFromJs");
        } else if ((e.ctrlKey || e.metaKey) && e.key.toLowerCase() === "d" && selected.size === 1) {
            e.preventDefault();
            call("DuplicateNodeFromJs", [...selected][0]);
        } else if (e.altKey && e.code === "KeyZ" && selected.size === 1) {
            e.preventDefault();
            call("ToggleNodeWordWrap", [...selected][0]);
        } else if (e.key === "Enter" && selected.size === 1) {
            e.preventDefault();
            call("EnterEditMode", [...selected][0]);
        } else if (e.key.length === 1 && !e.ctrlKey && !e.metaKey && !e.altKey && selected.size === 1) {
            // Typing on an empty text node turns it into a note that takes the typed text.
            const node = nodes.get([...selected][0]);
            if (!node || node.data.contentType !== "text" || node.data.response) return;
            e.preventDefault();
            call("ConvertToNoteNode", node.data.id).then(() => typeInto(node.data.id, e.key));
        }
    }

    async function typeInto(id, text) {
        for (let i = 0; i < 20; i++) {
            const field = document.getElementById("node-textarea-" + id);
            if (field) {
                field.focus();
                field.value += text;
                field.dispatchEvent(new Event("input", { bubbles: true }));
                return;
            }
            await new Promise(r => setTimeout(r, 50));
        }
    }

    // The node menu's buttons (NodeMenu: js-btn-*) carry no handler of their own.
    function onMenuClick(e) {
        const button = e.target instanceof Element && e.target.closest(".node-menu-container .menu-btn");
        const wrapper = button && button.closest(".map-node-instance-wrapper");
        const id = wrapper && wrapper.querySelector(".map-node [data-node-id]")?.getAttribute("data-node-id");
        if (!id) return;
        const has = name => button.classList.contains(name);
        if (has("js-btn-delete")) {
            if (selected.has(id) && selected.size > 1) call("DeleteMultipleNodesFromJs", [...selected]);
            else call("DeleteSingleNodeFromJs", id, snapshotOf(id).content);
        } else if (has("js-btn-ai")) call("ToggleNodeAi", id);
        else if (has("js-btn-wordwrap")) call("ToggleNodeWordWrap", id);
        else if (has("js-btn-edit")) call("EnterEditMode", id);
        else if (has("js-btn-settings")) call("OpenDirectorySettingsFromJs", id);
        else if (has("js-btn-copy")) navigator.clipboard?.writeText(snapshotOf(id).content ?? nodes.get(id)?.data.response ?? "").catch(() => { });
    }

    // Leaving a note's text area ends its edit mode; its text waiting for the pause is sent first,
    // before a deselect renders the note and puts MindMap's older text back into the field.
    function onFocusOut(e) {
        const t = e.target;
        if (!(t instanceof HTMLTextAreaElement) || !/^node-(textarea|response)-/.test(t.id)) return;
        const id = t.id.replace(/^node-(textarea|response)-/, "");
        if (textTimers.has(id)) {
            clearTimeout(textTimers.get(id));
            textTimers.delete(id);
            call("UpdateNodeContentFromJs", id, t.value);
        }
        call("RequestSwitchToWebGL", id);
    }

    // A node's scrolled text keeps its place with the board (saved, not undone).
    const scrollTimers = new Map();
    function onScroll(e) {
        const t = e.target;
        if (!stateRef || !(t instanceof Element) || !/^node-(textarea|response)-/.test(t.id)) return;
        const id = t.id.replace(/^node-(textarea|response)-/, "");
        clearTimeout(scrollTimers.get(id));
        scrollTimers.set(id, setTimeout(() => {
            scrollTimers.delete(id);
            stateRef.invokeMethodAsync("UpdateNodeScroll", id, t.scrollTop).catch(err => console.warn("[mindMap] UpdateNodeScroll failed:", err));
        }, 300));
    }

    // Typing in a note's text area commits the text to MindMap after a short pause (or when it is left).
    function onInput(e) {
        const t = e.target;
        if (!(t instanceof HTMLTextAreaElement) || !/^node-(textarea|response)-/.test(t.id)) return;
        const id = t.id.replace(/^node-(textarea|response)-/, "");
        const node = nodes.get(id);
        if (node) node.data.response = t.value;
        clearTimeout(textTimers.get(id));
        textTimers.set(id, setTimeout(() => {
            textTimers.delete(id);
            call("UpdateNodeContentFromJs", id, t.value);
        }, 400));
    }

    function readAsDataUrl(file) {
        return new Promise((resolve, reject) => {
            const reader = new FileReader();
            reader.onload = () => resolve(reader.result);
            reader.onerror = () => reject(reader.error);
            reader.readAsDataURL(file);
        });
    }

    const isPdf = f => f.type === "application/pdf" || /\.pdf$/i.test(f.name);
    const isText = f => f.type.startsWith("text/") || /\.(txt|md|json|csv|cs|js|ts|html|css|xml|ya?ml)$/i.test(f.name);
    const streamOf = file => DotNet.createJSStreamReference(file);

    // Dropped or pasted files become nodes through MindMap: an image or PDF is stored by it first
    // (bridge or cloud; its answer gives the node's size), the nodes are recorded, and then the
    // text files and videos are streamed to the nodes made for them.
    async function addFiles(files, wx, wy) {
        const items = [];
        let offset = 0;
        for (const file of files) {
            const kind = file.type.startsWith("image/") ? "image" : file.type.startsWith("video/") ? "video"
                : isPdf(file) ? "pdf" : isText(file) ? "text" : "file";
            const dto = {
                tempId: "tmp-" + Math.random().toString(36).slice(2), fileName: file.name, contentType: kind,
                response: "", isLoading: false, x: wx + offset, y: wy - offset, width: 400, height: 300,
                isChunkedText: false, totalLineCount: 0, sourceFilePath: null,
                metadata: { originalFileName: file.name, mimeType: file.type || "" }
            };
            if (kind === "image" || kind === "pdf") {
                const saved = await call("SaveImageAndGetInfo", streamOf(file), file.name) || {};
                // A stored copy the page can load is the node's asset; otherwise the page keeps the
                // file's own data, which the board's storage saves with it.
                const stored = saved.success && loadable(saved.displayUrl);
                dto.response = stored ? saved.displayUrl : saved.success || kind === "pdf" ? await readAsDataUrl(file) : "";
                if (stored && saved.storagePath) dto.metadata.OriginalPath = saved.storagePath;
                dto.width = saved.width || 470;
                dto.height = kind === "pdf" ? 56 : saved.height || 352;
                // An image MindMap could not store is streamed to its node instead.
                dto.isLoading = kind === "image" && !saved.success;
            } else if (kind === "video") {
                dto.response = URL.createObjectURL(file);
                dto.width = 470;
                dto.height = 264;
            }
            items.push({ dto, file });
            offset += 40;
        }
        if (!items.length) return;
        // MindMap records the nodes and answers their ids; the canvas draws them under those ids.
        const idMap = await call("AddFileNodesFromJs", items.map(i => i.dto)) || {};
        const placed = items.filter(i => idMap[i.dto.tempId]).map(i => ({ ...i, id: idMap[i.dto.tempId] }));
        for (const { dto, id } of placed)
            upsert({ id, contentType: dto.contentType, prompt: dto.fileName, response: dto.response, isLoading: dto.isLoading,
                positionX: dto.x, positionY: dto.y, width: dto.width, height: dto.height });
        placeViews();
        const texts = placed.filter(i => i.dto.contentType === "text");
        if (texts.length === 1) call("IngestFileStreamDirectly", streamOf(texts[0].file), texts[0].id, texts[0].file.name);
        else if (texts.length > 1)
            call("IngestMultipleTextFilesDirectly", texts.map(i => ({ nodeId: i.id, fileName: i.file.name, streamRef: streamOf(i.file) })));
        for (const { dto, file, id } of placed) {
            if (dto.contentType === "video") call("SaveVideoStreamBackground", streamOf(file), id, file.name);
            else if (dto.isLoading) call("IngestImageStream", streamOf(file), id, file.name, dto.width, dto.height);
        }
    }

    // Copied nodes travel in the clipboard under their own type (and as plain text for other
    // programs); pasting them gives MindMap copies placed from the cursor.
    const NodesType = "application/x-mindcanvas-nodes";
    const asText = v => typeof v === "string" ? v : JSON.stringify(v);

    function onCopy(e) {
        if (!ready || hidden() || isEditable(document.activeElement) || !selected.size || !e.clipboardData) return;
        const list = [...selected].filter(id => nodes.has(id)).map(id => nodes.get(id).data);
        if (!list.length) return;
        e.preventDefault();
        e.clipboardData.setData(NodesType, JSON.stringify(list.map(d => ({
            contentType: d.contentType, prompt: d.prompt, response: d.response, width: d.width, height: d.height,
            positionX: d.x, positionY: d.y,
            metadata: Object.fromEntries(Object.entries(d.metadata || {}).filter(([, v]) => v != null).map(([k, v]) => [k, asText(v)]))
        }))));
        e.clipboardData.setData("text/plain", list.map(d => [d.prompt, d.response].filter(Boolean).join("\n")).join("\n\n"));
    }

    function onPaste(e) {
        if (!ready || hidden() || isEditable(document.activeElement)) return;
        const copied = e.clipboardData?.getData(NodesType);
        if (copied) {
            e.preventDefault();
            const list = JSON.parse(copied);
            const left = Math.min(...list.map(d => d.positionX)), top = Math.max(...list.map(d => d.positionY));
            for (const d of list) {
                d.positionX += camera.cursorX - left;
                d.positionY += camera.cursorY - top;
            }
            call("PasteNodesFromJs", list);
            return;
        }
        const files = [...(e.clipboardData?.files || [])];
        if (files.length) {
            e.preventDefault();
            addFiles(files, camera.cursorX, camera.cursorY);
            return;
        }
        const text = e.clipboardData?.getData("text/plain");
        if (!text) return;
        e.preventDefault();
        // MindMap tries its URL embed factories first and makes a note of anything they refuse.
        call("PasteTextFromClipboard", text, camera.cursorX, camera.cursorY);
    }

    function onDrop(e) {
        if (!ready || !viewport.contains(e.target) && !(upper && upper.contains(e.target))) return;
        const files = [...(e.dataTransfer?.files || [])];
        if (!files.length) return;
        e.preventDefault();
        const [wx, wy] = screenToWorld(e.clientX, e.clientY);
        addFiles(files, wx, wy);
    }

    function bindInput() {
        if (inputBound) return;
        inputBound = true;
        document.addEventListener("pointerdown", onPointerDown);
        document.addEventListener("pointermove", onPointerMove);
        document.addEventListener("pointerup", onPointerUp);
        document.addEventListener("dblclick", onDoubleClick);
        document.addEventListener("click", onMenuClick, true);
        document.addEventListener("focusout", onFocusOut);
        document.addEventListener("scroll", onScroll, true);
        document.addEventListener("keydown", onKeyDown);
        document.addEventListener("input", onInput);
        document.addEventListener("paste", onPaste);
        document.addEventListener("copy", onCopy);
        document.addEventListener("dragover", e => { if (viewport && viewport.contains(e.target)) e.preventDefault(); });
        document.addEventListener("drop", onDrop);
        document.addEventListener("wheel", onWheel, { passive: false });
        window.addEventListener("resize", applyCamera);
    }

    function build(viewportId, helper, stateHelper) {
        const host = document.getElementById(viewportId);
        if (!host) return false;
        dotNet = helper || dotNet;
        stateRef = stateHelper || stateRef;
        viewport = host;
        viewport.replaceChildren();
        viewport.dataset.grid = settings.gridType || "none";
        plane = document.createElement("div");
        plane.className = "mm-plane";
        edges = document.createElementNS("http://www.w3.org/2000/svg", "svg");
        edges.setAttribute("class", "mm-edges");
        plane.appendChild(edges);
        viewport.appendChild(plane);
        upper = viewport.parentElement ? viewport.parentElement.querySelector(".mind-map-upper-layer") : null;
        if (observer) observer.disconnect();
        if (upper) {
            observer = new MutationObserver(placeViews);
            observer.observe(upper, { childList: true, subtree: true, attributes: true, attributeFilter: ["data-company-id", "data-company-status", "data-company-message"] });
        }
        for (const node of nodes.values()) { plane.appendChild(node.el); renderBody(node); }
        bindInput();
        ready = true;
        applyCamera();
        placeViews();
        return true;
    }

    async function init(viewportId, helper, stateHelper) {
        for (let i = 0; i < 50; i++) {
            if (build(viewportId, helper, stateHelper)) return true;
            await new Promise(r => setTimeout(r, 50));
        }
        return false;
    }

    // The canvas work of each frame is timed by section while the probe or a capture runs.
    function timed(section, fn) {
        return function (...args) {
            if (!renderFlags.enableFramePerfProbe && !(capture && !capture.done)) return fn.apply(this, args);
            const t = performance.now();
            try { return fn.apply(this, args); }
            finally { perf.work[section] = (perf.work[section] || 0) + performance.now() - t; }
        };
    }
    applyCamera = timed("camera", applyCamera);
    renderBody = timed("state", renderBody);
    placeViews = timed("textOverlaySync", placeViews);

    function visibleNodeCount() {
        if (!viewport) return 0;
        const r = viewport.getBoundingClientRect();
        const [left, top] = screenToWorld(r.left, r.top), [right, bottom] = screenToWorld(r.right, r.bottom);
        let count = 0;
        for (const { data } of nodes.values())
            if (data.x < right && data.x + data.width > left && data.y > bottom && data.y - data.height < top) count++;
        return count;
    }

    function perfTick(now) {
        const gap = perf.last ? now - perf.last : null;
        perf.last = now;
        const sections = perf.work;
        perf.work = {};
        const duration = Object.values(sections).reduce((a, b) => a + b, 0);
        if (gap !== null) {
            perf.gaps.push(gap);
            if (perf.gaps.length > 120) perf.gaps.shift();
            if (capture && !capture.done) {
                capture.frames.push(gap);
                capture.work.push(duration);
                if (capture.frames.reduce((a, b) => a + b, 0) >= capture.duration) capture.done = true;
            }
        }
        if (renderFlags.enableFramePerfProbe) {
            const moving = { isPanning: drag?.kind === "pan", isZooming: now - perf.wheelAt < 200 };
            perf.profile = { durationMs: duration, update: duration > 0, cameraZ: camera.z, ...moving,
                isCameraMoving: moving.isPanning || moving.isZooming, visibleNodes: visibleNodeCount(), sections };
            const peak = perf.peak || (perf.peak = { durationMs: 0, cameraZ: camera.z, sections: {} });
            peak.durationMs = Math.max(peak.durationMs, duration);
            for (const [key, ms] of Object.entries(sections)) peak.sections[key] = Math.max(peak.sections[key] || 0, ms);
        }
        if (renderFlags.enableFramePerfProbe || (capture && !capture.done) || now < perf.pollUntil) requestAnimationFrame(perfTick);
        else { perf.running = false; perf.last = 0; }
    }

    function ensurePerfLoop() {
        if (perf.running) return;
        perf.running = true;
        requestAnimationFrame(perfTick);
    }

    function applyRenderFlags() {
        if (upper) upper.style.visibility = flagOn("enableDomOverlay") ? "" : "hidden";
        for (const node of nodes.values()) renderBody(node);
        placeViews();
        if (renderFlags.enableFramePerfProbe) ensurePerfLoop();
    }

    // The selected node's box (the source) against the MapNode view laid over it (the overlay).
    function overlaySnapshot() {
        const id = [...selected].pop() || "";
        const node = id && nodes.get(id);
        if (!node) return { available: false, reason: "No node is selected.", selectedNodeId: id };
        const source = node.el.querySelector(".mm-node-body"), view = viewOf(id);
        const overlay = view && (view.querySelector(`[data-node-id="${CSS.escape(id)}"]`) || view);
        const field = view && view.querySelector("textarea");
        const sourceText = source ? source.textContent : "", overlayText = field ? field.value : overlay ? overlay.textContent : "";
        const sourceHtml = source ? source.innerHTML : "", overlayHtml = overlay ? overlay.innerHTML : "";
        const cut = text => text.slice(0, 200);
        return {
            available: true, reason: "", selectedNodeId: id, nodeId: id, contentType: node.data.contentType,
            sourceExists: !!source, overlayExists: !!overlay, sourceSuspended: node.el.classList.contains("mm-has-view"),
            overlaySuppressed: !flagOn("enableDomOverlay"),
            htmlMatches: !!overlay && sourceHtml === overlayHtml, textMatches: !!overlay && sourceText.trim() === overlayText.trim(),
            sourceHtmlLength: sourceHtml.length, overlayHtmlLength: overlayHtml.length,
            sourceTextLength: sourceText.length, overlayTextLength: overlayText.length,
            sourceChildCount: source ? source.childElementCount : 0, overlayChildCount: overlay ? overlay.childElementCount : 0,
            sourceScrollHeight: source ? source.scrollHeight : 0, overlayScrollHeight: field ? field.scrollHeight : overlay ? overlay.scrollHeight : 0,
            sourceClientHeight: source ? source.clientHeight : 0, overlayClientHeight: field ? field.clientHeight : overlay ? overlay.clientHeight : 0,
            overlayCardKey: view ? id : "", overlayCardKind: overlay ? overlay.className : "", overlayContentKey: field ? field.id : "",
            overlaySourceEpoch: String(generation), sourceRootClass: node.el.className, overlayRootClass: view ? view.className : "",
            sourceResponseClass: source ? source.className : "", overlayResponseClass: field ? field.className : "",
            sourceHtmlSnippet: cut(sourceHtml), overlayHtmlSnippet: cut(overlayHtml),
            sourceTextSnippet: cut(sourceText), overlayTextSnippet: cut(overlayText)
        };
    }

    const p95 = list => [...list].sort((a, b) => a - b)[Math.min(list.length - 1, Math.floor(list.length * 0.95))];

    function frameReport(status, reason) {
        const frames = capture ? capture.frames : [], work = capture ? capture.work : [];
        const sampled = frames.reduce((a, b) => a + b, 0);
        return {
            schemaVersion: 1, status, reason: reason || "",
            metadata: {
                recordedAt: new Date().toISOString(), coreBuild: "", boardId: activeBoardId || "", nodeCount: nodes.size,
                theme: document.documentElement.dataset.theme || "light", runtime: "dom", userAgent: navigator.userAgent,
                viewportWidth: viewport ? viewport.clientWidth : 0, viewportHeight: viewport ? viewport.clientHeight : 0,
                devicePixelRatio: window.devicePixelRatio, renderPixelRatio: window.devicePixelRatio, cameraZ: camera.z,
                gpu: "", renderFlags: { ...renderFlags }
            },
            requestedDurationMs: capture ? capture.duration : 0, settleMs: 0, unobservedTailMs: 0,
            cameraZMin: camera.z, cameraZMax: camera.z,
            renderPixelRatioMin: window.devicePixelRatio, renderPixelRatioMax: window.devicePixelRatio,
            rows: frames.length ? [{
                mode: "all", frames: frames.length, sampledMs: sampled, fps: frames.length * 1000 / sampled,
                gapP95Ms: p95(frames), gapMaxMs: Math.max(...frames),
                workMeanMs: work.reduce((a, b) => a + b, 0) / work.length, workP95Ms: p95(work), workMaxMs: Math.max(...work)
            }] : []
        };
    }

    window.mindMap = {
        queueInit: init,
        retryInitialization: (viewportId, helper, stateHelper) => { ready = false; return init(viewportId, helper, stateHelper); },
        isReady: () => ready,
        show: () => { if (viewport) viewport.style.display = ""; if (upper) upper.style.display = ""; applyCamera(); placeViews(); },
        hide: () => { if (viewport) viewport.style.display = "none"; if (upper) upper.style.display = "none"; drag = null; },
        setAuthToken: token => { authToken = token || ""; },
        getCameraState: () => ({ ...camera }),
        setCameraState: (x, y, z, cursorX, cursorY) => {
            camera = { x: Number(x) || 0, y: Number(y) || 0, z: Number(z) > 0 ? Number(z) : DefaultZ,
                cursorX: Number(cursorX) || 0, cursorY: Number(cursorY) || 0 };
            applyCamera();
        },
        // The canvas keeps no bookmarks of its own; null leaves the board's saved ones in place.
        getCameraBookmarks: () => null,
        screenToWorld,
        addNodes: list => { (Array.isArray(list) ? list : [list]).forEach(upsert); placeViews(); },
        addNodesForBoard: (boardId, list) => {
            if (activeBoardId && boardId && String(boardId) !== activeBoardId) return;
            (list || []).forEach(upsert);
            placeViews();
        },
        removeNode,
        removeNodes: ids => (ids || []).forEach(removeNode),
        getNodeIds: () => [...nodes.keys()],
        editNode: id => {
            select([String(id)], false);
            const field = document.getElementById("node-textarea-" + id) || document.getElementById("node-response-" + id);
            if (field) { field.focus(); field.setSelectionRange(field.value.length, field.value.length); }
        },
        updateNodeContent: (id, content) => {
            const node = nodes.get(String(id));
            if (!node) return;
            node.data.response = content ?? "";
            node.data.isLoading = false;
            renderBody(node);
        },
        updateNodeContentType: (id, type) => {
            const node = nodes.get(String(id));
            if (node) { node.data.contentType = type; renderBody(node); }
        },
        updateMultipleTextContentsJson: json => {
            for (const item of JSON.parse(json || "[]")) window.mindMap.updateNodeContent(item.nodeId, item.preview);
        },
        syncNodeStates: states => {
            for (const state of states || []) {
                const old = nodes.get(String(state.id ?? state.Id));
                upsert(old ? { ...state, width: state.width || old.data.width, height: state.height || old.data.height } : state);
            }
            placeViews();
        },
        setActiveBoardId: id => { activeBoardId = id ? String(id) : null; },
        resetBoard: boardId => {
            if (activeBoardId && boardId && String(boardId) !== activeBoardId) return false;
            clearNodes();
            return true;
        },
        forceResetBoard: boardId => { activeBoardId = boardId ? String(boardId) : null; clearNodes(); return true; },
        setLoadingForBoard: (boardId, loading) => {
            if (viewport && (!activeBoardId || String(boardId) === activeBoardId)) viewport.classList.toggle("mm-board-loading", !!loading);
        },
        markBoardLoadCompleteForBoard: boardId => {
            const current = !activeBoardId || String(boardId) === activeBoardId;
            if (current && viewport) viewport.classList.remove("mm-board-loading");
            placeViews();
            if (current) window.dispatchEvent(new CustomEvent("mindmap:board-ready", { detail: { boardId: String(boardId), generation } }));
            return current;
        },
        measureImageSize: url => new Promise(resolve => {
            const img = new Image();
            img.onload = () => resolve([img.naturalWidth, img.naturalHeight]);
            img.onerror = () => resolve([]);
            img.src = url;
        }),
        searchNodeIds: (query, limit) => {
            const q = String(query || "").toLowerCase();
            const hits = [];
            for (const { data } of nodes.values()) {
                if (hits.length >= (limit || 50)) break;
                if (q && (data.prompt.toLowerCase().includes(q) || String(data.response).toLowerCase().includes(q))) hits.push(data.id);
            }
            return hits;
        },
        // Opens the URL in a new tab; with a signed-in token, http(s) files are fetched with it
        // and shown from a blob, so private assets open too.
        openUrlWithAuth: async url => {
            if (!url) return false;
            // A browser opens no data: URL in a tab; the same bytes open from a blob.
            if (/^data:/i.test(url)) url = URL.createObjectURL(await (await fetch(url)).blob());
            if (!authToken || !/^https?:/i.test(url)) {
                window.open(url, "_blank", "noopener");
                return true;
            }
            const tab = window.open("", "_blank");
            try {
                const response = await fetch(url, { headers: { Authorization: `Bearer ${authToken}` } });
                if (!response.ok) throw new Error(String(response.status));
                const blobUrl = URL.createObjectURL(await response.blob());
                if (tab) tab.location.href = blobUrl; else window.open(blobUrl, "_blank");
            } catch {
                if (tab) tab.location.href = url; else window.open(url, "_blank", "noopener");
            }
            return true;
        },
        // One DOM renderer: both modes select the node; the CSS3D switch also puts the caret in its text.
        switchToWebGL: id => { if (id && nodes.has(String(id))) select([String(id)], false); },
        switchToCss3D: id => window.mindMap.editNode(id),
        // A 10-second capture of the frames; the probe's own timing would weigh on it, so it
        // starts only while the probe is off.
        startFrameCapture: () => {
            if (renderFlags.enableFramePerfProbe) return frameReport("interrupted", "profiler-enabled");
            capture = { frames: [], work: [], duration: 10000, done: false };
            ensurePerfLoop();
            return frameReport("running");
        },
        getRenderDebugFlags: () => ({ ...renderFlags }),
        setRenderDebugFlags: flags => {
            for (const [key, value] of Object.entries(flags || {})) renderFlags[key] = !!value;
            applyRenderFlags();
        },
        resetFramePerfPeaks: () => { perf.peak = null; },
        getRenderDebugMetrics: () => {
            perf.pollUntil = performance.now() + 2000;
            ensurePerfLoop();
            const gaps = perf.gaps, avg = gaps.length ? gaps.reduce((a, b) => a + b, 0) / gaps.length : 0;
            const views = upper ? [...upper.children].filter(w => w.style.display !== "none") : [];
            const viewId = w => w.querySelector("[data-node-id]")?.getAttribute("data-node-id");
            return {
                fps: avg ? 1000 / avg : 0, avgFrameMs: avg, lastFrameDeltaMs: gaps.length ? gaps[gaps.length - 1] : 0,
                lastFrameDurationMs: perf.profile ? perf.profile.durationMs : 0, updatedAt: Date.now(),
                visibleNodes: visibleNodeCount(), currentLodBand: "dom", isPanning: drag?.kind === "pan",
                isZooming: performance.now() - perf.wheelAt < 200, isInLodMode: false,
                lastFramePerfProfile: perf.profile, lastFramePerfPeakProfile: perf.peak,
                overlayCardCount: upper ? upper.children.length : 0, overlayVisibleCardCount: views.length,
                overlaySelectionVisibleCardCount: views.filter(w => selected.has(viewId(w))).length,
                overlayEditingVisibleCardCount: views.filter(w => w.contains(document.activeElement)).length,
                overlaySuppressed: !flagOn("enableDomOverlay")
            };
        },
        getOverlayDebugSnapshot: overlaySnapshot,
        // For the canvas modules (overlays, layout sync): board, render generation, world layers,
        // node frames and camera focus.
        canvas: {
            boardId: () => activeBoardId || "",
            generation: () => generation,
            layer(name) {
                if (!plane) return null;
                let el = plane.querySelector(`:scope > [data-layer="${name}"]`);
                if (!el) {
                    el = document.createElement("div");
                    el.className = "mm-layer";
                    el.dataset.layer = name;
                    plane.appendChild(el);
                }
                return el;
            },
            frame(id) {
                const node = nodes.get(String(id));
                return node ? { x: node.data.x, y: node.data.y, width: node.data.width, height: node.data.height } : null;
            },
            focus(ids, selectThem = true) {
                const frames = (ids || []).map(id => nodes.get(String(id))).filter(Boolean).map(n => n.data);
                if (!frames.length || !viewport) return false;
                const left = Math.min(...frames.map(f => f.x)), right = Math.max(...frames.map(f => f.x + f.width));
                const top = Math.max(...frames.map(f => f.y)), bottom = Math.min(...frames.map(f => f.y - f.height));
                camera.x = (left + right) / 2;
                camera.y = (top + bottom) / 2;
                const fit = Math.min(viewport.clientWidth / (right - left + 200), viewport.clientHeight / (top - bottom + 200));
                camera.z = Math.min(MaxZ, Math.max(MinZ, DefaultZ / Math.min(1, fit)));
                applyCamera();
                if (selectThem) select(frames.map(f => f.id), true);
                return true;
            }
        },
        getFrameCaptureResult: () => {
            if (!capture) return frameReport("idle");
            if (!capture.done) { capture.done = true; return frameReport("interrupted", "panel-opened"); }
            return frameReport("complete");
        }
    };

    // Canvas settings from the settings dialog and toolbar: grid look, snap on drop, wheel controls.
    window.mindCanvas = {
        applySettings: value => {
            const v = value || {};
            settings = {
                gridSnap: !!(v.gridSnap ?? v.gridSnapEnabled ?? settings.gridSnap),
                gridType: v.gridType ?? settings.gridType,
                swapWheelZoomControls: !!(v.swapWheelZoomControls ?? settings.swapWheelZoomControls)
            };
            if (viewport) viewport.dataset.grid = settings.gridType || "none";
        },
        // Agent runs live in the desktop app; a browser page has none to observe.
        observeAgentRuns: () => { },
        activeAgentRunLiveness: () => "[]"
    };

    window.clearAllNodes = clearNodes;
    window.clearAllEdges = () => { if (edges) edges.replaceChildren(); };
    window.ensureBridgeSubContainer = () => {
        let el = document.getElementById("bridge-sub-container");
        if (!el) {
            el = document.createElement("div");
            el.id = "bridge-sub-container";
            el.hidden = true;
            document.body.appendChild(el);
        }
        return true;
    };
})();
