namespace ZalvoTo.Shared.Services;

/// <summary>What a chat activity on the code map was: a question asked, or an answer given.</summary>
public enum ActivityKind
{
    Question,
    Answer
}

/// <summary>One chat activity tied to a file of the code map, as the feature clusters link it.</summary>
public sealed class ActivityEventItem
{
    public ActivityKind Kind { get; set; }
    public string? Text { get; set; }
    public string? FilePath { get; set; }
    public string? FileName { get; set; }
    public string? FileId { get; set; }
}
