// window.fileSystemHelper: the browser file store that LocalFileService, BrowserLocalDatabaseService
// and LocalDatabaseService save and load through. Files live in the origin private file system
// (OPFS) under slash-separated paths; where OPFS cannot be opened, the same paths are kept as
// records in IndexedDB instead. Bytes come from .NET as Uint8Array and go back as Uint8Array
// (byte[]); a missing file reads as null.
(function () {
    const DbName = "ZalvoToFileStore";
    let dbPromise = null;
    let opfsRoot; // undefined: not tried yet, null: not available

    function openDb() {
        if (!dbPromise) {
            dbPromise = new Promise((resolve, reject) => {
                const request = indexedDB.open(DbName, 1);
                request.onupgradeneeded = () => {
                    request.result.createObjectStore("files");
                    request.result.createObjectStore("databases");
                };
                request.onsuccess = () => resolve(request.result);
                request.onerror = () => { dbPromise = null; reject(request.error); };
            });
        }
        return dbPromise;
    }

    async function idb(storeName, mode, action) {
        const db = await openDb();
        return new Promise((resolve, reject) => {
            const tx = db.transaction(storeName, mode);
            const request = action(tx.objectStore(storeName));
            tx.oncomplete = () => resolve(request ? request.result : undefined);
            tx.onerror = () => reject(tx.error);
            tx.onabort = () => reject(tx.error);
        });
    }

    async function getRoot() {
        if (opfsRoot === undefined) {
            try {
                opfsRoot = navigator.storage && navigator.storage.getDirectory
                    ? await navigator.storage.getDirectory()
                    : null;
            } catch {
                opfsRoot = null;
            }
        }
        return opfsRoot;
    }

    function splitPath(path) {
        return String(path ?? "").replace(/\\/g, "/").split("/").filter(s => s.length > 0 && s !== ".");
    }

    function normalize(path) {
        return splitPath(path).join("/");
    }

    // Returns the directory handle holding the last path segment, or null when it does not exist.
    async function parentDirectory(root, parts, create) {
        let dir = root;
        for (const part of parts.slice(0, -1)) {
            try {
                dir = await dir.getDirectoryHandle(part, { create });
            } catch (e) {
                if (!create && (e.name === "NotFoundError" || e.name === "TypeMismatchError")) return null;
                throw e;
            }
        }
        return dir;
    }

    async function fileHandle(root, path, create) {
        const parts = splitPath(path);
        if (parts.length === 0) return null;
        const dir = await parentDirectory(root, parts, create);
        if (!dir) return null;
        try {
            return await dir.getFileHandle(parts[parts.length - 1], { create });
        } catch (e) {
            if (!create && (e.name === "NotFoundError" || e.name === "TypeMismatchError")) return null;
            throw e;
        }
    }

    function toBytes(data) {
        if (data instanceof Uint8Array) return data;
        if (data instanceof ArrayBuffer) return new Uint8Array(data);
        if (Array.isArray(data)) return Uint8Array.from(data);
        if (typeof data === "string") return new TextEncoder().encode(data);
        return new Uint8Array(0);
    }

    function mimeFor(path) {
        const ext = String(path).split(".").pop().toLowerCase();
        return {
            png: "image/png", jpg: "image/jpeg", jpeg: "image/jpeg", gif: "image/gif", webp: "image/webp",
            svg: "image/svg+xml", bmp: "image/bmp", pdf: "application/pdf", txt: "text/plain",
            json: "application/json", mp4: "video/mp4", webm: "video/webm", mp3: "audio/mpeg", wav: "audio/wav"
        }[ext] || "application/octet-stream";
    }

    async function saveToOpfs(path, data) {
        const bytes = toBytes(data);
        const root = await getRoot();
        if (root) {
            const handle = await fileHandle(root, path, true);
            const writable = await handle.createWritable();
            await writable.write(bytes);
            await writable.close();
            return;
        }
        await idb("files", "readwrite", s => s.put({ path: normalize(path), data: bytes, modified: new Date().toISOString() }, normalize(path)));
    }

    async function loadFromOpfs(path) {
        try {
            const root = await getRoot();
            if (root) {
                const handle = await fileHandle(root, path, false);
                if (!handle) return null;
                const file = await handle.getFile();
                return new Uint8Array(await file.arrayBuffer());
            }
            const record = await idb("files", "readonly", s => s.get(normalize(path)));
            return record ? toBytes(record.data) : null;
        } catch (e) {
            console.warn("[fileSystemHelper] load failed:", path, e);
            return null;
        }
    }

    async function existsInOpfs(path) {
        try {
            const root = await getRoot();
            if (root) return (await fileHandle(root, path, false)) !== null;
            const key = await idb("files", "readonly", s => s.getKey(normalize(path)));
            return key !== undefined;
        } catch {
            return false;
        }
    }

    async function deleteFromOpfs(path) {
        try {
            const root = await getRoot();
            if (root) {
                const parts = splitPath(path);
                const dir = parts.length ? await parentDirectory(root, parts, false) : null;
                if (!dir) return false;
                await dir.removeEntry(parts[parts.length - 1], { recursive: true });
                return true;
            }
            const key = normalize(path);
            const existed = await existsInOpfs(key);
            await idb("files", "readwrite", s => s.delete(key));
            return existed;
        } catch {
            return false;
        }
    }

    async function listOpfsDirectory(path) {
        const entries = [];
        try {
            const root = await getRoot();
            if (root) {
                let dir = root;
                for (const part of splitPath(path)) dir = await dir.getDirectoryHandle(part);
                for await (const [name, handle] of dir.entries()) {
                    const entry = { name, kind: handle.kind, modified: null };
                    if (handle.kind === "file") entry.modified = new Date((await handle.getFile()).lastModified).toISOString();
                    entries.push(entry);
                }
                return entries;
            }
            const prefix = normalize(path) ? normalize(path) + "/" : "";
            const seen = new Set();
            const records = await idb("files", "readonly", s => s.getAll());
            records.forEach(record => {
                if (!record.path.startsWith(prefix)) return;
                const rest = record.path.slice(prefix.length);
                const slash = rest.indexOf("/");
                const name = slash < 0 ? rest : rest.slice(0, slash);
                if (seen.has(name)) return;
                seen.add(name);
                entries.push({ name, kind: slash < 0 ? "file" : "directory", modified: slash < 0 ? record.modified : null });
            });
        } catch (e) {
            if (e.name !== "NotFoundError") console.warn("[fileSystemHelper] list failed:", path, e);
        }
        return entries;
    }

    async function isOpfsAvailable() {
        if (await getRoot()) return true;
        try {
            await openDb();
            return true;
        } catch {
            return false;
        }
    }

    async function resetOpfs() {
        const root = await getRoot();
        if (root) {
            const names = [];
            for await (const name of root.keys()) names.push(name);
            for (const name of names) await root.removeEntry(name, { recursive: true });
        }
        try { await idb("files", "readwrite", s => s.clear()); } catch { }
    }

    async function saveAssetFromUrlToOpfs(url, path) {
        const response = await fetch(url);
        if (!response.ok) throw new Error(`Could not read ${url}: ${response.status}`);
        await saveToOpfs(path, new Uint8Array(await response.arrayBuffer()));
    }

    async function loadAssetAsBlobUrl(path) {
        const bytes = await loadFromOpfs(path);
        if (!bytes || bytes.length === 0) return null;
        return URL.createObjectURL(new Blob([bytes], { type: mimeFor(path) }));
    }

    async function createBlobUrlFromStream(streamRef, mimeType) {
        const buffer = await streamRef.arrayBuffer();
        return URL.createObjectURL(new Blob([buffer], { type: mimeType || "application/octet-stream" }));
    }

    async function saveToIndexedDB(name, data) {
        await idb("databases", "readwrite", s => s.put(toBytes(data), name));
    }

    async function loadFromIndexedDB(name) {
        try {
            const data = await idb("databases", "readonly", s => s.get(name));
            return data ? toBytes(data) : null;
        } catch {
            return null;
        }
    }

    function saveDataToLocalDisk(data, fileName) {
        const url = URL.createObjectURL(new Blob([toBytes(data)], { type: "application/octet-stream" }));
        const a = document.createElement("a");
        a.href = url;
        a.download = fileName || "download.bin";
        document.body.appendChild(a);
        a.click();
        a.remove();
        setTimeout(() => URL.revokeObjectURL(url), 1000);
    }

    // Opens a file picker; the chosen file replaces the stored database under `name` in both the
    // file store and the IndexedDB copy that LocalDatabaseService restores from after the reload.
    function importDatabaseToOpfs(name) {
        return new Promise(resolve => {
            const input = document.createElement("input");
            input.type = "file";
            input.accept = ".db,.sqlite,application/octet-stream";
            input.addEventListener("cancel", () => resolve(false));
            input.addEventListener("change", async () => {
                const file = input.files && input.files[0];
                if (!file) { resolve(false); return; }
                try {
                    const bytes = new Uint8Array(await file.arrayBuffer());
                    await saveToOpfs(name, bytes);
                    await saveToIndexedDB(name, bytes);
                    resolve(true);
                } catch (e) {
                    console.error("[fileSystemHelper] import failed:", e);
                    resolve(false);
                }
            });
            input.click();
        });
    }

    window.fileSystemHelper = {
        isOpfsAvailable, saveToOpfs, loadFromOpfs, existsInOpfs, deleteFromOpfs, listOpfsDirectory, resetOpfs,
        saveAssetFromUrlToOpfs, loadAssetAsBlobUrl, createBlobUrlFromStream,
        saveToIndexedDB, loadFromIndexedDB, saveDataToLocalDisk, importDatabaseToOpfs
    };
})();
