// The result inbox dialog of CanvasResultInbox and CanvasInformationWorkspace: a native <dialog>
// opened and closed with the component's state; closing it by Escape calls CloseResultInbox.
const closers = new WeakMap(); // dialog -> cancel listener

export function syncDialog(dialog, ref, open) {
    if (!dialog) return false;
    if (!closers.has(dialog)) {
        const onCancel = e => {
            e.preventDefault();
            closers.get(dialog)?.ref?.invokeMethodAsync("CloseResultInbox").catch(() => { });
        };
        dialog.addEventListener("cancel", onCancel);
        closers.set(dialog, { onCancel, ref });
    }
    closers.get(dialog).ref = ref;
    if (open && !dialog.open) dialog.showModal();
    if (!open && dialog.open) dialog.close();
    return dialog.open;
}

export function disposeDialog(dialog) {
    if (!dialog) return;
    const entry = closers.get(dialog);
    if (entry) dialog.removeEventListener("cancel", entry.onCancel);
    closers.delete(dialog);
    if (dialog.open) dialog.close();
}
