/*
 * Keeps an in-memory trace of work nodes per step for the current canvas task run, fills it from
 * Codex progress events, and saves it into the step node's TaskWorkTraceV1 metadata. Each trace
 * state is keyed by step id and tagged with its run owner. Most entry points first check that the
 * ambient owner in _canvasTaskRunOwner is current and matches the state's RunId, so one run cannot
 * write another run's trace. The usual order is an implicit Begin inside Record, repeated Record
 * calls, Checkpoint to save, and Settle to close running nodes and drop the state. The public
 * methods at the end resolve which Business a workflow rebuild targets and reapply a layout style
 * to that Business's expansion.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Services.Layout;

namespace ZalvoTo.Shared.Services
{
    public partial class MindMapStateService : IMindMapService
    {
        /// <summary>
        /// Creates the in-memory trace the first time the current run touches a step. The nodes
        /// come from prior when it is given, otherwise from the step's persisted TaskWorkTraceV1
        /// metadata. A state left by a different run is replaced. A state already owned by this run
        /// is kept.
        /// </summary>
        private void BeginTaskWorkTrace(Guid stepId, IReadOnlyList<ProductionWorkTraceNode> prior = null)
        {
            var owner = _canvasTaskRunOwner.Value;
            if (owner is null || !IsTaskWorkTraceOwnerCurrent(owner))
            {
                return;
            }
            // Early exit that skips cloning the node and parsing metadata, both of which happen
            // outside the lock.
            lock (_taskWorkTraceGate)
            {
                if (_taskWorkTraces.TryGetValue(stepId, out var current) &&
                    current.Owner.RunId == owner.RunId)
                {
                    return;
                }
            }
            var step = GetNodeClone(stepId);
            var nodes = prior ?? ReadTaskWorkTrace(step?.Metadata
                .GetValueOrDefault("TaskWorkTraceV1"));
            // Checked again because another thread may have created the state while the node was
            // being read.
            lock (_taskWorkTraceGate)
            {
                if (_taskWorkTraces.TryGetValue(stepId, out var current) &&
                    current.Owner.RunId == owner.RunId)
                {
                    // A repeated call for the same run must not erase live nodes.
                    return;
                }
                var state = new TaskWorkTraceState(owner);
                foreach (var node in nodes.Where(ValidTaskWorkTraceNode))
                {
                    // A restored node still marked running cannot be known to be running in this
                    // run, so it is downgraded to unconfirmed.
                    state.Nodes[node.Id] = node.Status == "running"
                        ? node with { Status = "unconfirmed" } : node;
                }
                _taskWorkTraces[stepId] = state;
            }
        }

        /// <summary>
        /// Adds or updates one node in the current run's trace and returns true only when the
        /// stored node actually changed. Id and parent id are prefixed with the state's Scope. The
        /// title is cut to 100 characters and the detail to 2000. Title and detail must not be
        /// null, since their Length is read. With notify false, the caller is expected to notify
        /// once for a whole batch.
        /// </summary>
        private bool RecordTaskWorkTrace(Guid stepId, string id, string title, string status,
            string detail = "", string parentId = "", string kind = "event",
            bool notify = true, string startedAtUtc = "", string updatedAtUtc = "")
        {
            var owner = _canvasTaskRunOwner.Value;
            if (owner is null || stepId == Guid.Empty || !IsTaskWorkTraceOwnerCurrent(owner))
            {
                return false;
            }
            // Ensures a state exists; this returns at once when one already belongs to this run.
            BeginTaskWorkTrace(stepId);
            TaskWorkTraceState state;
            lock (_taskWorkTraceGate)
            {
                // Rechecked under the lock because Settle or Clear may have removed the state
                // since Begin.
                if (!_taskWorkTraces.TryGetValue(stepId, out state) ||
                    state.Owner.RunId != owner.RunId)
                {
                    return false;
                }
                var node = new ProductionWorkTraceNode(
                    state.Scope + id,
                    title[..Math.Min(title.Length, 100)],
                    status,
                    detail[..Math.Min(detail.Length, 2000)],
                    parentId.Length == 0 ? "" : state.Scope + parentId,
                    kind);
                var previous = state.Nodes.GetValueOrDefault(node.Id);
                if (!ValidTaskWorkTraceNode(node)) return false;
                var fallback = DateTime.UtcNow.ToString("O");
                // Converts any parsable time to UTC round-trip format, treating values without an
                // offset as UTC. Empty or unparsable input becomes the time of this call.
                string Time(string value) => DateTime.TryParse(value,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out var parsed) ? parsed.ToString("O") : fallback;
                // Compares content only: previous with blank timestamps against the new node,
                // which has not been given timestamps yet.
                var equivalent = previous is not null && previous with
                {
                    StartedAtUtc = "",
                    UpdatedAtUtc = ""
                } == node;
                // Example: repeating a call with the same title, status and detail and no
                // updatedAtUtc keeps the previous update and start times. The node then equals
                // previous, so the method returns false and Revision is not bumped.
                var updated = string.IsNullOrEmpty(updatedAtUtc) && equivalent
                    ? previous.UpdatedAtUtc
                    : Time(updatedAtUtc);
                // Ordinal comparison orders the round-trip UTC strings made by Time by time,
                // because they share one fixed-width format.
                if (previous is not null &&
                    string.CompareOrdinal(updated, previous.UpdatedAtUtc) < 0)
                {
                    // A non-monotonically restored clock repeats the last update
                    // time instead of claiming a backwards interval.
                    updated = previous.UpdatedAtUtc;
                }
                // The start time is set by the first recording that has one; later calls cannot
                // move it.
                node = node with
                {
                    StartedAtUtc = string.IsNullOrEmpty(previous?.StartedAtUtc)
                        ? Time(startedAtUtc) : previous.StartedAtUtc,
                    UpdatedAtUtc = updated
                };
                if (node == previous) return false;
                state.Nodes[node.Id] = node;
                // Revision drives the save check in CheckpointTaskWorkTrace. Clearing Snapshot
                // makes GetTaskWorkTrace rebuild its cached array.
                state.Revision++;
                state.Snapshot = null;
            }
            if (notify)
            {
                // Raised after the lock is released, so handlers do not run while the gate is
                // held.
                NotifyStateChanged(false, null, DirtyChangeKind.Content);
            }
            return true;
        }

        /// <summary>
        /// Returns the live nodes while the step's state belongs to a current run under rootId.
        /// Otherwise it returns the persisted metadata trace if the step belongs to that root, and
        /// an empty array if it does not.
        /// </summary>
        private IReadOnlyList<ProductionWorkTraceNode> GetTaskWorkTrace(Guid rootId,
            Guid stepId)
        {
            TaskWorkTraceState state;
            lock (_taskWorkTraceGate)
            {
                state = _taskWorkTraces.GetValueOrDefault(stepId);
            }
            if (state is not null && state.Owner.RootId == rootId &&
                IsTaskWorkTraceOwnerCurrent(state.Owner))
            {
                lock (_taskWorkTraceGate)
                {
                    var current = state;
                    // The array is built once and shared by later callers until a record or
                    // checkpoint sets Snapshot to null.
                    return current.Snapshot ??= current.Nodes.Values.ToArray();
                }
            }
            var step = GetNodeClone(stepId);
            return step is not null && TaskRootFor(step) == rootId
                ? ReadTaskWorkTrace(step.Metadata.GetValueOrDefault("TaskWorkTraceV1"))
                : Array.Empty<ProductionWorkTraceNode>();
        }

        /// <summary>
        /// Reduces a program path to its last segment. The segment is returned only if it has 1 to
        /// MindCanvasAgentConsoleLogLimit characters, all letters, digits or . _ + @ -; otherwise
        /// the result is empty. Example: C:\tools\python3.exe becomes python3.exe, while "my tool"
        /// becomes empty because of the space.
        /// </summary>
        private static string TaskProgressProgram(string value)
        {
            var program = (value ?? "").Trim().Replace('\\', '/');
            var slash = program.LastIndexOf('/');
            if (slash >= 0) program = program[(slash + 1)..];
            var stem = program.Length == 0 ? "" : program;
            return stem.Length is > 0 and <= MindCanvasAgentConsoleLogLimit &&
                Regex.IsMatch(stem, "^[A-Za-z0-9._+@-]+$") ? stem : "";
        }

        /// <summary>
        /// Walks up from the item's parent, not from the item itself, and returns the title of the
        /// nearest plan_step ancestor whose presentation title is non-empty, capped at 110. The
        /// walk stops after 8 levels, at an unknown parent id, or when an id repeats, so cyclic
        /// parent links end.
        /// </summary>
        private static string TaskProgressPurpose(BridgeCodexProgressEvent item,
            IReadOnlyDictionary<string, BridgeCodexProgressEvent> byId)
        {
            var current = item.ParentId;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (var depth = 0; depth < 8 && current.Length > 0 && seen.Add(current); depth++)
            {
                if (!byId.TryGetValue(current, out var parent)) break;
                if (parent.Type == "plan_step")
                {
                    var title = TaskCurrentWorkPresentation.Title(parent.Title, 110);
                    if (title.Length > 0) return title;
                }
                current = parent.ParentId;
            }
            return "";
        }

        /// <summary>
        /// Turns one Codex progress batch for requestId into trace nodes under the step, then saves
        /// and notifies once if anything changed. A batch whose ProgressId differs from requestId
        /// is ignored.
        /// </summary>
        private void RecordCodexTaskProgress(Guid stepId, string requestId,
            BridgeCodexProgress progress, string executorLabel = null)
        {
            if (progress is null || progress.ProgressId != requestId) return;

            // The turn event maps onto the request node, so top-level events become its children.
            // Other ids are namespaced by request so that two requests cannot collide. Example: id
            // 7 for request r1 becomes sdk-r1-7.
            string Id(string id) => id == "turn"
                ? "request-" + requestId
                : "sdk-" + requestId + "-" + id;

            // Defensively merge by local Id without assuming the service delivers
            // final events uniquely or in chronological order.
            var byId = progress.Events
                .Where(e => e.Id.Length is > 0 and <= SearchWorkerSyncDebounceMs)
                .GroupBy(e => e.Id, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.Last(), StringComparer.Ordinal);
            var taskName = TaskUserFacing.Name(GetNodeClone(stepId)?.Prompt,
                TaskWorkText("맡긴 업무", "Assigned work"));
            var changed = false;
            // Records a marker node when the runtime reported dropped events, so the gap shows in
            // the trace.
            if (progress.DroppedCount > 0)
            {
                changed |= RecordTaskWorkTrace(
                    stepId,
                    "legacy-" + requestId,
                    TaskWorkText("이전 버전에서 누락된 기록", "History omitted by an older version"),
                    "unconfirmed",
                    TaskWorkText($"이전 실행기에서 {progress.DroppedCount}개를 전달하지 못함",
                        $"The older runtime omitted {progress.DroppedCount} events"),
                    parentId: "request-" + requestId,
                    notify: false);
            }
            // Iterates the raw events, duplicates included. A later duplicate overwrites the
            // earlier one, and an unchanged repeat makes RecordTaskWorkTrace return false. The
            // same id length bound as byId applies here, and a parent id over that bound skips the
            // event too.
            foreach (var item in progress.Events)
            {
                if (item.Id.Length < 1 || item.Id.Length > SearchWorkerSyncDebounceMs ||
                    item.ParentId.Length > SearchWorkerSyncDebounceMs) continue;
                var purpose = TaskProgressPurpose(item, byId);
                var program = TaskProgressProgram(item.Program);
                var failed = item.Status is MediaGenerationStatusFailed or "timed-out" ||
                    item.FailureKind.Length > 0;
                // Event types outside this switch get an empty title and are skipped below.
                var title = item.Type switch
                {
                    "command_execution" when failed => TaskWorkText("도구 실행 실패", "Tool execution failed"),
                    "command_execution" when item.Status == "running" => TaskWorkText("작업 도구 실행 중", "Running work tool"),
                    "command_execution" => TaskWorkText("작업 도구 실행 완료", "Work tool completed"),
                    "file_change" => TaskWorkText("작업 파일 변경", "Work file changed"),
                    "web_search" => TaskWorkText("웹 조사", "Web research"),
                    "mcp_tool_call" => TaskWorkText("연결 도구 사용", "Connected tool used"),
                    "todo_list" => TaskWorkText("세부 작업 계획", "Detailed work plan"),
                    "plan_step" => TaskUserFacing.Name(item.Title,
                        TaskWorkText("세부 업무", "Work item")),
                    _ => ""
                };
                if (title.Length == 0) continue;
                if (item.Type != "plan_step" && purpose.Length > 0)
                {
                    title += " · " + purpose;
                }

                // Any status outside this known set is recorded as unconfirmed.
                var status = item.Status is
                    MediaGenerationStatusCompleted or "cancelled" or "timed-out"
                    or MediaGenerationStatusFailed or "running" or "planned" or "superseded" or
                    "unconfirmed" or "recorded"
                    ? item.Status : "unconfirmed";
                var detail = item.Type == "plan_step"
                    ? ProductionSpacePolicy.Clip(item.Detail, 1000)
                    : "";
                // Command details are built only from the purpose, program name, failure kind,
                // exit code and repeat count; raw command output is never copied in.
                if (item.Type == "command_execution")
                {
                    var facts = new List<string>();
                    if (purpose.Length > 0) facts.Add(TaskWorkText("하려던 일: ", "Purpose: ") + purpose);
                    if (program.Length > 0) facts.Add(TaskWorkText("사용 도구: ", "Tool: ") + program);
                    var reason = item.FailureKind switch
                    {
                        "program-missing" => TaskWorkText("필요한 프로그램을 찾지 못함", "Required program was not found"),
                        "path-missing" => TaskWorkText("파일 또는 경로를 찾지 못함", "File or path was not found"),
                        "dependency-missing" => TaskWorkText("필요한 라이브러리를 찾지 못함", "Required library was not found"),
                        "access-denied" => TaskWorkText("실행 권한이 거절됨", "Access was denied"),
                        "timeout" => TaskWorkText("명령 응답 시간 초과", "Command timed out"),
                        _ => ""
                    };
                    if (reason.Length > 0) facts.Add(TaskWorkText("이유: ", "Reason: ") + reason);
                    // Only a detail that is exactly one exit-code line is read. Example: purpose
                    // Build report, program dotnet and detail "Exit code: 1" give "Purpose: Build
                    // report · Tool: dotnet · Result: exit code 1".
                    var exit = Regex.Match(item.Detail ?? "", "^Exit code: (-?[0-9]{1,10})$");
                    if (exit.Success)
                    {
                        facts.Add(exit.Groups[1].Value == "0"
                            ? TaskWorkText("결과: 정상 종료", "Result: exited normally")
                            : TaskWorkText("결과: 종료 코드 ", "Result: exit code ") + exit.Groups[1].Value);
                    }
                    else if (!failed && item.Status == MediaGenerationStatusCompleted)
                    {
                        facts.Add(TaskWorkText("결과: 도구 실행 완료", "Result: tool finished"));
                    }
                    if (item.RepeatedFailures > 1)
                    {
                        facts.Add(TaskWorkText($"같은 명령 {item.RepeatedFailures}회 실패",
                            $"Same command failed {item.RepeatedFailures} times"));
                    }
                    detail = string.Join(" · ", facts);
                }
                else if (item.Type == "web_search")
                {
                    // The search query and results are never used; only the ancestor purpose is
                    // shown.
                    detail = purpose.Length > 0
                        ? TaskWorkText("하려던 일: ", "Purpose: ") + purpose + TaskWorkText(" · 검색 실행 기록. 검색어와 결과 페이지는 이 진행 카드에 노출하지 않음", " · Search event recorded. Query and result pages are not exposed in this progress card")
                        : TaskWorkText("검색 실행 기록. 검색어와 결과 페이지는 이 진행 카드에 노출하지 않음", "Search event recorded. Query and result pages are not exposed in this progress card");
                }
                else if (item.Type is "file_change" or "mcp_tool_call" or "todo_list")
                {
                    detail = purpose.Length > 0
                        ? TaskWorkText("하려던 일: ", "Purpose: ") + purpose
                        : TaskWorkText("이 업무의 실행 기록", "Execution record for this assignment");
                }
                // Reached by plan steps with an empty detail and by command executions that
                // produced no facts.
                if (detail.Length == 0)
                {
                    // RecordTaskWorkTrace rejects empty/unknown values. This
                    // neutral label keeps a newly added event type visible
                    // without exposing raw output or pretending it succeeded.
                    detail = TaskWorkText("이 업무의 실행 기록", "Execution record for this assignment");
                }
                // Every event is recorded with notify false, and the single notification comes
                // after the loop. Events without a parent hang under the request node.
                changed |= RecordTaskWorkTrace(stepId,
                    Id(item.Id), title, status, detail,
                    parentId: Id(string.IsNullOrEmpty(item.ParentId) ? "turn" : item.ParentId),
                    kind: item.Type == "plan_step" ? "plan" : "event", false,
                    startedAtUtc: item.StartedAtUtc,
                    updatedAtUtc: item.UpdatedAtUtc);
            }
            // LastOrDefault picks the last command in delivery order, not by timestamp.
            var latestTool = progress.Events.LastOrDefault(e => e.Type == "command_execution");
            // While the run is still running, the request node itself is refreshed with a summary
            // of the latest tool. Its parent is the scoped prepare node.
            if (progress.Status == "running" && latestTool is not null)
            {
                var executor = TaskUserFacing.Name(executorLabel, TaskWorkText("Codex", "Codex"));
                var tool = TaskProgressProgram(latestTool.Program);
                var detail = latestTool.Status == "running"
                    ? TaskWorkText("현재 도구 실행 중", "A work tool is running")
                    : latestTool.Status == MediaGenerationStatusFailed
                        ? TaskWorkText("도구 실행 실패 후 다음 진행을 확인 중", "Tool failed · checking the next action")
                        : TaskWorkText("최근 도구 실행 완료 · 작업 결과를 기다리는 중", "Last tool completed · awaiting the work result");
                if (tool.Length > 0) detail += TaskWorkText(" · 사용 도구: ", " · Tool: ") + tool;
                detail += TaskWorkText(" · 실행기: ", " · Executor: ") + executor;
                changed |= RecordTaskWorkTrace(stepId,
                    "request-" + requestId,
                    TaskWorkText("업무 실행", "Run assignment") + " · " + taskName, "running", detail, "prepare", "event", false,
                    updatedAtUtc: progress.Events.Select(e => e.UpdatedAtUtc)
                        .OrderBy(v => v, StringComparer.Ordinal).LastOrDefault() ?? "");
            }
            if (changed)
            {
                // The revision guard avoids duplicate persistence.
                CheckpointTaskWorkTrace(stepId);
                NotifyStateChanged(false, null, DirtyChangeKind.Content);
            }
        }

        /// <summary>
        /// Saves the trace to the step node if it changed since the last save. When settledStatus
        /// is given, it first closes this run's running nodes with that status.
        /// </summary>
        private void CheckpointTaskWorkTrace(Guid stepId, string settledStatus = null)
        {
            string json;
            var owner = _canvasTaskRunOwner.Value;
            if (owner is null || !IsTaskWorkTraceOwnerCurrent(owner)) return;
            int revision;
            lock (_taskWorkTraceGate)
            {
                if (!_taskWorkTraces.TryGetValue(stepId, out var state) ||
                    state.Owner.RunId != owner.RunId) return;
                if (settledStatus is not null)
                {
                    // Iterates a copy because the loop writes to the same dictionary.
                    foreach (var item in state.Nodes.Values.ToArray())
                    {
                        // Only nodes whose id carries this state's Scope, which
                        // RecordTaskWorkTrace prefixes to every id it stores, are settled.
                        if (item.Id.StartsWith(state.Scope, StringComparison.Ordinal) &&
                            item.Status == "running")
                        {
                            // A node still running at completion never reported its own end, so it
                            // becomes unconfirmed rather than completed.
                            state.Nodes[item.Id] = item with
                            {
                                Status = settledStatus == MediaGenerationStatusCompleted
                                    ? "unconfirmed" : settledStatus
                            };
                        }
                    }
                    // Bumped even when no node was running, so a settle always reaches the save.
                    state.Revision++;
                    state.Snapshot = null;
                }
                // Nothing has changed since the last successful save.
                if (state.SavedRevision == state.Revision) return;
                revision = state.Revision;
                // Serialized under the lock so the JSON matches the captured revision.
                json = global::System.Text.Json.JsonSerializer.Serialize(state.Nodes.Values,
                    ProductionSpacePolicy.Json);
            }
            var saved = false;
            // The board write runs outside the trace lock. The step is rewritten only while it
            // still belongs to the run's root, and no undo entry is created.
            TryExecuteBoardOwnerMutation(owner.Board, () =>
            {
                var step = GetNodeClone(stepId);
                if (step is null || TaskRootFor(step) != owner.RootId) return;
                step.Metadata["TaskWorkTraceV1"] = json;
                ReplaceNodeSnapshotWithoutUndo(step, false, true, true);
                saved = true;
            });
            // Stores the serialized revision rather than the current one, so records made during
            // the save leave Revision ahead and the next checkpoint writes again. If nothing was
            // saved, SavedRevision stays as it was and a later checkpoint retries.
            if (saved)
            {
                lock (_taskWorkTraceGate)
                {
                    var current = _taskWorkTraces.GetValueOrDefault(stepId);
                    if (current is not null && current.Owner.RunId == owner.RunId)
                    {
                        current.SavedRevision = revision;
                    }
                }
            }
        }

        /// <summary>
        /// Saves the trace with running nodes closed, then drops the in-memory state.
        /// </summary>
        private void SettleTaskWorkTrace(Guid stepId, string status)
        {
            CheckpointTaskWorkTrace(stepId, status);
            var owner = _canvasTaskRunOwner.Value;
            lock (_taskWorkTraceGate)
            {
                // Removes only a state of the same run, so a newer run's trace created meanwhile
                // survives. After removal, GetTaskWorkTrace falls back to the persisted metadata.
                if (owner != null &&
                    _taskWorkTraces.GetValueOrDefault(stepId)?.Owner.RunId == owner.RunId)
                {
                    _taskWorkTraces.Remove(stepId);
                }
            }
        }

        /// <summary>
        /// Returns a settled copy of a worker's trace using the same status mapping as a
        /// checkpoint. It neither changes the stored state nor saves it.
        /// </summary>
        private IReadOnlyList<ProductionWorkTraceNode> CaptureTaskWorkerTrace(
            Guid workerId, string settledStatus)
        {
            var owner = _canvasTaskRunOwner.Value;
            if (owner is null || !IsTaskWorkTraceOwnerCurrent(owner))
            {
                return Array.Empty<ProductionWorkTraceNode>();
            }

            lock (_taskWorkTraceGate)
            {
                if (!_taskWorkTraces.TryGetValue(workerId, out var state) ||
                    state.Owner.RunId != owner.RunId)
                {
                    return Array.Empty<ProductionWorkTraceNode>();
                }
                return state.Nodes.Values.Select(item =>
                    item.Id.StartsWith(state.Scope, StringComparison.Ordinal) &&
                    item.Status == "running"
                        ? item with
                        {
                            Status = settledStatus == MediaGenerationStatusCompleted
                                ? "unconfirmed" : settledStatus
                        }
                        : item).ToArray();
            }
        }

        /// <summary>
        /// Drops every step trace of the given run without saving it.
        /// </summary>
        private void ClearTaskWorkTraces(CanvasTaskRunOwner owner)
        {
            lock (_taskWorkTraceGate)
            {
                // Keys are copied first because removing entries while enumerating the dictionary
                // would throw.
                foreach (var id in _taskWorkTraces.Where(pair => pair.Value.Owner.RunId == owner.RunId)
                    .Select(pair => pair.Key).ToArray())
                {
                    _taskWorkTraces.Remove(id);
                }
            }
        }

        /// <summary>
        /// Returns the single Business target an accepted workflow request may
        /// rebuild. An explicitly referenced Business wins outright.
        /// </summary>
        public Guid ResolveCanvasWorkflowBusiness(IEnumerable<Guid> references)
        {
            // The references are enumerated once. Guid.Empty from the resolver means that no
            // Business was found.
            var referencedIds = references.Distinct().ToArray();
            var explicitBusiness = ResolveCanvasBusinessExpansionTarget(referencedIds);
            if (explicitBusiness != Guid.Empty) return explicitBusiness;
            // With no explicit Business the board-wide target is used.
            return ResolveCanvasBusinessExpansionTarget();
        }

        /// <summary>
        /// Returns the ids a rebuild would clear: the Business expansion targets
        /// when a Business resolves, otherwise the workflow selection.
        /// </summary>
        public Guid[] ResolveCanvasWorkflowRebuildSelection(IEnumerable<Guid> references)
        {
            // ResolveCanvasWorkflowBusiness already falls back to the board-wide target, so the
            // workflow selection is used only when neither resolves a Business.
            var referencedIds = references.Distinct().ToArray();
            var businessId = ResolveCanvasWorkflowBusiness(referencedIds);
            if (businessId != Guid.Empty)
            {
                return CaptureCanvasBusinessExpansion(businessId)
                    .Targets.Select(t => t.Id).ToArray();
            }
            return ResolveCanvasWorkflowSelection(referencedIds);
        }

        /// <summary>
        /// Reapplies a workflow style to a Business expansion and returns the count that
        /// ApplyCanvasTemplateLayout reports. An unknown style throws before any board work starts.
        /// The layout must be prepared before it is applied, because applying uses the preview's
        /// token. The method finishes only after the layout sync has been awaited.
        /// </summary>
        public async Task<int> RebuildCanvasWorkflowDisplayAsync(Guid businessId, string style)
        {
            if (!CanvasWorkflowStyles.All.Any(s => s.Id == style))
            {
                throw new InvalidOperationException("Unknown workflow style.");
            }
            var owner = CaptureBoardMutationOwner();
            RequireBusinessReady(owner);
            var expansion = CaptureCanvasBusinessExpansion(businessId);
            var ids = expansion.Targets.Select(t => t.Id).ToArray();
            var preview = PrepareCanvasTemplateLayout(style, ids, "open");
            var count = ApplyCanvasTemplateLayout(preview.Token);
            await WaitForCanvasTemplateLayoutSyncAsync();
            return count;
        }
    }
}
