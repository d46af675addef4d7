using System.Security.Cryptography;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Core.Interfaces;

public sealed class CanvasBusinessCopyResult
{
    public CanvasWorkspaceInfo Folder { get; set; } = new();
    public int CopiedFiles { get; set; }
    public long CopiedBytes { get; set; }
    public string[] Omitted { get; set; } = [];
}

/// <summary>Complete authority returned with a legacy copy until its caller persists Board.</summary>
public sealed class CanvasBusinessCopyRecovery
{
    /// <summary>
    /// Board may be null until it is set; the copy counts mirror CanvasBusinessCopyResult.
    /// </summary>
    public CanvasWorkspaceInfo Folder { get; set; } = new();
    public BoardModel Board { get; set; }
    public int CopiedFiles { get; set; }
    public long CopiedBytes { get; set; }
    public string[] Omitted { get; set; } = [];
}

/// <summary>One exact-root sandbox proof; ownership matching keeps it non-authorizing.</summary>
public sealed class CanvasExecutionDiagnostic
{
    /// <summary>Required checks; every value is `passed`, `failed` or `not-checked`.</summary>
    public static readonly string[] CheckNames =
        ["ownCode", "ownBuild", "outsideRead", "outsideWrite", "canvasState"];

    public int Schema { get; set; }
    public string Id { get; set; } = "";
    public Guid CanvasId { get; set; }
    public string WorkspaceToken { get; set; } = "";
    public string RootPath { get; set; } = "";
    public string StartedAtUtc { get; set; } = "";
    public string CheckedAtUtc { get; set; } = "";
    public bool Success { get; set; }
    public bool NetworkAccessEnabled { get; set; }
    public int ModelRequests { get; set; }
    public string Reason { get; set; } = "";
    public string Status { get; set; } = "";
    public Dictionary<string, string> Checks { get; set; } = [];
    public bool ExecutionAuthorized { get; set; }
    public string Message { get; set; } = "";

    /// <summary>Accepts only this Canvas's matching non-authorizing direct workspace diagnostic.</summary>
    public void RequireOwner(CanvasWorkspaceInfo owner, bool network)
    {
        // The one accepted shape where isolation was turned off: unrestricted status, every check
        // not-checked, and Success false.
        bool validLocalCheckingDisabled = Status == "unrestricted" && Reason == "isolation-disabled" &&
            !Success && Checks is not null && CheckNames.All(key =>
                Checks.TryGetValue(key, out string? value) && value == "not-checked");
        // Every field must agree with the owner, and ModelRequests must be zero. Any diagnostic
        // that claims ExecutionAuthorized is rejected outright, so a passing result never grants
        // execution by itself.
        if (Schema != 1 || !Guid.TryParse(Id, out Guid diagnosticId) ||
            CanvasId != owner.CanvasId || WorkspaceToken != owner.WorkspaceToken ||
            RootPath != owner.RootPath ||
            NetworkAccessEnabled != network || ModelRequests != 0 || ExecutionAuthorized ||
            !DateTimeOffset.TryParse(CheckedAtUtc, out _) ||
            Checks is null || Checks.Count != CheckNames.Length ||
            CheckNames.Any(key => !Checks.TryGetValue(key, out string? value) ||
                value is not ("passed" or "failed" or "not-checked")) ||
            Success != CheckNames.All(key => Checks[key] == "passed") ||
            (!validLocalCheckingDisabled &&
             (Success ? Reason != "checked" || Status != "checked" : Status != "needs-review")))
            throw new IOException("The local check does not match this Canvas or did not return complete evidence. No execution was authorized.");
    }
}

/// <summary>Only a settled host process may create/select this authority.</summary>
public interface ICanvasWorkspaceBridge
{
    /// <summary>Binds to the exact saved Canvas.</summary>
    IBridgeService ForCanvas(Guid canvasId, string use = "task");

    /// <summary>A captured EXECUTE authority's own bridge; never consults Canvas selection.</summary>
    IBridgeService? ForCapturedCanvas(CanvasWorkspaceInfo workspace) => null;

    /// <summary>Returns the saved authority for this exact Canvas; never creates or falls back.</summary>
    Task<CanvasWorkspaceInfo> ReadCanvasWorkspaceAsync(
        Guid canvasId, CancellationToken ct = default);

    /// <summary>Lists only non-disposed saved Canvas authorities.</summary>
    Task<IReadOnlyList<CanvasWorkspaceInfo>> ListCanvasWorkspacesAsync(
        CancellationToken ct = default);

    /// <summary>Copies the unsaved Canvas identity into its own folder before a clone can save.</summary>
    Task<CanvasWorkspaceInfo> PrepareCanvasWorkspaceAsync(Guid canvasId, string title,
        IReadOnlyList<string> assets, IReadOnlyList<Guid> taskIds, CancellationToken ct = default);

    /// <summary>
    /// Null when this bridge is not bound to a single Canvas.
    /// </summary>
    Guid? ScopedCanvasId { get; }
}

/// <summary>
/// A Canvas workspace is matched by CanvasId, WorkspaceToken and RootPath together, as RequireOwner
/// compares all three.
/// </summary>
public sealed class CanvasWorkspaceInfo : BridgeWorkspaceInfo
{
    public int Version { get; set; }
    public Guid CanvasId { get; set; }
    /// <summary>Review authority supplied by each caller; changing it has no execution effect.</summary>
    public string WorkspaceRoot { get; set; } = "";
    public string WorkspaceToken { get; set; } = "";
    public bool LegacyImported { get; set; }

    /// <summary>Installation-relative folder that only the owning host can resolve or remove.</summary>
    public string RelativePath { get; set; } = "";

    public string Title { get; set; } = "";

    /// <summary>Machine-readable saved-original or staged-copy state for the toolbar.</summary>
    public string DuplicateStatus { get; set; } = "";
}
