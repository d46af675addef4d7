/*
 * Persists and drives a task's subagent session. It writes the serialized session state to a
 * workspace checkpoint and to node metadata, verifies the files agents produced, and requests
 * bounded text from workers. Each agent's result is stored as a hashed markdown file, and agents
 * are scheduled as they become ready. Saves run one at a time through saveGate, with
 * EnsureSessionActive checks between awaits so a session that has ended stops part-way. Agent
 * fields are changed under a lock on state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services;
public partial class MindMapStateService : IMindMapService
{
  private sealed partial class TaskSubagentSession
  {
    private async Task SaveTaskSubagentsAsync(CancellationToken cancellation)
    {
        // Only one checkpoint save runs at a time, and the gate is released in finally even when a
        // step throws.
        await saveGate.WaitAsync(cancellation);
        try
        {
            EnsureSessionActive(cancellation);
            await RequireTaskFilesWorkspaceAsync(root, cancellation, workspace);
            string data;
            lock (state)
            {
                // The revision is bumped under the same lock as serialization, so the written JSON
                // always carries the new revision.
                state.Revision++;
                data = JsonSerializer.Serialize(state, ProductionSpacePolicy.Json);
            }
            TaskSubagents.Read(data, root, taskNode.Id);
            // Trailing separators are trimmed so no separator is doubled: "C:/w/" becomes
            // "C:/w/.vellelin/tasks/" plus root in N format.
            string dir = workspace.TrimEnd('/', '\\') + $"/.vellelin/tasks/{root:N}";
            if (!await _bridgeService.CreateDirectoryAsync(dir, cancellation))
                throw new IOException("Could not save subagent state.");
            EnsureSessionActive(cancellation);
            string path = dir + $"/subagents-{taskNode.Id:N}.json";
            // The file is read back and compared with the exact text, and a failed write or any
            // difference raises IOException.
            if (!await _bridgeService.WriteFileAsync(path, data, cancellation) || await _bridgeService.ReadFileAsync(path, cancellation) != data)
                throw new IOException("Subagent checkpoint could not be verified.");
            EnsureSessionActive(cancellation);
            // The metadata copy goes onto a node clone without undo; a failed owner mutation or a
            // missing node is treated as cancellation.
            if (!TryExecuteBoardOwnerMutation(board, () =>
            {
                NodeModel node = GetNodeClone(taskNode.Id) ?? throw new OperationCanceledException(cancellation);
                node.Metadata["TaskSubagentsV1"] = data;
                ReplaceNodeSnapshotWithoutUndo(node, false, true, true);
            })) throw new OperationCanceledException(cancellation);
        }
        finally { saveGate.Release(); }
    }
    /// <summary>
    /// Agents with an empty File are skipped, and each checked file is keyed by the agent id in N
    /// format.
    /// </summary>
    private async Task VerifyAgentFilesAsync(CancellationToken cancellation)
    { foreach (TaskSubagent a in state.Agents.Where(a => a.File.Length > 0)) await VerifyTaskFileAsync(new TaskProducedFile(a.Id.ToString("N"), root, taskNode.Id, Guid.Empty, "document", a.Title, a.File, a.Hash, a.Bytes, 0, 0), workspace, cancellation); }
    internal async Task<string> RequestUsableTextAsync(Guid workerId, string role, string title, string request, string nonce, bool allowSplit, TaskSubagent activity = null)
    {
        // A result is usable only if it is non-empty, at most 12000 characters long and not a
        // failure output, with at most two tries.
        for (int attempt = 1; attempt <= 2; attempt++)
        {
            string result = await WithTaskWorkSlotAsync(root, async () => await RequestTaskTextAsync(workerId, role, root, taskNode.Id, taskNode.ContentType, title, request, nonce, allowSplit, true, Guid.Empty, activity), token);
            if (result.Length != 0 && result.Length <= 12000 && !IsBusinessAutomationAgentFailureOutput(result)) return result;
            if (attempt == 1) await LogToConsole($"[TaskSubagents] Unusable text from {workerId:D}; trying one more bounded text request.");
        }
        throw new InvalidOperationException("No usable subagent result after two responses.");
    }
    internal async Task SaveAgentResultAsync(TaskSubagent a, string text)
    {
        byte[] data = global::System.Text.Encoding.UTF8.GetBytes(text);
        // Adding the first 12 hash characters to the name means different text for the same agent
        // lands in a new file.
        string hash = CanvasImageBatchPolicy.Hash(data), relative = TaskProducedFiles.RootFolder(root) + $"/subagents/{state.SessionId:N}/{a.Id:N}-{hash.Substring(0, 12)}.md";
        RecordTaskWorkTrace(a.Id, "result", TaskWorkText("담당 결과 확인", "Checking specialist result"), MediaGenerationStatusCompleted, "", "provider", "event", true, "", "");
        RecordTaskWorkTrace(a.Id, "save", TaskWorkText("담당 결과 저장", "Saving specialist result"), "running", "", "result", "event", true, "", "");
        await WriteNewTaskBytesAsync(root, workspace, relative, data, token);
        EnsureSessionActive(token);
        RecordTaskWorkTrace(a.Id, "save", TaskWorkText("담당 결과 저장", "Saving specialist result"), MediaGenerationStatusCompleted, "", "result", "event", true, "", "");
        List<ProductionWorkTraceNode> trace = CaptureTaskWorkerTrace(a.Id, MediaGenerationStatusCompleted).ToList();
        // All result fields are set under one lock, so serialization under that lock sees either
        // none of them or all of them.
        lock (state) { a.Result = text; a.File = relative; a.Hash = hash; a.Bytes = data.Length; a.Status = MediaGenerationStatusCompleted; a.Error = ""; a.WorkTrace = trace; }
        await SaveSessionStateAsync(token);
    }
    internal async Task RunAgentsAsReadyAsync(IReadOnlyList<TaskSubagent> agents)
    {
        // Agents with an empty Id are dropped and are never run or marked blocked; a repeated Key
        // makes Add throw.
        List<TaskSubagent> pending = agents.Where(a => a.Id != Guid.Empty).ToList(); Dictionary<string, Task> active = new Dictionary<string, Task>();
        try
        {
            while (pending.Count > 0 || active.Count > 0)
            {
                EnsureSessionActive(token);
                foreach (TaskSubagent a in pending.Where(IsReadyToStart).ToArray()) { pending.Remove(a); active.Add(a.Key, RunActivityAsync(a)); }
                // When nothing is running and nothing is ready, the loop ends and whatever is
                // still pending becomes blocked.
                if (active.Count == 0) break;
                await Task.WhenAny(active.Values);
                // Completed tasks are awaited so that a faulted agent rethrows here, leaving the
                // loop for finally.
                foreach (string key in active.Where(p => p.Value.IsCompleted).Select(p => p.Key).ToArray()) { Task t = active[key]; active.Remove(key); await t; }
            }
            foreach (TaskSubagent a in pending) a.Status = "blocked";
        }
        finally
        {
            // Cancelling owned lets the still-active agents stop before they are awaited, with
            // their errors swallowed.
            if (runCancellation.IsCancellationRequested) owned.Cancel();
            try { await Task.WhenAll(active.Values); } catch { }
        }
    }
}
}
