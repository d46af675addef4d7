// TaskFailurePopup's dialog: open while a failure notice is current (modal in the desktop theater
// mode, otherwise non-modal); closing it by Escape dismisses the notice (Dismiss).
const state = new WeakMap(); // dialog -> { ref, id, onCancel }

export function sync(dialog, ref, id, theater) {
    if (!dialog) return;
    let entry = state.get(dialog);
    if (!entry) {
        entry = { ref, id: "" };
        entry.onCancel = e => {
            e.preventDefault();
            if (entry.id) entry.ref.invokeMethodAsync("Dismiss", entry.id).catch(() => { });
        };
        dialog.addEventListener("cancel", entry.onCancel);
        state.set(dialog, entry);
    }
    entry.ref = ref;
    entry.id = id || "";
    if (!entry.id) {
        if (dialog.open) dialog.close();
        return;
    }
    if (dialog.open && dialog.matches(":modal") !== !!theater) dialog.close();
    if (!dialog.open) theater ? dialog.showModal() : dialog.show();
}

export async function copy(text) {
    await navigator.clipboard.writeText(text ?? "");
}

export function dispose(dialog) {
    if (!dialog) return;
    const entry = state.get(dialog);
    if (entry) dialog.removeEventListener("cancel", entry.onCancel);
    state.delete(dialog);
    if (dialog.open) dialog.close();
}
