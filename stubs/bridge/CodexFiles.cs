// Stand-in for the files a Codex agent writes in its run's working folder (Codex runs beside the
// bridge, another product that cannot be had here). Only a run whose sandbox allows writes and whose
// working folder lies inside the workspace and is the one its prompt names ("Working folder: ..." or "Workspace: ...")
// writes, and only a text answer is written (a run with an output schema answers data, not a file).
// A "Working folder" run whose prompt asks for a site ("index.html") gets a plain index.html in that folder: the answer's headings, paragraphs and lists as the page,
// the image files the prompt lists under "assets/" shown on it. An execute or revise run whose prompt asks to write a
// file by name ("write a README.md") gets the answer as that file. Other runs write nothing.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Bridge;

public static class CodexFiles
{
    private static readonly string[] Writable = ["workspace_write", "workspace-write", "full_access", "danger-full-access"];

    /// <summary>Writes what the run asks for; returns the changed files as the run reports them.</summary>
    public static List<object> Write(Workspace workspace, JsonElement body, string prompt, string answer, bool structured)
    {
        var changed = new List<object>();
        var sandbox = Str(body, "sandbox") ?? Str(body, "sandboxMode") ?? "";
        var folder = Str(body, "workingDir") ?? Str(body, "workingDirectory");
        var named = Regex.Match(prompt, "^(Working folder|Workspace): (.+)$", RegexOptions.Multiline);
        var site = named.Groups[1].Value == "Working folder" && prompt.Contains("index.html", StringComparison.Ordinal);
        var asked = Regex.IsMatch(prompt, @"^Action: (?:execute|revise)\s*$", RegexOptions.Multiline)
            ? Regex.Match(prompt, @"\b(?:write|create) (?:a |an |the )?([\w-]+\.[A-Za-z]+)\b", RegexOptions.IgnoreCase) : Match.Empty;
        if (structured || !Writable.Contains(sandbox) || string.IsNullOrWhiteSpace(folder) || string.IsNullOrWhiteSpace(answer)
            || !site && !asked.Success) return changed;
        string full;
        try { full = workspace.Resolve(folder); }
        catch (UnauthorizedAccessException) { return changed; }
        if (!named.Success || Path.TrimEndingDirectorySeparator(named.Groups[2].Value.Trim()) != Path.TrimEndingDirectorySeparator(folder.Trim())) return changed;
        Directory.CreateDirectory(full);
        var path = Path.Combine(full, site ? "index.html" : asked.Groups[1].Value);
        var existed = File.Exists(path);
        File.WriteAllText(path, site ? Page(answer, prompt) : answer.Trim() + "\n", new UTF8Encoding(false));
        changed.Add(new { path, changeType = existed ? "update" : "add" });
        return changed;
    }

    private static string Page(string answer, string prompt)
    {
        var lines = answer.Replace("\r", "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        var title = lines.Select(l => l.TrimStart('#').Trim()).FirstOrDefault(l => l.Length > 0) ?? "Site";
        var html = new StringBuilder();
        html.Append("<!doctype html>\n<html lang=\"en\">\n<head>\n<meta charset=\"utf-8\">\n")
            .Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n")
            .Append("<title>").Append(Enc(title)).Append("</title>\n")
            .Append("<style>body{font-family:system-ui,sans-serif;margin:0 auto;max-width:60rem;padding:1.5rem;line-height:1.5}")
            .Append("img{max-width:100%;height:auto;border-radius:8px}.gallery{display:grid;grid-template-columns:repeat(auto-fit,minmax(12rem,1fr));gap:1rem}</style>\n")
            .Append("</head>\n<body>\n<main>\n");
        var inList = false;
        foreach (var line in lines)
        {
            var item = line.StartsWith("- ", StringComparison.Ordinal) || line.StartsWith("* ", StringComparison.Ordinal);
            if (item != inList) { html.Append(item ? "<ul>\n" : "</ul>\n"); inList = item; }
            if (item) html.Append("<li>").Append(Enc(line[2..].Trim())).Append("</li>\n");
            else if (line.StartsWith('#'))
            {
                var level = Math.Clamp(line.TakeWhile(c => c == '#').Count(), 1, 3);
                html.Append($"<h{level}>").Append(Enc(line.TrimStart('#').Trim())).Append($"</h{level}>\n");
            }
            else html.Append("<p>").Append(Enc(line)).Append("</p>\n");
        }
        if (inList) html.Append("</ul>\n");
        var images = Regex.Matches(prompt, "\"path\"\\s*:\\s*\"(assets/[A-Za-z0-9._-]+)\"").Select(m => m.Groups[1].Value).Distinct().ToList();
        if (images.Count > 0)
        {
            html.Append("<section class=\"gallery\">\n");
            foreach (var image in images) html.Append("<img src=\"").Append(Enc(image)).Append("\" alt=\"").Append(Enc(title)).Append("\">\n");
            html.Append("</section>\n");
        }
        return html.Append("</main>\n</body>\n</html>\n").ToString();
    }

    private static string Enc(string text) => WebUtility.HtmlEncode(text);

    private static string? Str(JsonElement element, string name) =>
        element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
