/*
 * Lets a user run a browser check against a code Task's validation step and keep its outcome as
 * evidence. PrepareTaskBrowserCheckAsync checks the requested scope and stores a short-lived
 * ticket in _browserCheckTickets, keyed by the request id. SaveTaskBrowserCheckAsync removes that
 * ticket, re-reads each checked source file to confirm its size and hash, writes the screenshot
 * and JSON report under the Task's folder, and records a summary in the validation step's
 * "TaskBrowserReportsV1" metadata. Choosing evidence re-verifies the step's latest report and its
 * sources through ReadVerifiedBrowserEvidenceAsync before writing the root's selection list, which
 * is tied to a scope hash. Board edits run through TryExecuteBoardOwnerMutation using an owner
 * captured at the start, and a board save follows.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Supabase;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services
{
    public partial class MindMapStateService : IMindMapService
    {
        /// <summary>
        /// Acts as the gate for the public entry points below. A Task qualifies only when it is not
        /// independent, its panel snapshot exists and is not busy, and it has at least one
        /// "execute" step and one "validate" step.
        /// </summary>
        public bool CanCheckTaskInBrowser(Guid rootId)
        {
            if (IsIndependentTask(rootId)) return false;
            var snapshot = GetCanvasTaskPanelSnapshot(rootId);
            return snapshot is not null && !snapshot.Busy &&
                snapshot.Steps.Any(s => s.Kind == "execute") &&
                snapshot.Steps.Any(s => s.Kind == "validate");
        }

        /// <summary>
        /// Turns a step kind and status into a one-line activity label, using the Korean text when
        /// ko is true. Switch arms are tried in order, so each "when ko" arm has to stay above its
        /// plain twin. For example, status "running" with kind "revise" and ko false gives "Local
        /// work in progress · awaiting result". Any status not listed falls through to the last
        /// pair.
        /// </summary>
        private static string ActivityText(string kind, string status, bool ko)
        {
            return status switch
            {
                "running" when ko => kind is "execute" or "revise" ? "로컬 작업을 실행하고 응답을 기다리는 중" :
                    kind == "validate" ? "검사 작업 진행 중 · 결과 확인 전" :
                    kind == "external-observe" ? "공개 HTTPS 결과를 실제로 확인하는 중" :
                    kind == "image-generate" ? "이미지 제작 진행 중" : "담당 작업 진행 중 · 결과 기다리는 중",
                "running" => kind is "execute" or "revise" ? "Local work in progress · awaiting result" :
                    kind == "validate" ? "Checking work · result not confirmed yet" :
                    kind == "external-observe" ? "Checking the real public HTTPS result" :
                    kind == "image-generate" ? "Image production in progress" : "Assigned work in progress · awaiting result",
                "delegating" when ko => "파생 업무를 나누어 진행 중",
                "delegating" => "Derived work is running",
                MediaGenerationStatusCompleted when ko => "이 작업의 결과가 저장됨",
                MediaGenerationStatusCompleted => "This work has a saved result",
                "waiting-user" when ko => "사용자 확인이 있어야 이어갈 수 있음",
                "waiting-user" => "Waiting for your decision",
                "waiting-action" when ko => "정확한 외부 행동과 실제 영수증을 기다리는 중 · AI 호출 없음",
                "waiting-action" => "Waiting for the exact external action and a real receipt · no AI request",
                "waiting-external" when ko => "외부 결과가 관찰될 때까지 AI 호출 없이 대기",
                "waiting-external" => "Waiting for an external result with no AI request running",
                "validation-failed" when ko => "검사 미통과 · 실패 사유 기록됨",
                "validation-failed" => "Check failed · findings saved",
                "partial" or "uncertain" or MediaGenerationStatusFailed when ko => "완료되지 않은 작업 · 확인 후 이어가기",
                "partial" or "uncertain" or MediaGenerationStatusFailed => "Unfinished work · review before continuing",
                "cancelled" when ko => "중단됨 · 완료 결과는 유지",
                "cancelled" => "Stopped · completed results kept",
                _ when ko => "선행 작업 또는 실행 차례 대기",
                _ => "Waiting for prerequisites or a worker slot"
            };
        }

        /// <summary>
        /// Reads the root node's "TaskBrowserReportsV1" JSON as all or nothing. A missing value,
        /// more than 100,000 characters, more than 8 rows, or any row with a foreign RootId, an
        /// unsafe path or a malformed hash yields an empty list. The catch turns a JSON parse error
        /// into the same empty result.
        /// </summary>
        public IReadOnlyList<TaskBrowserSavedReport> GetTaskBrowserReports(Guid rootId)
        {
            try
            {
                var raw = GetNodeClone(rootId)?.Metadata.GetValueOrDefault("TaskBrowserReportsV1");
                if (raw is null || raw.Length > 100_000) return Array.Empty<TaskBrowserSavedReport>();
                var rows = JsonSerializer.Deserialize<TaskBrowserSavedReport[]>(raw, ProductionSpacePolicy.Json) ?? Array.Empty<TaskBrowserSavedReport>();
                return rows.Length <= 8 && rows.All(r => r.RootId == rootId &&
                    TaskProducedFiles.SafePath(r.ReportPath, rootId) &&
                    TaskBrowserChecks.Hash(r.ReportHash)) ? rows : Array.Empty<TaskBrowserSavedReport>();
            }
            catch
            {
                return Array.Empty<TaskBrowserSavedReport>();
            }
        }

        /// <summary>
        /// Checks the scope of a browser check and registers it before the browser runs. The
        /// returned request id is later consumed by SaveTaskBrowserCheckAsync or dropped by
        /// DiscardTaskBrowserCheck.
        /// </summary>
        public async Task<TaskBrowserRequest> PrepareTaskBrowserCheckAsync(
            Guid rootId, Guid stepId, string directory, string entry, string[] files, string actions, CancellationToken ct = default, string expectedSourceHash = "")
        {
            if (!CanCheckTaskInBrowser(rootId)) throw new InvalidOperationException("Stop the local code Task before reviewing browser checks.");
            // The entry, file list, source hash and action text are checked here, before any
            // workspace lookup happens.
            TaskBrowserPlanPolicy.Files(entry, files);
            if (expectedSourceHash.Length > 0 && !TaskBrowserChecks.Hash(expectedSourceHash)) throw new IOException("Invalid proposal source identity.");
            TaskBrowserChecks.ParseSteps(actions);
            var owner = CaptureBoardMutationOwner(); var stamp = TaskRecoveryStamp(rootId);
            var task = GetCanvasTaskPanelSnapshot(rootId);
            if (!task.Steps.Any(s => s.Id == stepId && s.Kind == "validate"))
                throw new InvalidOperationException("Choose this Task's validation step.");
            var project = await RequireLaunchWorkspaceAsync(rootId, owner, null, ct);
            var canonical = await CheckTaskRecoveryDirectoryAsync(rootId, owner, project, directory, ct);
            RequireBrowserRepairCheckScope(rootId, stepId, canonical, entry, files, actions);
            // Accepted scope is 1 to 40 files, each path at most 200 characters, and at most
            // 12,000 characters of action text.
            if (files.Length is < 1 or > 40 || files.Any(f => f.Length > 200) || actions.Length > 12_000)
                throw new InvalidOperationException("Browser check scope is too large.");
            // The goal hash comes from the Task's current request. The actions are parsed again to
            // supply the request's step list.
            var request = new TaskBrowserRequest(Guid.NewGuid().ToString("N"), rootId.ToString("D"), stepId.ToString("D"),
                CanvasImageBatchPolicy.Hash(task.Request), canonical, entry, files.ToArray(), TaskBrowserChecks.ParseSteps(actions), expectedSourceHash);
            if (!IsBoardMutationOwnerCurrent(owner) || IsCanvasTaskBusy(rootId) || stamp != TaskRecoveryStamp(rootId))
                throw new InvalidOperationException("Task changed before browser review.");
            // The lock guards the shared ticket dictionary. Expired tickets are purged first so
            // they don't count toward the cap of 8 open reviews.
            lock (_browserCheckTickets)
            {
                foreach (var key in _browserCheckTickets.Where(p => p.Value.ExpiresAt < DateTimeOffset.UtcNow).Select(p => p.Key).ToArray())
                    _browserCheckTickets.Remove(key);
                if (_browserCheckTickets.Count >= 8) throw new InvalidOperationException("Close earlier browser reviews first.");
                // The stored ticket gets its own Files array and a Steps array built from cloned
                // steps, so it shares no array with the returned request. It expires
                // MindCanvasAgentReportHeightSafety minutes from now.
                _browserCheckTickets[request.Id] = new(request with
                {
                    Files = request.Files.ToArray(), Steps = request.Steps.Select(s => s.Clone()).ToArray()
                }, owner, project, stamp, DateTimeOffset.UtcNow.AddMinutes(MindCanvasAgentReportHeightSafety));
            }
            return request;
        }

        public void DiscardTaskBrowserCheck(string id)
        {
            // Removes the ticket under the same lock, so a cancelled review stops counting toward
            // the limit of 8.
            lock (_browserCheckTickets) _browserCheckTickets.Remove(id);
        }

        public async Task<TaskBrowserSavedReport> SaveTaskBrowserCheckAsync(
            string id, TaskBrowserResult result, CancellationToken ct = default)
        {
            BrowserCheckTicket ticket;
            lock (_browserCheckTickets)
            {
                // Removing the ticket under the lock means each ticket is consumed at most once. A
                // second save with the same id throws.
                if (!_browserCheckTickets.Remove(id, out ticket))
                    throw new InvalidOperationException("Browser review was consumed or expired.");
            }
            var q = ticket.Request;
            var rootId = Guid.Parse(q.RootId);
            var stepId = Guid.Parse(q.StepId);
            EnsureCanvasTaskRunCurrent(ct);
            // The browser result is checked against the request stored in the ticket, not against
            // anything the caller supplies.
            TaskBrowserChecks.VerifyResult(q, result);
            // The launch workspace is confirmed again for the ticket's board and project before
            // any source file is read.
            await RequireLaunchWorkspaceAsync(rootId, ticket.Board, ProjectLaunchPolicy.WorkspaceToken(ticket.Project), ct);
            EnsureCanvasTaskRunCurrent(ct);
            // Each checked file is matched twice: first its size in a directory listing, then the
            // length and hash of its bytes. Any mismatch means the source changed after the
            // browser ran.
            foreach (var file in result.Files)
            {
                EnsureCanvasTaskRunCurrent(ct);
                // Builds the parent folder for the listing. For example, "src/app.js" gives
                // Directory + "/src", and "index.html" gives Directory + "/".
                var parent = q.Directory + "/" + (file.Path.Contains('/') ? file.Path[..file.Path.LastIndexOf('/')] : "");
                var list = await _bridgeService.ListDirectoryAsync(parent, ct);
                EnsureCanvasTaskRunCurrent(ct);
                var meta = list?.SingleOrDefault(f => f.IsFile && f.Name == file.Path.Split('/').Last());
                if (meta is null || meta.Size != file.Bytes)
                    throw new IOException($"Checked source changed: {file.Path}");
                var bytes = await _bridgeService.ReadFileBytesAsync(q.Directory + "/" + file.Path, ct);
                if (bytes is null || bytes.Length != file.Bytes || CanvasImageBatchPolicy.Hash(bytes) != file.Sha256)
                    throw new IOException($"Checked source changed: {file.Path}");
            }
            // The report and the screenshot share the prefix "<task root
            // folder>/browser-checks/<request id>". ReadVerifiedBrowserEvidenceAsync later
            // rebuilds the .json path from that id alone.
            var prefix = TaskProducedFiles.RootFolder(rootId) + "/browser-checks/" + q.Id;
            var screenshotPath = "";
            if (result.Screenshot is not null)
            {
                // The decoded screenshot must match its declared byte count and hash before it is
                // written. Without a screenshot, screenshotPath stays "".
                var image = Convert.FromBase64String(result.Screenshot.Base64);
                if (image.Length != result.Screenshot.Bytes || CanvasImageBatchPolicy.Hash(image) != result.Screenshot.Sha256)
                    throw new IOException("Screenshot hash differs.");
                screenshotPath = prefix + ".jpg";
                await WriteNewTaskBytesAsync(rootId, ticket.Project, screenshotPath, image, ct);
                EnsureCanvasTaskRunCurrent(ct);
            }
            // Produces one line per check, for example "FAIL Button visible: not found".
            var summary = string.Join('\n', result.Checks.Select(c => $"{(c.Passed ? "PASS" : "FAIL")} {c.Criterion}: {c.Evidence}"));
            // The anonymous object copies the result's fields and adds ScreenshotPath. A
            // serialized report longer than 65,000 characters is rejected before it is written.
            var rawReport = JsonSerializer.Serialize(new
            {
                result.Schema, result.Id, result.RootId, result.StepId, result.GoalHash, result.Directory, result.Entry,
                result.Steps, result.SourceHash, result.Files, result.Status, result.Checks, result.Errors, result.Blocked,
                result.StartedAt, result.FinishedAt, result.Notice, ScreenshotPath = screenshotPath
            }, ProductionSpacePolicy.Json);
            if (rawReport.Length > 65_000) throw new IOException("Browser report is too large to save.");
            var reportBytes = Encoding.UTF8.GetBytes(rawReport);
            var relative = prefix + ".json";
            await WriteNewTaskBytesAsync(rootId, ticket.Project, relative, reportBytes, ct);
            EnsureCanvasTaskRunCurrent(ct);
            // The saved record reuses the ticket id, stores the report hash, and clips the summary
            // to 7,500 characters.
            var saved = new TaskBrowserSavedReport(id, rootId, stepId, result.Status,
                DateTimeOffset.UtcNow, relative, CanvasImageBatchPolicy.Hash(reportBytes), screenshotPath, result.SourceHash,
                ProductionSpacePolicy.Clip(summary, 7500));
            // The whole node update runs as one owner mutation. If the mutation is not executed,
            // the method throws OperationCanceledException, and the files already written stay on
            // disk.
            if (!TryExecuteBoardOwnerMutation(ticket.Board, () =>
            {
                var node = GetNodeLocked(stepId) ?? throw new IOException("Validator was deleted.");
                // Keeps at most seven earlier reports with a different id, plus the new one. That
                // totals eight, the most GetTaskBrowserReports accepts.
                var old = GetTaskBrowserReports(rootId).Where(r => r.Id != id).TakeLast(7).ToArray();
                SetNodeMetadata(node, "TaskBrowserReportsV1", JsonSerializer.Serialize(old.Append(saved).ToArray(), ProductionSpacePolicy.Json));
                var stepStatus = node.Metadata.GetValueOrDefault(StepStatusKey);
                // A passed run always sets "Validated". A run that did not pass downgrades to
                // "DoneWithConcerns" only when the step was already "Validated" or
                // "DoneWithConcerns". Otherwise the status is left as it was; for example, a
                // failed run on a step marked "Running" stays "Running".
                if (result.Status == "passed" || stepStatus is "Validated" or "DoneWithConcerns")
                    node.Metadata[StepStatusKey] = result.Status == "passed" ? "Validated" : "DoneWithConcerns";
                // A stored verification is worked out again against the new report.
                SetNodeMetadata(node, "CanvasTaskVerification", "");
                RequestNodeStatesSync(new[] { rootId, node.Id });
            })) throw new OperationCanceledException(ct);
            // By this point the report files are saved. The two checks below report a board that
            // was switched or a project save that failed.
            await PersistProductionBoardOnSettleAsync(rootId, ticket.Board);
            if (!IsBoardMutationOwnerCurrent(ticket.Board))
                throw new InvalidOperationException("Browser report file was saved, but its original board is no longer active.");
            if (SyncStatus == "Save Failed")
                throw new IOException("Browser report file was saved but the board link needs a successful project save.");
            return saved;
        }

        /// <summary>
        /// Parses the root's evidence selections. Unlike GetTaskBrowserReports, it throws on bad
        /// data instead of returning empty. Limits are 16,000 characters and 24 rows; each row
        /// needs a non-empty step id, a report id in 32-digit "N" form and a well-formed scope
        /// hash, with at most one row per step.
        /// </summary>
        private BrowserEvidenceSelection[] BrowserEvidenceSelections(Guid root)
        {
            var raw = GetNodeClone(root)?.Metadata.GetValueOrDefault(BrowserEvidenceKey);
            if (string.IsNullOrEmpty(raw)) return Array.Empty<BrowserEvidenceSelection>();
            if (raw.Length > 16_000) throw new IOException("Browser evidence selection is too large.");
            var rows = JsonSerializer.Deserialize<BrowserEvidenceSelection[]>(raw, ProductionSpacePolicy.Json) ?? Array.Empty<BrowserEvidenceSelection>();
            if (rows.Length > 24 || rows.Any(r => r.StepId == Guid.Empty ||
                !Guid.TryParseExact(r.ReportId, "N", out _) || !TaskBrowserChecks.Hash(r.Scope)) ||
                rows.Select(r => r.StepId).Distinct().Count() != rows.Length)
                throw new IOException("Browser evidence selection is invalid.");
            return rows;
        }

        /// <summary>
        /// Hashes the Task request, the validator's id and instruction, and the root's
        /// "AutomationInstruction". A change to any of these produces a different scope value for a
        /// new selection.
        /// </summary>
        private string BrowserEvidenceScope(Guid root, Guid step)
        {
            var task = GetCanvasTaskPanelSnapshot(root) ?? throw new IOException("Task no longer exists.");
            var validator = task.Steps.SingleOrDefault(s => s.Id == step && s.Kind == "validate") ??
                throw new IOException("Validation step changed.");
            var meta = GetNodeClone(root)?.Metadata;
            return CanvasImageBatchPolicy.Hash(JsonSerializer.Serialize(new
            { task.Request, Step = validator.Id, Validator = validator.Instruction,
              Proposal = meta?.GetValueOrDefault("AutomationInstruction") }, ProductionSpacePolicy.Json));
        }

        public bool IsTaskBrowserReportSelected(Guid root, string report)
        {
            // A selection list that cannot be parsed reads as "not selected" instead of raising an
            // error.
            try { return BrowserEvidenceSelections(root).Any(r => r.ReportId == report); }
            catch { return false; }
        }

        /// <summary>
        /// Confirms that a report is this step's latest one, that its identity, status and stored
        /// hash hold, and that every source it checked is unchanged in the given directory.
        /// </summary>
        private async Task<VerifiedBrowserEvidence> ReadVerifiedBrowserEvidenceAsync(
            Guid root, Guid step, string id, string directory, CancellationToken ct, bool failedForRepair = false,
            bool anyObservedStatus = false)
        {
            var task = GetCanvasTaskPanelSnapshot(root) ?? throw new IOException("Task unavailable.");
            var saved = GetTaskBrowserReports(root).LastOrDefault(r => r.StepId == step) ??
                throw new IOException("No browser report is attached to this validator.");
            // The required status is the saved status when anyObservedStatus is set, "failed" when
            // failedForRepair is set, and "passed" otherwise. Only passed, failed or cancelled is
            // accepted.
            var requiredStatus = anyObservedStatus ? saved.Status : failedForRepair ? MediaGenerationStatusFailed : "passed";
            if (requiredStatus is not ("passed" or MediaGenerationStatusFailed or "cancelled"))
                throw new IOException("Invalid recorded browser status.");
            // Only the most recent report for the step qualifies. Passing an older report id fails
            // even if that report is intact.
            if (saved.Id != id || saved.Status != requiredStatus || !Guid.TryParseExact(id, "N", out _))
                throw new IOException("Only this validator's latest matching browser report can be used. Run the current checks again.");
            // The expected path is rebuilt from the id, using the same layout
            // SaveTaskBrowserCheckAsync writes.
            var expected = TaskProducedFiles.RootFolder(root) + "/browser-checks/" + id + ".json";
            if (saved.ReportPath != expected) throw new IOException("Browser report path differs from its identity.");
            var project = await RequireTaskFilesWorkspaceAsync(root, ct);
            var list = await _bridgeService.ListDirectoryAsync(project + "/" + expected[..expected.LastIndexOf('/')], ct);
            var meta = list?.SingleOrDefault(f => f.IsFile && f.Name == id + ".json");
            // The report's size must be between 1 and 200,000 bytes before its contents are read
            // and checked against the stored hash.
            if (meta is null || meta.Size < 1 || meta.Size > 200_000) throw new IOException("Browser report is missing or too large.");
            var bytes = await VerifyTaskFileAsync(new TaskProducedFile(id, root, step, root,
                "document", "Browser checks", expected, saved.ReportHash, meta.Size, 0, 0), project, ct);
            var result = JsonSerializer.Deserialize<TaskBrowserResult>(bytes, ProductionSpacePolicy.Json) ??
                throw new IOException("Browser report cannot be read.");
            // The deserialized report must agree with the saved entry on id, source hash and
            // status.
            if (result.Id != id || result.SourceHash != saved.SourceHash || result.Status != requiredStatus)
                throw new IOException("Browser report identity changed.");
            TaskBrowserPlanPolicy.Files(result.Entry, result.Files.Select(f => f.Path).ToArray());
            TaskBrowserPlanPolicy.ValidateSteps(result.Steps);
            // The request is rebuilt from the Task's current request hash and the directory passed
            // to this call. The stored result is therefore checked against present values, not the
            // ones recorded when the check ran.
            TaskBrowserChecks.VerifyResult(new TaskBrowserRequest(id, root.ToString("D"), step.ToString("D"),
                CanvasImageBatchPolicy.Hash(task.Request), directory, result.Entry,
                result.Files.Select(f => f.Path).ToArray(), result.Steps), result);
            // Repeats the source check done at save time, with cancellation checked before each
            // file.
            foreach (var source in result.Files)
            {
                ct.ThrowIfCancellationRequested(); EnsureCanvasTaskRunCurrent(ct);
                var parent = directory + "/" + (source.Path.Contains('/') ? source.Path[..source.Path.LastIndexOf('/')] : "");
                var sourceList = await _bridgeService.ListDirectoryAsync(parent, ct);
                var sourceMeta = sourceList?.SingleOrDefault(f => f.IsFile && f.Name == source.Path.Split('/').Last());
                if (sourceMeta is null || sourceMeta.Size != source.Bytes)
                    throw new IOException("Browser-checked source changed. Run a fresh browser check: " + source.Path);
                var sourceBytes = await _bridgeService.ReadFileBytesAsync(directory + "/" + source.Path, ct);
                if (sourceBytes is null || sourceBytes.Length != source.Bytes ||
                    CanvasImageBatchPolicy.Hash(sourceBytes) != source.Sha256)
                    throw new IOException("Browser-checked source changed. Run a fresh browser check: " + source.Path);
            }
            // The workspace is confirmed again after all reads, against the project resolved
            // earlier.
            await RequireTaskFilesWorkspaceAsync(root, ct, project);
            return new VerifiedBrowserEvidence(saved, result);
        }

        /// <summary>
        /// Adds or removes a report as the chosen evidence for its validator. The full verification
        /// runs only when selecting.
        /// </summary>
        public async Task SelectTaskBrowserEvidenceAsync(Guid root, string reportId, bool selected,
            CancellationToken ct = default)
        {
            if (!CanCheckTaskInBrowser(root)) throw new InvalidOperationException("Stop this Task before choosing browser evidence.");
            var owner = CaptureBoardMutationOwner(); var stamp = TaskRecoveryStamp(root);
            var saved = GetTaskBrowserReports(root).SingleOrDefault(r => r.Id == reportId) ??
                throw new IOException("Browser report not found.");
            var validator = GetNodeClone(saved.StepId) ?? throw new IOException("Validator unavailable.");
            if (selected)
            {
                // The directory comes from the validator's approved code folder. A blank result
                // stops the selection.
                var directory = await ResolveApprovedTaskDirectoryAsync(validator,
                    Array.Empty<BusinessAutomationContextSource>(), ResolveBusinessAutomationInstruction(validator), ct);
                if (string.IsNullOrWhiteSpace(directory)) throw new IOException("Confirm the original code work folder before selecting browser evidence.");
                await ReadVerifiedBrowserEvidenceAsync(root, saved.StepId, reportId, directory, ct);
            }
            EnsureCanvasTaskRunCurrent(ct);
            // Drops any existing choice for the same validator. Selecting report B where A was
            // chosen replaces A, and deselecting leaves that validator with no row.
            var rows = BrowserEvidenceSelections(root).Where(r => r.StepId != saved.StepId).ToList();
            if (selected) rows.Add(new(saved.StepId, reportId, BrowserEvidenceScope(root, saved.StepId)));
            if (!TryExecuteBoardOwnerMutation(owner, () =>
            {
                var target = GetNodeLocked(root) ?? throw new IOException("Task was deleted.");
                var validator = GetNodeLocked(saved.StepId) ?? throw new IOException("Validator was deleted.");
                // An empty list is stored as "" instead of "[]". The validator's stored
                // verification is cleared so it is worked out again.
                SetNodeMetadata(target, BrowserEvidenceKey, rows.Count == 0 ? "" : JsonSerializer.Serialize(rows, ProductionSpacePolicy.Json));
                SetNodeMetadata(validator, "CanvasTaskVerification", "");
                RequestNodeStatesSync(new[] { target.Id, validator.Id });
            })) throw new OperationCanceledException(ct);
            await PersistProductionBoardOnSettleAsync(root, owner);
            // Both a switched board and a failed save are reported as one error after the
            // selection is written.
            if (!IsBoardMutationOwnerCurrent(owner) || SyncStatus == "Save Failed")
                throw new IOException("The evidence selection needs a successful original-board save.");
        }
    }
}
