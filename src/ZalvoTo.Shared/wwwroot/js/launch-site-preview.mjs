// The generated site's preview document (an iframe srcdoc): the page's HTML with every image
// reference to a produced file replaced by that file's data URL.
const normalize = path => String(path ?? "").trim().replace(/\\/g, "/").replace(/^(\.\/)+/, "").replace(/^\/+/, "").split(/[?#]/)[0];

function inline(value, images) {
    return images[normalize(value)] ?? null;
}

export function previewDocument(html, images) {
    const map = images ?? {};
    const doc = new DOMParser().parseFromString(html ?? "", "text/html");
    for (const el of doc.querySelectorAll("[src],[href],[poster]")) {
        for (const attr of ["src", "href", "poster"]) {
            const value = el.getAttribute(attr);
            const data = value && inline(value, map);
            if (data) el.setAttribute(attr, data);
        }
    }
    for (const el of doc.querySelectorAll("[srcset]")) {
        el.setAttribute("srcset", el.getAttribute("srcset").split(",").map(part => {
            const [url, size] = part.trim().split(/\s+/);
            return [inline(url, map) ?? url, size].filter(Boolean).join(" ");
        }).join(", "));
    }
    const replaceUrls = css => css.replace(/url\((['"]?)([^'")]+)\1\)/g, (all, q, url) => {
        const data = inline(url, map);
        return data ? `url("${data}")` : all;
    });
    for (const el of doc.querySelectorAll("[style]")) el.setAttribute("style", replaceUrls(el.getAttribute("style")));
    for (const style of doc.querySelectorAll("style")) style.textContent = replaceUrls(style.textContent);
    return "<!DOCTYPE html>\n" + doc.documentElement.outerHTML;
}
