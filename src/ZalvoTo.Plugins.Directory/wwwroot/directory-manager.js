// Browser side of the directory node plug-in (DirectoryNodePlugin.cs). Importing this module
// defines window.MindMapPlugins.Directory with the three functions the plug-in calls:
// registerRenderer, registerDnDHandler and handleDoubleClick(nodeId, metadata).
// A directory node is drawn by the canvas as ".map-node-directory[data-node-id]" with a
// ".permission-status" lock icon; this script keeps one folder handle per node, shows on that
// icon whether the folder is open, and lists the node's files by its Include/Exclude settings.

const handles = new Map(); // node id -> FileSystemDirectoryHandle
const fileCounts = new Map(); // node id -> number of matching files found by the last listing
const MaxFiles = 5000;
let observer = null;
let dndRegistered = false;

function nodeElements(nodeId) {
    const selector = nodeId == null
        ? ".map-node-directory[data-node-id]"
        : `.map-node-directory[data-node-id="${CSS.escape(String(nodeId))}"]`;
    return document.querySelectorAll(selector);
}

function renderNode(element) {
    const nodeId = element.getAttribute("data-node-id");
    const status = element.querySelector(".permission-status");
    if (!status) return;
    const handle = handles.get(nodeId);
    if (!handle) return;
    const count = fileCounts.get(nodeId);
    const text = count == null ? handle.name : `${handle.name} · ${count} files`;
    // The canvas redraws the node's lock icon over the text, so the text is put back while it differs.
    if (status.textContent === text) return;
    status.innerHTML = "";
    const icon = document.createElement("i");
    icon.className = "fa-solid fa-lock-open text-green-600 text-xs";
    icon.title = "Folder access granted";
    const label = document.createElement("span");
    label.className = "text-xs text-gray-600 ml-1";
    label.textContent = text;
    status.append(icon, label);
}

function renderAll(nodeId) {
    if (handles.size > 0) nodeElements(nodeId).forEach(renderNode);
}

function splitList(value) {
    return String(value ?? "").split(",").map(x => x.trim().toLowerCase()).filter(x => x.length > 0);
}

async function listFiles(handle, metadata) {
    const include = splitList(metadata?.Include);
    const exclude = new Set(splitList(metadata?.Exclude));
    const files = [];
    const walk = async (dir, prefix) => {
        for await (const [name, entry] of dir.entries()) {
            if (files.length >= MaxFiles) return;
            // An excluded name (folder or file) or path below the folder is skipped with all it holds.
            if (exclude.has(name.toLowerCase()) || exclude.has((prefix + name).toLowerCase())) continue;
            if (entry.kind === "directory") {
                await walk(entry, prefix + name + "/");
            } else if (include.length === 0 || include.some(ext => name.toLowerCase().endsWith(ext))) {
                files.push(prefix + name);
            }
        }
    };
    await walk(handle, "");
    return files;
}

async function ensureReadPermission(handle) {
    if (!handle.queryPermission) return true;
    if (await handle.queryPermission({ mode: "read" }) === "granted") return true;
    return await handle.requestPermission({ mode: "read" }) === "granted";
}

async function directoryHandleFrom(dataTransfer) {
    for (const item of dataTransfer?.items ?? []) {
        if (item.kind !== "file" || !item.getAsFileSystemHandle) continue;
        const handle = await item.getAsFileSystemHandle();
        if (handle?.kind === "directory") return handle;
    }
    return null;
}

function targetNode(event) {
    return event.target instanceof Element ? event.target.closest(".map-node-directory[data-node-id]") : null;
}

function registerRenderer() {
    if (observer) return;
    // Canvas changes come in bursts; one pass per frame redraws the directory nodes after them.
    let scheduled = false;
    observer = new MutationObserver(() => {
        if (scheduled) return;
        scheduled = true;
        requestAnimationFrame(() => { scheduled = false; renderAll(); });
    });
    observer.observe(document.body, { childList: true, subtree: true });
    renderAll();
}

function registerDnDHandler() {
    if (dndRegistered) return;
    dndRegistered = true;
    document.addEventListener("dragover", event => {
        if (!targetNode(event)) return;
        event.preventDefault();
        event.stopPropagation();
        if (event.dataTransfer) event.dataTransfer.dropEffect = "link";
    }, true);
    document.addEventListener("drop", event => {
        const element = targetNode(event);
        if (!element) return;
        event.preventDefault();
        event.stopPropagation();
        const nodeId = element.getAttribute("data-node-id");
        // The handle must be taken from the items before the event returns.
        directoryHandleFrom(event.dataTransfer).then(handle => {
            if (!handle) return;
            handles.set(nodeId, handle);
            fileCounts.delete(nodeId);
            renderAll(nodeId);
        }).catch(error => console.warn("[DirectoryPlugin] Drop failed:", error));
    }, true);
}

async function handleDoubleClick(nodeId, metadata) {
    const id = String(nodeId);
    let handle = handles.get(id);
    if (!handle) {
        if (!window.showDirectoryPicker) {
            console.warn("[DirectoryPlugin] This browser cannot open local folders.");
            return null;
        }
        try {
            handle = await window.showDirectoryPicker({ mode: "read" });
        } catch (error) {
            // Closing the picker ends here without a folder.
            return null;
        }
        handles.set(id, handle);
    }
    if (!await ensureReadPermission(handle)) return null;
    const files = await listFiles(handle, metadata);
    fileCounts.set(id, files.length);
    renderAll(id);
    return files;
}

window.MindMapPlugins = window.MindMapPlugins || {};
window.MindMapPlugins.Directory = { registerRenderer, registerDnDHandler, handleDoubleClick };
