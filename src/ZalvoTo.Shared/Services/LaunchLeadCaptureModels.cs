using System.Net;

namespace ZalvoTo.Shared.Services;

/// <summary>An e-mail sign-up for a product's launch list and where it came from.</summary>
public sealed class LaunchLeadCaptureRequest
{
    public string Email { get; init; } = string.Empty;
    public string? ProductKey { get; init; }
    public string? SourcePath { get; init; }
    public string? Intent { get; init; }
    public string? Locale { get; init; }
    public string? Referrer { get; init; }
    public string? UserAgent { get; init; }
    public Dictionary<string, object>? Metadata { get; init; }
}

/// <summary>Whether the sign-up was kept, and the message to show either way.</summary>
public sealed record LaunchLeadCaptureResult(bool Success, string Message)
{
    public static LaunchLeadCaptureResult Ok(string message) => new(true, message);
    public static LaunchLeadCaptureResult Failed(string message) => new(false, message);
}

/// <summary>One insert request: its status, whether it counts as stored, and the error body.</summary>
internal sealed record LeadInsertAttempt(HttpStatusCode StatusCode, bool IsAccepted, string ErrorBody);
