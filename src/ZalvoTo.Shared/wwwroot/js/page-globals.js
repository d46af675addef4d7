// Small window globals that Shared pages and services call through IJSRuntime: startup timing
// marks, the token estimate, the prompt box helpers of MainLayout, outside-click closing for
// dialogs and dropdowns, the marketing tool page's mini canvas, the agent run visualization hooks,
// and velleLinDesktop.production, whose native desktop work is not available in a browser page:
// its calls decline, so nothing is executed.
(function () {
    // ---- zalvoToStartupTiming ----
    const started = performance.now();
    window.zalvoToStartupTiming = {
        mark(stage, details) {
            const name = "zalvoto:" + stage;
            try { performance.mark(name, { detail: details ?? null }); } catch { performance.mark(name); }
            console.debug(`[startup] ${stage} +${Math.round(performance.now() - started)}ms`, details ?? "");
        },
        logMindCanvasReady(details) {
            console.info(`[startup] MindCanvas ready in ${Math.round(performance.now() - started)}ms`, details ?? "");
        }
    };

    // ---- TokenManager: an estimate of LLM tokens (words up to 4 letters are one token, longer
    // words one per 4 letters, every other symbol one) ----
    window.TokenManager = {
        init() { },
        countTokens(text) {
            let count = 0;
            for (const piece of String(text ?? "").match(/[\p{L}\p{N}_]+|[^\s\p{L}\p{N}_]/gu) || []) {
                count += /^[\p{L}\p{N}_]/u.test(piece) ? Math.max(1, Math.ceil(piece.length / 4)) : 1;
            }
            return count;
        }
    };

    // ---- MainLayout prompt box ----
    function fitTextarea(el) {
        if (!el) return;
        el.style.height = "auto";
        el.style.height = Math.min(el.scrollHeight, 240) + "px";
    }
    window.focusGlobalTextarea = () => {
        const el = document.querySelector(".global-ai-input textarea");
        if (!el) return false;
        el.focus();
        el.setSelectionRange(el.value.length, el.value.length);
        fitTextarea(el);
        return true;
    };
    window.resetTextareaHeight = el => { if (el) el.style.height = ""; };
    window.finishPreparedGlobalDraft = (el, draft) => {
        if (!el || el.value !== draft) return false;
        el.focus();
        el.setSelectionRange(draft.length, draft.length);
        fitTextarea(el);
        return true;
    };
    // Read mode: the canvas fills the window. Reports whether full screen took effect.
    window.setMindCanvasFullscreen = async enabled => {
        document.body.classList.toggle("mind-canvas-read-mode", !!enabled);
        try {
            if (enabled && !document.fullscreenElement) await document.documentElement.requestFullscreen();
            if (!enabled && document.fullscreenElement) await document.exitFullscreen();
        } catch {
            // Full screen may be refused (no user gesture); read mode still applies in the page.
        }
        window.dispatchEvent(new Event("resize"));
        return !!enabled;
    };

    // ---- registerMainLayout: MainLayout's callbacks for tab visibility changes and the canvas
    // shortcuts (Alt+Shift+D placement direction, Alt+Shift+W swap wheel zoom). The latest
    // registered layout is called. ----
    let mainLayout = null;
    const callLayout = (method, ...args) => mainLayout
        && mainLayout.invokeMethodAsync(method, ...args).catch(e => console.warn(`[MainLayout] ${method} failed:`, e));
    window.registerMainLayout = ref => {
        const first = !mainLayout;
        mainLayout = ref;
        if (!first) return;
        document.addEventListener("visibilitychange", () =>
            callLayout("HandleBrowserDocumentVisibilityChanged", document.visibilityState === "visible", new Date().toISOString()));
        document.addEventListener("keydown", e => {
            if (!e.altKey || !e.shiftKey || e.ctrlKey || e.metaKey) return;
            const a = document.activeElement;
            if (a && (a.isContentEditable || /^(INPUT|TEXTAREA|SELECT)$/.test(a.tagName))) return;
            const method = e.code === "KeyD" ? "InvokeToggleCursorDirectionShortcut"
                : e.code === "KeyW" ? "InvokeToggleSwapWheelZoomControlsShortcut" : null;
            if (!method) return;
            e.preventDefault();
            callLayout(method);
        });
    };

    // ---- outside-click closing: a pointer press outside the element (and outside the optional
    // toggle and surface selectors) calls CloseFromOutsidePointer on the component ----
    const outside = new Map(); // element -> listener
    function registerOutside(el, ref, options) {
        if (!el || !ref) return;
        unregisterOutside(el);
        const listener = e => {
            const t = e.target;
            if (!(t instanceof Node) || el.contains(t)) return;
            if (t instanceof Element && options) {
                if (options.toggleSelector && t.closest(options.toggleSelector)) return;
                if (options.surfaceSelector && t.closest(options.surfaceSelector)) return;
            }
            ref.invokeMethodAsync("CloseFromOutsidePointer").catch(() => { });
        };
        outside.set(el, listener);
        document.addEventListener("pointerdown", listener, true);
    }
    function unregisterOutside(el) {
        const listener = outside.get(el);
        if (listener) document.removeEventListener("pointerdown", listener, true);
        outside.delete(el);
    }
    window.registerSurfaceOutsideClickClose = registerOutside;
    window.unregisterSurfaceOutsideClickClose = unregisterOutside;
    window.registerDropdownOutsideClose = (el, ref) => registerOutside(el, ref, null);
    window.unregisterDropdownOutsideClose = unregisterOutside;

    // ---- agentVisualization: AgentService reports agent runs; the latest goal and events are
    // kept on the page and announced as "agent-visualization" window events ----
    window.agentVisualization = {
        goal: null,
        events: [],
        onAgentStart(goal) {
            this.goal = goal;
            this.events = [];
            window.dispatchEvent(new CustomEvent("agent-visualization", { detail: { type: "start", goal } }));
        },
        handleEvent(payload) {
            this.events.push(payload);
            if (this.events.length > 200) this.events.shift();
            window.dispatchEvent(new CustomEvent("agent-visualization", { detail: { type: "event", payload } }));
        }
    };

    // ---- vellelinMarketingTools: the tool page's mini canvas and its event log ----
    window.vellelinMarketingTools = {
        events: [],
        initMiniCanvas() {
            const root = document.querySelector("[data-mini-canvas-root]");
            const viewport = root && root.querySelector("[data-mini-canvas-viewport]");
            if (!viewport || root.dataset.miniCanvasReady) return;
            root.dataset.miniCanvasReady = "true";
            root.addEventListener("click", e => {
                const button = e.target.closest("[data-mini-canvas-action]");
                if (!button) return;
                const action = button.getAttribute("data-mini-canvas-action");
                const anchor = root.querySelector(`[data-mini-canvas-anchor="${action}"]`);
                if (anchor) {
                    viewport.scrollTo({ left: anchor.offsetLeft - 24, top: anchor.offsetTop - 24, behavior: "smooth" });
                } else {
                    viewport.scrollTo({ left: (viewport.scrollWidth - viewport.clientWidth) / 2,
                        top: (viewport.scrollHeight - viewport.clientHeight) / 2, behavior: "smooth" });
                }
            });
            let pan = null;
            viewport.addEventListener("pointerdown", e => {
                if (e.target.closest("button,a,input,textarea,select")) return;
                pan = { x: e.clientX, y: e.clientY, left: viewport.scrollLeft, top: viewport.scrollTop };
            });
            window.addEventListener("pointermove", e => {
                if (!pan) return;
                viewport.scrollLeft = pan.left - (e.clientX - pan.x);
                viewport.scrollTop = pan.top - (e.clientY - pan.y);
            });
            window.addEventListener("pointerup", () => { pan = null; });
        },
        track(payload) {
            this.events.push({ ...payload, at: new Date().toISOString() });
            console.debug("[marketing]", payload);
        }
    };

    // ---- ZalvoToWebCapture: public web page observation for canvas tasks needs a capture
    // endpoint, which a browser page has none of: the status says not ready and observe fails ----
    window.ZalvoToWebCapture = window.ZalvoToWebCapture || {
        status: () => ({ ready: false, endpointConfigured: false, signedIn: false,
            message: "No web capture endpoint is configured for this page." }),
        observe() { throw new Error("No web capture endpoint is configured for this page."); }
    };

    // ---- velleLinDesktop.production: only the desktop app runs local checks and staged code ----
    const unavailable = "The desktop app is not available in this browser page.";
    const idOf = request => String(request?.id ?? request?.Id ?? "");
    window.velleLinDesktop = window.velleLinDesktop || {};
    window.velleLinDesktop.production = window.velleLinDesktop.production || {
        checkLocalApp: request => ({ schema: 1, id: idOf(request), rootId: String(request?.rootId ?? ""), status: "declined" }),
        cancelBrowserCheck() { },
        discardBrowserRecheck() { },
        readBrowserSources: request => ({ id: idOf(request), status: "declined" }),
        stagedNodeStatus: () => ({ ready: false, message: unavailable }),
        prepareStagedNode: request => ({ id: idOf(request), status: "declined", token: "" }),
        runStagedNode() { throw new Error(unavailable); },
        applyStagedNode() { throw new Error(unavailable); },
        discardStagedNode() { }
    };
})();
