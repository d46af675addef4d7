/*
 * Two agent tools share one JSON memory file, by default notes/node-memory.json resolved through
 * the workspace backend. Upsert loads the file, overwrites the single mission or current intent or
 * adds a value to one of eight lists, then saves it back; Recall reads the same file and returns a
 * filtered, limited slice of one list or of all lists merged. Both report through ToolEnvelopeJson
 * and turn any exception raised while reading arguments or files into a failure envelope instead
 * of throwing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.System;

internal sealed class NodeMemoryUpsertTool : IAgentTool
{
    private readonly IWorkspaceToolBackend _backend;

    public NodeMemoryUpsertTool(IWorkspaceToolBackend backend)
    {
        _backend = backend;
    }

    public string Name => "NodeMemory.Upsert";
    public string Description => "Upsert a memory item for the current agent node. Args: kind (string, required: mission|current_intent|fact|open_loop|blocker|touched_file|artifact_ref|failure_pattern|decision|working_memory), value (string, required), path (string, optional, default: notes/node-memory.json), maxItems (int, optional, default: 24).";
    public bool RequiresApproval => false;

    public async Task<string> ExecuteAsync(Dictionary<string, object> arguments, CancellationToken cancellationToken = default)
    {
        try
        {
            // Kind is trimmed and lower-cased, so " Fact " and "FACT" both select the fact list.
            var kind = AdvancedToolJsonArgs.RequireString(arguments, "kind").Trim().ToLowerInvariant();
            // Value is passed through NormalizeMemoryValue with a limit of 320 before it is stored
            // or echoed back.
            var value = AdvancedWorkspaceToolHelpers.NormalizeMemoryValue(AdvancedToolJsonArgs.RequireString(arguments, "value"), 320);
            var path = AdvancedToolJsonArgs.GetString(arguments, "path") ?? "notes/node-memory.json";
            // The cap is clamped to 1..64, so maxItems 0 becomes 1 and 100 becomes 64; it is
            // passed to the update of whichever list kind selects.
            var maxItems = Math.Clamp(AdvancedToolJsonArgs.GetInt(arguments, "maxItems", 24), 1, 64);

            var resolvedPath = _backend.ResolveFilePath(path);
            var memory = await AdvancedWorkspaceToolHelpers.LoadMemoryAsync(_backend, resolvedPath, cancellationToken);

            // Mission and current intent hold one value each and are overwritten; every other
            // accepted kind adds to its own list. intent and focus are aliases for current_intent.
            switch (kind)
            {
                case "mission":
                    memory.Mission = value;
                    break;
                case "current_intent":
                case "intent":
                case "focus":
                    memory.CurrentIntent = value;
                    break;
                case "fact":
                    AdvancedWorkspaceToolHelpers.UpsertMemoryValue(memory.Facts, value, maxItems);
                    break;
                case "open_loop":
                    AdvancedWorkspaceToolHelpers.UpsertMemoryValue(memory.OpenLoops, value, maxItems);
                    break;
                case "blocker":
                    AdvancedWorkspaceToolHelpers.UpsertMemoryValue(memory.Blockers, value, maxItems);
                    break;
                case "touched_file":
                    // Backslashes become forward slashes so a Windows-style path and its slash
                    // form are stored as the same text.
                    AdvancedWorkspaceToolHelpers.UpsertMemoryValue(memory.TouchedFiles, value.Replace('\\', '/'), maxItems);
                    break;
                case "artifact_ref":
                    AdvancedWorkspaceToolHelpers.UpsertMemoryValue(memory.ArtifactRefs, value, maxItems);
                    break;
                case "failure_pattern":
                    AdvancedWorkspaceToolHelpers.UpsertMemoryValue(memory.FailurePatterns, value, maxItems);
                    break;
                case "decision":
                    AdvancedWorkspaceToolHelpers.UpsertMemoryValue(memory.Decisions, value, maxItems);
                    break;
                case "working_memory":
                    AdvancedWorkspaceToolHelpers.UpsertMemoryValue(memory.WorkingMemory, value, maxItems);
                    break;
                // An unknown kind returns before SaveMemoryAsync, so the memory file is left
                // untouched.
                default:
                    return ToolEnvelopeJson.Failure(
                        "메모리 갱신 실패 · 지원하지 않는 kind입니다: " + kind,
                        nextSuggestedStep: "mission, current_intent, fact, open_loop, blocker, touched_file, artifact_ref, failure_pattern, decision, working_memory 중 하나를 사용하세요.");
            }

            await AdvancedWorkspaceToolHelpers.SaveMemoryAsync(_backend, resolvedPath, memory, cancellationToken);

            // The reported counts cover five of the eight lists; decisions, failure patterns and
            // working memory are not included here.
            return ToolEnvelopeJson.Success(
                "노드 메모리 갱신 완료 · " + kind,
                new
                {
                    kind,
                    value,
                    path = _backend.ToDisplayPath(resolvedPath),
                    counts = new
                    {
                        facts = memory.Facts.Count,
                        openLoops = memory.OpenLoops.Count,
                        blockers = memory.Blockers.Count,
                        touchedFiles = memory.TouchedFiles.Count,
                        artifactRefs = memory.ArtifactRefs.Count
                    }
                },
                changedPaths: new[] { _backend.ToDisplayPath(resolvedPath) },
                costUsd: 0.04);
        }
        catch (Exception ex)
        {
            // The exception message is passed through NormalizeMemoryValue with a 240 limit before
            // it goes into the failure summary.
            return ToolEnvelopeJson.Failure(
                "노드 메모리 갱신 실패 · " + AdvancedWorkspaceToolHelpers.NormalizeMemoryValue(ex.Message, 240),
                nextSuggestedStep: "kind와 value를 다시 확인하세요.");
        }
    }
}

internal sealed class NodeMemoryRecallTool : IAgentTool
{
    private readonly IWorkspaceToolBackend _backend;

    public NodeMemoryRecallTool(IWorkspaceToolBackend backend)
    {
        _backend = backend;
    }

    public string Name => "NodeMemory.Recall";
    public string Description => "Recall memory for the current agent node. Args: kind (string, optional: all|facts|open_loops|blockers|touched_files|artifact_refs|failure_patterns|decisions|working_memory), query (string, optional), limit (int, optional, default: 8), path (string, optional, default: notes/node-memory.json).";
    public bool RequiresApproval => false;

    public async Task<string> ExecuteAsync(Dictionary<string, object> arguments, CancellationToken cancellationToken = default)
    {
        try
        {
            // A missing kind means all; kind is trimmed and lower-cased as in Upsert, but the list
            // names accepted here are plural.
            var kind = (AdvancedToolJsonArgs.GetString(arguments, "kind") ?? "all").Trim().ToLowerInvariant();
            var query = AdvancedToolJsonArgs.GetString(arguments, "query");
            // Limit is clamped to 1..32: 0 becomes 1 and 50 becomes 32.
            var limit = Math.Clamp(AdvancedToolJsonArgs.GetInt(arguments, "limit", 8), 1, 32);
            var path = AdvancedToolJsonArgs.GetString(arguments, "path") ?? "notes/node-memory.json";
            var resolvedPath = _backend.ResolveFilePath(path);

            // Recall checks for the file first and reports a failure pointing to Upsert instead of
            // loading an absent file.
            if (!await _backend.FileExistsAsync(resolvedPath, cancellationToken))
            {
                return ToolEnvelopeJson.Failure(
                    "노드 메모리가 아직 없습니다.",
                    nextSuggestedStep: "먼저 NodeMemory.Upsert로 mission/fact/blocker를 기록하세요.");
            }

            var memory = await AdvancedWorkspaceToolHelpers.LoadMemoryAsync(_backend, resolvedPath, cancellationToken);

            // Any kind not named here, including all and singular forms such as fact, falls to the
            // merged view: working memory, open loops, blockers, decisions and facts as stored,
            // then touched files, artifact refs and failure patterns with file:, artifact: and
            // failure: prefixes.
            IEnumerable<string> source = kind switch
            {
                "facts" => memory.Facts,
                "open_loops" => memory.OpenLoops,
                "blockers" => memory.Blockers,
                "touched_files" => memory.TouchedFiles,
                "artifact_refs" => memory.ArtifactRefs,
                "failure_patterns" => memory.FailurePatterns,
                "decisions" => memory.Decisions,
                "working_memory" => memory.WorkingMemory,
                _ => memory.WorkingMemory
                    .Concat(memory.OpenLoops)
                    .Concat(memory.Blockers)
                    .Concat(memory.Decisions)
                    .Concat(memory.Facts)
                    .Concat(memory.TouchedFiles.Select(item => "file:" + item))
                    .Concat(memory.ArtifactRefs.Select(item => "artifact:" + item))
                    .Concat(memory.FailurePatterns.Select(item => "failure:" + item))
            };

            var results = source.ToList();
            // The query is a case-insensitive substring match run after prefixing, so the query
            // "file:" on the merged view returns every touched file.
            if (!string.IsNullOrWhiteSpace(query))
            {
                results = results
                    .Where(item => item.Contains(query, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }

            // Limit applies after filtering and keeps source order: with 40 matches and limit 8,
            // the first 8 in the order above are returned.
            var limited = results.Take(limit).ToList();
            var display = _backend.ToDisplayPath(resolvedPath);
            // Unlike Upsert, the success payload also carries mission, current intent and counts
            // for decisions and working memory.
            return ToolEnvelopeJson.Success(
                $"노드 메모리 조회 완료 · {limited.Count}건",
                new
                {
                    kind,
                    query,
                    path = display,
                    mission = memory.Mission,
                    currentIntent = memory.CurrentIntent,
                    results = limited,
                    counts = new
                    {
                        facts = memory.Facts.Count,
                        openLoops = memory.OpenLoops.Count,
                        blockers = memory.Blockers.Count,
                        touchedFiles = memory.TouchedFiles.Count,
                        artifactRefs = memory.ArtifactRefs.Count,
                        decisions = memory.Decisions.Count,
                        workingMemory = memory.WorkingMemory.Count
                    }
                },
                changedPaths: new[] { display },
                costUsd: 0.04);
        }
        catch (Exception ex)
        {
            return ToolEnvelopeJson.Failure(
                "노드 메모리 조회 실패 · " + AdvancedWorkspaceToolHelpers.NormalizeMemoryValue(ex.Message, 240),
                nextSuggestedStep: "kind/path 인자를 다시 확인하세요.");
        }
    }
}
