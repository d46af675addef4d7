// Task AI settings kept in browser storage between launches (TaskAiSettingsPersistence).
const Key = "TaskAiSettings.v1";

export function load() {
    try { return localStorage.getItem(Key); } catch { return null; }
}

export function save(json) {
    try {
        localStorage.setItem(Key, json);
        return true;
    } catch {
        return false;
    }
}
