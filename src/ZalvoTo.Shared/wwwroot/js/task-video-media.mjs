// Task video media: reads the video a generation result points at (inline base64, data URL or
// URL), measures it in a <video> element (size, duration, first-frame poster) for the service's
// checks, and plays a saved video in a component's host element.
const MaxBytes = 20_000_000;
const players = new WeakMap(); // host -> object URL

function sniff(bytes) {
    if (bytes.length >= 8 && bytes[4] === 0x66 && bytes[5] === 0x74 && bytes[6] === 0x79 && bytes[7] === 0x70) return "video/mp4";
    if (bytes.length >= 4 && bytes[0] === 0x1a && bytes[1] === 0x45 && bytes[2] === 0xdf && bytes[3] === 0xa3) return "video/webm";
    return "";
}

function fromBase64(value) {
    const raw = atob(value.replace(/^data:[^,]*,/, "").replace(/\s+/g, ""));
    const bytes = new Uint8Array(raw.length);
    for (let i = 0; i < raw.length; i++) bytes[i] = raw.charCodeAt(i);
    return bytes;
}

function toBase64(bytes) {
    let out = "";
    for (let i = 0; i < bytes.length; i += 0x8000) out += String.fromCharCode(...bytes.subarray(i, i + 0x8000));
    return btoa(out);
}

// The first video source found in the result: a data URL, a long base64 string under a key that
// names inline data, or an http(s)/blob URL.
function findSource(value, key = "") {
    if (typeof value === "string") {
        if (value.startsWith("data:video/")) return { inline: value };
        if (/^(https?:|blob:)/i.test(value) && /url|uri|video|href|download/i.test(key)) return { url: value };
        if (/b64|base64|data|video/i.test(key) && value.length > 64 && /^[A-Za-z0-9+/=\s]+$/.test(value)) return { inline: value };
        return null;
    }
    if (value && typeof value === "object") {
        for (const [k, v] of Object.entries(value)) {
            const found = findSource(v, k);
            if (found) return found;
        }
    }
    return null;
}

function measure(bytes, mime) {
    return new Promise((resolve, reject) => {
        const url = URL.createObjectURL(new Blob([bytes], { type: mime }));
        const video = document.createElement("video");
        video.muted = true;
        video.preload = "auto";
        const done = result => { URL.revokeObjectURL(url); resolve(result); };
        video.onloadeddata = () => {
            const canvas = document.createElement("canvas");
            canvas.width = video.videoWidth;
            canvas.height = video.videoHeight;
            let poster = "";
            try {
                canvas.getContext("2d").drawImage(video, 0, 0);
                poster = canvas.toDataURL("image/jpeg", 0.8);
            } catch { }
            done({ width: video.videoWidth, height: video.videoHeight, duration: video.duration, poster });
        };
        video.onerror = () => { URL.revokeObjectURL(url); reject(new Error("The returned video could not be decoded.")); };
        video.src = url;
    });
}

export async function inspectResult(resultJson, size, seconds) {
    const source = findSource(JSON.parse(resultJson));
    if (!source) throw new Error("The result holds no video.");
    let bytes;
    if (source.inline) {
        bytes = fromBase64(source.inline);
    } else {
        const response = await fetch(source.url);
        if (!response.ok) throw new Error(`The video could not be downloaded (${response.status}).`);
        bytes = new Uint8Array(await response.arrayBuffer());
    }
    if (bytes.length < 32 || bytes.length > MaxBytes) throw new Error("No supported bounded video file was returned.");
    const mime = sniff(bytes);
    if (!mime) throw new Error("The returned file is not an MP4 or WebM video.");
    const info = await measure(bytes, mime);
    return { base64: toBase64(bytes), mime, width: info.width, height: info.height, duration: info.duration, poster: info.poster };
}

export function mount(host, base64, mime) {
    if (!host) return;
    release(host);
    const url = URL.createObjectURL(new Blob([fromBase64(base64)], { type: mime }));
    players.set(host, url);
    const video = document.createElement("video");
    video.controls = true;
    video.playsInline = true;
    video.src = url;
    video.style.maxWidth = "100%";
    host.replaceChildren(video);
}

export function release(host) {
    if (!host) return;
    const url = players.get(host);
    if (url) URL.revokeObjectURL(url);
    players.delete(host);
    host.replaceChildren();
}
