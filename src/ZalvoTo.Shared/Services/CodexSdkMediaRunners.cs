/*
 * Turns prompts into bridge requests for image generation and text tasks, and sends each one
 * either to the bridge service or to a caller-supplied dispatch delegate. The reply is then mapped
 * back into the app's own result records. Both runners trim the prompt first, and a blank prompt
 * returns a failure result without calling anything. Task settings travel in an options record
 * whose defaults fill the request when no options are passed. Two policy classes pick the text
 * model and reasoning effort from settings, and decide whether a bridge reply fits its request.
 * They admit CLI replies only for a tightly constrained canvas planner stream.
 */
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ZalvoTo.Shared.Services;

internal static class CodexSdkImageRunner
{
    public static async Task<CodexImageGenerationResult> RunAsync(
        string prompt,
        IBridgeService bridgeService,
        string? workingDir = null,
        string? model = null,
        string? size = null,
        string? quality = null,
        CancellationToken cancellationToken = default,
        IReadOnlyList<CodexImageReference>? referenceImages = null,
        string? action = null,
        Func<BridgeCodexImageRequest, CancellationToken, Task<BridgeCodexImageResult>>? dispatch = null,
        OpenAiImageOptions? imageOptions = null)
    {
        var normalizedPrompt = prompt.Trim();
        if (string.IsNullOrWhiteSpace(normalizedPrompt))
            return Failure("TypeScript SDK image generation prompt is empty.");

        // A null reference list becomes an empty array. Entries that are null or have no bytes are
        // dropped, a blank MIME type falls back to image/png, and a blank file name becomes null
        // rather than an empty string.
        var references = referenceImages?
            .Where(reference => reference is not null && reference.ImageBytes is { Length: > 0 })
            .Select(reference => new BridgeCodexImageReference
            {
                Base64 = Convert.ToBase64String(reference.ImageBytes),
                MimeType = string.IsNullOrWhiteSpace(reference.MimeType) ? "image/png" : reference.MimeType.Trim(),
                FileName = string.IsNullOrWhiteSpace(reference.FileName) ? null : reference.FileName.Trim()
            })
            .ToArray() ?? Array.Empty<BridgeCodexImageReference>();

        // When dispatch is given, the identical request goes to it instead of the bridge service.
        // Both branches build the same request, so a change to one must be copied to the other.
        var result = await (dispatch is null
            ? bridgeService.RunCodexImageAsync(new BridgeCodexImageRequest
            {
                Prompt = normalizedPrompt,
                WorkingDir = workingDir,
                Model = model,
                Size = size,
                Quality = quality,
                ReferenceImages = [.. references],
                Action = action,
                ImageOptions = imageOptions
            }, cancellationToken)
            : dispatch(new BridgeCodexImageRequest
            {
                Prompt = normalizedPrompt,
                WorkingDir = workingDir,
                Model = model,
                Size = size,
                Quality = quality,
                ReferenceImages = [.. references],
                Action = action,
                ImageOptions = imageOptions
            }, cancellationToken))
            .ConfigureAwait(false);

        // On success the base64 payload is decoded into raw bytes, and the revised prompt is
        // passed through. On failure the reply's error is used, or a generic message if the reply
        // has none.
        return result.Success
            ? new CodexImageGenerationResult(true, Convert.FromBase64String(result.DataBase64!), null, result.RevisedPrompt)
            : Failure(result.Error ?? "TypeScript SDK image generation failed.");
    }

    /// <summary>
    /// Gives an empty byte array rather than null, so callers can read the bytes without a null
    /// check.
    /// </summary>
    private static CodexImageGenerationResult Failure(string error)
        => new(false, Array.Empty<byte>(), error, null);
}

/// <summary>
/// With no arguments, a run is read-only with on-request approval, has network access on and uses
/// live web search. The intent is general and the node kind is ai-task.
/// </summary>
internal sealed record CodexSdkTaskRunOptions(
    string? WorkingDir = null,
    string? Model = null,
    string? ReasoningEffort = null,
    string? ThreadId = null,
    string Intent = "general",
    string NodeKind = "ai-task",
    string Sandbox = "read_only",
    string ApprovalPolicy = "on-request",
    bool NetworkAccessEnabled = true,
    string WebSearchMode = "live",
    string? OutputSchemaJson = null);

internal static class CodexSdkTaskRunner
{
    /// <summary>
    /// Runs a text task prompt through the bridge, or through dispatch if supplied, and copies
    /// the reply's fields into a CodexRunResult unchanged; the working directory and model are
    /// the request's, as the reply does not carry them.
    /// </summary>
    public static async Task<CodexRunResult> RunPromptAsync(
        string prompt,
        IBridgeService bridgeService,
        CodexSdkTaskRunOptions? options = null,
        CancellationToken cancellationToken = default,
        Func<BridgeCodexRunRequest, CancellationToken, Task<BridgeCodexRunResult>>? dispatch = null)
    {
        var normalizedPrompt = prompt.Trim();
        if (string.IsNullOrWhiteSpace(normalizedPrompt))
            return Failure("TypeScript SDK task prompt is empty.");

        // A null options argument uses the record defaults, so every request field is always set
        // from one place.
        var resolved = options ?? new CodexSdkTaskRunOptions();
        var request = new BridgeCodexRunRequest
        {
            Prompt = normalizedPrompt,
            WorkingDir = resolved.WorkingDir,
            Model = resolved.Model,
            ReasoningEffort = resolved.ReasoningEffort,
            ThreadId = resolved.ThreadId,
            Intent = resolved.Intent,
            NodeKind = resolved.NodeKind,
            Sandbox = resolved.Sandbox,
            ApprovalPolicy = resolved.ApprovalPolicy,
            NetworkAccessEnabled = resolved.NetworkAccessEnabled,
            WebSearchMode = resolved.WebSearchMode,
            OutputSchemaJson = resolved.OutputSchemaJson
        };
        var result = await (dispatch is null
            ? bridgeService.RunCodexThreadAsync(request, cancellationToken)
            : dispatch(request, cancellationToken))
            .ConfigureAwait(false);
        // No reply at all means no bridge answered (it is not running, or hosted access is off).
        if (result is null)
            return Failure("Codex needs the local bridge. Start the bridge or choose another provider.");

        // A missing working directory or model is reported as an empty string instead of null.
        return new CodexRunResult(
            result.Success,
            result.FinalResponse,
            result.Error,
            result.ProviderKind,
            result.ThreadId,
            result.TurnId,
            string.Empty,
            result.Status,
            request.WorkingDir ?? string.Empty,
            request.Model ?? string.Empty,
            result.ChangedFiles,
            result.CommandLogs,
            result.ApprovalEvents,
            0,
            result.ToolEvents,
            result.Progress);
    }

    /// <summary>
    /// Every string field is empty, the provider is Unknown, all collections are empty arrays and
    /// progress is null. This lets callers read a failed result the same way as a real reply.
    /// </summary>
    private static CodexRunResult Failure(string error)
        => new(
            false,
            string.Empty,
            error,
            CodexProviderKind.Unknown,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            Array.Empty<BridgeCodexChangedFile>(),
            Array.Empty<BridgeCodexCommandLog>(),
            Array.Empty<BridgeCodexApprovalEvent>(),
            0,
            Array.Empty<BridgeCodexToolEvent>(),
            null);
}

/// <summary>
/// Chooses the text model and reasoning effort from AI settings, and follows the release policy's
/// forced-provider flag for whether this path is active.
/// </summary>
internal static class CodexSdkTextExecutionPolicy
{
    public static bool IsActive => VelleLinReleasePolicy.ForceCodexProvider;

    /// <summary>
    /// Null settings pass a null model to the resolver, which then picks its own value.
    /// </summary>
    public static string ResolveModel(AiSettings? settings)
        => AiSettings.ResolveCodexExecTextModel(settings?.CodexTextModel);

    public static string ResolveReasoningEffort(AiSettings? settings)
        => AiReasoningEffort.NormalizeCodexCli(settings?.CodexReasoningEffort);
}

internal static class CodexTaskResponsePolicy
{
    /// <summary>
    /// True only when every check holds: canvas draft streaming without chat streaming, node kind
    /// canvas-revision, restricted tools, no network or web search, and the TypeScriptSdk provider
    /// and runtime. The sandbox must be read-only, approval limited, there must be no thread or
    /// project read id, a schema must be present, and the progress id must be a non-empty GUID. For
    /// example, a request that otherwise qualifies but carries a ThreadId returns false.
    /// </summary>
    internal static bool IsCanvasPlannerStream(BridgeCodexRunRequest? request)
    {
        // Both spellings of read-only are accepted, since either form may appear.
        var readOnlySandbox = request?.Sandbox is "read_only" or "read-only";
        var readOnlyApproval = request?.ApprovalPolicy is "never" or "on-request";
        return request is not null
               && request.CanvasDraftStreaming
               && !request.ChatAnswerStreaming
               && request.NodeKind == "canvas-revision"
               && request.TaskTextToolsRestricted
               && request.NetworkAccessEnabled == false
               && request.WebSearchMode == "disabled"
               && request.ProviderKind == "TypeScriptSdk"
               && request.Runtime == "TypeScriptSdk"
               && readOnlySandbox
               && (string.IsNullOrEmpty(request.SandboxMode)
                   || request.SandboxMode is "read_only" or "read-only")
               && readOnlyApproval
               && string.IsNullOrEmpty(request.ThreadId)
               && string.IsNullOrEmpty(request.ProjectReadId)
               && !string.IsNullOrWhiteSpace(request.OutputSchemaJson)
               && Guid.TryParse(request.ProgressId, out var progressId)
               && progressId != Guid.Empty;
    }

    internal static bool Accepts(BridgeCodexRunRequest? request, BridgeCodexRunResult? response)
    {
        // A missing reply is never accepted.
        if (response is null) return false;
        // A TypeScriptSdk reply is accepted whatever the request was.
        if (response.ProviderKind == CodexProviderKind.TypeScriptSdk) return true;

        // Non-canvas CLI fallback remains rejected.
        var acceptedLegacyCliCanvas = response.ProviderKind == CodexProviderKind.Cli
                                      && IsCanvasPlannerStream(request)
                                      && response.SandboxMode is "read_only" or "read-only";
        // The request is never null here, because acceptedLegacyCliCanvas already required
        // IsCanvasPlannerStream to pass. A CLI reply also needs thread and turn ids, matching
        // progress, and changed files, command logs and approval events all present and empty. A
        // failed reply passes without a status check, while a successful one must be completed
        // with a non-blank answer. For example, a CLI reply with one command log is rejected.
        return acceptedLegacyCliCanvas
               && !string.IsNullOrWhiteSpace(response.ThreadId)
               && !string.IsNullOrWhiteSpace(response.TurnId)
               && (response.Progress is null
                   || response.Progress.ProgressId == request!.ProgressId)
               && response.ChangedFiles is { Count: 0 }
               && response.CommandLogs is { Count: 0 }
               && response.ApprovalEvents is { Count: 0 }
               && (!response.Success
                   || (response.Status == "completed"
                       && !string.IsNullOrWhiteSpace(response.FinalResponse)));
    }
}
