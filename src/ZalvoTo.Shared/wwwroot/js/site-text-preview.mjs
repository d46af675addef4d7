// The site preview with a chosen text range (start and length in the page's HTML) marked, so the
// text being edited is visible in place.
import { previewDocument } from "./launch-site-preview.mjs";

export function selectedTextPreview(html, images, start, length) {
    const source = String(html ?? "");
    const from = Math.max(0, Math.min(start, source.length));
    const to = Math.max(from, Math.min(from + length, source.length));
    const marked = source.slice(0, from) +
        '<mark data-site-text-selection style="background:#fde68a;outline:2px solid #f59e0b">' +
        source.slice(from, to) + "</mark>" + source.slice(to);
    return previewDocument(marked, images);
}
