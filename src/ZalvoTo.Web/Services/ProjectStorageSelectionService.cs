/*
 * Picks local or cloud project storage for boards and sends each board operation to the matching
 * backend. GetStatusAsync combines configuration, the mode saved in browser localStorage, the
 * Supabase session and probes of the local providers into a ProjectStorageStatus. That status is
 * cached for ten seconds, keyed by stored mode, user id and cloud configuration. Data writes, mode
 * changes and auth state changes clear the cache. Local calls use one provider, tried in a fixed
 * order: bridge, browser local database, then host database. CopyLocalBoardToCloudAsync clones a
 * local board, uploads its asset files and thumbnail, saves the clone to the cloud, then writes
 * the cloud id back onto the local board.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.JSInterop;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Core.Services;
using ZalvoTo.Shared.Models.Supabase;
using Supabase;
using Supabase.Gotrue.Constants;

namespace ZalvoTo.Web.Services;

/// <summary>
/// Every board operation below follows the same routing. The cloud branch runs only when cloud
/// storage is enabled, the mode is Cloud, a cloud database exists and CanUseCloudProjectsAsync
/// passes. Otherwise Local mode goes to the resolved local provider, and anything else falls
/// through to an empty result, false, null, a no-op or an exception, depending on the method.
/// </summary>
public sealed class ProjectStorageSelectionService : IProjectStorageSelectionService
{
    /// <summary>
    /// Holds the chosen mode as the enum name. GetStoredModeAsync parses it case-insensitively, so
    /// a missing or unparseable value counts as no stored mode.
    /// </summary>
    private const string StorageModeKey = "MindCanvas.ProjectStorageMode.v1";
    /// <summary>
    /// This key and the next are read once in the constructor and handed to
    /// ProjectCloudStoragePolicy.IsEnabled, so a configuration change needs a new instance.
    /// </summary>
    private const string ProjectStorageModeConfigurationKey = "ProjectStorage:Mode";
    private const string CloudProjectsEnabledConfigurationKey = "ProjectStorage:CloudProjectsEnabled";
    /// <summary>
    /// Within this window GetStatusAsync and CanUseCloudProjectsAsync answer from the cache instead
    /// of probing the session and local providers again.
    /// </summary>
    private static readonly TimeSpan StatusCacheDuration = TimeSpan.FromSeconds(10);

    private readonly IJSRuntime _jsRuntime;
    private readonly NavigationManager _navigationManager;
    /// <summary>
    /// When false, every mode resolves to Local, SetCurrentModeAsync saves Cloud as Local, and all
    /// cloud branches are skipped.
    /// </summary>
    private readonly bool _cloudProjectStorageEnabled;
    /// <summary>
    /// At most one of these three local providers serves a call. GetLocalAvailabilityAsync picks
    /// the first usable one in the order bridge, browser, host.
    /// </summary>
    private readonly BridgeLocalDatabaseService? _bridgeLocalDatabase;
    private readonly LocalDatabaseService? _localDatabase;
    private readonly BrowserLocalDatabaseService? _browserLocalDatabase;
    private readonly CloudDatabaseService? _cloudDatabase;
    private readonly CloudStorageService? _cloudStorage;
    private readonly Supabase.Client? _supabaseClient;
    private readonly SupabaseSessionCoordinator? _supabaseSessionCoordinator;
    private readonly IBridgeService? _bridgeService;
    private readonly IStorageSettingsService? _storageSettings;
    /// <summary>
    /// Set only when a canvas mode commit throws AggregateException. It then wins over the stored
    /// mode in GetStoredModeAsync and GetStatusAsync. It is cleared by SetCurrentModeAsync or by a
    /// later successful commit.
    /// </summary>
    private ProjectStorageMode? _canvasModeRecoveryOverride;
    /// <summary>
    /// Guards the five cache fields below. It is held only for plain reads and writes, never across
    /// an await.
    /// </summary>
    private readonly object _statusCacheGate = new();
    /// <summary>
    /// The cached status is stored as a private clone. It is valid only while its age is within
    /// StatusCacheDuration and the stored mode, user id and cloud-configured flag all match the
    /// values it was recorded with.
    /// </summary>
    private ProjectStorageStatus? _cachedStatus;
    private DateTime _cachedStatusAtUtc = DateTime.MinValue;
    private string? _cachedStatusUserId;
    private ProjectStorageMode? _cachedStoredMode;
    private bool _cachedCloudConfigured;

    /// <summary>
    /// Only the JS runtime and navigation manager are required. Each optional service left null
    /// turns off the branch that needs it; for example, no Supabase client means cloud is never
    /// configured.
    /// </summary>
    public ProjectStorageSelectionService(
        IJSRuntime jsRuntime,
        NavigationManager navigationManager,
        IConfiguration? configuration = null,
        BridgeLocalDatabaseService? bridgeLocalDatabase = null,
        LocalDatabaseService? localDatabase = null,
        BrowserLocalDatabaseService? browserLocalDatabase = null,
        CloudDatabaseService? cloudDatabase = null,
        CloudStorageService? cloudStorage = null,
        Supabase.Client? supabaseClient = null,
        SupabaseSessionCoordinator? supabaseSessionCoordinator = null,
        IBridgeService? bridgeService = null,
        IStorageSettingsService? storageSettings = null)
    {
        _jsRuntime = jsRuntime;
        _navigationManager = navigationManager;
        _cloudProjectStorageEnabled = ResolveCloudProjectStorageEnabled(configuration);
        _bridgeLocalDatabase = bridgeLocalDatabase;
        _localDatabase = localDatabase;
        _browserLocalDatabase = browserLocalDatabase;
        _cloudDatabase = cloudDatabase;
        _cloudStorage = cloudStorage;
        _supabaseClient = supabaseClient;
        _supabaseSessionCoordinator = supabaseSessionCoordinator;
        _bridgeService = bridgeService;
        _storageSettings = storageSettings;

        if (_supabaseClient is not null)
        {
            // Any auth state change, such as a sign-in or sign-out, clears the cache. The next
            // status call then reads the new user id and cloud availability instead of a stale
            // cached answer.
            _supabaseClient.Auth.AddStateChangedListener((_, state) =>
            {
                InvalidateStatusCache();
            });
        }
    }

    /// <summary>
    /// Builds the status in three steps. First it computes the cache key and returns a cached clone
    /// on a hit. Then it probes cloud and local availability and corrects the requested mode toward
    /// storage that can actually be used. Finally it caches the result and returns a copy.
    /// </summary>
    public async Task<ProjectStorageStatus> GetStatusAsync()
    {
        var storedMode = await GetStoredModeAsync();
        // All four must hold. With cloud enabled by configuration but no CloudStorageService
        // registered, for example, cloudConfigured is false, so the Cloud tab is hidden and no
        // sign-in is requested.
        var cloudConfigured = _cloudProjectStorageEnabled
            && _cloudDatabase is not null
            && _cloudStorage is not null
            && _supabaseClient is not null;
        var currentUserId = _supabaseClient?.Auth.CurrentSession?.User?.Id;
        // The stored mode is read before the cache check because it is part of the key. A mode
        // saved through another path then misses the cache instead of reusing a status built for
        // the old mode.
        if (TryGetCachedStatus(storedMode, currentUserId, cloudConfigured, out var cachedStatus))
        {
            return cachedStatus;
        }

        // With cloud disabled the mode is always Local. Otherwise a stored mode wins, and only
        // when none exists is a default worked out by probing.
        var currentMode = _cloudProjectStorageEnabled
            ? storedMode ?? await ResolveDefaultModeAsync()
            : ProjectStorageMode.Local;
        var cloudAvailable = await IsCloudAvailableAsync();
        // allowEmptyBrowserLocal is true here, so a browser provider can count as available even
        // when ResolveDefaultModeAsync, which first probes with false, would not pick it.
        var localAvailability = await GetLocalAvailabilityAsync(allowEmptyBrowserLocal: true);
        CloudDatabaseService.CloudFeatureAccessSnapshot? cloudAccess = null;
        // If loading cloud feature access throws, cloud is downgraded to unavailable for this
        // status. That in turn sets RequiresCloudSignIn and may switch the mode to Local below.
        if (cloudConfigured && cloudAvailable && _cloudDatabase is not null)
        {
            try
            {
                cloudAccess = await _cloudDatabase.GetCurrentUserCloudFeatureAccessAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ProjectStorageSelectionService] Failed to load cloud access status: {ex.Message}");
                cloudAvailable = false;
            }
        }
        var localAvailable = localAvailability.IsAvailable;
        // Sign-in is requested only when cloud is set up but not usable. Without a cloud setup,
        // sign-in is never requested.
        var requiresCloudSignIn = cloudConfigured && !cloudAvailable;
        var localProviderAvailable = HasLocalProvider();
        var cloudProviderAvailable = cloudConfigured;
        var localDataAvailable = localAvailable;
        var cloudDataAvailable = cloudAvailable;

        // Moves away from Cloud when no cloud provider exists, or when cloud data is unusable but
        // local data is usable. Examples: Cloud with the user signed out and local available
        // becomes Local. Cloud with neither side usable stays Cloud.
        if (currentMode == ProjectStorageMode.Cloud && (!cloudProviderAvailable || (!cloudDataAvailable && localDataAvailable)))
        {
            currentMode = localDataAvailable
                ? ProjectStorageMode.Local
                : ProjectStorageMode.Cloud;
        }
        else if (currentMode == ProjectStorageMode.Local && ((!localProviderAvailable && cloudProviderAvailable) || (!localDataAvailable && cloudDataAvailable)))
        {
            currentMode = ProjectStorageMode.Cloud;
        }

        // The recovery override is applied last, so after a failed commit the previous mode is
        // reported even when the checks above would pick the other one.
        if (_canvasModeRecoveryOverride is { } forcedMode)
        {
            currentMode = forcedMode;
        }

        // Without a cloud access snapshot the defaults apply: plan "free", entitlement "inactive",
        // no board limit (int.MaxValue) and no AI features. Board creation falls back to whether
        // cloud data is usable.
        var status = new ProjectStorageStatus
        {
            CurrentMode = currentMode,
            ShowLocalTab = localProviderAvailable,
            ShowCloudTab = cloudProviderAvailable,
            IsLocalAvailable = localAvailable,
            IsCloudAvailable = cloudAvailable,
            RequiresCloudSignIn = requiresCloudSignIn,
            CanUseLocalProjects = localDataAvailable,
            CanBrowseLocalWorkspace = localAvailability.CanBrowseWorkspace,
            LocalProviderKind = localAvailability.ProviderKind,
            CanUseCloudProjects = cloudDataAvailable,
            CanSyncLocalToCloud = localDataAvailable && cloudDataAvailable,
            CloudPlanKey = cloudAccess?.PlanKey ?? "free",
            CloudEntitlementStatus = cloudAccess?.EntitlementStatus ?? "inactive",
            CurrentCloudBoardCount = cloudAccess?.CurrentBoardCount ?? 0,
            CloudBoardLimit = cloudAccess?.CloudBoardLimit ?? int.MaxValue,
            LockedCloudBoardCount = cloudAccess?.LockedBoardCount ?? 0,
            CanCreateCloudBoards = cloudAccess?.CanCreateBoard ?? cloudDataAvailable,
            CanUseManagedAi = cloudAccess?.CanUseManagedAi ?? false,
            CanGenerateImage = cloudAccess?.CanGenerateImage ?? false,
            CanUseContextPack = cloudAccess?.CanUseContextPack ?? false,
            CloudLimitMessage = cloudAccess?.DenialReason,
            LocalStatusMessage = localAvailable ? null : BuildLocalUnavailableMessage(localAvailability),
            CloudStatusMessage = cloudDataAvailable ? null : BuildCloudUnavailableMessage(cloudAvailable)
        };

        // The user id is read again after the awaits above, so the cache is keyed to the session
        // as it is now. If the session has since disappeared, the id read earlier is kept.
        CacheStatus(status, storedMode, _supabaseClient?.Auth.CurrentSession?.User?.Id ?? currentUserId, cloudConfigured);
        // Callers receive their own copy, so changing the returned status cannot alter the cached
        // one.
        return CloneStatus(status);
    }

    /// <summary>
    /// Unlike GetStatusAsync, this applies no availability correction. It returns the override or
    /// stored mode as is, or the probed default when neither exists.
    /// </summary>
    public async Task<ProjectStorageMode> GetCurrentModeAsync()
    {
        if (!_cloudProjectStorageEnabled)
        {
            return ProjectStorageMode.Local;
        }

        return await GetStoredModeAsync() ?? await ResolveDefaultModeAsync();
    }

    /// <summary>
    /// The recovery override short-circuits the localStorage read. Any JS interop exception, an
    /// empty value or a name that is not an enum member all give null.
    /// </summary>
    private async Task<ProjectStorageMode?> GetStoredModeAsync()
    {
        if (_canvasModeRecoveryOverride is { } forcedMode)
        {
            return forcedMode;
        }

        try
        {
            var value = await _jsRuntime.InvokeAsync<string?>("localStorage.getItem", StorageModeKey);
            if (Enum.TryParse<ProjectStorageMode>(value, true, out var mode))
            {
                return mode;
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// A Cloud request with cloud disabled is saved as Local. If the localStorage write throws, the
    /// error is swallowed and the override and cache are left exactly as they were.
    /// </summary>
    public async Task SetCurrentModeAsync(ProjectStorageMode mode)
    {
        var effectiveMode = !_cloudProjectStorageEnabled && mode == ProjectStorageMode.Cloud
            ? ProjectStorageMode.Local
            : mode;
        try
        {
            await _jsRuntime.InvokeVoidAsync("localStorage.setItem", StorageModeKey, effectiveMode.ToString());
            _canvasModeRecoveryOverride = null;
            InvalidateStatusCache();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Checks that the expected mode is still current and that a Cloud target is allowed, then has
    /// the storage settings service prepare the switch. Nothing changes until the caller invokes
    /// the returned action.
    /// </summary>
    public async Task<Action> PrepareCanvasModeCommitAsync(ProjectStorageMode expected, ProjectStorageMode target)
    {
        if (await GetCurrentModeAsync() != expected
            || (target == ProjectStorageMode.Cloud && !_cloudProjectStorageEnabled))
        {
            throw new InvalidOperationException("The selected Canvas storage is no longer available.");
        }

        if (_storageSettings is null)
        {
            throw new InvalidOperationException("Storage settings are unavailable.");
        }

        var commit = await _storageSettings.PrepareCanvasModeCommitAsync(expected, target);
        // The returned action runs the prepared commit. On success it drops any recovery override,
        // and in every outcome it clears the status cache so the next status call recomputes.
        return () =>
        {
            try
            {
                commit();
                _canvasModeRecoveryOverride = null;
            }
            catch (AggregateException)
            {
                // Only an AggregateException pins the mode back to expected, which keeps reads on
                // the old storage until SetCurrentModeAsync or a successful commit. Any other
                // exception propagates and leaves the override untouched.
                _canvasModeRecoveryOverride = expected;
                throw;
            }
            finally
            {
                InvalidateStatusCache();
            }
        };
    }

    /// <summary>
    /// A Cloud request when cloud is unusable returns an empty list rather than throwing. The same
    /// applies when no local provider resolves in Local mode.
    /// </summary>
    public async Task<List<BoardModel>> GetBoardsAsync(ProjectStorageMode mode)
    {
        if (_cloudProjectStorageEnabled && mode == ProjectStorageMode.Cloud && _cloudDatabase is not null && await CanUseCloudProjectsAsync())
        {
            return await _cloudDatabase.GetBoardsAsync(Guid.Empty);
        }

        if (mode == ProjectStorageMode.Local)
        {
            return await GetLocalBoardsAsync();
        }

        return new List<BoardModel>();
    }

    /// <summary>
    /// Returns null for a Cloud request that is unusable and for a Local request with no provider,
    /// so null does not prove the board is missing.
    /// </summary>
    public async Task<BoardModel?> LoadBoardAsync(ProjectStorageMode mode, Guid boardId)
    {
        if (_cloudProjectStorageEnabled && mode == ProjectStorageMode.Cloud && _cloudDatabase is not null && await CanUseCloudProjectsAsync())
        {
            return await _cloudDatabase.LoadBoardAsync(boardId);
        }

        if (mode == ProjectStorageMode.Local)
        {
            var localDatabase = await ResolveAvailableLocalDatabaseAsync(allowEmptyBrowserLocal: true);
            return localDatabase is null ? null : await localDatabase.LoadBoardAsync(boardId);
        }

        return null;
    }

    /// <summary>
    /// Unlike the Try methods, saving never fails silently. Cloud mode with a cloud database but no
    /// usable session throws the sign-in message. Cloud with no cloud database, or Local with no
    /// provider, throws the generic unsaved message.
    /// </summary>
    public async Task SaveBoardAsync(ProjectStorageMode mode, BoardModel board, bool includeJsonMirror = false)
    {
        if (_cloudProjectStorageEnabled && mode == ProjectStorageMode.Cloud && _cloudDatabase is not null && await CanUseCloudProjectsAsync())
        {
            await _cloudDatabase.SaveBoardAsync(board, includeJsonMirror);
            InvalidateStatusCache();
            return;
        }
        else if (_cloudProjectStorageEnabled && mode == ProjectStorageMode.Cloud && _cloudDatabase is not null)
        {
            throw new InvalidOperationException(BuildCloudUnavailableMessage(false));
        }

        if (mode == ProjectStorageMode.Local)
        {
            var localDatabase = await ResolveAvailableLocalDatabaseAsync(allowEmptyBrowserLocal: true);
            if (localDatabase is not null)
            {
                await localDatabase.SaveBoardAsync(board, includeJsonMirror);
                InvalidateStatusCache();
                return;
            }
        }

        throw new InvalidOperationException("The selected storage is unavailable. The Canvas was not saved.");
    }

    /// <summary>
    /// Returns false instead of throwing when the target storage is unusable, so false can mean
    /// either rejected by the backend or no backend.
    /// </summary>
    public async Task<bool> TrySaveBoardDeltaAsync(ProjectStorageMode mode, BoardDeltaModel delta, bool includeJsonMirror = false)
    {
        if (_cloudProjectStorageEnabled && mode == ProjectStorageMode.Cloud && _cloudDatabase is not null && await CanUseCloudProjectsAsync())
        {
            return await _cloudDatabase.TrySaveBoardDeltaAsync(delta, includeJsonMirror);
        }

        if (mode == ProjectStorageMode.Local)
        {
            var localDatabase = await ResolveAvailableLocalDatabaseAsync(allowEmptyBrowserLocal: true);
            return localDatabase is not null
                && await localDatabase.TrySaveBoardDeltaAsync(delta, includeJsonMirror);
        }

        return false;
    }

    /// <summary>
    /// Uses the same routing as TrySaveBoardDeltaAsync: false covers both an unusable storage and a
    /// backend refusal.
    /// </summary>
    public async Task<bool> TrySaveBoardLayoutAsync(
        ProjectStorageMode mode,
        Guid boardId,
        IReadOnlyList<NodeLayoutModel> layout)
    {
        if (_cloudProjectStorageEnabled && mode == ProjectStorageMode.Cloud && _cloudDatabase is not null && await CanUseCloudProjectsAsync())
        {
            return await _cloudDatabase.TrySaveBoardLayoutAsync(boardId, layout);
        }

        if (mode == ProjectStorageMode.Local)
        {
            var localDatabase = await ResolveAvailableLocalDatabaseAsync(allowEmptyBrowserLocal: true);
            return localDatabase is not null
                && await localDatabase.TrySaveBoardLayoutAsync(boardId, layout);
        }

        return false;
    }

    /// <summary>
    /// Follows the same false-on-unusable routing. The thumbnail value is passed through untouched.
    /// </summary>
    public async Task<bool> TryUpdateBoardThumbnailAsync(ProjectStorageMode mode, Guid boardId, string? thumbnailUrl)
    {
        if (_cloudProjectStorageEnabled && mode == ProjectStorageMode.Cloud && _cloudDatabase is not null && await CanUseCloudProjectsAsync())
        {
            return await _cloudDatabase.TryUpdateBoardThumbnailAsync(boardId, thumbnailUrl);
        }

        if (mode == ProjectStorageMode.Local)
        {
            var localDatabase = await ResolveAvailableLocalDatabaseAsync(allowEmptyBrowserLocal: true);
            return localDatabase is not null
                && await localDatabase.TryUpdateBoardThumbnailAsync(boardId, thumbnailUrl);
        }

        return false;
    }

    /// <summary>
    /// Does nothing when the selected storage is unusable, and never clears the status cache, since
    /// view state does not change any status field.
    /// </summary>
    public async Task UpdateBoardViewStateAsync(
        ProjectStorageMode mode,
        Guid boardId,
        double lastCameraX,
        double lastCameraY,
        double lastCameraZ,
        double lastCursorX,
        double lastCursorY)
    {
        if (_cloudProjectStorageEnabled && mode == ProjectStorageMode.Cloud && _cloudDatabase is not null && await CanUseCloudProjectsAsync())
        {
            await _cloudDatabase.UpdateBoardViewStateAsync(
                boardId,
                lastCameraX,
                lastCameraY,
                lastCameraZ,
                lastCursorX,
                lastCursorY);
            return;
        }

        if (mode == ProjectStorageMode.Local)
        {
            var localDatabase = await ResolveAvailableLocalDatabaseAsync(allowEmptyBrowserLocal: true);
            if (localDatabase is not null)
            {
                await localDatabase.UpdateBoardViewStateAsync(
                    boardId,
                    lastCameraX,
                    lastCameraY,
                    lastCameraZ,
                    lastCursorX,
                    lastCursorY);
                return;
            }
        }
    }

    /// <summary>
    /// Throws when the Local provider is missing, and throws the cloud message for any other
    /// unusable mode. A successful delete clears the cache because the cloud board count can
    /// change.
    /// </summary>
    public async Task DeleteBoardAsync(ProjectStorageMode mode, Guid boardId)
    {
        if (_cloudProjectStorageEnabled && mode == ProjectStorageMode.Cloud && _cloudDatabase is not null && await CanUseCloudProjectsAsync())
        {
            await _cloudDatabase.DeleteBoardAsync(boardId);
            InvalidateStatusCache();
            return;
        }

        if (mode == ProjectStorageMode.Local)
        {
            var localDatabase = await ResolveAvailableLocalDatabaseAsync(allowEmptyBrowserLocal: true);
            if (localDatabase is null)
            {
                throw new InvalidOperationException("Local project storage is unavailable.");
            }

            await localDatabase.DeleteBoardAsync(boardId);
            InvalidateStatusCache();
            return;
        }

        throw new InvalidOperationException(BuildCloudUnavailableMessage(false));
    }

    /// <summary>
    /// Silently does nothing when the storage is unusable. Unlike DeleteBoardAsync, it does not
    /// throw.
    /// </summary>
    public async Task ResetAllDataAsync(ProjectStorageMode mode)
    {
        if (_cloudProjectStorageEnabled && mode == ProjectStorageMode.Cloud && _cloudDatabase is not null && await CanUseCloudProjectsAsync())
        {
            await _cloudDatabase.ResetAllDataAsync();
            InvalidateStatusCache();
            return;
        }

        if (mode == ProjectStorageMode.Local)
        {
            var localDatabase = await ResolveAvailableLocalDatabaseAsync(allowEmptyBrowserLocal: true);
            if (localDatabase is not null)
            {
                await localDatabase.ResetAllDataAsync();
                InvalidateStatusCache();
            }
        }
    }

    /// <summary>
    /// Throws on an unusable storage like DeleteBoardAsync. It leaves the status cache as is.
    /// </summary>
    public async Task UpdateBoardTitleAsync(ProjectStorageMode mode, Guid boardId, string newTitle)
    {
        if (_cloudProjectStorageEnabled && mode == ProjectStorageMode.Cloud && _cloudDatabase is not null && await CanUseCloudProjectsAsync())
        {
            await _cloudDatabase.UpdateBoardTitleAsync(boardId, newTitle);
            return;
        }

        if (mode == ProjectStorageMode.Local)
        {
            var localDatabase = await ResolveAvailableLocalDatabaseAsync(allowEmptyBrowserLocal: true);
            if (localDatabase is null)
            {
                throw new InvalidOperationException("Local project storage is unavailable.");
            }

            await localDatabase.UpdateBoardTitleAsync(boardId, newTitle);
            return;
        }

        throw new InvalidOperationException(BuildCloudUnavailableMessage(false));
    }

    /// <summary>
    /// Returns null when syncing is not possible or the local board is missing. Upload or save
    /// failures throw instead. The order matters: assets are uploaded before the cloud save, and
    /// the local board is marked only after the cloud save succeeds.
    /// </summary>
    public async Task<BoardModel?> CopyLocalBoardToCloudAsync(Guid boardId)
    {
        if (!_cloudProjectStorageEnabled || !await CanSyncLocalToCloudAsync() || _cloudDatabase is null || _cloudStorage is null)
        {
            return null;
        }

        var localBoard = await LoadBoardAsync(ProjectStorageMode.Local, boardId);
        if (localBoard is null)
        {
            return null;
        }

        BoardModel? existingCloudBoard = null;
        // A board synced before reuses that cloud board's id and creation time, so a repeated copy
        // overwrites the earlier cloud board instead of adding a new one.
        if (localBoard.SyncedCloudBoardId is Guid syncedCloudBoardId && _cloudDatabase is not null)
        {
            existingCloudBoard = await _cloudDatabase.LoadBoardAsync(syncedCloudBoardId);
        }

        var cloudBoard = CloneBoardForCloud(localBoard, existingCloudBoard);
        // Asset and thumbnail rewriting must come before the save so the saved cloud board
        // references cloud storage paths. If an asset read fails here, nothing is saved to the
        // cloud.
        await RewriteLocalAssetsForCloudAsync(cloudBoard);
        await RewriteBoardThumbnailForCloudAsync(cloudBoard, localBoard.ThumbnailUrl);
        await _cloudDatabase.SaveBoardAsync(cloudBoard, includeJsonMirror: true);
        InvalidateStatusCache();
        // The local board records the cloud board's UpdatedAt as its sync time, which lines the
        // two timestamps up.
        MarkLocalBoardCloudCopySuccess(localBoard, cloudBoard.Id, cloudBoard.UpdatedAt);
        // If this local save throws, the cloud copy already exists, but the local board does not
        // record it.
        await SaveBoardAsync(ProjectStorageMode.Local, localBoard, includeJsonMirror: true);
        return cloudBoard;
    }

    private async Task<List<BoardModel>> GetLocalBoardsAsync()
    {
        var localDatabase = await ResolveAvailableLocalDatabaseAsync(allowEmptyBrowserLocal: true);
        return localDatabase is null
            ? new List<BoardModel>()
            : await localDatabase.GetBoardsAsync(Guid.Empty);
    }

    private IDatabaseService? ResolveLocalDatabase()
        => _bridgeLocalDatabase as IDatabaseService
           ?? (IDatabaseService?)_browserLocalDatabase
           ?? _localDatabase;

    /// <summary>
    /// Maps the provider kind chosen by GetLocalAvailabilityAsync to the matching instance.
    /// LocalProjectProviderKind.None yields null.
    /// </summary>
    private async Task<IDatabaseService?> ResolveAvailableLocalDatabaseAsync(bool allowEmptyBrowserLocal = false)
    {
        var availability = await GetLocalAvailabilityAsync(allowEmptyBrowserLocal);
        return availability.ProviderKind switch
        {
            LocalProjectProviderKind.BridgeLocalDb => _bridgeLocalDatabase,
            LocalProjectProviderKind.BrowserLocalDb => _browserLocalDatabase,
            LocalProjectProviderKind.HostPersistentDb => _localDatabase,
            _ => null
        };
    }

    /// <summary>
    /// Visits every node depth-first. Nodes without an asset path are skipped. Paths that already
    /// point to cloud storage only get their metadata rewritten. Other files are read locally and
    /// uploaded, and an empty or missing read throws, which aborts the copy.
    /// </summary>
    private async Task RewriteLocalAssetsForCloudAsync(BoardModel board)
    {
        foreach (var node in EnumerateNodes(board.Nodes))
        {
            if (!TryGetStableAssetPath(node, out var stablePath))
            {
                continue;
            }

            if (IsCloudAssetPath(stablePath))
            {
                RewriteNodeForCloudAsset(node, stablePath);
                continue;
            }

            var bytes = await ReadLocalAssetBytesAsync(stablePath);
            if (bytes is null || bytes.Length == 0)
            {
                throw new InvalidOperationException($"Cloud 업로드 준비 중 asset '{stablePath}'를 읽을 수 없습니다.");
            }

            var fileName = Path.GetFileName(stablePath);
            await using var stream = new MemoryStream(bytes, writable: false);
            var upload = await _cloudStorage!.UploadFileAsync(
                stream,
                fileName,
                GuessContentTypeFromPath(fileName, node.ContentType));
            RewriteNodeForCloudAsset(node, upload.StoragePath);
        }
    }

    /// <summary>
    /// Thumbnail rules: an empty source leaves the cloned value unchanged, a cloud path is kept, a
    /// path outside "assets/" or inside "assets/thumbs/" is dropped, and an unreadable file is
    /// dropped. Only a readable asset file is uploaded.
    /// </summary>
    private async Task RewriteBoardThumbnailForCloudAsync(BoardModel board, string? sourceThumbnail)
    {
        if (string.IsNullOrWhiteSpace(sourceThumbnail) || _cloudStorage is null)
        {
            return;
        }

        var stablePath = NormalizeAssetPath(sourceThumbnail);
        if (string.IsNullOrWhiteSpace(stablePath))
        {
            board.ThumbnailUrl = null;
            return;
        }

        if (IsCloudAssetPath(stablePath))
        {
            board.ThumbnailUrl = stablePath;
            return;
        }

        if (!stablePath.StartsWith("assets/", StringComparison.OrdinalIgnoreCase)
            || stablePath.StartsWith("assets/thumbs/", StringComparison.OrdinalIgnoreCase))
        {
            board.ThumbnailUrl = null;
            return;
        }

        var bytes = await ReadLocalAssetBytesAsync(stablePath);
        if (bytes is null || bytes.Length == 0)
        {
            board.ThumbnailUrl = null;
            return;
        }

        var fileName = Path.GetFileName(stablePath);
        await using var stream = new MemoryStream(bytes, writable: false);
        var upload = await _cloudStorage.UploadFileAsync(
            stream,
            fileName,
            GuessContentTypeFromPath(fileName, "image"));
        board.ThumbnailUrl = upload.StoragePath;
    }

    /// <summary>
    /// Resolves the provider with allowEmptyBrowserLocal left false, unlike the board operations,
    /// then calls the ReadAssetBytesAsync of whichever concrete type it is.
    /// </summary>
    private async Task<byte[]?> ReadLocalAssetBytesAsync(string relativePath)
    {
        var localDatabase = await ResolveAvailableLocalDatabaseAsync();
        return localDatabase switch
        {
            BridgeLocalDatabaseService bridgeDb => await bridgeDb.ReadAssetBytesAsync(relativePath),
            LocalDatabaseService hostDb => await hostDb.ReadAssetBytesAsync(relativePath),
            BrowserLocalDatabaseService browserDb => await browserDb.ReadAssetBytesAsync(relativePath),
            _ => null
        };
    }

    /// <summary>
    /// Builds a fresh cloud board. The id is taken from the existing cloud board, then the recorded
    /// sync id, then a new Guid. Nodes are cloned one by one, while CameraBookmarks is assigned as
    /// is. UpdatedAt is always the current UTC time.
    /// </summary>
    private static BoardModel CloneBoardForCloud(BoardModel source, BoardModel? existingCloudBoard)
    {
        var now = DateTime.UtcNow;
        return new BoardModel
        {
            Id = existingCloudBoard?.Id ?? source.SyncedCloudBoardId ?? Guid.NewGuid(),
            UserId = Guid.Empty,
            Title = source.Title,
            Description = source.Description,
            Nodes = source.Nodes.Select(node => node.Clone()).ToList(),
            ThumbnailUrl = source.ThumbnailUrl,
            IsPublic = source.IsPublic,
            LastCameraX = source.LastCameraX,
            LastCameraY = source.LastCameraY,
            LastCameraZ = source.LastCameraZ,
            LastCursorX = source.LastCursorX,
            LastCursorY = source.LastCursorY,
            CameraBookmarks = source.CameraBookmarks,
            CreatedAt = existingCloudBoard is null ? NormalizeCreatedAt(source.CreatedAt, source.UpdatedAt) : NormalizeCreatedAt(existingCloudBoard.CreatedAt, source.UpdatedAt),
            UpdatedAt = now
        };
    }

    /// <summary>
    /// Mutates the local board in memory only. The caller must save it afterward to persist the
    /// link.
    /// </summary>
    private static void MarkLocalBoardCloudCopySuccess(BoardModel localBoard, Guid cloudBoardId, DateTime copiedAtUtc)
    {
        localBoard.SyncedCloudBoardId = cloudBoardId;
        localBoard.LastSyncedAt = copiedAtUtc;
        localBoard.LastCloudCopyStatus = "success";
    }

    /// <summary>
    /// Yields a pre-order walk. For example, root A with children B and C, where C has child D,
    /// yields A, B, C, D. Null child lists end that branch.
    /// </summary>
    private static IEnumerable<NodeModel> EnumerateNodes(IEnumerable<NodeModel>? nodes)
    {
        if (nodes is null)
        {
            yield break;
        }

        foreach (var node in nodes)
        {
            yield return node;
            foreach (var child in EnumerateNodes(node.Children))
            {
                yield return child;
            }
        }
    }

    /// <summary>
    /// Only image, pdf and video nodes qualify. The OriginalPath metadata wins over Response when
    /// it is non-blank. After normalization the path must start with "assets/" and not with
    /// "assets/thumbs/": "assets/img/a.png" passes, "assets/thumbs/a.png" fails.
    /// </summary>
    private static bool TryGetStableAssetPath(NodeModel? node, out string stablePath)
    {
        stablePath = string.Empty;
        if (node is null || !IsAssetBackedContentType(node.ContentType))
        {
            return false;
        }

        var candidatePath = node.Metadata != null && node.Metadata.TryGetValue("OriginalPath", out var metadataPath) && !string.IsNullOrWhiteSpace(metadataPath)
            ? metadataPath
            : node.Response;

        var normalizedPath = NormalizeAssetPath(candidatePath);
        if (string.IsNullOrWhiteSpace(normalizedPath)
            || normalizedPath.StartsWith("assets/thumbs/", StringComparison.OrdinalIgnoreCase)
            || !normalizedPath.StartsWith("assets/", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        stablePath = normalizedPath;
        return true;
    }

    private static string NormalizeAssetPath(string? pathValue)
        => CloudAssetPath.NormalizeStorageReference(pathValue);

    private static bool IsCloudAssetPath(string? fileName)
        => CloudAssetPath.IsCloudAssetPath(fileName);

    /// <summary>
    /// Trims and ignores case, so " Image " and "PDF" both count as asset-backed.
    /// </summary>
    private static bool IsAssetBackedContentType(string? contentType)
        => string.Equals(contentType?.Trim(), "image", StringComparison.OrdinalIgnoreCase)
           || string.Equals(contentType?.Trim(), "pdf", StringComparison.OrdinalIgnoreCase)
           || string.Equals(contentType?.Trim(), "video", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Points both Response and OriginalPath at the storage path and marks the origin as cloud. It
    /// removes OriginalUrl and ThumbnailUrl so no local URLs remain on the node.
    /// </summary>
    private static void RewriteNodeForCloudAsset(NodeModel node, string storagePath)
    {
        node.Response = storagePath;
        node.Metadata ??= new Dictionary<string, string>(StringComparer.Ordinal);
        node.Metadata["OriginalPath"] = storagePath;
        node.Metadata["StorageOrigin"] = "cloud";
        node.Metadata.Remove("OriginalUrl");
        node.Metadata.Remove("ThumbnailUrl");
    }

    /// <summary>
    /// A year below 2000 falls back. For example, a createdAt of DateTime.MinValue (year 1) takes
    /// the fallback if its year is 2000 or later, and the current UTC time otherwise.
    /// </summary>
    private static DateTime NormalizeCreatedAt(DateTime createdAt, DateTime fallback)
    {
        if (createdAt.Year >= 2000)
        {
            return createdAt;
        }

        return fallback.Year >= 2000 ? fallback : DateTime.UtcNow;
    }

    /// <summary>
    /// The extension wins and is matched in lower case, so "scan.PDF" gives application/pdf. With
    /// an unknown extension the node type decides: "clip.mkv" on a video node gives video/mp4, and
    /// an image node gives application/octet-stream.
    /// </summary>
    private static string GuessContentTypeFromPath(string path, string nodeContentType)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return extension switch
        {
            ".png" => "image/png",
            ".jpg" => "image/jpeg",
            ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".svg" => "image/svg+xml",
            ".pdf" => "application/pdf",
            ".mp4" => "video/mp4",
            ".webm" => "video/webm",
            ".mov" => "video/quicktime",
            _ => string.Equals(nodeContentType, "pdf", StringComparison.OrdinalIgnoreCase)
                ? "application/pdf"
                : string.Equals(nodeContentType, "video", StringComparison.OrdinalIgnoreCase)
                    ? "video/mp4"
                    : "application/octet-stream"
        };
    }

    private async Task<bool> CanUseLocalProjectsAsync()
    {
        return await IsLocalAvailableAsync(allowEmptyBrowserLocal: true);
    }

    /// <summary>
    /// A fresh cache entry answers without a session check and ignores the stored mode, because
    /// cloud availability does not depend on it. A miss runs the live check but does not fill the
    /// cache.
    /// </summary>
    private async Task<bool> CanUseCloudProjectsAsync()
    {
        if (!_cloudProjectStorageEnabled)
        {
            return false;
        }

        if (TryGetCachedCloudProjectsAvailability(out var cachedAvailability))
        {
            return cachedAvailability;
        }

        return await IsCloudAvailableAsync();
    }

    /// <summary>
    /// Both sides must be usable. The local check runs first, so cloud is not probed when no local
    /// provider exists.
    /// </summary>
    private async Task<bool> CanSyncLocalToCloudAsync()
    {
        return await IsLocalAvailableAsync(allowEmptyBrowserLocal: true) && await CanUseCloudProjectsAsync();
    }

    private async Task<bool> IsLocalAvailableAsync(bool allowEmptyBrowserLocal)
    {
        return await ResolveAvailableLocalDatabaseAsync(allowEmptyBrowserLocal) is not null;
    }

    private bool HasLocalProvider()
    {
        return _bridgeLocalDatabase is not null
               || _localDatabase is not null
               || _browserLocalDatabase is not null;
    }

    /// <summary>
    /// Prefers a local provider under the stricter probe, then a live cloud session, then a local
    /// provider under the looser probe. If nothing is usable, it picks Cloud when a cloud database
    /// is registered and Local otherwise.
    /// </summary>
    private async Task<ProjectStorageMode> ResolveDefaultModeAsync()
    {
        if (!_cloudProjectStorageEnabled)
        {
            return ProjectStorageMode.Local;
        }

        if (await IsLocalAvailableAsync(allowEmptyBrowserLocal: false))
        {
            return ProjectStorageMode.Local;
        }

        if (await IsCloudAvailableAsync())
        {
            return ProjectStorageMode.Cloud;
        }

        if (await IsLocalAvailableAsync(allowEmptyBrowserLocal: true))
            return ProjectStorageMode.Local;
        if (_cloudDatabase is not null)
            return ProjectStorageMode.Cloud;

        return ProjectStorageMode.Local;
    }

    /// <summary>
    /// The host database is offered only when the base URI is a loopback host. An unparseable base
    /// URI counts as not supported.
    /// </summary>
    private bool SupportsBrowserLocalDatabase()
    {
        if (!Uri.TryCreate(_navigationManager.BaseUri, UriKind.Absolute, out var uri))
        {
            return false;
        }

        return IsLoopbackHost(uri.Host);
    }

    /// <summary>
    /// The opposite of the loopback test, except that an unparseable base URI counts as hosted.
    /// That keeps the bridge from being tried when the base URI cannot be parsed.
    /// </summary>
    private bool IsHostedWebApp()
    {
        if (!Uri.TryCreate(_navigationManager.BaseUri, UriKind.Absolute, out var uri))
        {
            return true;
        }

        return !IsLoopbackHost(uri.Host);
    }

    /// <summary>
    /// Compares the host string literally, without DNS lookup, against three fixed loopback names.
    /// </summary>
    private static bool IsLoopbackHost(string host)
    {
        return string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
               || string.Equals(host, "127.0.0.1", StringComparison.OrdinalIgnoreCase)
               || string.Equals(host, "::1", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// With a session coordinator, the answer is its session check, and any exception counts as
    /// unavailable. Without one, the current session's user id must parse as a Guid.
    /// </summary>
    private async Task<bool> IsCloudAvailableAsync()
    {
        if (!_cloudProjectStorageEnabled)
        {
            return false;
        }

        if (_cloudDatabase is null || _cloudStorage is null || _supabaseClient is null)
        {
            return false;
        }

        if (_supabaseSessionCoordinator is not null)
        {
            try
            {
                return await _supabaseSessionCoordinator.EnsureSessionAsync(true);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ProjectStorageSelectionService] Cloud session validation failed: {ex.Message}");
                return false;
            }
        }

        var userId = _supabaseClient.Auth.CurrentSession?.User?.Id;
        return Guid.TryParse(userId, out _);
    }

    /// <summary>
    /// A hit needs all five conditions. Returning a clone keeps the cached instance private. On a
    /// miss the out value is a blank status that callers should not use.
    /// </summary>
    private bool TryGetCachedStatus(
        ProjectStorageMode? storedMode,
        string? currentUserId,
        bool cloudConfigured,
        out ProjectStorageStatus status)
    {
        lock (_statusCacheGate)
        {
            if (_cachedStatus is not null
                && DateTime.UtcNow - _cachedStatusAtUtc <= StatusCacheDuration
                && _cachedStoredMode == storedMode
                && string.Equals(_cachedStatusUserId, currentUserId, StringComparison.Ordinal)
                && _cachedCloudConfigured == cloudConfigured)
            {
                status = CloneStatus(_cachedStatus);
                return true;
            }
        }

        status = new ProjectStorageStatus();
        return false;
    }

    /// <summary>
    /// Uses the same freshness, user and configuration checks as TryGetCachedStatus but not the
    /// stored mode, so a status cached under either mode can answer this.
    /// </summary>
    private bool TryGetCachedCloudProjectsAvailability(out bool canUseCloudProjects)
    {
        var cloudConfigured = _cloudProjectStorageEnabled
            && _cloudDatabase is not null
            && _cloudStorage is not null
            && _supabaseClient is not null;
        var currentUserId = _supabaseClient?.Auth.CurrentSession?.User?.Id;

        lock (_statusCacheGate)
        {
            if (_cachedStatus is not null
                && DateTime.UtcNow - _cachedStatusAtUtc <= StatusCacheDuration
                && string.Equals(_cachedStatusUserId, currentUserId, StringComparison.Ordinal)
                && _cachedCloudConfigured == cloudConfigured)
            {
                canUseCloudProjects = _cachedStatus.CanUseCloudProjects;
                return true;
            }
        }

        canUseCloudProjects = false;
        return false;
    }

    /// <summary>
    /// Stores its own clone and the time it was recorded, so later changes to the caller's object
    /// do not leak into the cache.
    /// </summary>
    private void CacheStatus(
        ProjectStorageStatus status,
        ProjectStorageMode? storedMode,
        string? currentUserId,
        bool cloudConfigured)
    {
        lock (_statusCacheGate)
        {
            _cachedStatus = CloneStatus(status);
            _cachedStatusAtUtc = DateTime.UtcNow;
            _cachedStoredMode = storedMode;
            _cachedStatusUserId = currentUserId;
            _cachedCloudConfigured = cloudConfigured;
        }
    }

    /// <summary>
    /// Resets every key field as well as the status, so no later lookup can match until
    /// GetStatusAsync caches again.
    /// </summary>
    private void InvalidateStatusCache()
    {
        lock (_statusCacheGate)
        {
            _cachedStatus = null;
            _cachedStatusAtUtc = DateTime.MinValue;
            _cachedStoredMode = null;
            _cachedStatusUserId = null;
            _cachedCloudConfigured = false;
        }
    }

    /// <summary>
    /// Copies each property by hand. A property added to ProjectStorageStatus must be added here
    /// too, or cached and returned copies will lose its value.
    /// </summary>
    private static ProjectStorageStatus CloneStatus(ProjectStorageStatus status) => new()
    {
        CurrentMode = status.CurrentMode,
        ShowLocalTab = status.ShowLocalTab,
        ShowCloudTab = status.ShowCloudTab,
        IsLocalAvailable = status.IsLocalAvailable,
        IsCloudAvailable = status.IsCloudAvailable,
        RequiresCloudSignIn = status.RequiresCloudSignIn,
        CanUseLocalProjects = status.CanUseLocalProjects,
        CanBrowseLocalWorkspace = status.CanBrowseLocalWorkspace,
        LocalProviderKind = status.LocalProviderKind,
        CanUseCloudProjects = status.CanUseCloudProjects,
        CanSyncLocalToCloud = status.CanSyncLocalToCloud,
        CloudPlanKey = status.CloudPlanKey,
        CloudEntitlementStatus = status.CloudEntitlementStatus,
        CurrentCloudBoardCount = status.CurrentCloudBoardCount,
        CloudBoardLimit = status.CloudBoardLimit,
        LockedCloudBoardCount = status.LockedCloudBoardCount,
        CanCreateCloudBoards = status.CanCreateCloudBoards,
        CanUseManagedAi = status.CanUseManagedAi,
        CanGenerateImage = status.CanGenerateImage,
        CanUseContextPack = status.CanUseContextPack,
        CloudLimitMessage = status.CloudLimitMessage,
        LocalStatusMessage = status.LocalStatusMessage,
        CloudStatusMessage = status.CloudStatusMessage
    };

    private static bool ResolveCloudProjectStorageEnabled(IConfiguration? configuration)
    {
        return ProjectCloudStoragePolicy.IsEnabled(
            configuration?[ProjectStorageModeConfigurationKey],
            configuration?[CloudProjectsEnabledConfigurationKey]);
    }

    private async Task<bool> HasPaidCloudEntitlementAsync()
    {
        if (_supabaseClient is null)
        {
            return false;
        }

        if (_supabaseSessionCoordinator is not null
            && !await _supabaseSessionCoordinator.EnsureSessionAsync(true))
        {
            return false;
        }

        if (!Guid.TryParse(_supabaseClient.Auth.CurrentSession?.User?.Id, out var parsedUserId))
        {
            return false;
        }

        try
        {
            var profile = await _supabaseClient.From<ProfileDto>()
                .Where(x => x.Id == parsedUserId)
                .Single();
            return IsPaidCloudEntitled(profile);
        }
        catch
        {
            return false;
        }
    }

    private static bool IsPaidCloudEntitled(ProfileDto? profile)
    {
        if (profile is null) return false;
        if (profile.IsLifetime) return true;

        var status = profile.SubscriptionStatus?.Trim().ToLowerInvariant();
        if (status is "active" or "trialing" or "past_due") return true;

        var plan = profile.PlanType?.Trim().ToUpperInvariant();
        return !string.IsNullOrWhiteSpace(plan)
               && !string.Equals(plan, "FREE", StringComparison.OrdinalIgnoreCase)
               && !string.Equals(plan, "NONE", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Probes providers in order and stops at the first usable one. The bridge is tried only off
    /// hosted web apps and when both bridge services exist. The browser database is tried next, and
    /// the host database last, only on a loopback host. Probe exceptions count as unavailable.
    /// </summary>
    private async Task<LocalAvailabilitySnapshot> GetLocalAvailabilityAsync(bool allowEmptyBrowserLocal)
    {
        var snapshot = new LocalAvailabilitySnapshot();

        // IsConnected short-circuits, so CheckStatusAsync runs only when the bridge is not already
        // connected.
        if (!IsHostedWebApp() && _bridgeLocalDatabase is not null && _bridgeService is not null)
        {
            try
            {
                snapshot.BridgeReachable = _bridgeService.IsConnected
                    || await _bridgeService.CheckStatusAsync();
            }
            catch
            {
                snapshot.BridgeReachable = false;
            }

            if (snapshot.BridgeReachable)
            {
                snapshot.ProviderKind = LocalProjectProviderKind.BridgeLocalDb;
                snapshot.IsAvailable = true;
                return snapshot;
            }
        }

        if (_browserLocalDatabase is not null)
        {
            try
            {
                snapshot.BrowserLocalAvailable = await _browserLocalDatabase.IsAvailableAsync(allowEmptyBrowserLocal);
            }
            catch
            {
                snapshot.BrowserLocalAvailable = false;
            }

            if (snapshot.BrowserLocalAvailable)
            {
                snapshot.ProviderKind = LocalProjectProviderKind.BrowserLocalDb;
                snapshot.IsAvailable = true;
                return snapshot;
            }
        }

        // No live probe is made here. A registered host database on a loopback host is taken as
        // available.
        if (_localDatabase is not null && SupportsBrowserLocalDatabase())
        {
            snapshot.EmbeddedLocalAvailable = true;
            snapshot.ProviderKind = LocalProjectProviderKind.HostPersistentDb;
            snapshot.IsAvailable = true;
            return snapshot;
        }

        snapshot.ProviderKind = LocalProjectProviderKind.None;
        snapshot.IsAvailable = false;
        return snapshot;
    }

    /// <summary>
    /// On a hosted web app the message depends on whether a browser database is registered. Off
    /// hosted apps a general local storage message is used.
    /// </summary>
    private string BuildLocalUnavailableMessage(LocalAvailabilitySnapshot localAvailability)
    {
        if (localAvailability.ProviderKind == LocalProjectProviderKind.BridgeLocalDb && !localAvailability.BridgeReachable)
        {
            return "LocalBridge is not reachable. Restart the desktop app and try again.";
        }

        if (IsHostedWebApp())
        {
            return _browserLocalDatabase is null
                ? "PC에 저장된 프로젝트는 데스크톱 앱에서 여세요."
                : "브라우저 로컬 저장소(OPFS)를 사용할 수 없습니다. PC에 저장된 프로젝트는 데스크톱 앱에서 여세요.";
        }

        return "Local 저장소를 사용할 수 없습니다. Bridge 연결 또는 브라우저 로컬 저장소 상태를 확인하세요.";
    }

    /// <summary>
    /// Missing cloud services produce the configuration message whatever the argument says.
    /// Otherwise false gives the sign-in message and true a generic unavailable message.
    /// </summary>
    private string BuildCloudUnavailableMessage(bool cloudAvailable)
    {
        if (_cloudDatabase is null || _cloudStorage is null || _supabaseClient is null)
        {
            return "Supabase 또는 Cloudflare R2 설정이 없어 Cloud 프로젝트를 불러올 수 없습니다.";
        }

        return cloudAvailable
            ? "Cloud 프로젝트를 사용할 수 없습니다."
            : "로그인 후 Cloud 프로젝트를 확인할 수 있습니다.";
    }

    /// <summary>
    /// Probe result shared by GetStatusAsync, message building and provider resolution.
    /// ProviderKind stays None unless a probe succeeds.
    /// </summary>
    private sealed class LocalAvailabilitySnapshot
    {
        public bool IsAvailable { get; set; }
        public bool BridgeReachable { get; set; }
        public bool BrowserLocalAvailable { get; set; }
        public bool EmbeddedLocalAvailable { get; set; }
        public LocalProjectProviderKind ProviderKind { get; set; } = LocalProjectProviderKind.None;
        /// <summary>
        /// Workspace browsing is offered only through a reachable bridge, never through the browser
        /// or host databases.
        /// </summary>
        public bool CanBrowseWorkspace => ProviderKind == LocalProjectProviderKind.BridgeLocalDb && BridgeReachable;
    }
}
