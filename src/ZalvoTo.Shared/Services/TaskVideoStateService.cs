/*
 * Defines the data for one video request draft. A reference record pairs a produced file with its
 * MIME type, and a mutable state class has settable properties whose defaults describe an unsent
 * draft.
 */
using System.Text.Json;
using System.Security.Cryptography;

namespace ZalvoTo.Shared.Services;

public sealed record TaskVideoReference(TaskProducedFile File, string Mime);

/// <summary>Durable, per-user draft for one review-first video request.</summary>
public sealed class TaskVideoState
{
    /// <summary>
    /// A new state starts at version 1.
    /// </summary>
    public int Version { get; set; } = 1;
    public Guid RootId { get; set; }
    public Guid StepId { get; set; }
    public string WorkspaceToken { get; set; } = "";
    public int Revision { get; set; }
    public string InputHash { get; set; } = "";
    public string Prompt { get; set; } = "";
    /// <summary>
    /// A new state starts in review, and its notice says that no request has been sent.
    /// </summary>
    public string Status { get; set; } = "review";
    public string Notice { get; set; } = "Review the video brief and reference image. No video request has been sent.";
    public Guid RequestId { get; set; }
    public List<Guid> RequestHistory { get; set; } = new();
    public List<TaskVideoReference> References { get; set; } = new();
    public int Points { get; set; }
    public int Seconds { get; set; }
    public double Duration { get; set; }
    public string UserId { get; set; } = "";
    public string SelectedImage { get; set; } = "";
    public string Size { get; set; } = "";
    public TaskProducedFile? File { get; set; }
    public string Poster { get; set; } = "";
}
