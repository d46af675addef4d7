// ImageGenerationSettings' dialog, shown as a modal next to its anchor, and the download of a
// recovered generated image.
export function showImageSettings(anchor, dialog) {
    if (!dialog) return;
    if (!dialog.open) dialog.showModal();
    if (anchor) {
        const r = anchor.getBoundingClientRect();
        dialog.style.margin = "0";
        dialog.style.left = Math.max(8, Math.min(r.left, window.innerWidth - dialog.offsetWidth - 8)) + "px";
        dialog.style.top = Math.max(8, Math.min(r.bottom + 6, window.innerHeight - dialog.offsetHeight - 8)) + "px";
    }
}

export function closeImageSettings(dialog) {
    if (dialog?.open) dialog.close();
}

export async function downloadRecoveredImage(fileName, mimeType, streamRef) {
    const blob = new Blob([await streamRef.arrayBuffer()], { type: mimeType || "application/octet-stream" });
    const url = URL.createObjectURL(blob);
    const a = document.createElement("a");
    a.href = url;
    a.download = fileName || "image";
    document.body.appendChild(a);
    a.click();
    a.remove();
    setTimeout(() => URL.revokeObjectURL(url), 1000);
}
