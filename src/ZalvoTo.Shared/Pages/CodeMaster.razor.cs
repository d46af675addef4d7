/*
 * Holds the fields of a routable Blazor component that answers at both /code and /agent. The
 * fields cover busy flags, editor selections, camera and viewport values, debounce cancellation
 * sources, timing constants and cached inspector reports. The component implements
 * IAsyncDisposable, and the JavaScript interop handle and cancellation sources kept here are
 * disposable objects.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ZalvoTo.Core;
using ZalvoTo.Kernel;
using ZalvoTo.Shared.Pages.Shared;
using ZalvoTo.Shared.Services;
using ZalvoTo.Shared.Services.AgentCommands;
using ZalvoTo.Shared.Services.CodeNotes;
using System;
using System.Threading;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace ZalvoTo.Shared.Pages
{
    [Route("/code")]
    [Route("/agent")]
    public partial class CodeMaster : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// A const false value is fixed at compile time, so switching it on means rebuilding, not
        /// configuring.
        /// </summary>
        private const bool EnableLegacyMindNodes = false;
        /// <summary>
        /// The preview semantic type and the three key names below are fixed strings, so anything
        /// that matches on them must use these exact values.
        /// </summary>
        private const string CodeNoteArtifactPreviewSemanticType = "CodeNoteArtifactPreview";
        private const string CodeNoteArtifactPreviewPathKey = "CodeNoteArtifactPreviewPath";
        private const string CodeNoteArtifactPreviewFormatKey = "CodeNoteArtifactPreviewFormat";
        private const string CodeNoteArtifactPreviewSourceNoteIdKey = "CodeNoteArtifactPreviewSourceNoteId";

        /// <summary>
        /// Nullable until created; a DotNetObjectReference keeps this instance reachable from
        /// JavaScript until it is disposed.
        /// </summary>
        private DotNetObjectReference<CodeMaster>? dotNetHelper;
        private bool isJsReady = false;
        private bool hasPendingGraphRender = false;
        private bool isProjectBusy = false;
        private string projectStatusMessage = "";
        private bool isAgentCommandBusy = false;
        private Guid? agentCommandEditorNodeId = null;
        private long agentCommandEditorVersionTicks = 0;
        private AgentCommandMode agentCommandEditorMode = AgentCommandMode.Next;
        private AgentRole agentCommandEditorRequestedRole = AgentRole.Agent;
        private bool isCodeNoteBusy = false;
        private Guid? codeNoteEditorNodeId = null;
        private long codeNoteEditorVersionTicks = 0;
        private CodeNoteKind codeNoteEditorKind = CodeNoteKind.Source;
        private bool showMethodExpansion = true;
        private bool isAiSetupRequired = false;
        private int aiKeyNodeCount = 0;
        private bool isAiRefreshInFlight = false;
        private bool isExecutionRoute = false;
        private double executionCameraX = ExecutionCameraCornerX;
        private double executionCameraY = ExecutionCameraCornerY;
        private bool executionViewportReady = false;
        private bool executionAgentsJsCleared = false;
        private const int MaxExecutionTimelineEntries = 30;
        /// <summary>
        /// These are versioned storage key names; changing either string makes reads and writes
        /// target a different stored entry.
        /// </summary>
        private const string ExecutionStateStorageKey = "CodeMaster.ExecutionState.v1";
        private const string ProjectPathHistoryStorageKey = "CodeMaster.ProjectPathHistory.v1";
        private const int MaxProjectPathHistoryEntries = 12;
        /// <summary>
        /// Timing values are in milliseconds: the 1800 ms persist delay is fifteen times the 120 ms
        /// refresh debounce and twice the 900 ms inspector interval.
        /// </summary>
        private const int ExecutionUiRefreshDebounceMs = 120;
        private const int ExecutionInspectorAutoRefreshIntervalMs = 900;
        private const int ExecutionStatePersistDelayMs = 1800;
        private int executionAgentSequence = 0;
        private Guid? selectedExecutionAgentId = null;
        private CancellationTokenSource? executionUiRefreshDebounceCts;
        private CancellationTokenSource? executionPersistDebounceCts;
        private bool executionStateLoaded = false;
        /// <summary>
        /// Because these fields are static, both cached camera states are shared by every
        /// CodeMaster instance in the process and outlive any single page instance.
        /// </summary>
        private static CodeAgentCameraState? cachedCodeRouteCameraState;
        private static CodeAgentCameraState? cachedExecutionRouteCameraState;
        private bool executionInspectorLoading = false;
        private int executionInspectorRequestVersion = 0;
        private bool executionApprovalActionBusy = false;
        private bool executionBudgetActionBusy = false;
        private Guid? executionBudgetEditorAgentId = null;
        private ExecutionMissionReport? executionInspectorMissionReport;
        private ExecutionWorkItemReport? executionInspectorWorkItemReport;
    }
}
