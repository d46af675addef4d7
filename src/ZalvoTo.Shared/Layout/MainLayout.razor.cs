/*
 * Runs the business and marketing navigation panels of the mind map page and hands a queued
 * marketing draft to the global AI input. Opening either panel closes the other, along with the
 * project popup, the canvas launcher panel and the sidebar hover card. Opening the item that is
 * already open closes it instead. The marketing "research" entry is shown through the business
 * panel under the "marketing" id. A draft queued with its knowledge context, draft revision and
 * text is passed to the textarea through JavaScript after a render, but only if none of those have
 * changed since it was queued.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ZalvoTo.Shared.Models;
using ZalvoTo.Shared.Services;
using System.Buffers;
using System.Collections.Concurrent;
using System;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Sockets;
using System.Numerics.Tensors;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ZalvoTo.Shared.Layout
{
    public partial class MainLayout : LayoutComponentBase, IDisposable
    {
        private BusinessNavigationItem _businessNavigationItem;
        private MarketingMenuItem _marketingNavigationItem;
        private KnowledgeBoardContext _marketingNavigationContext;
        /// <summary>
        /// Draft waiting to be sent to the global input; null means nothing is queued. It holds the
        /// knowledge context and draft revision from when it was queued, so a stale draft can be
        /// detected and dropped.
        /// </summary>
        private (KnowledgeBoardContext Context, long Revision, string Draft)? _pendingMarketingDraft;

        private GlobalAiInputMode selectedInputMode = GlobalAiInputMode.Smart;
        private bool _codexInputRuntimeRefreshInProgress;
        private bool _codexInputRuntimeForceRefreshPending;
        private CancellationTokenSource _inputCatalogRefreshCts;
        private CancellationTokenSource _remoteFleetRegistrySyncCts;
        private TaskCompletionSource<bool> _remoteFleetRegistrySyncWakeSignal;
        private int _remoteFleetRegistrySyncWakeVersion;
        private bool _remoteFleetRegistrySyncLoopStarted;
        private ElementReference textareaElement;
        private ElementReference markdownInputElement;
        private ElementReference titlebarElement;
        private DotNetObjectReference<MainLayout> selfRef;
        private bool _globalAiInputInitialized;
        private bool isProjectPopupOpen;
        private bool _projectGalleryStartupPreferenceChecked;
        private bool isDebugPopupOpen;
        private string _debugPopupRequestedTab;
        private bool isAiSettingsOpen;
        private bool isResetAllDataConfirmOpen;
        private bool isResetAllDataInProgress;
        private bool isProfileMenuOpen;
        private bool _isAuthenticated;
        private bool _isSigningOut;
        private bool _authSignOutFailed;
        private string _authEmail;
        private string _authAvatarUrl;
        private string _failedAvatarUrl;
        private long _authPresentationRevision;
        private bool _isCreditMenuOpen;
        private int _pointBalance;
        private int _pointReserved;
        private string _pointSimulationNotice;
        private int _globalSubmitActiveCount;
        private const int GlobalSubmitDuplicateWindowMs = 900;
        private bool _mindCanvasBootstrapped;
        private bool _mindCanvasBootstrapInProgress;
        private bool _mindCanvasBootstrapWaitingForCloudSignIn;
        private bool? _lastAppliedMindMapScrollLock;
        private bool _isMindCanvasReadMode;
        private bool _isBusinessAutomationGraphRunning;
        private bool _isBusinessAutomationFlowGenerating;
        private CancellationTokenSource _businessAutomationGraphRunCts;
        private bool _selectedExecutableNodeRunInFlight;
        private Guid? _selectedExecutableNodeRunId;
        private const int MindCanvasToolbarSearchMinimumQueryLength = 2;
        private const int MindCanvasToolbarSearchResultLimit = 12;
        private const int MindCanvasToolbarSearchDebounceMs = 90;
        private Guid? _mindCanvasToolbarSearchBoardId;
        private int _mindCanvasToolbarSearchRequestVersion;
        private SidebarHoverCardModel _sidebarHoverCard;
        private bool _isSidebarHoverCardFading;
        private CancellationTokenSource _sidebarHoverCardLifetimeCts;
        private MindCanvasToolbarHintModel _mindCanvasToolbarHint;
        private bool _isMindCanvasToolbarHintFading;
        private CancellationTokenSource _mindCanvasToolbarHintLifetimeCts;
        private bool _isMindCanvasImportMenuOpen;
        private bool _isMindCanvasToolsMenuOpen;
        private bool _isMindCanvasSkillsMenuOpen;
        private string _activeMindCanvasSkillId;
        private bool _isMindCanvasSkillRunning;
        private string _mindCanvasSkillStatusMessage;
        private CanvasLauncherManifest _activeCanvasLauncher;
        private string _selectedCanvasLauncherOptionId;
        private bool _isTemplateStudioMode;
        private bool _isTemplateStudioChooserOpen;
        private Guid? _templateStudioDraftBoardId;
        private string _templateStudioCompiledManifestJson;
        private CanvasTemplateManifest _templateStudioCompiledTemplate;
        private CanvasLauncherManifest _templateStudioTestLauncher;
        private const string TemplateStudioStoragePrefix = "mindcanvas.templateStudioDraft.";
        private const int TooltipAutoHideDelayMs = 5000;
        private const int TooltipFadeDurationMs = 220;
        private object currentGenerator;
        private bool _personalImageRequestActive;
        private bool _personalImageDownloadError;
        /// <summary>
        /// Compared with the revision stored in a queued draft; any mismatch means the draft was
        /// replaced and must not be applied.
        /// </summary>
        private long _globalDraftRevision;

        private void OpenBusinessNavigation(string id)
        {
            // Both panels exist only on the mind map page, so an open request anywhere else is
            // ignored without changing state.
            if (!IsOnMindMapPage)
                return;

            var item = BusinessNavigationCatalog.Find(id);
            if (item == null)
                return;

            // Recorded before anything is closed so that a second click on the open item works as
            // a toggle rather than reopening it.
            var wasOpen = _businessNavigationItem?.Id == id;
            CloseMarketingNavigation();
            CloseProjectPopup();
            CloseCanvasLauncherPanel();
            ClearSidebarHoverCard();
            _businessNavigationError = "";
            // Toggle result: opening "marketing" once sets the item, and opening "marketing" again
            // right after sets it back to null.
            _businessNavigationItem = wasOpen ? null : item;
        }

        private void CloseBusinessNavigation()
        {
            CloseMarketingNavigation();
            _businessNavigationItem = null;
            _businessNavigationError = "";
        }

        /// <summary>
        /// While the business panel is open, the marketing menu reports "research" as active,
        /// because research is served by that panel.
        /// </summary>
        private string ActiveMarketingMenuId
            => _businessNavigationItem != null ? "research" : _marketingNavigationItem?.Id;

        /// <summary>
        /// Korean text is chosen only when the catalog reports the current language code as Korean;
        /// every other language gets the English text.
        /// </summary>
        private string MarketingText(string en, string ko)
            => MarketingNavigationCatalog.Korean(LanguageService.CurrentCode) ? ko : en;

        private void OpenMarketingNavigation(string id)
        {
            if (!IsOnMindMapPage)
                return;

            var item = MarketingNavigationCatalog.Find(id);
            if (item == null)
                return;

            // Because this reads ActiveMarketingMenuId, clicking "research" while the business
            // panel is open counts as already open, and the click only closes it.
            var wasOpen = ActiveMarketingMenuId == id;
            CloseProjectPopup();
            CloseCanvasLauncherPanel();
            // CloseBusinessNavigation also clears the marketing item and context, so no panel is
            // open after this line. When wasOpen is true, the click therefore ends up as a close.
            CloseBusinessNavigation();
            ClearSidebarHoverCard();
            if (wasOpen)
                return;

            if (id == "research")
            {
                // The business item was cleared just above, so OpenBusinessNavigation's own
                // wasOpen check is false here and the panel opens instead of toggling shut.
                OpenBusinessNavigation("marketing");
                return;
            }

            _marketingNavigationItem = item;
            // The knowledge context is captured when the panel opens, so the panel works against
            // the map state as it was at that moment.
            _marketingNavigationContext = MapStateService.KnowledgeContext();
        }

        private void CloseMarketingNavigation()
        {
            _marketingNavigationItem = null;
            _marketingNavigationContext = null;
            _marketingNavigationError = "";
        }

        private async Task FinishMarketingDraftAfterRenderAsync()
        {
            if (_pendingMarketingDraft is not { } pending)
                return;

            // The draft is cleared before validation, so a rejected or failed draft is dropped and
            // never retried on a later render.
            _pendingMarketingDraft = null;
            // The draft is applied only if the input is still on screen, no newer draft revision
            // exists, the user has not edited the query away from the draft, and the knowledge
            // context is still current.
            if (!IsOnMindMapPage
                || HideGlobalAiInput
                || pending.Revision != _globalDraftRevision
                || query != pending.Draft
                || !MapStateService.IsKnowledgeContextCurrent(pending.Context))
            {
                return;
            }

            try
            {
                // The bool returned by the script is not used. A JSException is swallowed, so a
                // failed hand-off leaves the input as it is without raising an error.
                await JS.InvokeAsync<bool>("finishPreparedGlobalDraft", textareaElement, pending.Draft);
            }
            catch (JSException)
            {
            }
        }
    }
}
