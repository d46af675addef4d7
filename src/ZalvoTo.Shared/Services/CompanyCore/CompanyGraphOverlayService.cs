using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services.CompanyCore;

/// <summary>What the company graph overlay shows: the note it was opened from and the company's loaded state.</summary>
public sealed record CompanyGraphOverlayModel(
    NodeModel RootNode,
    CompanyCoreSnapshot Snapshot,
    IReadOnlyList<CompanyCoreApproval> Approvals,
    IReadOnlyList<CompanyCoreArtifact> Artifacts,
    CompanyCoreGrowthSummary? Growth,
    CompanyCoreRevenueSummary? Revenue,
    DateTimeOffset LoadedAt);

/// <summary>
/// State of the full-screen company graph overlay: the open model, a busy/error/notice line and
/// the artifact being previewed. Every change raises OnChange.
/// </summary>
public sealed class CompanyGraphOverlayService
{
    public event Action? OnChange;

    public CompanyGraphOverlayModel? Current { get; private set; }
    public bool IsOpen { get; private set; }
    public string? BusyMessage { get; private set; }
    public string? ErrorMessage { get; private set; }
    public string? NoticeMessage { get; private set; }
    public CompanyCoreArtifact? SelectedArtifact { get; private set; }
    public string? SelectedArtifactContent { get; private set; }

    /// <summary>Shows a freshly loaded model; the messages are cleared, and the artifact preview too when another note's company opens.</summary>
    public void Open(CompanyGraphOverlayModel model)
    {
        if (Current?.RootNode.Id != model.RootNode.Id)
        {
            SelectedArtifact = null;
            SelectedArtifactContent = null;
        }

        Current = model;
        IsOpen = true;
        BusyMessage = null;
        ErrorMessage = null;
        NoticeMessage = null;
        OnChange?.Invoke();
    }

    public void Close()
    {
        IsOpen = false;
        Current = null;
        BusyMessage = null;
        ErrorMessage = null;
        NoticeMessage = null;
        SelectedArtifact = null;
        SelectedArtifactContent = null;
        OnChange?.Invoke();
    }

    /// <summary>Shows a busy line; null clears it.</summary>
    public void SetBusy(string? message)
    {
        BusyMessage = message;
        if (message != null)
        {
            ErrorMessage = null;
        }

        OnChange?.Invoke();
    }

    /// <summary>Shows an error; it also opens the overlay so the error is seen, and ends any busy state.</summary>
    public void SetError(string message)
    {
        ErrorMessage = message;
        BusyMessage = null;
        IsOpen = true;
        OnChange?.Invoke();
    }

    public void SetNotice(string message)
    {
        NoticeMessage = message;
        BusyMessage = null;
        OnChange?.Invoke();
    }

    public void SetSelectedArtifact(CompanyCoreArtifact artifact, string? content)
    {
        SelectedArtifact = artifact;
        SelectedArtifactContent = content;
        BusyMessage = null;
        OnChange?.Invoke();
    }
}
