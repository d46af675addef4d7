/*
 * Holds the state that the other parts of this partial service share, and declares no logic apart
 * from the IsDragging accessor. Work in progress is kept in plain Dictionary maps keyed by Guid.
 * Review tickets are kept in maps keyed by string token. Writers are serialised by SemaphoreSlim
 * gates that admit one holder each, and the capacity semaphores admit two or four. AsyncLocal
 * fields give each async flow its own value, so runs going on at the same time do not see each
 * other's lease, role or guard.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Per-service runtime state that the task, business, schedule and review pieces share: running
/// tasks, pending review tickets (keyed by their preview token), gates that serialise file and
/// storage work, and the capacities independent workers share with their host.
/// </summary>
public partial class MindMapStateService : IMindMapService
{
    // ---- Running work ----
    private readonly Dictionary<Guid, CanvasTaskRunOwner> _canvasTaskRuns = new();
    /// <summary>The program root a running task was started for, by task root.</summary>
    private readonly Dictionary<Guid, Guid> _canvasTaskRunSerializationOwner = new();
    /// <summary>
    /// A plain Dictionary, unlike the ConcurrentDictionary fields below, does not allow concurrent
    /// writes, so code that reaches these maps from several tasks must hold a lock.
    /// </summary>
    private readonly Dictionary<Guid, ChatReplyOwner> _chatReplies = new();
    private readonly Dictionary<Guid, IndependentTaskSession> _independentTasks = new();
    private readonly Dictionary<Guid, CanvasDraftSession> _canvasDraftSessions = new();
    private readonly Dictionary<Guid, TaskWorkTraceState> _taskWorkTraces = new();
    /// <summary>
    /// A monitor object for lock statements; it holds no data of its own.
    /// </summary>
    private readonly object _taskWorkTraceGate = new();
    /// <summary>
    /// One semaphore per Guid key, so work under different keys never waits on the same slot.
    /// </summary>
    private readonly Dictionary<Guid, SemaphoreSlim> _taskWorkSlots = new();
    /// <summary>
    /// An AsyncLocal value flows into awaited calls from where it is set but does not flow back to
    /// the caller; it reads null wherever nothing was set.
    /// </summary>
    private readonly AsyncLocal<TaskWorkLease?> _currentTaskWorkLease = new();
    private readonly AsyncLocal<string?> _taskTextRole = new();
    private readonly AsyncLocal<SiteRepairGuard?> _siteRepairGuard = new();
    /// <summary>
    /// Null means no root is recorded for the current async flow.
    /// </summary>
    private readonly AsyncLocal<Guid?> _reviewedBrowserProposalRoot = new();
    private readonly Dictionary<Guid, StagedNodeDecision> _stagedNodeDecisions = new();
    /// <summary>
    /// Adding a Guid that is already present leaves the set unchanged.
    /// </summary>
    private readonly HashSet<Guid> _canvasWorkspaceStartedTasks = new();
    private readonly Dictionary<Guid, CodeProjectSlot> _canvasCodeProjectSlots = new();
    /// <summary>
    /// The key pairs a Guid with a long, so the same Guid with a different number maps to a
    /// separate client.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid, long), IBridgeService> _canvasBridgeClients = new();
    private readonly List<ProgramSettlement> _programSettlements = new();
    /// <summary>
    /// A ConcurrentDictionary lets several tasks add or remove these cancellation sources without
    /// an outside lock.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _programRunCancellationSources = new();
    private readonly Dictionary<Guid, TaskBusinessProgramTimerWake> _taskBusinessProgramTimerWakes = new();
    private readonly object _taskBusinessProgramTimerLock = new();
    /// <summary>
    /// Awaiting a source's Task waits until some caller completes it, so each entry acts as a
    /// one-shot signal.
    /// </summary>
    private readonly Dictionary<Guid, TaskCompletionSource<bool>> _taskScheduleSignals = new();
    private readonly List<RecoverableImage> _recoverablePersonalImages = new();
    /// <summary>
    /// Static, so it is shared by every instance. ConditionalWeakTable matches keys by reference
    /// and not by string equality, and it drops an entry once its key is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<string, ParsedTaskTrace> _savedTraceCache = new();
    /// <summary>
    /// Keyed by the exception object itself, so a marker is found only for that same instance, not
    /// for an equal or wrapped one.
    /// </summary>
    private static readonly ConditionalWeakTable<Exception, FailureNoticeMarker> _reportedTaskFailures = new();

    // ---- Review tickets: a preview is applied only with its token, once, before it expires ----
    private readonly Dictionary<string, RecoveryConsent> _taskRecoveryConsents = new();
    /// <summary>
    /// Token maps use the default string comparer, which is ordinal and case-sensitive, so a token
    /// must match exactly.
    /// </summary>
    private readonly Dictionary<string, PrototypeAutoRepairConsent> _prototypeAutoRepairConsents = new();
    private readonly Dictionary<string, BrowserCheckTicket> _browserCheckTickets = new();
    private readonly Dictionary<string, BrowserPlanTicket> _browserPlanTickets = new();
    private readonly Dictionary<string, BrowserRepairConsent> _browserRepairConsents = new();
    private readonly Dictionary<string, SiteTextApproval> _siteTextApprovals = new();
    /// <summary>
    /// Each token keeps the recovery together with the board owner, folder and provider that it was
    /// issued for.
    /// </summary>
    private readonly Dictionary<string, (TaskSiteTextRecovery Recovery, BoardMutationOwner Board, string Folder, AiProvider Provider)> _siteTextRecoveries = new();
    private readonly Dictionary<string, ScheduleApproval> _scheduleApprovals = new();
    private readonly Dictionary<string, ScheduledNowApproval> _scheduledNowApprovals = new();
    private readonly Dictionary<string, MemoryEditorOwner> _memoryEditors = new();
    private readonly Dictionary<string, IndependentProductionApproval> _independentProductionApprovals = new();
    private readonly Dictionary<string, IndependentProductionScope> _independentProductionClaims = new();
    private readonly Dictionary<string, CanvasRevisionTicket> _canvasRevisionTickets = new();
    private readonly Dictionary<string, CanvasLayoutTicket> _canvasLayoutTickets = new();
    private readonly Dictionary<string, CanvasProgramTicket> _canvasProgramTickets = new();
    private readonly Dictionary<string, VideoConsent> _videoConsents = new();
    private readonly Dictionary<string, LaunchDraftOwner> _projectLaunchDrafts = new();
    private readonly Dictionary<string, OutputRevisionApproval> _outputRevisionApprovals = new();
    private readonly Dictionary<string, AgentRevisionApproval> _agentRevisionApprovals = new();
    private readonly Dictionary<string, InformationTicket> _informationTickets = new();
    private readonly Dictionary<string, BusinessTicket> _canvasBusinessTickets = new();
    private readonly Dictionary<string, BusinessProductionTicket> _businessProductionTickets = new();
    /// <summary>
    /// A single nullable ticket rather than a map, so at most one is held at a time; null when none
    /// is pending.
    /// </summary>
    private BusinessAllowanceTicket? _businessAllowanceTicket;

    // ---- Gates: one writer at a time for each kind of file or storage work ----
    private readonly SemaphoreSlim _taskBusinessProgramRuntimeGate = new(1, 1);
    /// <summary>
    /// With an initial and maximum count of 1, a second Release without a matching Wait throws
    /// SemaphoreFullException.
    /// </summary>
    private readonly SemaphoreSlim _scheduleIndexGate = new(1, 1);
    private readonly SemaphoreSlim _schedulePulseGate = new(1, 1);
    private readonly SemaphoreSlim _projectMemoryGate = new(1, 1);
    private readonly SemaphoreSlim _projectLaunchGate = new(1, 1);
    private readonly SemaphoreSlim _productionFileGate = new(1, 1);
    private readonly SemaphoreSlim _launchSiteWriter = new(1, 1);
    private readonly SemaphoreSlim _canvasBusinessCopyGate = new(1, 1);
    private readonly SemaphoreSlim _taskWorkspaceWriter = new(1, 1);
    private readonly SemaphoreSlim _taskExecutionLock = new(1, 1);
    private readonly SemaphoreSlim _carryoverReadGate = new(1, 1);
    /// <summary>
    /// A monitor object used with lock.
    /// </summary>
    private readonly object _stateSyncLock = new();
    /// <summary>
    /// Plain int counters; reading and changing them from several threads stays exact only under a
    /// lock or Interlocked.
    /// </summary>
    private int _scheduleWrites;
    private int _projectMemoryWrites;

    // ---- Capacities; an independent worker is handed its host's instances ----
    /// <summary>One independent Task is admitted at a time.</summary>
    private readonly SemaphoreSlim _independentAdmission = new(1, 1);
    /// <summary>Independent Tasks running beside the canvas at once.</summary>
    private readonly SemaphoreSlim _independentHostSlots = new(2, 2);
    /// <summary>
    /// Four holders at once; a fifth WaitAsync waits until one of them calls Release.
    /// </summary>
    private readonly SemaphoreSlim _taskOperationCapacity = new(4, 4);
    /// <summary>
    /// At most two holders at a time.
    /// </summary>
    private readonly SemaphoreSlim _mixedImageCapacity = new(2, 2);
    /// <summary>
    /// These three fields start out null; per the section comment, they take the host's instances
    /// when a worker is independent.
    /// </summary>
    private SemaphoreSlim? _independentSharedSlots;
    private SemaphoreSlim? _independentSharedWorkCapacity;
    private SemaphoreSlim? _independentSharedImageCapacity;
    private string? _independentExpectedWorkspace;
    /// <summary>
    /// A checkpoint that a caller can await with its own cancellation token; null when none is set.
    /// </summary>
    private Func<CancellationToken, Task>? _independentCheckpoint;
    /// <summary>
    /// Guid.Empty until it is assigned.
    /// </summary>
    private Guid _scheduleClaimAuthorized;
    private Func<bool>? _desktopParentExitRequested;
    private int _desktopTerminalExitRequested;
    private bool _desktopExitRequested;
    /// <summary>
    /// Null until a stop operation has been started.
    /// </summary>
    private Task<bool>? _desktopStopOperation;

    // ---- Schedules ----
    private TimeProvider _scheduleClock = TimeProvider.System;
    /// <summary>
    /// Guid.Empty until a watcher is assigned.
    /// </summary>
    private Guid _scheduledWatcher;
    private string? _scheduleLoadedFolder;
    /// <summary>
    /// The default DateTimeOffset is MinValue, so until it is assigned this lies before any clock
    /// reading.
    /// </summary>
    private DateTimeOffset _scheduleNextLoad;
    /// <summary>
    /// Null while no update is held; otherwise it holds an Id and a sequence number.
    /// </summary>
    private (Guid Id, long Sequence)? _scheduledUpdateHold;
    private readonly Dictionary<Guid, UpdateAttempt> _updateAttempts = new();

    // ---- Canvas view and layout ----
    private readonly Dictionary<Guid, OperationProjection> _operationProjections = new();
    /// <summary>
    /// The owner that the projections above were built for.
    /// </summary>
    private BoardMutationOwner? _operationProjectionOwner;
    private readonly Dictionary<Guid, string> _pendingBusinessAreas = new();
    private readonly HashSet<Guid> _canvasTemplatePendingFrames = new();
    private BoardMutationOwner? _canvasTemplateFrameOwner;
    /// <summary>
    /// Starts as a completed task, so awaiting it before any sync has begun returns at once.
    /// </summary>
    private Task _canvasTemplateFrameSync = Task.CompletedTask;
    private string _canvasTemplateFrameSyncError = "";
    /// <summary>
    /// A long counter, so it will not wrap for any realistic number of syncs.
    /// </summary>
    private long _canvasTemplateFrameSequence;
    /// <summary>
    /// A generation number; comparing a saved value with the current one shows whether user edits
    /// happened in between.
    /// </summary>
    private long _canvasUserEditGeneration;
    private BoardMutationOwner? _canvasUserEditOwner;
    private readonly List<KnowledgeCase> _knowledgeBasket = new();
    private KnowledgeBoardContext? _knowledgeBasketOwner;
    private BusinessKnowledgeReader? _knowledgeReader;
    /// <summary>
    /// These nullable ids stay null until a project, session and root node are set.
    /// </summary>
    private Guid? _currentProjectId;
    private Guid? _activeProjectSessionId;
    private Guid? _rootNodeId;
    private bool _openedTxtBookmarkForCurrentProject;
    private bool _isDragging;
    /// <summary>The node frame when a resize began; null while no resize is under way.</summary>
    private (Guid NodeId, int Width, int Height, double X, double Y)? _resizeBeforeState;
    /// <summary>
    /// The default DateTime is MinValue until the first interaction is recorded.
    /// </summary>
    private DateTime _lastTransientInteractionUtc;
    private int _newsletterOpening;
    /// <summary>
    /// Null while no bookmarks are loaded.
    /// </summary>
    private string? _currentCameraBookmarks;

    /// <summary>True while the user is dragging nodes on the canvas.</summary>
    public bool IsDragging => _isDragging;
}
