/*
 * Defines how a host chooses between local and cloud project storage and routes board operations
 * to the chosen store, plus result shapes for remote fleet registry checks. ProjectStorageStatus
 * is a snapshot of tabs, availability, plan limits and feature permissions, and by default local
 * is available and cloud is not. Every board call takes the storage mode explicitly instead of
 * relying only on the current mode. Fleet registry results build their outcomes through static
 * Skip and Fail helpers.
 */
using ZalvoTo.Core.Models;

namespace ZalvoTo.Core.Interfaces;

public sealed class ProjectStorageStatus
{
    public ProjectStorageMode CurrentMode { get; set; }
    public bool ShowLocalTab { get; set; } = true;
    public bool ShowCloudTab { get; set; }
    public bool IsLocalAvailable { get; set; } = true;
    public bool IsCloudAvailable { get; set; }
    public bool RequiresCloudSignIn { get; set; }
    public bool CanBrowseLocalWorkspace { get; set; }
    public LocalProjectProviderKind LocalProviderKind { get; set; }
    public bool CanUseLocalProjects { get; set; } = true;
    public bool CanUseCloudProjects { get; set; }
    public bool CanSyncLocalToCloud { get; set; }
    public string CloudPlanKey { get; set; } = "free";
    public string CloudEntitlementStatus { get; set; } = "active";
    public int CurrentCloudBoardCount { get; set; }
    /// <summary>
    /// The int.MaxValue default means no cloud board cap applies until the host sets one.
    /// </summary>
    public int CloudBoardLimit { get; set; } = int.MaxValue;
    public int LockedCloudBoardCount { get; set; }
    public bool CanCreateCloudBoards { get; set; } = true;
    public bool CanUseManagedAi { get; set; } = true;
    public bool CanGenerateImage { get; set; } = true;
    public bool CanUseContextPack { get; set; } = true;
    public string? CloudLimitMessage { get; set; }
    public string? LocalStatusMessage { get; set; }
    public string? CloudStatusMessage { get; set; }
}

public interface IProjectStorageSelectionService
{
    Task<ProjectStorageStatus> GetStatusAsync();
    Task<ProjectStorageMode> GetCurrentModeAsync();
    Task SetCurrentModeAsync(ProjectStorageMode mode);
    Task<List<BoardModel>> GetBoardsAsync(ProjectStorageMode mode);
    Task<BoardModel?> LoadBoardAsync(ProjectStorageMode mode, Guid boardId);
    Task SaveBoardAsync(ProjectStorageMode mode, BoardModel board, bool includeJsonMirror = false);
    Task<bool> TrySaveBoardDeltaAsync(ProjectStorageMode mode, BoardDeltaModel delta, bool includeJsonMirror = false);
    Task<bool> TrySaveBoardLayoutAsync(ProjectStorageMode mode, Guid boardId, IReadOnlyList<NodeLayoutModel> layout);
    Task UpdateBoardViewStateAsync(ProjectStorageMode mode, Guid boardId, double lastCameraX, double lastCameraY,
        double lastCameraZ, double lastCursorX, double lastCursorY);
    Task DeleteBoardAsync(ProjectStorageMode mode, Guid boardId);
    Task ResetAllDataAsync(ProjectStorageMode mode);
    Task UpdateBoardTitleAsync(ProjectStorageMode mode, Guid boardId, string newTitle);
    /// <summary>
    /// The default returns false without doing anything, so hosts without thumbnail support report
    /// no update.
    /// </summary>
    public Task<bool> TryUpdateBoardThumbnailAsync(ProjectStorageMode mode, Guid boardId, string thumbnailUrl) => Task.FromResult(false);
    /// <summary>
    /// Returns the board as created in cloud storage from a local board id.
    /// </summary>
    Task<BoardModel> CopyLocalBoardToCloudAsync(Guid boardId);
    /// <summary>
    /// Hosts that don't override this throw NotSupportedException, so callers must expect that
    /// before switching Canvas storage between modes.
    /// </summary>
    public Task<Action> PrepareCanvasModeCommitAsync(ProjectStorageMode expected, ProjectStorageMode target)
        => throw new NotSupportedException("This host cannot safely switch Canvas storage.");
}

public sealed class RemoteFleetRegistryHostTargetResult
{
    public bool Ok { get; init; }
    public bool Active { get; init; }
    public bool Stale { get; init; }
    public string Reason { get; init; }
    public string? Error { get; init; }

    /// <summary>
    /// Skip counts as success, with Active and Stale left false and no Error set.
    /// </summary>
    public static RemoteFleetRegistryHostTargetResult Skip(string reason)
        => new() { Ok = true, Reason = reason };

    /// <summary>
    /// When no error text is given, the reason is reused as Error, so a failure always carries one.
    /// </summary>
    public static RemoteFleetRegistryHostTargetResult Fail(string reason, string? error = null)
        => new() { Ok = false, Reason = reason, Error = error ?? reason };
}

public sealed class RemoteFleetRegistryRealtimeStatus
{
    public bool Ok { get; init; }
    public bool Active { get; init; }
    public bool Skipped { get; init; }
    public string Reason { get; init; }
    public string? Error { get; init; }

    /// <summary>
    /// Skip marks the status as both successful and skipped, with Active left false.
    /// </summary>
    public static RemoteFleetRegistryRealtimeStatus Skip(string reason)
        => new() { Ok = true, Skipped = true, Reason = reason };
}

public sealed class RemoteFleetRegistryAgentSyncResult
{
    public bool Ok { get; init; }
    public bool Attempted { get; init; }
    public bool Connected { get; init; }
    public bool Disconnected { get; init; }
    public bool Skipped { get; init; }
    public string Reason { get; init; }
    public string? Error { get; init; }
    public BridgeRemoteAgentStatus? Agent { get; init; }

    /// <summary>
    /// As with the other results, a skip is still Ok, and Agent stays null.
    /// </summary>
    public static RemoteFleetRegistryAgentSyncResult Skip(string reason)
        => new() { Ok = true, Skipped = true, Reason = reason };
}
