/*
 * Holds the saved state of one step's team of text-only subagents and the rules that create and
 * reload it. Directions builds the prompt that offers or withholds the team-plan option and embeds
 * a nonce. ParsePlan later checks that same nonce when it turns a model reply into two to four
 * agents whose dependencies point only backward. Read reloads the JSON state and accepts it only
 * if it belongs to the requested root and step and if its phase, agents, hierarchy, saved file
 * names, digests and dependency graph all agree. Any mismatch makes Read throw rather than return
 * partial state.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZalvoTo.Shared.Services;

/// <summary>One bounded, versioned text worker in an exact isolated index range.</summary>
public sealed class TaskSubagent
{
    /// <summary>UTF-8 byte length of the saved result.</summary>
    public int Bytes { get; set; }
    /// <summary>Unique stable identity; never a partial content hash.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Plan keys are the caller's prefix plus a validated local key, so Read allows up to 34
    /// characters instead of 16.
    /// </summary>
    public string Key { get; set; } = "";
    /// <summary>
    /// Empty for a top-level agent; otherwise it names another agent in the same state, which must
    /// itself have no parent.
    /// </summary>
    public string Parent { get; set; } = "";
    public string Title { get; set; } = "";
    public string Role { get; set; } = "";
    public string Instruction { get; set; } = "";
    /// <summary>
    /// Keys of agents in this state that this one waits on; at most four, all sharing this agent's
    /// Parent.
    /// </summary>
    public List<string> After { get; set; } = [];
    /// <summary>
    /// Read accepts only queued, failed, running, blocked, delegating, completed or uncertain.
    /// </summary>
    public string Status { get; set; } = "queued";
    public string Result { get; set; } = "";
    public string Error { get; set; } = "";
    /// <summary>Saved output under the task's produced-files root.</summary>
    public string File { get; set; } = "";
    /// <summary>
    /// Digest from CanvasImageBatchPolicy.Hash over the UTF-8 Result; its first 12 characters also
    /// appear in File.
    /// </summary>
    public string Hash { get; set; } = "";
    public List<TaskOutputVersion> Versions { get; set; } = [];
    /// <summary>
    /// Each node must pass ValidTaskWorkTraceNode, but the raw size of these traces is left out of
    /// Read's size limit.
    /// </summary>
    public List<ProductionWorkTraceNode> WorkTrace { get; set; } = [];
}

/// <summary>Exactly one persisted team per step.  The host is always the only executor.</summary>
public sealed class TaskSubagentState
{
    /// <summary>
    /// Read accepts only version 1.
    /// </summary>
    public int Version { get; set; } = 1;
    /// <summary>
    /// Read rejects state whose RootId or StepId differs from the ones it was asked for.
    /// </summary>
    public Guid RootId { get; set; }
    public Guid StepId { get; set; }
    /// <summary>Digest of the exact resolved prompt delegated to workers.</summary>
    public string InputHash { get; set; } = "";
    /// <summary>Random, non-content identity retained through restarts and never sent to a worker.</summary>
    public Guid SessionId { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Read accepts 0 through int.MaxValue minus one.
    /// </summary>
    public int Revision { get; set; }
    public bool LockTopology { get; set; }
    public string Reason { get; set; } = "";
    /// <summary>planning | delegating | combining | completed | failed | interrupted.</summary>
    public string Phase { get; set; } = "planning";
    /// <summary>
    /// Combined team output; at most MaxOutput characters, and required to be non-empty once Phase
    /// is completed.
    /// </summary>
    public string Result { get; set; } = "";
    /// <summary>
    /// At most MaxAgents entries, with unique Keys and unique Ids.
    /// </summary>
    public List<TaskSubagent> Agents { get; set; } = [];
}

/// <summary>Strict host-owned collaboration contract.  A model cannot grant tools, files, money or credentials.</summary>
public static class TaskSubagents
{
    public const string StateKey = "TaskSubagentsV1";
    public const int MaxAgents = 8;
    public const int MaxTeams = 2;
    /// <summary>
    /// Character limit that Read applies to both the team Result and each agent's Result.
    /// </summary>
    public const int MaxOutput = 12_000;

    /// <summary>Only creation, analysis and research steps may delegate.</summary>
    public static bool Eligible(string kind)
        => kind is "create" or "analyze" or "research";

    /// <summary>Route identity of one subagent within a step.</summary>
    public static string SceneId(Guid step, string key) => $"agent-{step:N}-{key}";
    /// <summary>
    /// The N format writes the Guid as 32 hex digits without hyphens, so SceneId(step, "brief")
    /// gives "agent-" plus 32 hex digits plus "-brief".
    /// </summary>
    public static string JoinId(Guid step) => $"join-{step:N}";

    /// <summary>The request may deliver one normal result or a strict team plan.  Nothing here grants execution power.</summary>
    public static string Directions(string nonce, bool mayExpand) => mayExpand
        ? "VELLELIN DELEGATION OPTION — bounded read-only work only.\n" +
          "Deliver the full requested result normally when one worker is enough. Do NOT split trivial work or add filler.\n" +
          "When this specific step benefits from distinct specialist outputs, you may instead return ONLY this exact JSON object:\n" +
          "{\"vellelin_subagents\":1,\"nonce\":\"" + nonce + "\",\"reason\":\"Brief visible reason for the split, not private reasoning\",\"agents\":[\n" +
          "  {\"key\":\"brief\",\"title\":\"Clear deliverable name\",\"role\":\"Specialist role\",\"instruction\":\"A bounded text task using supplied references\",\"after\":[]},\n" +
          "  {\"key\":\"review\",\"title\":\"Another distinct result\",\"role\":\"Reviewer\",\"instruction\":\"Review the actual brief\",\"after\":[\"brief\"]}]}\n" +
          "Use 2–4 agents. Independent agents use after:[] and execute in parallel. Dependent agents name earlier keys.\n" +
          "Only supplied-context text analysis, design, code review as text, or document writing is allowed here.\n" +
          "No commands, file modification, network, image/video generation, deployment, credentials, purchases, new goals, tools or additional permissions.\n" +
          "The host saves their real results and combines them. Keep titles/roles in the user's language. Do not invent progress, tools, verification, thoughts or outputs."
        : "Return the complete requested text result. Do not delegate or output a subagent plan. External actions, tool execution, commands and file edits are not available.";

    /// <summary>Accepts either one final result or one strict plan.  Plans never receive tools or host authority.</summary>
    public static (string Reason, List<TaskSubagent> Agents)? ParsePlan(string text, string nonce, string prefix = "")
    {
        // Oversized text is rejected before parsing, and text that does not start with an object
        // is treated as a normal result by returning null.
        if (text.Length > 24_000 || !text.TrimStart().StartsWith('{')) return null;
        using var document = TryJson(text);
        // Plain JSON without the marker also counts as a normal result, not as an error.
        if (document == null || document.RootElement.ValueKind != JsonValueKind.Object ||
            !document.RootElement.TryGetProperty("vellelin_subagents", out var marker)) return null;
        var root = document.RootElement;
        // Once the marker is present, a wrong version or nonce throws instead of returning null,
        // so a marked reply is never passed through as an ordinary result.
        if (marker.TryGetInt32(out var version) && version == 1 && root.GetProperty("nonce").GetString() == nonce)
        {
            // Any top-level name beyond the four allowed ones rejects the whole plan.
            if (root.EnumerateObject().Any(p => p.Name is
                not ("vellelin_subagents" or "nonce" or "reason" or "agents")))
                throw new InvalidOperationException("Unexpected subagent plan fields.");
            var reason = Text(root, "reason", 400);
            var array = root.GetProperty("agents");
            if (array.ValueKind != JsonValueKind.Array || array.GetArrayLength() is < 2 or > 4)
                throw new InvalidOperationException("Use two to four distinct subagents.");
            var known = new HashSet<string>(StringComparer.Ordinal);
            var agents = new List<TaskSubagent>();
            foreach (var item in array.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object ||
                    item.EnumerateObject().Any(p => p.Name is not ("key" or "title" or "role" or "instruction" or "after")))
                    throw new InvalidOperationException("A subagent requested unsupported fields.");
                var key = Text(item, "key", 16);
                // The key must start with a lowercase letter and may be followed by up to 15
                // lowercase letters, digits or hyphens; it must not repeat an earlier key.
                if (!Regex.IsMatch(key, "^[a-z][a-z0-9-]{0,15}$") || known.Contains(key)) throw new InvalidOperationException("Invalid/duplicate subagent key.");
                var deps = item.GetProperty("after");
                if (deps.ValueKind != JsonValueKind.Array || deps.GetArrayLength() > 4) throw new InvalidOperationException("Invalid subagent dependencies.");
                // A null entry becomes an empty string, which is never in known, so it fails the
                // check below.
                var localDeps = deps.EnumerateArray().Select(p => p.GetString() ?? "").ToArray();
                // known holds only earlier keys, so every dependency points backward and no cycle
                // or self-reference can form; repeated entries are rejected too.
                if (localDeps.Any(p => !known.Contains(p)) || localDeps.Distinct().Count() != localDeps.Length)
                    throw new InvalidOperationException("Subagent dependencies must point to earlier work, never cycles.");
                // The prefix is applied only after validation against unprefixed keys: with prefix
                // "t2-", key "review" after ["brief"] is stored as "t2-review" after ["t2-brief"].
                agents.Add(new()
                {
                    Key = prefix + key, Title = Text(item, "title", 100), Role = Text(item, "role", 100),
                    Instruction = Text(item, "instruction", 2200), After = localDeps.Select(p => prefix + p).ToList()
                });
                // The key is added only after its own dependencies are checked, so an agent cannot
                // list itself.
                known.Add(key);
            }
            return (reason, agents);
        }
        throw new InvalidOperationException("The subagent response did not match its request.");
    }

    static string Text(JsonElement root, string key, int limit)
    {
        // A missing property or a non-string value throws from GetProperty or GetString; a JSON
        // null becomes "" and then fails the length check.
        var text = root.GetProperty(key).GetString()?.Trim() ?? "";
        if (text.Length is < 1 || text.Length > limit) throw new InvalidOperationException("Subagent text is missing or too large.");
        return text;
    }

    static JsonDocument? TryJson(string raw)
    {
        // Only JsonException is caught, so ParsePlan treats syntactically broken text as a normal
        // result.
        try { return JsonDocument.Parse(raw); }
        catch (JsonException) { return null; }
    }

    /// <summary>Fail closed on stale identity or hierarchy mismatch.</summary>
    public static TaskSubagentState? Read(string json, Guid root, Guid step)
    {
        // Blank input means no saved state and is not an error.
        if (string.IsNullOrWhiteSpace(json)) return null;
        using var document = JsonDocument.Parse(json);
        // Sums the raw length of every workTrace value under agents, matching names
        // case-insensitively: a 250,000-character state that holds 60,000 characters of traces
        // counts as 190,000 and passes.
        long previewBytes = 0;
        foreach (var top in document.RootElement.EnumerateObject())
            if (top.Name.Equals("agents", StringComparison.OrdinalIgnoreCase) && top.Value.ValueKind == JsonValueKind.Array)
                foreach (var item in top.Value.EnumerateArray().Where(p => p.ValueKind == JsonValueKind.Object))
                    foreach (var property in item.EnumerateObject())
                        if (property.Name.Equals("workTrace", StringComparison.OrdinalIgnoreCase))
                            previewBytes += property.Value.GetRawText().Length;
        // Work traces do not count toward the state size limit.
        if (json.Length - previewBytes > 200_000) throw new InvalidOperationException("Subagent state is too large.");
        // Deserialized with ProductionSpacePolicy.Json; a literal null document throws.
        var s = JsonSerializer.Deserialize<TaskSubagentState>(json, ProductionSpacePolicy.Json) ??
                throw new InvalidOperationException("Subagent state is unreadable.");
        // Rejects int.MaxValue as a Revision, leaving room for one more increment.
        if (s.Version != 1 || s.RootId != root || s.StepId != step || s.SessionId == Guid.Empty ||
            s.Revision is < 0 or int.MaxValue || s.Agents == null || s.Agents.Count > MaxAgents ||
            s.Agents.Any(a => a == null) || s.Agents.Select(a => a.Key).Distinct().Count() != s.Agents.Count ||
            s.Agents.Select(a => a.Id).Distinct().Count() != s.Agents.Count || s.Result.Length > MaxOutput)
            throw new InvalidOperationException("Subagent state has an unsupported format.");
        // InputHash must be exactly 64 lowercase hex characters.
        if (s.Phase is not ("planning" or "delegating" or "combining" or "completed" or "failed" or "interrupted") ||
            s.Reason.Length > 400 || !Regex.IsMatch(s.InputHash, "^[a-f0-9]{64}$"))
            throw new InvalidOperationException("Invalid subagent phase or input ownership.");
        // All dependencies and parents must name keys present in this same state, and traces must
        // exist.
        foreach (var a in s.Agents)
            if (!Regex.IsMatch(a.Key, "^[a-z][a-z0-9-]{0,33}$") || a.Id == Guid.Empty ||
                a.Title.Length > 100 || a.Role.Length > 100 || a.Instruction.Length > 2200 ||
                a.Result.Length > MaxOutput || a.Error.Length > 500 || a.After.Count > 4 ||
                a.After.Any(p => !s.Agents.Any(t => t.Key == p)) || a.WorkTrace == null ||
                a.WorkTrace.Any(t => !MindMapStateService.ValidTaskWorkTraceNode(t)) ||
                a.Parent.Length > 0 && !s.Agents.Any(p => p.Key == a.Parent)) throw new InvalidOperationException("Invalid saved subagent.");
        // Runs only after every referenced key has been shown to exist and keys have been shown
        // unique, so the Single lookups below always find exactly one agent.
        foreach (var a in s.Agents)
        {
            TaskAgentRevision.ValidateVersions(s, a);
            // Allows only one level of nesting, and dependencies may not cross between different
            // parents.
            if (a.Status is not ("queued" or "failed" or "running" or "blocked" or "delegating" or "completed" or "uncertain") ||
                (a.Parent.Length > 0 && s.Agents.Single(p => p.Key == a.Parent).Parent.Length > 0) ||
                a.After.Any(k => s.Agents.Single(p => p.Key == k).Parent != a.Parent))
                throw new InvalidOperationException("Invalid subagent hierarchy.");
            // The expected path is rebuilt from the root folder, the session id, the agent id and
            // the first 12 digest characters; an edited Result changes the digest and fails this
            // check, as does a wrong Hash or byte count.
            if (a.File.Length > 0)
            {
                var bytes = Encoding.UTF8.GetBytes(a.Result);
                var sha = CanvasImageBatchPolicy.Hash(bytes);
                if (a.File != $"{TaskProducedFiles.RootFolder(root)}/subagents/{s.SessionId:N}/{a.Id:N}-{sha[..12]}.md" ||
                    a.Hash != sha || a.Bytes != bytes.Length) throw new InvalidOperationException("Saved subagent output does not match its identity.");
            }
            // A completed agent needs both a saved file and non-empty text.
            if (a.Status == "completed" && (a.File.Length == 0 || a.Result.Length == 0))
                throw new InvalidOperationException("A completed subagent has no verified output.");
        }
        // A completed team needs a combined result and every agent completed.
        if (s.Phase == "completed" && (s.Result.Length == 0 || s.Agents.Any(a => a.Status != "completed")))
            throw new InvalidOperationException("Team completion is not supported by its results.");
        // The returned order is not kept; Read returns the state only after this call finishes on
        // the key-to-dependencies map.
        CanvasTaskDependencies.Order(s.Agents.ToDictionary(a => a.Key, a => a.After.ToHashSet()));
        return s;
    }
}
