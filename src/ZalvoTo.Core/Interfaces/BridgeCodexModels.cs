namespace ZalvoTo.Core.Interfaces;

/// <summary>
/// One step reported while a Codex run works: a command, file change, search, tool call or plan
/// step. ParentId links it to the step it belongs to; times are round-trip "O" UTC strings.
/// </summary>
public sealed class BridgeCodexProgressEvent
{
    public string Id { get; set; } = string.Empty;
    public string ParentId { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    public string Program { get; set; } = string.Empty;
    public string FailureKind { get; set; } = string.Empty;
    public int RepeatedFailures { get; set; }
    public string StartedAtUtc { get; set; } = string.Empty;
    public string UpdatedAtUtc { get; set; } = string.Empty;
}

/// <summary>A file the run changed; ChangeType is "add", "update" or "delete" as the bridge reports it.</summary>
public sealed class BridgeCodexChangedFile
{
    public string Path { get; set; } = string.Empty;
    public string ChangeType { get; set; } = string.Empty;
}

/// <summary>
/// A command the run executed. ExitCode stays null while it runs or when none was seen;
/// TimedOut is null when the bridge did not say.
/// </summary>
public sealed class BridgeCodexCommandLog
{
    public string Id { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public int? ExitCode { get; set; }
    public bool? TimedOut { get; set; }
}

public sealed class BridgeCodexApprovalEvent
{
    public string Id { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
}

public sealed class BridgeCodexToolEvent
{
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
}

/// <summary>An image handed to an image run as a reference, as base64 with its type.</summary>
public sealed class BridgeCodexImageReference
{
    public string Base64 { get; set; } = string.Empty;
    public string MimeType { get; set; } = "image/png";
    public string? FileName { get; set; }
}

/// <summary>Generated image as base64; on failure Success is false and Error says why.</summary>
public sealed class BridgeCodexImageResult
{
    public bool Success { get; set; }
    public string? DataBase64 { get; set; }
    public string? MimeType { get; set; }
    public string? RevisedPrompt { get; set; }
    public CodexProviderKind ProviderKind { get; set; } = CodexProviderKind.Unavailable;
    public string? Error { get; set; }
}

/// <summary>
/// A canvas image attached to a chat run: the asset it came from, its checked type and size, and
/// the SHA-256 of the bytes that were checked.
/// </summary>
public sealed class BridgeCanvasChatImage
{
    public Guid NodeId { get; set; }
    public string AssetPath { get; set; } = string.Empty;
    public string MimeType { get; set; } = string.Empty;
    public long ByteLength { get; set; }
    public string Sha256 { get; set; } = string.Empty;
}
