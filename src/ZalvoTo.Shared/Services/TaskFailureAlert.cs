namespace ZalvoTo.Shared.Services;

/// <summary>
/// One failure notice for the popup: which board (and board epoch) it belongs to, the Task root
/// it names (Guid.Empty when none), a short title and the already-masked detail.
/// </summary>
public sealed record TaskFailureAlert(Guid Id, Guid? BoardId, Guid RootId, string Title, string Detail)
{
    public long BoardEpoch { get; init; }
}
