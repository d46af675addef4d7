// The desktop window's task lifetime. In the desktop app the host asks before closing the window
// while tasks run; a browser page has no such host, so the window setting is unsupported and the
// page only warns before unloading while tasks run (TaskCounts).
let ref = null, counts = null, timer = 0;
const unsupported = "The desktop app window settings are not available in this browser page.";

function onBeforeUnload(e) {
    if (counts && (counts.running ?? 0) + (counts.waiting ?? 0) > 0) {
        e.preventDefault();
        e.returnValue = "";
    }
}

export function attach(dotNetRef) {
    detach();
    ref = dotNetRef;
    const poll = async () => {
        try { counts = await ref.invokeMethodAsync("TaskCounts"); } catch { counts = null; }
    };
    poll();
    timer = setInterval(poll, 5000);
    window.addEventListener("beforeunload", onBeforeUnload);
    return false;
}

export function detach() {
    clearInterval(timer);
    window.removeEventListener("beforeunload", onBeforeUnload);
    ref = null;
    counts = null;
}

export function getStatus() {
    return { supported: false, enabled: false, ready: false };
}

export function setEnabled() {
    throw new Error(unsupported);
}

export function stopAndExit() {
    throw new Error(unsupported);
}
