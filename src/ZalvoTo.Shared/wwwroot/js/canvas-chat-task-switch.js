// CanvasChatTaskSwitch's link to the canvas: canvas selection changes are reported
// (OnCanvasSelectionChanged), a press of the global prompt box's Send button is reported with the current
// chat/task mode and selection (OnGlobalCanvasAiSubmitObserved), and a Task opened on the AI layer
// ("mindmap:task-workflow") or a double-click on a canvas node or an AI layer card asks for its Task workflow
// (OnCanvasTaskWorkflowRequested; only a Task root opens it); a Task's workflow object opened on the
// AI layer ("mindmap:task-workflow-detail") opens it focused there (OnCanvasTaskWorkflowDetailRequested).
let ref = null, mode = "chat", selection = [];

function onSelection(e) {
    selection = e.detail?.ids ?? [];
    ref?.invokeMethodAsync("OnCanvasSelectionChanged", selection, !!e.detail?.userActivated).catch(() => { });
}

function report(textarea) {
    const prompt = textarea?.value ?? "";
    if (!ref || !prompt.trim()) return;
    ref.invokeMethodAsync("OnGlobalCanvasAiSubmitObserved", prompt, mode, Date.now(), selection).catch(() => { });
}

// Captured before the Send button's own handler clears the text. Send is the prompt box's last
// element; the Image settings button before it reports nothing.
function onClick(e) {
    const button = e.target.closest?.(".global-ai-input > button:last-child");
    if (button && !button.disabled) report(button.parentElement.querySelector("textarea"));
}

function requestWorkflow(rootId) {
    if (ref && rootId) ref.invokeMethodAsync("OnCanvasTaskWorkflowRequested", rootId).catch(() => { });
}

const onTaskWorkflow = e => requestWorkflow(e.detail?.rootId);

function onTaskWorkflowDetail(e) {
    const d = e.detail ?? {};
    ref?.invokeMethodAsync("OnCanvasTaskWorkflowDetailRequested", d.boardId, d.epoch, d.rootId, d.objectId, d.focusId).catch(() => { });
}

// A card on the AI layer (its button inside [data-ai-node]) stands for its node there; the card's
// other controls do not.
function onDoubleClick(e) {
    const target = e.target instanceof Element ? e.target : null;
    const card = target?.closest("[data-ai-node] > .ps-object")?.parentElement;
    if (!target || !card && target.closest("input, textarea, select, button, a, [contenteditable='true']")) return;
    requestWorkflow(card ? card.getAttribute("data-ai-node") : target.closest("[data-node-id]")?.getAttribute("data-node-id"));
}

export function attach(dotNetRef) {
    detach();
    ref = dotNetRef;
    window.addEventListener("mindmap:selection", onSelection);
    document.addEventListener("click", onClick, true);
    document.addEventListener("dblclick", onDoubleClick);
    window.addEventListener("mindmap:task-workflow", onTaskWorkflow);
    window.addEventListener("mindmap:task-workflow-detail", onTaskWorkflowDetail);
}

export function setMode(value) {
    mode = value === "task" ? "task" : "chat";
    document.body.dataset.canvasSubmitMode = mode;
}

export function detach() {
    window.removeEventListener("mindmap:selection", onSelection);
    document.removeEventListener("click", onClick, true);
    document.removeEventListener("dblclick", onDoubleClick);
    window.removeEventListener("mindmap:task-workflow", onTaskWorkflow);
    window.removeEventListener("mindmap:task-workflow-detail", onTaskWorkflowDetail);
    ref = null;
}
