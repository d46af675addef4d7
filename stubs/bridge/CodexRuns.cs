// Stand-in for the bridge's Codex runs (the bridge is another product, and Codex with it, and
// neither can be had here). Started with --llm <OpenAI-compatible base URL> (for example the LLM
// stand-in at http://127.0.0.1:5199/v1), a text run is one chat completion there: the run's
// prompt as the user message, its output schema as the response format, the answer as the run's
// final response. A run that may write puts the files it asks for in its working folder from that
// answer (CodexFiles) and reports them; where the prompt asks for checks it runs the commands the
// prompt names (CodexChecks) and reports them; a folder the prompt names ("the src folder") is read
// as the agent reads it, its files shown to the model after the prompt; it asks no approvals. A run that
// asks to stream its draft (a Canvas revision's, a chat answer's) is streamed from the model, and its
// progress (GET /api/codex/progress/{id}) reports the answer text so far as that draft. Without --llm,
// runs answer that Codex is not available here.
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Bridge;

public static class CodexRuns
{
    public static void Map(WebApplication app, string? llmBaseUrl, string notAvailable, Workspace workspace)
    {
        if (string.IsNullOrWhiteSpace(llmBaseUrl))
        {
            app.MapPost("/api/codex/run", (JsonElement _) => new
            {
                success = false, providerKind = "Unavailable", status = "unavailable", error = "Codex runs are " + notAvailable
            });
            app.MapGet("/api/codex/progress/{id}", (string id) => new { progressId = id, status = "unavailable", events = Array.Empty<object>() });
            return;
        }

        // The answer text so far of each run that streams its draft, by the run's progress id.
        var drafts = new ConcurrentDictionary<string, Draft>();
        app.MapGet("/api/codex/progress/{id}", (string id) => drafts.TryGetValue(id, out var draft)
            ? draft.Report(id)
            : (object)new { progressId = id, status = "unavailable", events = Array.Empty<object>() });

        var http = new HttpClient { BaseAddress = new Uri(llmBaseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromMinutes(5) };
        app.MapPost("/api/codex/run", async (JsonElement body, CancellationToken ct) =>
        {
            var started = DateTimeOffset.UtcNow;
            var prompt = Str(body, "prompt") ?? "";
            var schema = Str(body, "outputSchemaJson");
            // A run that answers data (a report) sees its checks' records; a writing run checks what it wrote.
            var ran = string.IsNullOrWhiteSpace(schema) ? [] : await CodexChecks.RunNamedAsync(workspace, body, prompt, ct);
            var request = new Dictionary<string, object?>
            {
                ["model"] = Str(body, "model") ?? "stand-in",
                ["messages"] = new[] { new { role = "user", content = prompt + FolderReads(workspace, Str(body, "workingDir") ?? Str(body, "workingDirectory"), prompt) + CodexChecks.Transcript(ran) } }
            };
            if (!string.IsNullOrWhiteSpace(schema))
            {
                using var parsed = JsonDocument.Parse(schema);
                request["response_format"] = new { type = "json_schema", json_schema = new { name = "output", schema = parsed.RootElement.Clone() } };
            }

            string? answer = null, error = null;
            long? inputTokens = null, outputTokens = null;
            var draft = Str(body, "progressId") is { Length: > 0 } progressId && (Flag(body, "canvasDraftStreaming") || Flag(body, "chatAnswerStreaming"))
                ? drafts[progressId] = new Draft(started) : null;
            try
            {
                if (draft is not null)
                {
                    request["stream"] = true;
                    using var message = new HttpRequestMessage(HttpMethod.Post, "chat/completions") { Content = JsonContent.Create(request) };
                    using var streamed = await http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, ct);
                    if (!streamed.IsSuccessStatusCode) error = $"The model server refused the run ({(int)streamed.StatusCode}).";
                    else answer = await draft.ReadAsync(streamed, ct);
                }
                else
                {
                    using var response = await http.PostAsJsonAsync("chat/completions", request, ct);
                    var reply = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
                    if (!response.IsSuccessStatusCode)
                        error = $"The model server refused the run ({(int)response.StatusCode}).";
                    else if (reply.TryGetProperty("choices", out var choices) && choices.GetArrayLength() > 0)
                        answer = choices[0].GetProperty("message").GetProperty("content").GetString();
                    if (reply.TryGetProperty("usage", out var usage))
                    {
                        inputTokens = usage.TryGetProperty("prompt_tokens", out var p) ? p.GetInt64() : null;
                        outputTokens = usage.TryGetProperty("completion_tokens", out var c) ? c.GetInt64() : null;
                    }
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException or InvalidOperationException or KeyNotFoundException)
            {
                error = "The model server did not answer: " + ex.Message;
            }

            var success = error is null && !string.IsNullOrWhiteSpace(answer);
            draft?.Finish(success);
            var changedFiles = success ? CodexFiles.Write(workspace, body, prompt, answer!, !string.IsNullOrWhiteSpace(schema)) : [];
            if (success && string.IsNullOrWhiteSpace(schema)) ran = await CodexChecks.RunNamedAsync(workspace, body, prompt, ct);
            return new
            {
                success,
                providerKind = "TypeScriptSdk",
                status = success ? "completed" : "failed",
                threadId = Str(body, "threadId") is { Length: > 0 } thread ? thread : "thread-" + Guid.NewGuid().ToString("N"),
                turnId = "turn-" + Guid.NewGuid().ToString("N"),
                finalResponse = answer ?? "",
                error = success ? "" : error ?? "The model server gave no answer.",
                startedAtUtc = started.ToString("O"),
                completedAtUtc = DateTimeOffset.UtcNow.ToString("O"),
                inputTokens,
                outputTokens,
                sandboxMode = Str(body, "sandbox") ?? "",
                changedFiles,
                commandLogs = CodexChecks.Logs(ran)
            };
        });
    }

    /// <summary>
    /// The files (up to eight, each up to 8000 characters) of each folder the prompt names ("the src
    /// folder") that the working folder, else the workspace, holds, as the agent's file reads; empty when there are none.
    /// </summary>
    private static string FolderReads(Workspace workspace, string? workingDir, string prompt)
    {
        var reads = new StringBuilder();
        foreach (var name in Regex.Matches(prompt, @"\bthe ([\w./-]+) folder\b", RegexOptions.IgnoreCase).Select(m => m.Groups[1].Value).Distinct())
        {
            var folder = new[] { workingDir ?? "", "" }.Select(root =>
            {
                try { return workspace.Resolve(Path.Combine(root, name)); }
                catch (UnauthorizedAccessException) { return null; }
            }).FirstOrDefault(Directory.Exists);
            foreach (var file in folder is null ? [] : Directory.EnumerateFiles(folder).Order().Take(8))
            {
                var text = File.ReadAllText(file);
                reads.Append($"\nFile: {name}/{Path.GetFileName(file)}\n```\n{(text.Length > 8000 ? text[..8000] : text).TrimEnd()}\n```\n");
            }
        }

        return reads.Length == 0 ? "" : "\n\nFiles read in the workspace:\n" + reads;
    }

    private static string? Str(JsonElement element, string name) =>
        element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static bool Flag(JsonElement element, string name) =>
        element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>A streamed run's answer so far: its text, how often it grew and when its first text came.</summary>
    private sealed class Draft(DateTimeOffset started)
    {
        private readonly StringBuilder _text = new();
        private long _revision;
        private long? _firstOutputMs;
        private string _status = "running";

        /// <summary>Reads the model's streamed chunks ("data: {...}" lines) into the text; the whole answer at the end.</summary>
        public async Task<string> ReadAsync(HttpResponseMessage response, CancellationToken ct)
        {
            using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(ct));
            while (await reader.ReadLineAsync(ct) is { } line)
            {
                if (!line.StartsWith("data: ", StringComparison.Ordinal) || line == "data: [DONE]") continue;
                using var chunk = JsonDocument.Parse(line[6..]);
                if (!chunk.RootElement.TryGetProperty("choices", out var choices) || choices.GetArrayLength() == 0 ||
                    !choices[0].TryGetProperty("delta", out var delta) || Str(delta, "content") is not { Length: > 0 } piece) continue;
                lock (_text)
                {
                    _text.Append(piece);
                    _revision++;
                    _firstOutputMs ??= (long)(DateTimeOffset.UtcNow - started).TotalMilliseconds;
                }
            }

            lock (_text) return _text.ToString();
        }

        public void Finish(bool success)
        {
            lock (_text) _status = success ? "completed" : "failed";
        }

        public object Report(string id)
        {
            lock (_text)
                return new
                {
                    progressId = id, status = _status, events = Array.Empty<object>(), nextCursor = 0, hasMore = false,
                    canvasDraft = new { revision = _revision, firstOutputMs = _firstOutputMs, updates = (int)_revision, rejected = false, text = _text.ToString() }
                };
        }
    }
}
