namespace ZalvoTo.Shared.Services;

/// <summary>An open tab as remembered between sessions: the board and the title it showed.</summary>
public sealed class SessionTabState
{
    public Guid BoardId { get; set; }
    public string Title { get; set; } = string.Empty;
}
