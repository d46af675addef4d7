using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// The outcome of one Codex/CLI text run: whether it worked, the final output or error, which
/// provider ran it, and the thread, files, commands, approvals and tool events it reported.
/// </summary>
public sealed record CodexRunResult(
    bool Success,
    string Output,
    string? Error,
    CodexProviderKind ProviderKind,
    string ThreadId = "",
    string TurnId = "",
    string ActiveTurnId = "",
    string Status = "",
    string WorkingDir = "",
    string Model = "",
    IReadOnlyList<BridgeCodexChangedFile>? ChangedFiles = null,
    IReadOnlyList<BridgeCodexCommandLog>? CommandLogs = null,
    IReadOnlyList<BridgeCodexApprovalEvent>? ApprovalEvents = null,
    int HookExecutionCount = 0,
    IReadOnlyList<BridgeCodexToolEvent>? ToolEvents = null,
    BridgeCodexProgress? Progress = null);

/// <summary>The outcome of one image generation: the image bytes or an error, and the revised prompt.</summary>
public sealed record CodexImageGenerationResult(bool Success, byte[] ImageBytes, string? Error, string? RevisedPrompt)
{
    /// <summary>The format the image bytes start with (PNG, JPEG, WebP or GIF); PNG when unknown.</summary>
    public string MimeType => ImageBytes switch
    {
        [0xFF, 0xD8, ..] => "image/jpeg",
        [(byte)'R', (byte)'I', (byte)'F', (byte)'F', _, _, _, _, (byte)'W', (byte)'E', (byte)'B', (byte)'P', ..] => "image/webp",
        [(byte)'G', (byte)'I', (byte)'F', ..] => "image/gif",
        _ => "image/png"
    };
}

/// <summary>A reference image handed to an image run.</summary>
public sealed record CodexImageReference(byte[] ImageBytes, string? MimeType, string? FileName);

/// <summary>
/// Runs one text prompt through the local CLI provider the settings name: Codex through the
/// bridge's SDK runner, Gemini through the Gemini CLI runner.
/// </summary>
internal static class LocalCliPromptRunner
{
    public static Task<CodexRunResult> RunPromptAsync(
        AiProvider provider,
        string prompt,
        IBridgeService? bridgeService,
        string? workingDir = null,
        string? model = null,
        CancellationToken cancellationToken = default)
    {
        switch (provider)
        {
            case AiProvider.GoogleGeminiCli:
                return GeminiCliRunner.RunPromptAsync(prompt, bridgeService, workingDir, model, cancellationToken);
            case AiProvider.OpenAiCodex when bridgeService != null:
                return CodexSdkTaskRunner.RunPromptAsync(prompt, bridgeService, new CodexSdkTaskRunOptions(WorkingDir: workingDir, Model: model), cancellationToken);
            case AiProvider.OpenAiCodex:
                return Task.FromResult(new CodexRunResult(false, string.Empty, "Codex provider requires local bridge connectivity.", CodexProviderKind.Unavailable));
            default:
                return Task.FromResult(new CodexRunResult(false, string.Empty, $"{provider} is not a local CLI provider.", CodexProviderKind.Unknown));
        }
    }
}

/// <summary>Path helpers for files the bridge writes for CLI runs (forward slashes).</summary>
internal static class BridgeCliPathHelper
{
    /// <summary>A trimmed working directory with forward slashes and no trailing slash; "." when none.</summary>
    public static string NormalizeWorkingDirectory(string? workingDir)
    {
        var normalized = (workingDir ?? string.Empty).Trim().Replace('\\', '/');
        if (normalized.Length > 1)
        {
            normalized = normalized.TrimEnd('/');
        }

        return normalized.Length == 0 ? "." : normalized;
    }

    public static string Combine(string basePath, string relativePath)
    {
        var relative = (relativePath ?? string.Empty).Replace('\\', '/').TrimStart('/');
        var root = NormalizeWorkingDirectory(basePath);
        if (relative.Length == 0)
        {
            return root;
        }

        return root == "." ? relative : root.TrimEnd('/') + "/" + relative;
    }
}
