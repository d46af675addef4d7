// Wall-clock support for scheduled Task starts. Scheduled runs need the desktop execution host,
// which a browser page does not have, so the environment reports unsupported; the suggested local
// time is the next full hour. resolveWallTime turns a local "YYYY-MM-DDTHH:mm" in an IANA zone into
// its UTC instants: none in a skipped hour, two in a repeated hour.
function pad(n) { return String(n).padStart(2, "0"); }

function wallParts(ms, zone) {
    const parts = Object.fromEntries(new Intl.DateTimeFormat("en-US", {
        timeZone: zone, hourCycle: "h23", year: "numeric", month: "2-digit", day: "2-digit",
        hour: "2-digit", minute: "2-digit"
    }).formatToParts(new Date(ms)).map(p => [p.type, p.value]));
    return `${parts.year}-${parts.month}-${parts.day}T${parts.hour}:${parts.minute}`;
}

function offsetLabel(minutes) {
    const sign = minutes >= 0 ? "+" : "-";
    const m = Math.abs(minutes);
    return `UTC${sign}${pad(Math.floor(m / 60))}:${pad(m % 60)}`;
}

export function environment() {
    const zone = Intl.DateTimeFormat().resolvedOptions().timeZone || "UTC";
    const next = new Date();
    next.setMinutes(0, 0, 0);
    next.setHours(next.getHours() + 1);
    const local = `${next.getFullYear()}-${pad(next.getMonth() + 1)}-${pad(next.getDate())}T${pad(next.getHours())}:00`;
    return { supported: false, zone, local };
}

export function resolveWallTime(local, zone) {
    const m = /^(\d{4})-(\d{2})-(\d{2})T(\d{2}):(\d{2})$/.exec(String(local ?? ""));
    if (!m) throw new Error("Enter a date and time.");
    const asUtc = Date.UTC(+m[1], +m[2] - 1, +m[3], +m[4], +m[5]);
    const wanted = `${m[1]}-${m[2]}-${m[3]}T${m[4]}:${m[5]}`;
    const offsets = new Set();
    for (const probe of [asUtc - 86_400_000, asUtc, asUtc + 86_400_000]) {
        const shown = wallParts(probe, zone);
        const [d, t] = shown.split("T");
        const [y, mo, da] = d.split("-").map(Number);
        const [h, mi] = t.split(":").map(Number);
        offsets.add((Date.UTC(y, mo - 1, da, h, mi) - probe) / 60_000);
    }
    const choices = [];
    for (const offset of [...offsets].sort((a, b) => b - a)) {
        const utc = asUtc - offset * 60_000;
        if (wallParts(utc, zone) !== wanted || choices.some(c => c.ms === utc)) continue;
        choices.push({ ms: utc, utc: new Date(utc).toISOString(), label: `${wanted.replace("T", " ")} (${offsetLabel(offset)})` });
    }
    return choices.map(({ utc, label }) => ({ utc, label }));
}
