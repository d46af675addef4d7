/*
 * Returns the business program already stored for an AI Task root, or builds one from the task's
 * request text and panel steps and saves it under the board mutation owner captured here.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;
using Markdig;
using Microsoft.Extensions.Logging.Abstractions;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService
{
    internal async Task<TaskBusinessProgram> EnsureTaskBusinessProgramAsync(Guid rootId, CancellationToken ct)
    {
        EnsureDesktopTaskAdmission();
        var existing = GetTaskBusinessProgram(rootId);
        if (existing != null) return existing;
        // The owner is captured before the node is read and is then passed to the save, so a
        // Canvas switch at this point makes the call throw.
        var owner = CaptureBoardMutationOwner();
        if (!IsBoardMutationOwnerCurrent(owner)) throw new InvalidOperationException("The active Canvas changed. Reopen the Task before creating its business program.");
        var root = GetNodeClone(rootId) ?? throw new InvalidOperationException("The Task no longer exists.");
        if (!IsBusinessAutomationRootAiTaskNode(root)) throw new InvalidOperationException("A business program belongs to an AI Task root.");
        // Candidate request texts are passed in order: stored user request, automation
        // instruction, response, then prompt.
        var request = FirstNonEmpty(new[] { root.Metadata.GetValueOrDefault("CanvasTaskUserRequest"), root.Metadata.GetValueOrDefault("AutomationInstruction"), root.Response, root.Prompt });
        var snapshot = GetCanvasTaskPanelSnapshot(rootId);
        // Steps with an empty id are dropped, and a missing snapshot passes null instead of an
        // array.
        var program = TaskBusinessProgramPolicy.Create(rootId, request, snapshot?.Steps.Where(static step => step.Id != Guid.Empty).ToArray());
        await SaveTaskBusinessProgramAsync(program, 0, owner, "Create business program", ct);
        return program;
    }
}
