// Shared by the canvas overlay modules: the MindCanvas plane's named layers (mind-map.js,
// window.mindMap.canvas), boxes placed at world coordinates (Y up, top-left corner), and mount ids.
let nextId = 0;

export const canvas = () => window.mindMap?.canvas ?? null;

export const newId = prefix => `${prefix}-${++nextId}`;

export function layer(name) {
    return canvas()?.layer(name) ?? null;
}

export function box(parent, className, x, y, width, height) {
    const el = document.createElement("div");
    el.className = className;
    el.style.left = x + "px";
    el.style.top = -y + "px";
    if (width) el.style.width = width + "px";
    if (height) el.style.height = height + "px";
    parent.appendChild(el);
    return el;
}

export function text(parent, className, value) {
    const el = document.createElement("div");
    el.className = className;
    el.textContent = value ?? "";
    parent.appendChild(el);
    return el;
}
