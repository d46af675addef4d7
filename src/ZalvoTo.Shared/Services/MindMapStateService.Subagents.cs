/*
 * Runs a generated task step either as one selected-provider call or as a team of subagents,
 * keeping the team's plan, agent statuses and combined result in node metadata and in a workspace
 * checkpoint file. On a first run the provider is asked for a plan in a scoped format, and the
 * plan is committed under board ownership. The top-level agents then run, and a coordinator merges
 * their outputs. Later runs reuse saved state only when the input hash matches, and they reconcile
 * it with the disk checkpoint by session id and revision. Interrupted work needs explicit resume
 * approval before agents are requeued.
 */
using System.Text.Json;
using Markdig;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService
{
    private async Task<BusinessAutomationLlmResult> ExecuteDelegatedTaskOrSelectedProviderAsync(
        NodeModel node, string kind, string instruction, string prompt,
        IReadOnlyList<string>? inputs, IReadOnlyList<BusinessAutomationContextSource> context, CancellationToken ct)
    {
        // Carryover context is prepended before any branch, so both the single call and the
        // planning request see it; the input hash below is built from the instruction, not this
        // prompt.
        prompt = TaskCarryoverContext(TaskRootFor(node)) + prompt;
        var decisionContext = ConfirmedTaskDecisionContext(node);
        var owner = _canvasTaskRunOwner.Value;
        // A single call is used when the kind is not eligible, the node is not a generated task
        // child, there is no run owner, or the owner has a blank workspace.
        if (!TaskSubagents.Eligible(kind) || !IsBusinessAutomationGeneratedTaskChild(node) ||
            owner is null || string.IsNullOrWhiteSpace(owner.ProductionWorkspace))
        {
            return await ExecuteBusinessAutomationSelectedProviderAsync(node, kind, prompt, ct, null, null, "read_only", true, "live");
        }

        var root = TaskRootFor(node);
        var board = owner.Board;
        var workspace = owner.ProductionWorkspace!;
        // The hash covers instruction, inputs, objective and context, so a change to any of them
        // discards a saved plan.
        var inputHash = CanvasImageBatchPolicy.Hash(JsonSerializer.Serialize(new
        {
            instruction, source = inputs,
            objective = owner.Objective,
            context = context.ToArray()
        }, ProductionSpacePolicy.Json));
        var original = node.Clone();
        var referenceStamp = OutputRevisionReferenceStamp(root);
        var existing = TaskSubagents.Read(GetNodeClone(node.Id)?.Metadata.GetValueOrDefault("TaskSubagentsV1"), root, node.Id);
        // Saved state counts only when its stored hash equals the new one; otherwise state stays
        // null and a new plan is requested.
        TaskSubagentState? state = existing?.InputHash == inputHash ? existing : null;
        // For a fixed-flow revision no new team is planned: changed inputs throw, and a step with
        // no saved state runs as one call with unscoped, non-expanding directions.
        if (state is null && node.Metadata.GetValueOrDefault("TaskRevisionFixedFlowV1") == "true")
        {
            if (existing is not null) throw new InvalidOperationException("The revised team's original inputs changed. Review it before creating a different workflow.");
            return await ExecuteBusinessAutomationSelectedProviderAsync(
                node, kind, prompt + "\n\n" + TaskSubagents.Directions("", false), ct, null, null, "read_only", true, "live");
        }
        // The gate is shared with the session for checkpoint writes and is disposed in the finally
        // block.
        SemaphoreSlim saveGate = new(1, 1);
        var session = new TaskSubagentSession { request = new() { service = this, node = node, instruction = instruction, prompt = prompt, ct = ct },
            root = root, inputHash = inputHash, decisionContext = decisionContext, workspace = workspace, board = board, saveGate = saveGate };
        session.run = new TaskSubagentRun { session = session, token = ct };
        // The session's state is set before persisting so the session writes the latest snapshot.
        Task SaveSubagentCheckpointAsync(TaskSubagentState saved, CancellationToken t) { session.state = saved; return session.PersistAsync(t); }

        try
        {
            if (state is null)
            {
                // Expansion is allowed while the root has fewer than two generated direct
                // children: zero or one gives true, two gives false.
                var canExpand = GetCanvasTaskGeneratedChildNodes(root)
                    .Count(child => IsBusinessAutomationGeneratedTaskChild(child) && child.ParentId == root) < 2;
                // A fresh scope id per planning request is passed to both Directions and
                // ParsePlan, so only a reply in this request's format parses as a plan.
                var directionScope = Guid.NewGuid().ToString("N");
                var planResult = await ExecuteBusinessAutomationSelectedProviderAsync(
                    node, kind, prompt + "\n\n" + TaskSubagents.Directions(directionScope, canExpand), ct, null, null, "read_only", true, "live");
                ct.ThrowIfCancellationRequested();
                var parsed = TaskSubagents.ParsePlan(planResult.Text ?? "", directionScope, "");
                // An unparseable reply is returned as the step's ordinary result.
                if (!parsed.HasValue) return planResult;

                // The plan state is written to the step in one board-owner mutation, within the
                // bounded team allocation. If ownership is lost, the run is cancelled rather than
                // leaving a half-written plan.
                if (!TryExecuteBoardOwnerMutation(board, () =>
                    new TaskSubagentPlanCommit { canExpand = canExpand, plan = parsed, run = session.run }.Apply()))
                    throw new OperationCanceledException(ct);
                // State is read back from node metadata after the commit, so the checkpoint
                // matches what Apply wrote.
                await SaveSubagentCheckpointAsync(state = TaskSubagents.Read(GetNodeClone(node.Id)?.Metadata.GetValueOrDefault(TaskSubagents.StateKey), root, node.Id)!, ct);
            }
            else
            {
                var saved = await ReadTaskCheckpointAsync(root, workspace,
                    $"subagents-{node.Id:N}.json", ct);
                var disk = TaskSubagents.Read(saved, root, node.Id);
                // Canvas and disk must share a session id. A missing file is accepted only at
                // revision 0. A newer disk revision wins: canvas 3 and disk 5 takes disk, while
                // disk 2 keeps canvas.
                if (disk is not null && disk.SessionId != state.SessionId)
                    throw new InvalidOperationException("Subagent checkpoint differs from the canvas. Review it before continuing.");
                if (disk is null && state.Revision > 0)
                    throw new InvalidOperationException("The saved subagent checkpoint is missing. No request was repeated.");
                if (disk is not null && disk.Revision >= state.Revision) state = disk;

                await SaveSubagentCheckpointAsync(state, ct);
                // A completed team returns its stored result without contacting the provider.
                if (state.Phase == MediaGenerationStatusCompleted)
                {
                    return new BusinessAutomationLlmResult(state.Result, null);
                }

                // When approved, blocked agents are requeued too, even though blocked alone does
                // not require approval; completed agents keep their results.
                if (state.Phase is "combining" or "planning" or "interrupted" ||
                    state.Agents.Any(a => a.Status is "running" or "uncertain" or MediaGenerationStatusFailed))
                {
                    if (GetNodeClone(node.Id)?.Metadata.GetValueOrDefault("TaskSubagentsResumeApproved") != "true")
                        throw new InvalidOperationException("A subagent request was interrupted. Review unfinished work before sending another request; completed results are kept.");
                    foreach (var agent in state.Agents.Where(a => a.Status is "running" or "uncertain" or MediaGenerationStatusFailed or "blocked"))
                    { agent.Status = MediaGenerationStatusQueued; agent.Error = ""; }
                }

                state.Phase = "delegating";
                await SaveSubagentCheckpointAsync(state, ct);
            }
            _currentTaskWorkLease.Value?.Dispose();
            _currentTaskWorkLease.Value = null;
            // Removing the approval flag means a later interruption needs fresh approval.
            var approved = GetNodeClone(node.Id)!;
            approved.Metadata.Remove("TaskSubagentsResumeApproved");
            ReplaceNodeSnapshotWithoutUndo(approved, false, true, true);
            // The linked source lets the session cancel its agents without cancelling the caller's
            // token.
            using var owned = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var token = owned.Token;
            session.owned = owned; session.run.token = token;

            // Only top-level agents, those with an empty Parent, are started here.
            await session.RunAgentsAsReadyAsync(state.Agents.Where(a => a.Parent.Length == 0).ToArray());

            // If any agent is not completed, the failed phase is saved before throwing, and
            // finished agent results stay in the state.
            if (state.Agents.Any(a => a.Status != MediaGenerationStatusCompleted))
            {
                state.Phase = MediaGenerationStatusFailed; await SaveSubagentCheckpointAsync(state, token);
                throw new InvalidOperationException("Some subagents need attention. Their completed files remain available.");
            }
            await SaveSubagentCheckpointAsync(state, token);
            // Saving the combining phase first means an interruption during the merge requires
            // approval on the next run.
            state.Phase = "combining"; await SaveSubagentCheckpointAsync(state, token);
            // The coordinator sees the instruction plus the title and result of each top-level
            // agent only.
            var result = await session.RequestUsableTextAsync(node.Id, "Coordinator", node.Prompt ?? "Combine outputs",
                "Deliver the parent's full requested result from these actual specialist outputs. Do not invent checks or external work.\nGoal:\n" +
                    instruction + "\n" + string.Join("\n\n", state.Agents.Where(a => a.Parent.Length == 0).Select(a => a.Title + "\n" + a.Result)),
                "", false);
            var final2 = result;
            // A completed phase makes the next call return this result directly.
            state.Result = final2; state.Phase = MediaGenerationStatusCompleted;
            await SaveSubagentCheckpointAsync(state, token);
            return new BusinessAutomationLlmResult(final2, null);
        }
        catch (OperationCanceledException)
        {
            // Interruption is recorded only while this run still owns the board. The save uses
            // CancellationToken.None so it is not skipped, its errors are swallowed, and the
            // original cancellation is rethrown.
            if (state is not null && IsBoardMutationOwnerCurrent(board))
            {
                state.Phase = "interrupted";
                try { await SaveSubagentCheckpointAsync(state, CancellationToken.None); } catch { }
            }
            throw;
        }
        finally
        {
            saveGate.Dispose();
        }
    }
}
