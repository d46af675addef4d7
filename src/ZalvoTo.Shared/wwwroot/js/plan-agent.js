// window.planAgent: the /planmaster canvas that PlanMaster drives, drawn into its
// #plan-master-viewport. Nodes are positioned boxes (title and text) on a pan-and-zoom plane,
// with world Y pointing up as on the MindCanvas. A click selects (SelectNodeInBlazor), a drag
// moves (UpdateNodePosition), Delete removes the selection (DeleteSelectedNodeFromJs).
(function () {
    const nodes = new Map(); // id -> { el, x, y }
    let host = null, plane = null, dotNet = null, selectedId = null, drag = null;
    let view = { x: 0, y: 0, s: 1 };

    const call = (method, ...args) => dotNet
        ? dotNet.invokeMethodAsync(method, ...args).catch(e => console.warn(`[planAgent] ${method} failed:`, e))
        : null;
    const field = (o, name) => o[name] ?? o[name[0].toUpperCase() + name.slice(1)];

    function applyView() {
        if (!plane || !host) return;
        plane.style.transform = `translate(${host.clientWidth / 2 + view.x}px, ${host.clientHeight / 2 + view.y}px) scale(${view.s})`;
    }

    function place(node) {
        node.el.style.left = node.x + "px";
        node.el.style.top = -node.y + "px";
    }

    function select(id) {
        selectedId = id;
        nodes.forEach((n, key) => n.el.classList.toggle("selected", key === id));
        call("SelectNodeInBlazor", id);
    }

    function onPointerDown(e) {
        if (e.button !== 0 || !host || host.style.display === "none") return;
        const box = e.target.closest(".plan-node");
        if (box) {
            const id = box.dataset.nodeId, node = nodes.get(id);
            if (selectedId !== id) select(id);
            drag = { id, sx: e.clientX, sy: e.clientY, x: node.x, y: node.y, moved: false };
        } else {
            if (selectedId) select(null);
            drag = { pan: true, sx: e.clientX, sy: e.clientY, x: view.x, y: view.y };
        }
        host.setPointerCapture(e.pointerId);
    }

    function onPointerMove(e) {
        if (!drag) return;
        const dx = e.clientX - drag.sx, dy = e.clientY - drag.sy;
        if (drag.pan) {
            view.x = drag.x + dx;
            view.y = drag.y + dy;
            applyView();
            return;
        }
        const node = nodes.get(drag.id);
        if (!node) return;
        drag.moved = drag.moved || Math.abs(dx) + Math.abs(dy) > 3;
        node.x = drag.x + dx / view.s;
        node.y = drag.y - dy / view.s;
        place(node);
    }

    function onPointerUp() {
        const done = drag;
        drag = null;
        if (done && !done.pan && done.moved && nodes.has(done.id)) {
            const node = nodes.get(done.id);
            call("UpdateNodePosition", done.id, node.x, node.y);
        }
    }

    function onWheel(e) {
        e.preventDefault();
        const r = host.getBoundingClientRect();
        const px = e.clientX - r.left - r.width / 2, py = e.clientY - r.top - r.height / 2;
        const s = Math.min(3, Math.max(0.1, view.s * Math.exp(-e.deltaY * 0.0015)));
        view.x = px - (px - view.x) * s / view.s;
        view.y = py - (py - view.y) * s / view.s;
        view.s = s;
        applyView();
    }

    function onKeyDown(e) {
        if (!host || host.style.display === "none" || !selectedId) return;
        const active = document.activeElement;
        if (active && (active.isContentEditable || /^(INPUT|TEXTAREA|SELECT)$/.test(active.tagName))) return;
        if (e.key === "Delete" || e.key === "Backspace") {
            e.preventDefault();
            call("DeleteSelectedNodeFromJs");
        }
    }

    window.planAgent = {
        init(viewportId, helper) {
            dotNet = helper;
            host = document.getElementById(viewportId);
            if (!host) return false;
            host.style.display = "block";
            host.replaceChildren();
            plane = document.createElement("div");
            plane.className = "plan-plane";
            host.appendChild(plane);
            nodes.forEach(n => plane.appendChild(n.el));
            host.addEventListener("pointerdown", onPointerDown);
            host.addEventListener("pointermove", onPointerMove);
            host.addEventListener("pointerup", onPointerUp);
            host.addEventListener("wheel", onWheel, { passive: false });
            if (!window.planAgent.keysBound) {
                document.addEventListener("keydown", onKeyDown);
                window.addEventListener("resize", applyView);
                window.planAgent.keysBound = true;
            }
            applyView();
            return true;
        },
        addNode(model) {
            if (!model || !plane) return;
            const id = String(field(model, "id"));
            window.planAgent.removeNode(id);
            const el = document.createElement("div");
            el.className = "plan-node";
            el.dataset.nodeId = id;
            el.style.width = (field(model, "width") || 400) + "px";
            el.style.minHeight = (field(model, "height") || 200) + "px";
            const title = document.createElement("div");
            title.className = "plan-node-title";
            title.textContent = field(model, "prompt") || "";
            const body = document.createElement("div");
            body.className = "plan-node-body";
            body.textContent = field(model, "response") || "";
            el.append(title, body);
            plane.appendChild(el);
            const node = { el, x: Number(field(model, "positionX")) || 0, y: Number(field(model, "positionY")) || 0 };
            nodes.set(id, node);
            place(node);
            el.classList.toggle("selected", id === selectedId);
        },
        updateNodeContent(id, content) {
            const node = nodes.get(String(id));
            if (node) node.el.querySelector(".plan-node-body").textContent = content ?? "";
        },
        removeNode(id) {
            const node = nodes.get(String(id));
            if (node) node.el.remove();
            nodes.delete(String(id));
            if (selectedId === String(id)) selectedId = null;
        },
        clearAllNodes() {
            nodes.forEach(n => n.el.remove());
            nodes.clear();
            selectedId = null;
        },
        hide() { if (host) host.style.display = "none"; drag = null; },
        applySettings(value) { if (host && value && value.gridType) host.dataset.grid = value.gridType; }
    };
})();
