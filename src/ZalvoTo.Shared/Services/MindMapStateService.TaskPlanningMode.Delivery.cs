/*
 * Prepares the final output step of a code-producing Task so it can inspect the work folder. It
 * returns without touching the request unless the node is a generated output child of the current
 * run's root. The Task must also have completed at least one workspace-agent step, and none of the
 * excluded run modes or text-only markers may apply. When all of this holds, it resolves the
 * approved directory and verifies the code correction. It then points the request at that folder
 * with full access and no approval prompts, and appends instructions limiting the step to
 * inspection and delivery.
 */
using System.Text.Json;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService
{
    private async Task ApplyNormalCodeDeliveryRequestAsync(
        NodeModel? node, BridgeCodexRunRequest request, CancellationToken ct)
    {
        var owner = _canvasTaskRunOwner.Value;
        // Each guard returns silently, so steps that fail any condition run with the request
        // exactly as given.
        if (node is null || owner is null || request.NodeKind != "output" ||
            TaskRootFor(node) != owner.RootId || !IsBusinessAutomationGeneratedTaskChild(node) ||
            _independentTextRunner || owner.ProjectRead is not null || owner.BusinessRun is not null ||
            IsLaunchPreparationOnly(node) || IsIsolatedLaunch(node) ||
            node.Metadata.GetValueOrDefault(TaskPlanAdditionalTextOnlyKey) == "true") return;
        var root = GetNodeClone(owner.RootId);
        if (root is null || root.Metadata.ContainsKey("TaskBrowserRepairV1") ||
            root.Metadata.GetValueOrDefault(TaskPlanAdditionalTextOnlyKey) == "true") return;
        // The delivery step only gets folder access if at least one sibling step finished with
        // workspace-agent as its source mode.
        if (!GetCanvasTaskGeneratedChildNodes(owner.RootId).Any(step =>
            CanvasTaskOutcomePolicy.State(step) == MediaGenerationStatusCompleted &&
            step.Metadata.GetValueOrDefault("AutomationLastRunSourceMode") == "workspace-agent"))
            return;
        var directory = await ResolveApprovedTaskDirectoryAsync(
            node, Array.Empty<BusinessAutomationContextSource>(), ResolveBusinessAutomationInstruction(node), ct);
        EnsureCanvasTaskRunCurrent(ct);
        // A blank directory is raised as a review exception rather than letting the report run
        // without its folder.
        if (string.IsNullOrWhiteSpace(directory))
            throw new TaskWorkspaceInputReviewException(
                "The original code work folder is unavailable for final inspection. Review it before continuing.");
        // The code correction is verified before the request is changed, so a failed check leaves
        // it untouched.
        await VerifyCodeCorrectionAsync(owner.RootId, ct);
        // Each pair of request properties gets the same value.
        request.WorkingDirectory = request.WorkingDir = directory;
        request.SandboxMode = request.Sandbox = "full_access";
        // Clearing ThreadId starts a fresh thread instead of continuing an earlier conversation.
        request.ApprovalPolicy = "never"; request.ThreadId = null;
        request.Prompt += "\n\nThe final report uses the same ordinary local-account access as this Task's " +
            "completed code work. Its starting folder is: " + directory + ". Inspect the actual files here when " +
            "needed; this folder is not an OS isolation boundary. This step is inspection and delivery only: do " +
            "not modify source files, rerun implementation, install packages, publish, spend money or change " +
            "accounts. Retain observed verification results and distinguish them from untested behavior and " +
            "unknown business value.";
    }
}
