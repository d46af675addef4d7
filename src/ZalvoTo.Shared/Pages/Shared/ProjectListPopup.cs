/*
 * Renders a Blazor popup that lists the boards ("Canvases") of the selected storage mode, Local or
 * Cloud, beside a rail for choosing the storage tab and the Local Workspace folder. When IsOpen
 * turns true, OnParametersSetAsync loads the startup preference, the storage status and the
 * Workspace panel, then calls LoadProjectsAsync. That method de-duplicates boards by id, reads
 * per-Canvas folder entries from the bridge into _canvasFolders and merges in pending business
 * copies. Row actions (open, rename, delete, upload, duplicate, resume copy, execution check) go
 * through MindMapStateService or the storage selection service, and most of them reload the list
 * afterwards. Async work captures _projectsLoadVersion, _creationViewVersion,
 * _selectedProjectStorageMode and _currentWorkspacePath, and drops its result when any of them
 * changed or _disposed was set while it awaited.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Components;
using ZalvoTo.Shared.Models;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Pages.Shared;

/// <summary>
/// Both dispose paths end in DisposeCore, which sets _disposed once. Async handlers check that flag
/// after each await before they write state or call StateHasChanged.
/// </summary>
public class ProjectListPopup : ComponentBase, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Keyed by CanvasId and replaced as a whole by ReadCanvasFolderLabelsAsync, never merged. It
    /// stays empty in Cloud mode, when the bridge lacks ICanvasWorkspaceBridge, or after a failed
    /// bridge read. The label, hint, duplicate, resume and execution-check predicates all read it,
    /// so an empty map hides every folder-based action.
    /// </summary>
    private Dictionary<Guid, CanvasWorkspaceInfo> _canvasFolders = new();

    /// <summary>The one independent file/code/document boundary that owns each Canvas.</summary>
    private async Task ReadCanvasFolderLabelsAsync(int requestVersion)
    {
        // Capture every basis for the scan. Labels from a previous mode,
        // provider or Workspace can never be attached to the next read.
        var modeBasis = _selectedProjectStorageMode;
        var workspaceBasis = _currentWorkspacePath;
        // Starts empty so that Cloud mode, or a bridge without the workspace interface, replaces
        // the previous map with an empty one instead of keeping entries from an earlier scan.
        var next = new Dictionary<Guid, CanvasWorkspaceInfo>();
        // Stays null on success, so a later successful read also clears an error left by a failed
        // one.
        string? error = null;

        // Cloud Canvases live in a private Hub file per user, not as
        // project.json in the local Workspace. A cloud list must not
        // read LegacyFolder/ProjectPath state from an earlier Local
        // scan, and must not imply a local code folder for cloud-only
        // rows.
        if (modeBasis == ProjectStorageMode.Local &&
            BridgeService is ICanvasWorkspaceBridge bridge)
        {
            try
            {
                // Native bridge status is authoritative for the Folder
                // label and hover path.  The older MAUI project cache/API
                // can lag behind a create/import operation and must not
                // replace the bridge folder with the legacy fallback.
                var folders = await bridge.ListCanvasWorkspacesAsync();
                // If two folders report the same CanvasId, ToDictionary throws. The catch below
                // then turns that into the verification error, and next stays empty.
                next = folders.ToDictionary(folder => folder.CanvasId);
            }
            catch (Exception)
            {
                // The Boards list remains usable; do not present a guessed
                // compatibility path as if it were a real bridge answer.
                error = "Canvas folder could not be verified. Existing files were not changed.";
            }
        }

        // A stale read must be discarded whole; never overlay stale
        // folders onto a new list.
        if (_disposed || requestVersion != _projectsLoadVersion ||
            modeBasis != _selectedProjectStorageMode ||
            workspaceBasis != _currentWorkspacePath)
        {
            // On a discarded read, both _canvasFolders and _canvasFolderError keep their previous
            // values. LoadProjectsAsync repeats the version check after this returns, so it does
            // not rebuild the list from them.
            return;
        }

        // The map and the error are assigned together, so a label or hint never pairs the folders
        // of one read with the error of another.
        _canvasFolders = next;
        _canvasFolderError = error;
    }

    /// <summary>Short, stable folder label with the exact path on hover.</summary>
    private string CanvasFolderLabel(Guid id)
    {
        // These are cloud projects stored in Hub files, not a local
        // project.json on disk. Use one canonical cloud label and do
        // not inherit local folders/board paths. Existing Workspaces
        // remain visible; local creation re-checks a removed notice
        // with the board-creation guard.
        if (_selectedProjectStorageMode != ProjectStorageMode.Local)
        {
            // Cloud mode returns before the error and the map are consulted, so a Local scan
            // failure never shows on cloud rows.
            return "Cloud Canvas";
        }
        // While an error is set the map is empty anyway. This branch makes the label say so
        // instead of falling through to the legacy text.
        if (_canvasFolderError != null)
        {
            return "Folder needs verification";
        }
        if (_canvasFolders.TryGetValue(id, out var folder))
        {
            // Example: an entry with DuplicateStatus "awaiting-board" and RelativePath "Alpha"
            // renders "Copy incomplete · Alpha", or the Korean prefix when the language code
            // starts with "ko". Any other status renders just "Alpha".
            return (folder.DuplicateStatus == "awaiting-board"
                    ? CopyRecoveryText("Copy incomplete · ", "복제 미완료 · ")
                    : "") +
                   folder.RelativePath;
        }
        // A local-folder workspace shows independent per-Canvas folders.
        // Other local providers do not use this code/file surface, so no
        // placeholder folder is invented after opening or saving.
        return BridgeService is ICanvasWorkspaceBridge
            ? "Legacy Canvas · independent folder on save"
            : "Canvas data · no local code folder";
    }

    /// <summary>Exact path for a complete native Local Canvas folder.
    /// A failed list never presents a guessed hover path.</summary>
    private string CanvasFolderHint(Guid id)
    {
        // The error text replaces the path hint, matching the label above, so a failed scan never
        // shows a stale RootPath on hover.
        if (_canvasFolderError != null)
        {
            return _canvasFolderError;
        }
        // An id with no entry gets the generic sentence rather than a path. That covers legacy
        // rows and Canvases the bridge did not report.
        return _canvasFolders.TryGetValue(id, out var folder)
            ? folder.RootPath +
              " — code and documents belong only to this Canvas; internal state is in .canvas/"
            : "Existing Canvas data remains in place. A full save prepares its independent folder; no files are shared.";
    }

    /// <summary>The Board surface's one independent-copy preparation path.</summary>
    private bool CanDuplicateBusiness(Guid id)
    {
        // All four conditions must hold. A row still awaiting its board is excluded, so such a row
        // offers the resume button and never a second copy. A failed scan leaves the map empty,
        // which disables copying for every row.
        return _selectedProjectStorageMode == ProjectStorageMode.Local &&
               BridgeService is ICanvasBusinessCopyBridge &&
               BridgeService is ICanvasBusinessCopyRecoveryBridge &&
               _canvasFolders.TryGetValue(id, out var info) &&
               info.DuplicateStatus != "awaiting-board";
    }

    /// <summary>
    /// Asks for confirmation, runs the copy through MindMapStateService, reports the result in
    /// _projectActionMessage and reloads the list. _duplicatingBusinessId marks the single copy or
    /// resume in flight for the whole popup.
    /// </summary>
    private async Task DuplicateBusinessAsync(BoardModel project)
    {
        // A copy or resume already running on any row blocks this one. The rendered buttons are
        // also disabled while _duplicatingBusinessId has a value.
        if (_duplicatingBusinessId != null || !CanDuplicateBusiness(project.Id)) return;
        // The confirm dialog is awaited, so the list may reload or the popup may be disposed
        // meanwhile. Both are rechecked after it returns, before any state is touched.
        if (!await JS.InvokeAsync<bool>("confirm",
                "Create an independent copy of this Canvas and its business files?\n\n" +
                "The original stays unchanged. No shared files or folders.\n" +
                "Old Task history is archived; assignments become instruction notes, " +
                "not running jobs. Saved Program structures can be reviewed and " +
                "prepared separately under Copied work. Timers and event bindings are " +
                "cleared, with loops and decisions set to manual.\n" +
                "Git links, installed dependencies, caches and credential files are not copied.\n" +
                "Wait for active Tasks and external file edits to finish first.") ||
            _disposed || !CanDuplicateBusiness(project.Id))
        {
            return;
        }

        // Set before StateHasChanged so the next render shows the spinner on this row and disables
        // every other copy and resume button.
        _duplicatingBusinessId = project.Id;
        _projectActionMessage = null;
        StateHasChanged();
        try
        {
            // The copy title is the original plus " copy", so "Alpha" becomes "Alpha copy".
            var result = await StateService.DuplicateCanvasBusinessAsync(project.Id, project.Title + " copy");
            // Returning here still runs the finally block, which clears _duplicatingBusinessId but
            // skips StateHasChanged because the component is gone.
            if (_disposed) return;
            // Example: a copy into folder "Alpha copy" with 42 files and 3 omitted paths produces
            // the created line, the instruction-notes sentence and then " 3
            // dependency/credential/cache paths excluded."
            _projectActionMessage = $"Independent copy created: {result.Folder.RelativePath} · {result.CopiedFiles} files. ";
            _projectActionMessage += "Old work was not resumed. Review instruction notes and start new Tasks in the copy.";
            if (result.Omitted.Length > 0)
                _projectActionMessage += $" {result.Omitted.Length} dependency/credential/cache paths excluded.";

            // LoadProjectsAsync bumps the load version and rescans folders, so the new row and its
            // folder label appear together.
            await LoadProjectsAsync();
        }
        catch (Exception ex)
        {
            // A disposed component gets no message and no reload.
            if (!_disposed)
            {
                _projectActionMessage = "Business copy did not complete. Check Workspace for an unfinished copy. " +
                    "Original files were not overwritten. " + ex.Message;
                // The list is reloaded even after a failure, so it shows whatever the bridge now
                // reports for this Workspace rather than the pre-copy snapshot.
                await LoadProjectsAsync();
            }
        }
        finally
        {
            // Cleared in finally so that neither a thrown copy nor an early return leaves every
            // copy and resume button disabled.
            _duplicatingBusinessId = null;
            if (!_disposed) StateHasChanged();
        }
    }

    /// <summary>
    /// Nullable, so CopyRecoveryText falls back to English when this service is not available.
    /// </summary>
    [Inject] public AppLanguageService? CopyRecoveryLanguage { get; set; }

    /// <summary>
    /// Picks the Korean text when the current code starts with "ko" in any case, for example "ko"
    /// or "ko-KR". A null service makes the comparison null, and "== true" then selects English.
    /// </summary>
    private string CopyRecoveryText(string en, string ko) =>
        CopyRecoveryLanguage?.CurrentCode.StartsWith("ko", StringComparison.OrdinalIgnoreCase) == true
            ? ko
            : en;

    /// <summary>
    /// A row counts as a pending copy only in Local mode, and only when its folder entry still says
    /// "awaiting-board". After a failed scan the map is empty, so no row qualifies.
    /// </summary>
    private bool IsPendingBusinessCopy(Guid id) =>
        _selectedProjectStorageMode == ProjectStorageMode.Local &&
        _canvasFolders.TryGetValue(id, out var info) &&
        info.DuplicateStatus == "awaiting-board";

    /// <summary>
    /// Completes an interrupted copy from the folder entry the bridge reported, then reloads the
    /// list. It shares _duplicatingBusinessId with DuplicateBusinessAsync, so only one of them runs
    /// at a time.
    /// </summary>
    private async Task ResumeBusinessCopyAsync(Guid id)
    {
        // This also requires the recovery bridge interface, which CanDuplicateBusiness checks too.
        // A row can therefore pass IsPendingBusinessCopy and still do nothing here.
        if (_duplicatingBusinessId != null || !IsPendingBusinessCopy(id) ||
            BridgeService is not ICanvasBusinessCopyRecoveryBridge)
        {
            return;
        }
        // The entry is captured before the confirm dialog. It is the exact object passed to the
        // resume call, whatever a reload does to the map meanwhile.
        var target = _canvasFolders[id];
        // After the dialog, the row must still be pending and its current entry must carry the
        // same WorkspaceToken as the captured one. A reload that replaced the entry with one under
        // a different token cancels the resume. The indexer cannot throw here because
        // IsPendingBusinessCopy has just confirmed the key.
        if (!await JS.InvokeAsync<bool>("confirm", CopyRecoveryText(
                "Finish this existing copy from the snapshot saved when it was copied?\n\nFiles will not be copied again from the original. Changed or missing copied files stop recovery without overwriting them. No Task or AI request starts.",
                "복제 당시 저장한 내용으로 이 복제본을 마무리할까요?\n\n원본에서 파일을 다시 가져오지 않습니다. 복제본 파일이 수정되거나 없어졌다면 덮어쓰지 않고 중단합니다. Task나 AI 요청은 시작하지 않습니다.")) ||
            _disposed || !IsPendingBusinessCopy(id) ||
            _canvasFolders[id].WorkspaceToken != target.WorkspaceToken)
        {
            return;
        }
        // These are set before rendering so the spinner and disabled states show while the resume
        // runs.
        _duplicatingBusinessId = id;
        _projectActionMessage = null;
        StateHasChanged();
        try
        {
            // Uses the captured entry, not a fresh lookup, so the resume acts on the entry the
            // user confirmed.
            var result = await StateService.ResumeCanvasBusinessCopyAsync(target);
            if (!_disposed)
            {
                // The success message ends with the folder path reported by the resume result.
                _projectActionMessage = CopyRecoveryText(
                    "Copy completed. No work was started: ",
                    "복제를 마무리했습니다. 업무는 실행하지 않았습니다: ") +
                    result.Folder.RelativePath;
            }
        }
        catch (Exception ex)
        {
            // The exception text is appended to the localized failure message.
            if (!_disposed) _projectActionMessage = CopyRecoveryText(
                "Copy could not be completed; files were preserved. ",
                "복제를 마무리하지 못했습니다. 파일은 보존했습니다. ") + ex.Message;
        }
        finally
        {
            // The guard is cleared before the reload so the refreshed rows render with their
            // buttons enabled again.
            _duplicatingBusinessId = null;
            if (!_disposed)
            {
                // The list reloads after both success and failure, so a finished copy loses its
                // awaiting-board state and a failed one stays resumable.
                await LoadProjectsAsync();
                StateHasChanged();
            }
        }
    }

    /// <summary>Code-facing runtime inspection for the selected/existing
    /// Local Canvas. The panel opens the selected project's private
    /// executable support; no scan label substitutes for a check result.</summary>
    private bool CanCheckCanvasExecution(Guid id) =>
        _selectedProjectStorageMode == ProjectStorageMode.Local &&
        BridgeService is ICanvasExecutionDiagnostics &&
        _canvasFolders.ContainsKey(id);

    /// <summary>
    /// Stores the folder entry along with the Workspace path current at this moment.
    /// BuildRenderTree shows the panel only while that path still matches, so switching Workspace
    /// hides the panel without clearing these fields.
    /// </summary>
    private void ShowCanvasExecutionCheck(Guid id)
    {
        // The same predicate that shows the button is rechecked here, because the list may have
        // changed between render and click.
        if (!CanCheckCanvasExecution(id)) return;
        _executionCheckCanvas = _canvasFolders[id];
        _executionCheckWorkspace = _currentWorkspacePath;
    }

    /// <summary>
    /// Clearing both fields removes the panel on the next render. It is passed as the panel's
    /// OnClose callback.
    /// </summary>
    private void CloseCanvasExecutionCheck()
    {
        _executionCheckCanvas = null;
        _executionCheckWorkspace = null;
    }

    /// <summary>
    /// Sequence numbers are literals tied to each call site, and Blazor's diff matches frames by
    /// them. New markup needs its own unique numbers, and existing ones must not be reused for a
    /// different element.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When closed, nothing in this block renders. The execution-check panel below also
        // requires IsOpen.
        if (IsOpen)
        {
            // Backdrop
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "fixed top-0 right-0 bottom-0 left-[56px] z-[99] bg-slate-950/10 backdrop-blur-[1px]");
            // A click on the backdrop closes the popup through the parent's OnClose. The backdrop
            // starts 56px from the left edge, so that strip is not covered.
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePanel));
            builder.CloseElement();

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "data-project-gallery-shell", "true");
            builder.AddAttribute(5, "class", "fixed inset-y-0 right-[16px] left-[68px] z-[100] pointer-events-none flex items-center justify-center");
            builder.AddAttribute(6, "style", "isolation: isolate; padding-top: 44px; padding-bottom: clamp(120px, 16vh, 220px);");

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "data-project-gallery-positioner", "true");
            builder.AddAttribute(9, "class", "pointer-events-none");
            builder.AddAttribute(10, "style", "transform: translateY(5vh);");

            // Panel
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "data-disable-mindcanvas-hotkeys", "true");
            builder.AddAttribute(13, "data-project-popup-surface", "true");
            builder.AddAttribute(14, "data-project-gallery-panel", "true");
            builder.AddAttribute(15, "style", "width: min(92vw, 2720px); max-width: calc(100vw - 112px); height: clamp(640px, min(72vh, calc(100vh - 250px)), 1280px); min-height: min(640px, calc(100vh - 174px));");
            builder.AddAttribute(16, "class", "app-floating-glass-panel pointer-events-auto\n                     rounded-[14px] flex flex-col overflow-hidden\n                     animate-in fade-in zoom-in-95 duration-200 ease-out");
            // The panel handles click, mousedown and pointerdown with empty handlers and stops
            // their propagation, so a press inside the panel never reaches the backdrop or any
            // document-level outside-click listener.
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConsumePanelMouseEvent));
            builder.AddAttribute(18, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, ConsumePanelMouseEvent));
            builder.AddAttribute(19, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, ConsumePanelPointerEvent));
            builder.AddEventStopPropagationAttribute(20, "onclick", true);
            builder.AddEventStopPropagationAttribute(21, "onmousedown", true);
            builder.AddEventStopPropagationAttribute(22, "onpointerdown", true);
            // The captured element is what unregisterSurfaceOutsideClickClose receives in
            // OnAfterRenderAsync and DisposeAsync.
            builder.AddElementReferenceCapture(23, reference => _rootElement = reference);

            // Header
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "app-floating-glass-panel__header h-[58px] flex items-center justify-between px-[20px] shrink-0 select-none border-b border-gray-100/60");
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "flex items-center gap-[12px] min-w-0");
            builder.AddMarkupContent(28, "<div class=\"w-[32px] h-[32px] rounded-[10px] bg-white/85 border border-slate-200/70 shadow-sm flex items-center justify-center text-slate-700\"><i class=\"fa-solid fa-table-cells-large text-[14px]\"></i></div>\n                    ");
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "min-w-0");
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "flex items-center gap-[8px] min-w-0");
            builder.AddMarkupContent(33, "<span class=\"font-extrabold text-gray-900 text-[17px] leading-none tracking-tight\">Workspace</span>\n                            ");
            builder.OpenElement(34, "span");
            builder.AddAttribute(35, "class", "px-[7px] py-[3px] rounded-full bg-slate-100 text-[10px] font-bold text-slate-500");
            // LoadProjectsAsync clears _projects before it awaits, so this count shows 0 while a
            // reload is running.
            builder.AddContent(36, _projects.Count);
            builder.AddContent(37, " canvases");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(38, "\n                        ");
            builder.AddMarkupContent(39, "<div class=\"mt-[4px] text-[11px] font-medium text-slate-500 truncate\">\n                            Independent Canvas businesses and files. Existing Canvases keep their originals when saved into the new structure.\n                        </div>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(40, "\n\n                ");

            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "flex items-center gap-[8px]");
            // Example: in Cloud mode with CanUseCloudProjects true but CanCreateCloudBoards false,
            // the button is disabled and GetCreateButtonLabel returns "Cloud limit reached". The
            // list-loading guard lives in CreateNewProject instead.
            var createDisabled = _creatingProject || _isWorkspaceSwitching ||
                (_selectedProjectStorageMode == ProjectStorageMode.Cloud &&
                 !(_projectStorageStatus.CanUseCloudProjects && _projectStorageStatus.CanCreateCloudBoards)) ||
                (_selectedProjectStorageMode == ProjectStorageMode.Local && !_projectStorageStatus.CanUseLocalProjects);
            builder.OpenElement(43, "button");
            builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateNewProject));
            builder.AddAttribute(45, "disabled", createDisabled);
            builder.AddAttribute(46, "class", "group h-[32px] flex items-center gap-[8px] px-[12px] rounded-[8px]\n                                   text-[12px] font-bold text-white bg-gray-900 hover:bg-black\n                                   shadow-sm shadow-gray-200 transition-all duration-200 active:scale-[0.98]\n                                   disabled:opacity-50 disabled:cursor-not-allowed");
            builder.AddMarkupContent(47, "<i class=\"fa-solid fa-plus text-[11px] group-hover:rotate-90 transition-transform duration-200\"></i>\n                        ");
            builder.OpenElement(48, "span");
            builder.AddContent(49, GetCreateButtonLabel());
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(50, "\n                    ");
            builder.OpenElement(51, "button");
            builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePanel));
            builder.AddAttribute(53, "title", "Close");
            builder.AddAttribute(54, "class", "w-[32px] h-[32px] rounded-[8px] flex items-center justify-center text-gray-400 hover:text-gray-800 hover:bg-gray-100 transition-all");
            builder.AddMarkupContent(55, "<i class=\"fa-solid fa-xmark text-[14px]\"></i>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(56, "\n\n            ");

            // Body
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "flex-1 min-h-0 grid");
            builder.AddAttribute(59, "style", "grid-template-columns: clamp(220px, 12vw, 320px) minmax(0, 1fr);");
            builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConsumePanelMouseEvent));
            builder.AddAttribute(61, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, ConsumePanelMouseEvent));
            builder.AddAttribute(62, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, ConsumePanelPointerEvent));
            builder.AddEventStopPropagationAttribute(63, "onclick", true);
            builder.AddEventStopPropagationAttribute(64, "onmousedown", true);
            builder.AddEventStopPropagationAttribute(65, "onpointerdown", true);

            // Folder rail
            builder.OpenElement(66, "aside");
            builder.AddAttribute(67, "data-project-gallery-folder-rail", "true");
            builder.AddAttribute(68, "class", "min-h-0 border-r border-gray-100/70 bg-white/40 flex flex-col");
            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "p-[14px] border-b border-gray-100/70");
            builder.AddMarkupContent(71, "<div class=\"text-[10px] font-extrabold uppercase tracking-[0.1em] text-slate-400\">Folders</div>");
            // The Workspace browse button appears only in Local mode when the status allows
            // browsing. It is disabled during a switch, which also reloads the page.
            if (_selectedProjectStorageMode == ProjectStorageMode.Local && _projectStorageStatus.CanBrowseLocalWorkspace)
            {
                builder.OpenElement(72, "button");
                builder.AddAttribute(73, "type", "button");
                builder.AddAttribute(74, "data-project-gallery-add-folder", "true");
                builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BrowseWorkspacePathAsync));
                builder.AddAttribute(76, "disabled", _isWorkspaceSwitching);
                builder.AddAttribute(77, "aria-label", "Add Workspace Folder");
                builder.AddAttribute(78, "title", "Choose a Workspace containing independent Canvas folders");
                builder.AddAttribute(79, "class", "mt-[8px] w-full min-h-[40px] px-[12px] py-[10px] rounded-[9px] flex items-center justify-center gap-[8px]\n                                           text-[12px] font-bold text-white bg-gray-900 hover:bg-black cursor-pointer\n                                           focus-visible:outline focus-visible:outline-2 focus-visible:outline-offset-2 focus-visible:outline-slate-700\n                                           transition-colors disabled:opacity-50 disabled:cursor-not-allowed");
                builder.AddMarkupContent(80, "<i class=\"fa-solid fa-plus text-[12px]\" aria-hidden=\"true\"></i>\n                                ");
                builder.AddMarkupContent(81, "<span>Add Workspace Folder</span>");
                builder.CloseElement();
            }
            // The Local entry is shown only while another tab is selected, whereas the Cloud entry
            // stays visible whenever allowed and is highlighted by GetProjectGalleryFolderClass.
            var showLocalSwitch = _projectStorageStatus.ShowLocalTab && _selectedProjectStorageMode != ProjectStorageMode.Local;
            if (_projectStorageStatus.ShowCloudTab || showLocalSwitch)
            {
                builder.OpenElement(82, "div");
                builder.AddAttribute(83, "class", "mt-[8px] space-y-[6px]");
                if (showLocalSwitch)
                {
                    builder.OpenElement(84, "button");
                    builder.AddAttribute(85, "type", "button");
                    builder.AddAttribute(86, "data-project-gallery-local-folder", "switch");
                    // ChangeProjectStorageTabAsync itself ignores the click while a creation is
                    // running or when the mode is already selected.
                    builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeProjectStorageTabAsync(ProjectStorageMode.Local)));
                    builder.AddAttribute(88, "class", "w-full min-h-[44px] px-[10px] py-[8px] rounded-[9px] flex items-center gap-[10px] text-left cursor-pointer transition-all " + GetProjectGalleryFolderClass(ProjectStorageMode.Local));
                    builder.AddMarkupContent(89, "<span class=\"w-[28px] h-[28px] rounded-[8px] flex items-center justify-center bg-white/80 border border-slate-200/70 text-slate-600\"><i class=\"fa-solid fa-folder text-[12px]\"></i></span>\n                                        ");
                    builder.OpenElement(90, "span");
                    builder.AddAttribute(91, "class", "min-w-0 flex-1");
                    builder.AddMarkupContent(92, "<span class=\"block text-[12px] font-extrabold truncate\">Local Folder</span>\n                                            ");
                    builder.OpenElement(93, "span");
                    builder.AddAttribute(94, "class", "block text-[10px] font-semibold opacity-60 truncate");
                    builder.AddContent(95, GetLocalFolderSubtitle());
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                if (_projectStorageStatus.ShowCloudTab)
                {
                    builder.OpenElement(96, "button");
                    builder.AddAttribute(97, "type", "button");
                    builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeProjectStorageTabAsync(ProjectStorageMode.Cloud)));
                    builder.AddAttribute(99, "class", "w-full min-h-[44px] px-[10px] py-[8px] rounded-[9px] flex items-center gap-[10px] text-left transition-all " + GetProjectGalleryFolderClass(ProjectStorageMode.Cloud));
                    builder.AddMarkupContent(100, "<span class=\"w-[28px] h-[28px] rounded-[8px] flex items-center justify-center bg-white/80 border border-slate-200/70 text-sky-600\"><i class=\"fa-solid fa-cloud text-[12px]\"></i></span>\n                                    ");
                    builder.OpenElement(101, "span");
                    builder.AddAttribute(102, "class", "min-w-0 flex-1");
                    builder.AddMarkupContent(103, "<span class=\"block text-[12px] font-extrabold truncate\">Cloud Canvases</span>\n                                        ");
                    builder.OpenElement(104, "span");
                    builder.AddAttribute(105, "class", "block text-[10px] font-semibold opacity-60 truncate");
                    builder.AddContent(106, GetCloudFolderSubtitle());
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            if (_selectedProjectStorageMode == ProjectStorageMode.Local)
            {
                builder.OpenElement(107, "div");
                builder.AddAttribute(108, "class", "p-[14px] border-b border-gray-100/70");
                builder.OpenElement(109, "div");
                builder.AddAttribute(110, "class", "space-y-[5px] max-h-[210px] overflow-y-auto custom-scrollbar pr-[2px]");
                // The current Workspace is shown as a fixed entry. Matching history entries are
                // skipped below so it does not appear twice.
                var hasCurrentWorkspace = !string.IsNullOrWhiteSpace(_currentWorkspacePath);
                if (hasCurrentWorkspace)
                {
                    builder.OpenElement(111, "div");
                    builder.AddAttribute(112, "data-project-gallery-current-folder", "true");
                    builder.AddAttribute(113, "class", "w-full px-[9px] py-[7px] rounded-[8px] text-left cursor-default bg-white/85 border border-blue-100 text-blue-700 shadow-sm");
                    builder.AddMarkupContent(114, "<span class=\"block text-[10px] font-extrabold uppercase tracking-[0.08em]\">Current</span>\n                                        ");
                    builder.OpenElement(115, "span");
                    builder.AddAttribute(116, "class", "block text-[11px] font-semibold truncate");
                    builder.AddAttribute(117, "title", _currentWorkspacePath);
                    builder.AddContent(118, GetPathLeaf(_currentWorkspacePath));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                foreach (var path in _workspacePathHistory)
                {
                    // The comparison ignores case, matching how history entries are de-duplicated
                    // when loaded and saved.
                    if (hasCurrentWorkspace &&
                        string.Equals(path, _currentWorkspacePath, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    builder.OpenElement(119, "button");
                    builder.AddAttribute(120, "type", "button");
                    // Each iteration has its own foreach variable, so every button's lambda
                    // switches to that button's path.
                    builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchWorkspaceFromHistoryAsync(path)));
                    builder.AddAttribute(122, "disabled", _isWorkspaceSwitching);
                    builder.AddAttribute(123, "class", "w-full px-[9px] py-[7px] rounded-[8px] text-left text-slate-600 hover:text-slate-900 hover:bg-white/80 border border-transparent hover:border-slate-200 transition-colors disabled:opacity-40");
                    builder.OpenElement(124, "span");
                    builder.AddAttribute(125, "class", "block text-[11px] font-bold truncate");
                    builder.AddAttribute(126, "title", path);
                    builder.AddContent(127, GetPathLeaf(path));
                    builder.CloseElement();
                    builder.AddMarkupContent(128, "\n                                        ");
                    builder.OpenElement(129, "span");
                    builder.AddAttribute(130, "class", "block text-[10px] text-slate-400 truncate");
                    builder.AddAttribute(131, "title", path);
                    builder.AddContent(132, path);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                // The provider summary appears only when there is neither a current Workspace nor
                // any history to list.
                if (!hasCurrentWorkspace && !_workspacePathHistory.Any())
                {
                    builder.OpenElement(133, "div");
                    builder.AddAttribute(134, "class", "px-[9px] py-[10px] rounded-[8px] bg-white/60 border border-slate-100 text-[11px] leading-[1.4] text-slate-500");
                    builder.AddContent(135, GetLocalProviderSummary());
                    builder.CloseElement();
                }
                builder.CloseElement();
                if (!string.IsNullOrWhiteSpace(_workspaceStatusMessage))
                {
                    builder.OpenElement(136, "div");
                    builder.AddAttribute(137, "class", "mt-[8px] text-[10px] leading-[1.35] text-slate-500");
                    builder.AddContent(138, _workspaceStatusMessage);
                    builder.CloseElement();
                }
                // The link appears only when Local projects are unusable and IsHostedWebApp
                // reports a host other than a loopback name.
                if (!_projectStorageStatus.CanUseLocalProjects && IsHostedWebApp())
                {
                    builder.AddMarkupContent(139, "<a href=\"http://localhost:5116/mindmap\" class=\"mt-[10px] w-full flex items-center justify-center gap-[8px] px-[10px] py-[9px] rounded-[8px]\n                                          text-[12px] font-semibold text-slate-700\n                                          border border-slate-200 bg-white hover:bg-slate-50\n                                          shadow-sm transition-all duration-200 active:scale-[0.98]\"><i class=\"fa-solid fa-desktop text-[11px] text-slate-400\"></i>\n                                    <span>Open local app</span></a>");
                }
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(140, "div");
                builder.AddAttribute(141, "class", "p-[14px] border-b border-gray-100/70");
                builder.AddMarkupContent(142, "<div class=\"text-[10px] font-extrabold uppercase tracking-[0.1em] text-slate-400\">Cloud</div>\n                            ");
                builder.OpenElement(143, "div");
                builder.AddAttribute(144, "class", "mt-[8px] rounded-[9px] bg-white/70 border border-slate-100 px-[10px] py-[10px] text-[11px] leading-[1.45] text-slate-600");
                // Plan and board counts come from the storage status. Otherwise the service's
                // cloud message is shown, with a fixed fallback.
                if (_projectStorageStatus.CanUseCloudProjects)
                {
                    builder.OpenElement(145, "div");
                    builder.AddAttribute(146, "class", "space-y-[7px]");
                    builder.AddMarkupContent(147, "<div class=\"font-semibold text-slate-700\">Signed-in cloud boards</div>\n                                        ");
                    builder.OpenElement(148, "div");
                    builder.AddAttribute(149, "class", "flex flex-wrap gap-[6px] text-[10px]");
                    builder.OpenElement(150, "span");
                    builder.AddAttribute(151, "class", "px-[6px] py-[3px] rounded-[999px] bg-sky-50 border border-sky-100 text-sky-700");
                    builder.AddContent(152, "Plan: ");
                    builder.AddContent(153, _projectStorageStatus.CloudPlanKey.ToUpperInvariant());
                    builder.CloseElement();
                    builder.AddMarkupContent(154, "\n                                            ");
                    builder.OpenElement(155, "span");
                    builder.AddAttribute(156, "class", "px-[6px] py-[3px] rounded-[999px] bg-sky-50 border border-sky-100 text-sky-700");
                    builder.AddContent(157, "Boards: ");
                    builder.AddContent(158, _projectStorageStatus.CurrentCloudBoardCount);
                    builder.AddContent(159, " / ");
                    // A very large limit renders as "Unlimited". See FormatCloudBoardLimit.
                    builder.AddContent(160, FormatCloudBoardLimit(_projectStorageStatus.CloudBoardLimit));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(161, "span");
                    builder.AddContent(162, _projectStorageStatus.CloudStatusMessage ?? "Cloud projects are not available.");
                    builder.CloseElement();
                }
                // The sign-in button needs all three of: Cloud selected, sign-in required, and
                // cloud still unusable.
                if (ShouldShowCloudLoginAction())
                {
                    builder.OpenElement(163, "button");
                    builder.AddAttribute(164, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateToLogin));
                    builder.AddAttribute(165, "class", "mt-[10px] w-full flex items-center justify-center gap-[8px] px-[10px] py-[9px] rounded-[8px]\n                                                   text-[12px] font-semibold text-white\n                                                   bg-sky-600 hover:bg-sky-700\n                                                   shadow-sm shadow-sky-100 transition-all duration-200 active:scale-[0.98]");
                    builder.AddMarkupContent(166, "<i class=\"fa-solid fa-right-to-bracket text-[11px]\"></i>\n                                        ");
                    builder.AddMarkupContent(167, "<span>Sign in</span>");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            // Rail footer
            builder.OpenElement(168, "div");
            builder.AddAttribute(169, "class", "mt-auto px-[14px] py-[12px] border-t border-gray-100/70");
            builder.OpenElement(170, "label");
            builder.AddAttribute(171, "class", "flex items-center gap-[8px] text-[11px] font-semibold text-slate-600 select-none");
            builder.OpenElement(172, "input");
            builder.AddAttribute(173, "type", "checkbox");
            builder.AddAttribute(174, "class", "w-[13px] h-[13px] accent-slate-900");
            builder.AddAttribute(175, "checked", _showOnStartup);
            // The change is persisted right away by HandleShowOnStartupChanged. There is no save
            // step.
            builder.AddAttribute(176, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleShowOnStartupChanged));
            builder.CloseElement();
            builder.AddMarkupContent(177, "\n                            ");
            builder.AddMarkupContent(178, "<span>Show at startup</span>");
            builder.CloseElement();
            builder.AddMarkupContent(179, "\n                        ");
            builder.OpenElement(180, "div");
            builder.AddAttribute(181, "class", "mt-[7px] flex items-center justify-between text-[10px] text-slate-400");
            builder.OpenElement(182, "span");
            builder.AddContent(183, GetFooterStorageLabel());
            builder.CloseElement();
            builder.AddMarkupContent(184, "\n                            ");
            builder.OpenElement(185, "span");
            // This shows the service's CurrentMode, not the selected tab. Browsing the Cloud tab
            // leaves it reading "Local" until a row is opened and
            // PrepareProjectStorageModeSwitchAsync applies the mode.
            builder.AddContent(186, GetProjectStorageModeLabel(_projectStorageStatus.CurrentMode));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(187, "\n\n                ");

            // Board list
            builder.OpenElement(188, "section");
            builder.AddAttribute(189, "class", "min-h-0 flex flex-col bg-slate-50/35");
            builder.OpenElement(190, "div");
            builder.AddAttribute(191, "class", "h-[44px] px-[16px] border-b border-gray-100/70 flex items-center justify-between gap-[12px]");
            builder.OpenElement(192, "div");
            builder.AddAttribute(193, "class", "min-w-0 flex items-center gap-[8px] text-[11px] font-bold text-slate-500");
            builder.OpenElement(194, "span");
            builder.AddAttribute(195, "class", "inline-flex w-[7px] h-[7px] rounded-full " + GetStorageStatusDotClass());
            builder.CloseElement();
            builder.AddMarkupContent(196, "\n                            ");
            builder.OpenElement(197, "span");
            builder.AddAttribute(198, "class", "truncate");
            builder.AddContent(199, GetProjectGalleryStatusText());
            builder.CloseElement();
            builder.CloseElement();
            // Action messages from copy, upload, rename, delete and create share this one slot, so
            // each new action replaces the previous text.
            if (!string.IsNullOrWhiteSpace(_projectActionMessage))
            {
                builder.OpenElement(200, "div");
                builder.AddAttribute(201, "class", "max-w-[420px] truncate text-[11px] font-semibold text-slate-500");
                builder.AddAttribute(202, "title", _projectActionMessage);
                builder.AddContent(203, _projectActionMessage);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(204, "\n\n                    ");

            builder.OpenElement(205, "div");
            builder.AddAttribute(206, "data-project-gallery-board-grid", "true");
            builder.AddAttribute(207, "class", "flex-1 min-h-0 overflow-y-auto custom-scrollbar p-[16px]");
            // Precedence is loading, then the status message, then the empty state, then the grid.
            // A status message therefore hides the grid even if rows exist.
            if (_isProjectsLoading)
            {
                builder.AddMarkupContent(208, "<div class=\"h-full min-h-[360px] flex flex-col items-center justify-center gap-[12px]\"><div class=\"w-6 h-6 border-2 border-gray-200 border-t-blue-500 rounded-full animate-spin\"></div>\n                                <span class=\"text-gray-400 text-[12px] font-semibold\">Loading canvases...</span></div>");
            }
            else if (!string.IsNullOrWhiteSpace(_projectsStatusMessage))
            {
                builder.OpenElement(209, "div");
                builder.AddAttribute(210, "class", "h-full min-h-[360px] flex flex-col items-center justify-center text-center px-[24px]");
                builder.AddMarkupContent(211, "<div class=\"w-[56px] h-[56px] mb-[14px] rounded-[16px] bg-white flex items-center justify-center border border-gray-100 shadow-sm\"><i class=\"fa-solid fa-circle-info text-[20px] text-slate-300\"></i></div>\n                                ");
                builder.OpenElement(212, "p");
                builder.AddAttribute(213, "class", "max-w-[420px] text-[13px] font-semibold text-slate-600");
                builder.AddContent(214, _projectsStatusMessage);
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (!_projects.Any())
            {
                builder.OpenElement(215, "div");
                builder.AddAttribute(216, "class", "h-full min-h-[360px] flex flex-col items-center justify-center text-center px-[24px]");
                builder.AddMarkupContent(217, "<div class=\"w-[56px] h-[56px] mb-[14px] rounded-[16px] bg-white flex items-center justify-center border border-gray-100 shadow-sm\"><i class=\"fa-solid fa-table-cells-large text-[20px] text-slate-300\"></i></div>\n                                ");
                builder.OpenElement(218, "p");
                builder.AddAttribute(219, "class", "text-[13px] font-semibold text-slate-600");
                builder.AddContent(220, GetEmptyProjectsMessage());
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(221, "div");
                builder.AddAttribute(222, "class", "grid gap-[10px]");
                builder.AddAttribute(223, "style", "grid-template-columns: repeat(auto-fill, minmax(clamp(210px, 10vw, 280px), 1fr));");
                foreach (var project in _projects)
                {
                    // The current board is the one MindMapStateService has active. An open tab
                    // that is not current gets the "Open" badge instead.
                    var isCurrent = project.Id == StateService.CurrentBoardId;
                    var isEditing = _editingProjectId == project.Id;
                    var isOpenInTab = IsProjectOpenInTab(project.Id);

                    builder.OpenElement(224, "div");
                    builder.AddAttribute(225, "data-workspace-canvas", project.Id);
                    builder.AddAttribute(226, "class", "group relative rounded-[10px] border bg-white/88 overflow-hidden transition-all duration-200\n                                                " +
                        (isCurrent
                            ? "border-blue-300 shadow-[0_14px_32px_rgba(37,99,235,0.16)] ring-2 ring-blue-100/80"
                            : "border-slate-200/80 shadow-sm hover:border-slate-300 hover:shadow-md"));
                    // Keying cards by board id keeps each card's elements, including an active
                    // rename input, attached to the same board when the list is reordered by
                    // UpdatedAt.
                    builder.SetKey(project.Id);

                    builder.OpenElement(227, "button");
                    builder.AddAttribute(228, "type", "button");
                    builder.AddAttribute(229, "class", "block w-full text-left");
                    // Clicking the card opens the board, or resumes a pending copy. The action
                    // buttons and the rename input stop propagation so they do not also trigger
                    // this.
                    builder.AddAttribute(230, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectProject(project)));

                    // Thumbnail
                    builder.OpenElement(231, "div");
                    builder.AddAttribute(232, "class", "relative aspect-[16/9] bg-white border-b border-slate-100 overflow-hidden");
                    // Without a thumbnail URL, a fixed placeholder drawing is rendered instead.
                    if (!string.IsNullOrWhiteSpace(project.ThumbnailUrl))
                    {
                        builder.OpenElement(233, "img");
                        builder.AddAttribute(234, "src", project.ThumbnailUrl);
                        builder.AddAttribute(235, "alt", project.Title);
                        builder.AddAttribute(236, "class", "w-full h-full object-cover");
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddMarkupContent(237, "<div class=\"absolute inset-[10px] rounded-[7px] border border-slate-200/90 bg-white shadow-inner\"><div class=\"absolute left-[12%] top-[18%] w-[34%] h-[22%] rounded-[6px] border border-slate-200 bg-slate-50\"></div>\n                                                        <div class=\"absolute left-[50%] top-[24%] w-[32%] h-[18%] rounded-[6px] border border-slate-200 bg-slate-50\"></div>\n                                                        <div class=\"absolute left-[22%] top-[58%] w-[48%] h-[16%] rounded-[6px] border border-slate-200 bg-slate-50\"></div>\n                                                        <div class=\"absolute left-[43%] top-[39%] w-[1px] h-[24%] bg-slate-200 rotate-90\"></div></div>");
                    }
                    builder.OpenElement(238, "div");
                    builder.AddAttribute(239, "class", "absolute top-[8px] left-[8px] flex items-center gap-[5px]");
                    // "Current" takes precedence over "Open", so a card shows at most one badge.
                    if (isCurrent)
                    {
                        builder.AddMarkupContent(240, "<span class=\"px-[7px] py-[3px] rounded-full bg-blue-600 text-white text-[9px] font-extrabold shadow-sm\">Current</span>");
                    }
                    else if (isOpenInTab)
                    {
                        builder.AddMarkupContent(241, "<span class=\"px-[7px] py-[3px] rounded-full bg-slate-900 text-white text-[9px] font-extrabold shadow-sm\">Open</span>");
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(242, "\n\n                                                ");
                    builder.OpenElement(243, "div");
                    builder.AddAttribute(244, "class", "absolute bottom-[8px] right-[8px] w-[24px] h-[24px] rounded-[7px] bg-white/90 border border-slate-200 shadow-sm flex items-center justify-center text-slate-500");
                    builder.OpenElement(245, "i");
                    builder.AddAttribute(246, "class", "fa-solid " + (isOpenInTab ? "fa-up-right-from-square" : "fa-layer-group") + " text-[10px]");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(247, "\n\n                                            ");

                    // Details
                    builder.OpenElement(248, "div");
                    builder.AddAttribute(249, "class", "px-[12px] pt-[10px] pb-[11px]");
                    if (isEditing)
                    {
                        // Enter saves and Escape cancels editing without saving. Blur also saves,
                        // and SaveTitle returns early once editing has ended, so blur after Enter
                        // or Escape does nothing.
                        builder.OpenElement(250, "input");
                        builder.AddAttribute(251, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => HandleEditKeyDown(e, project)));
                        builder.AddAttribute(252, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => SaveTitle(project)));
                        builder.AddEventStopPropagationAttribute(253, "onclick", true);
                        builder.AddAttribute(254, "class", "w-full px-[8px] py-[5px] text-[13px] font-bold text-gray-900\n                                                                  bg-white border-2 border-blue-500 rounded-[6px]\n                                                                  focus:outline-none shadow-sm");
                        builder.AddAttribute(255, "autofocus");
                        builder.AddAttribute(256, "value", BindConverter.FormatValue(_tempTitle));
                        // The binder writes each keystroke into _tempTitle.
                        // SetUpdatesAttributeName marks "value" as changed by that event so the
                        // renderer keeps the typed text in sync.
                        builder.AddAttribute(257, "oninput", EventCallback.Factory.CreateBinder(this, value => _tempTitle = value, _tempTitle));
                        builder.SetUpdatesAttributeName("value");
                        // StartEdit focuses this reference after a short delay, once the input
                        // exists.
                        builder.AddElementReferenceCapture(258, reference => _editInputRef = reference);
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(259, "div");
                        builder.AddAttribute(260, "class", "text-[13px] font-extrabold text-slate-900 truncate");
                        builder.AddAttribute(261, "title", project.Title);
                        builder.AddContent(262, project.Title);
                        builder.CloseElement();
                    }
                    builder.OpenElement(263, "div");
                    builder.AddAttribute(264, "class", "mt-[7px] flex items-center justify-between gap-[8px] text-[10px] font-semibold text-slate-400");
                    builder.OpenElement(265, "span");
                    builder.AddAttribute(266, "class", "truncate");
                    builder.AddContent(267, FormatProjectUpdatedAt(project.UpdatedAt));
                    builder.CloseElement();
                    builder.AddMarkupContent(268, "\n                                                    ");
                    builder.OpenElement(269, "span");
                    builder.AddAttribute(270, "class", "shrink-0");
                    // This is the selected tab's label, so every card in one list shows the same
                    // value.
                    builder.AddContent(271, GetProjectStorageModeLabel(_selectedProjectStorageMode));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(272, "\n\n                                                ");
                    builder.OpenElement(273, "div");
                    builder.AddAttribute(274, "class", "mt-[7px] text-[10px] text-slate-500 truncate");
                    builder.AddAttribute(275, "data-canvas-folder", project.Id);
                    // The hover text and the visible label are computed separately, but both read
                    // the same _canvasFolders and _canvasFolderError.
                    builder.AddAttribute(276, "title", CanvasFolderHint(project.Id));
                    builder.AddMarkupContent(277, "<i class=\"fa-solid fa-folder text-[9px]\" aria-hidden=\"true\"></i> ");
                    builder.AddContent(278, CanvasFolderLabel(project.Id));
                    builder.CloseElement();
                    builder.AddMarkupContent(279, "\n                                                ");
                    builder.OpenElement(280, "div");
                    builder.AddAttribute(281, "class", "mt-[8px] flex flex-wrap items-center gap-[5px]");
                    // The badge shows the last sync time as month.day hour:minute, or "linked"
                    // when a cloud id exists without a sync time.
                    if (project.SyncedCloudBoardId.HasValue)
                    {
                        builder.OpenElement(282, "span");
                        builder.AddAttribute(283, "class", "inline-flex items-center gap-[4px] px-[6px] py-[3px] rounded-full bg-sky-50 border border-sky-100 text-[9px] font-bold text-sky-700");
                        builder.AddMarkupContent(284, "<i class=\"fa-solid fa-cloud text-[8px]\"></i>\n                                                            ");
                        builder.OpenElement(285, "span");
                        builder.AddContent(286, project.LastSyncedAt?.ToString("MM.dd HH:mm") ?? "linked");
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    if (project.IsPublic)
                    {
                        builder.AddMarkupContent(287, "<span class=\"inline-flex items-center gap-[4px] px-[6px] py-[3px] rounded-full bg-emerald-50 border border-emerald-100 text-[9px] font-bold text-emerald-700\"><i class=\"fa-solid fa-globe text-[8px]\"></i>\n                                                            <span>Public</span></span>");
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();

                    // Row actions
                    if (!isEditing)
                    {
                        builder.OpenElement(288, "div");
                        builder.AddAttribute(289, "class", "absolute right-[8px] top-[8px] flex items-center gap-[4px] opacity-0 group-hover:opacity-100 transition-opacity");
                        // The wrapper and each button stop click, mousedown and pointerdown, so an
                        // action never also selects the card underneath.
                        builder.AddEventStopPropagationAttribute(290, "onclick", true);
                        builder.AddEventStopPropagationAttribute(291, "onmousedown", true);
                        builder.AddEventStopPropagationAttribute(292, "onpointerdown", true);

                        builder.OpenElement(293, "button");
                        builder.AddAttribute(294, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartEdit(project)));
                        builder.AddEventStopPropagationAttribute(295, "onclick", true);
                        builder.AddEventStopPropagationAttribute(296, "onmousedown", true);
                        builder.AddEventStopPropagationAttribute(297, "onpointerdown", true);
                        builder.AddAttribute(298, "type", "button");
                        builder.AddAttribute(299, "title", "Rename Canvas");
                        builder.AddAttribute(300, "class", "w-[24px] h-[24px] flex items-center justify-center text-slate-500 hover:text-blue-600 bg-white/90 hover:bg-white rounded-[7px] border border-slate-200 shadow-sm transition-colors");
                        builder.AddMarkupContent(301, "<i class=\"fa-solid fa-pen text-[10px]\"></i>");
                        builder.CloseElement();

                        // CanDuplicateBusiness rejects awaiting-board rows, so a row shows either
                        // this resume button or the copy button, never both.
                        if (IsPendingBusinessCopy(project.Id))
                        {
                            var resumeLabel = CopyRecoveryText("Finish interrupted copy", "중단된 복제 마무리");
                            builder.OpenElement(302, "button");
                            builder.AddAttribute(303, "type", "button");
                            builder.AddAttribute(304, "data-canvas-copy-resume", project.Id);
                            // Disabled while any row's copy or resume runs, because
                            // _duplicatingBusinessId is shared by both flows.
                            builder.AddAttribute(305, "disabled", _duplicatingBusinessId.HasValue);
                            builder.AddAttribute(306, "title", resumeLabel);
                            builder.AddAttribute(307, "aria-label", CopyRecoveryText("Finish interrupted copy", "중단된 복제 마무리"));
                            builder.AddAttribute(308, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ResumeBusinessCopyAsync(project.Id)));
                            builder.AddEventStopPropagationAttribute(309, "onclick", true);
                            builder.AddEventStopPropagationAttribute(310, "onmousedown", true);
                            builder.AddEventStopPropagationAttribute(311, "onpointerdown", true);
                            builder.AddAttribute(312, "class", "w-[24px] h-[24px] flex items-center justify-center text-slate-500 hover:text-blue-600 bg-white/90 rounded-[7px] border border-slate-200");
                            builder.AddMarkupContent(313, "<i class=\"fa-solid fa-rotate-right text-[10px]\" aria-hidden=\"true\"></i>");
                            builder.CloseElement();
                        }

                        if (CanDuplicateBusiness(project.Id))
                        {
                            builder.OpenElement(314, "button");
                            builder.AddAttribute(315, "type", "button");
                            builder.AddAttribute(316, "data-canvas-business-copy", project.Id);
                            builder.AddAttribute(317, "title", "Copy business · fresh Tasks");
                            builder.AddAttribute(318, "aria-label", "Copy business");
                            builder.AddAttribute(319, "disabled", _duplicatingBusinessId.HasValue);
                            builder.AddAttribute(320, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DuplicateBusinessAsync(project)));
                            builder.AddEventStopPropagationAttribute(321, "onclick", true);
                            builder.AddEventStopPropagationAttribute(322, "onmousedown", true);
                            builder.AddEventStopPropagationAttribute(323, "onpointerdown", true);
                            builder.AddAttribute(324, "class", "w-[24px] h-[24px] flex items-center justify-center text-slate-500 hover:text-blue-600 bg-white/90 hover:bg-white rounded-[7px] border border-slate-200 shadow-sm");
                            builder.OpenElement(325, "i");
                            // Only the row being copied swaps its icon for a spinner. The other
                            // rows are just disabled.
                            builder.AddAttribute(326, "class", _duplicatingBusinessId == project.Id
                                ? "fa-solid fa-spinner animate-spin text-[10px]"
                                : "fa-regular fa-copy text-[10px]");
                            builder.AddAttribute(327, "aria-hidden", "true");
                            builder.CloseElement();
                            builder.CloseElement();
                        }

                        // Requires Local mode, the diagnostics interface on the bridge, and a
                        // folder entry for this id.
                        if (CanCheckCanvasExecution(project.Id))
                        {
                            builder.OpenElement(328, "button");
                            builder.AddAttribute(329, "type", "button");
                            builder.AddAttribute(330, "data-canvas-check-open", project.Id);
                            builder.AddAttribute(331, "title", "Check code execution environment");
                            builder.AddAttribute(332, "aria-label", "Check code execution environment");
                            builder.AddAttribute(333, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowCanvasExecutionCheck(project.Id)));
                            builder.AddEventStopPropagationAttribute(334, "onclick", true);
                            builder.AddEventStopPropagationAttribute(335, "onmousedown", true);
                            builder.AddEventStopPropagationAttribute(336, "onpointerdown", true);
                            builder.AddAttribute(337, "class", "w-[24px] h-[24px] flex items-center justify-center text-slate-500 hover:text-blue-600 bg-white/90 hover:bg-white rounded-[7px] border border-slate-200 shadow-sm");
                            builder.AddMarkupContent(338, "<i class=\"fa-solid fa-shield-halved text-[10px]\" aria-hidden=\"true\"></i>");
                            builder.CloseElement();
                        }

                        // Upload is offered only from the Local tab and only when the status says
                        // Local-to-Cloud sync is allowed. UploadProjectToCloudAsync rechecks both.
                        if (_selectedProjectStorageMode == ProjectStorageMode.Local && _projectStorageStatus.CanSyncLocalToCloud)
                        {
                            // Only the row whose id is in _copyingProjectId is disabled and
                            // spinning. Other rows' upload buttons stay enabled.
                            var isUploading = _copyingProjectId == project.Id;
                            builder.OpenElement(339, "button");
                            builder.AddAttribute(340, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UploadProjectToCloudAsync(project)));
                            builder.AddEventStopPropagationAttribute(341, "onclick", true);
                            builder.AddEventStopPropagationAttribute(342, "onmousedown", true);
                            builder.AddEventStopPropagationAttribute(343, "onpointerdown", true);
                            builder.AddAttribute(344, "type", "button");
                            builder.AddAttribute(345, "disabled", isUploading);
                            builder.AddAttribute(346, "class", "w-[24px] h-[24px] flex items-center justify-center text-slate-500 hover:text-sky-600 bg-white/90 hover:bg-white rounded-[7px] border border-slate-200 shadow-sm transition-colors disabled:opacity-50 disabled:cursor-not-allowed");
                            builder.AddAttribute(347, "title", "Upload to Cloud");
                            builder.OpenElement(348, "i");
                            builder.AddAttribute(349, "class", isUploading
                                ? "fa-solid fa-spinner animate-spin text-[10px]"
                                : "fa-solid fa-cloud-arrow-up text-[10px]");
                            builder.CloseElement();
                            builder.CloseElement();
                        }

                        // Delete asks for confirmation inside DeleteProject. Deleting the current
                        // board reloads the whole page.
                        builder.OpenElement(350, "button");
                        builder.AddAttribute(351, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteProject(project)));
                        builder.AddEventStopPropagationAttribute(352, "onclick", true);
                        builder.AddEventStopPropagationAttribute(353, "onmousedown", true);
                        builder.AddEventStopPropagationAttribute(354, "onpointerdown", true);
                        builder.AddAttribute(355, "type", "button");
                        builder.AddAttribute(356, "title", "Delete Canvas");
                        builder.AddAttribute(357, "class", "w-[24px] h-[24px] flex items-center justify-center text-slate-500 hover:text-red-600 bg-white/90 hover:bg-white rounded-[7px] border border-slate-200 shadow-sm transition-colors");
                        builder.AddMarkupContent(358, "<i class=\"fa-solid fa-trash-can text-[10px]\"></i>");
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            // These closes end, innermost first, the grid container, board section, body, panel,
            // positioner and shell opened above.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // The panel is built after the popup markup, with its own conditions. Changing the tab or
        // the Workspace hides it without clearing the stored entry, because the stored path no
        // longer matches.
        if (IsOpen &&
            _selectedProjectStorageMode == ProjectStorageMode.Local &&
            _executionCheckWorkspace == _currentWorkspacePath &&
            _executionCheckCanvas is { } checkCanvas &&
            BridgeService is ICanvasExecutionDiagnostics diagnostics)
        {
            builder.OpenComponent<CanvasExecutionCheckPanel>(359);
            builder.AddComponentParameter(360, "Canvas", checkCanvas);
            builder.AddComponentParameter(361, "Bridge", diagnostics);
            builder.AddComponentParameter(362, "OnClose", EventCallback.Factory.Create(this, CloseCanvasExecutionCheck));
            // Keying by the entry object gives a different Canvas, or a new entry from a rescan, a
            // fresh panel instance instead of reusing state.
            builder.SetKey(checkCanvas);
            builder.CloseComponent();
        }
    }

    [Parameter] public bool IsOpen { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public string OutsideCloseIgnoreSelector { get; set; }
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    /// <summary>
    /// Used only to resolve the optional IStorageSettingsService on first open.
    /// </summary>
    [Inject] private IServiceProvider Services { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private SessionStatePersistenceService SessionStatePersistence { get; set; } = null!;
    [Inject] private IBridgeService BridgeService { get; set; } = null!;
    [Inject] private IProjectStorageSelectionService ProjectStorageSelectionService { get; set; } = null!;
    [Inject] private BrowserStorageService BrowserStorage { get; set; } = null!;
    [Inject] private MindMapStateService StateService { get; set; } = null!;

    /// <summary>
    /// Rebuilt by LoadProjectsAsync. It is emptied while a load runs, so renders during that time
    /// show no rows.
    /// </summary>
    private readonly List<BoardModel> _projects = new();
    private string _tempTitle = string.Empty;
    /// <summary>
    /// Set together by ShowCanvasExecutionCheck and cleared together by CloseCanvasExecutionCheck.
    /// The Workspace path pins the panel to the Workspace it was opened from.
    /// </summary>
    private CanvasWorkspaceInfo? _executionCheckCanvas;
    private string? _executionCheckWorkspace;
    private Guid? _editingProjectId;
    /// <summary>
    /// Set while one copy or resume runs. It blocks further copy and resume calls on every row.
    /// </summary>
    private Guid? _duplicatingBusinessId;
    /// <summary>
    /// Non-null after a failed bridge folder read. Labels and hints then show it instead of folder
    /// data.
    /// </summary>
    private string? _canvasFolderError;
    private ElementReference _editInputRef;
    /// <summary>
    /// Set from the bridge or by a switch. It is set to null when the bridge fails to connect or
    /// throws during the Workspace lookup.
    /// </summary>
    private string? _currentWorkspacePath;
    private string? _workspaceStatusMessage;
    private bool _isWorkspaceSwitching;
    private bool _isProjectsLoading;
    private string? _projectsStatusMessage;
    private string? _projectActionMessage;
    private ProjectStorageMode _selectedProjectStorageMode = ProjectStorageMode.Local;
    private ProjectStorageStatus _projectStorageStatus = new();
    /// <summary>
    /// Stays null when no storage settings service is registered. ApplyProjectStorageModeAsync then
    /// only updates the selection service.
    /// </summary>
    private IStorageSettingsService? _storageSettingsService;
    /// <summary>
    /// Tracks the previous IsOpen value, so opening work runs only on a closed-to-open change.
    /// </summary>
    private bool _wasOpen;
    /// <summary>
    /// The board id whose cloud upload is running, used only to show that row's spinner and to
    /// ignore a second click on it.
    /// </summary>
    private Guid? _copyingProjectId;
    /// <summary>
    /// Most recent first, trimmed, unique ignoring case, and capped at
    /// MaxWorkspacePathHistoryEntries.
    /// </summary>
    private readonly List<string> _workspacePathHistory = new();
    private ElementReference _rootElement;
    /// <summary>
    /// Created on first render and disposed in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<ProjectListPopup>? _selfRef;
    /// <summary>
    /// When true, OnAfterRenderAsync and DisposeAsync call unregisterSurfaceOutsideClickClose with
    /// the root element.
    /// </summary>
    private bool _outsideCloseRegistered;
    private bool _disposed;
    private const string WorkspacePathHistoryStorageKey = "MindCanvas.WorkspacePathHistory.v1";
    private const int MaxWorkspacePathHistoryEntries = 24;
    private bool _showOnStartup = true;
    /// <summary>
    /// Makes the startup preference load once per component instance, even across many openings.
    /// </summary>
    private bool _showOnStartupLoaded;
    /// <summary>
    /// Incremented atomically at the start of every LoadProjectsAsync. Results of an older load are
    /// dropped when this no longer matches their captured value.
    /// </summary>
    private int _projectsLoadVersion;
    /// <summary>
    /// Held for the whole of CreateNewProject. Tab changes, Workspace changes, browsing and row
    /// selection return early while it is set.
    /// </summary>
    private bool _creatingProject;
    /// <summary>
    /// Incremented on each open and each close, so a creation that began in one opening of the
    /// popup is ignored if it finishes in another.
    /// </summary>
    private long _creationViewVersion;

    protected override void OnInitialized()
    {
        // The matching unsubscribe is in DisposeCore.
        AuthStateProvider.AuthenticationStateChanged += HandleAuthenticationStateChanged;
    }

    /// <summary>
    /// Acts only on a change of IsOpen. Other parameter updates while the popup stays open do not
    /// reload anything.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (!IsOpen)
        {
            // Closing bumps the view version so an in-flight CreateNewProject sees it changed and
            // does not close or report into a new opening.
            if (_wasOpen) _creationViewVersion++;
            _wasOpen = false;
            return;
        }

        if (_wasOpen)
        {
            // Already open: the parent re-rendered with IsOpen still true, and reloading here
            // would clear the list on every parent render.
            return;
        }

        _wasOpen = true;
        _creationViewVersion++;
        // GetService returns null when the service is not registered. The ??= resolves it only
        // once per instance.
        _storageSettingsService ??= Services.GetService(typeof(IStorageSettingsService)) as IStorageSettingsService;
        await LoadShowOnStartupPreferenceAsync();
        _projectStorageStatus = await ProjectStorageSelectionService.GetStatusAsync();
        // The selected tab starts from the service's current mode, then
        // EnsureValidSelectedProjectStorageMode moves it to a visible tab if that mode is hidden.
        _selectedProjectStorageMode = _projectStorageStatus.CurrentMode;
        EnsureValidSelectedProjectStorageMode();
        await StateService.RefreshCurrentProjectThumbnailForGalleryAsync();
        if (ShouldLoadWorkspacePanel())
        {
            // The Workspace panel loads before the list so _currentWorkspacePath is set before
            // ReadCanvasFolderLabelsAsync captures it as its basis.
            await LoadWorkspacePanelAsync();
        }
        else
        {
            _workspaceStatusMessage = null;
        }
        // Passes false because the storage status was fetched just above and does not need a
        // second call.
        await LoadProjectsAsync(false);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // The reference is created once, on first render, and disposed in DisposeAsync.
            _selfRef = DotNetObjectReference.Create(this);
        }

        // Unregistration happens once after the popup closes, guarded by the flag so it is not
        // repeated on later renders.
        if (!IsOpen && _outsideCloseRegistered)
        {
            await JS.InvokeVoidAsync("unregisterSurfaceOutsideClickClose", _rootElement);
            _outsideCloseRegistered = false;
        }
    }

    /// <summary>
    /// Called from JavaScript through the .NET object reference. It does nothing when the popup is
    /// already closed, so a late pointer event cannot invoke OnClose twice.
    /// </summary>
    [JSInvokable]
    public async Task CloseFromOutsidePointer()
    {
        if (!IsOpen)
        {
            return;
        }

        await ClosePanel();
    }

    /// <summary>
    /// The body is empty on purpose. The handler only gives the element a callback to which
    /// stop-propagation applies.
    /// </summary>
    private static void ConsumePanelMouseEvent(MouseEventArgs args)
    {
    }

    private static void ConsumePanelPointerEvent(PointerEventArgs args)
    {
    }

    /// <summary>
    /// The flag is set before the await, so a second opening during the first load does not start
    /// another read.
    /// </summary>
    private async Task LoadShowOnStartupPreferenceAsync()
    {
        if (_showOnStartupLoaded)
        {
            return;
        }

        _showOnStartupLoaded = true;
        _showOnStartup = await SessionStatePersistence.LoadShowProjectGalleryOnStartupAsync();
    }

    private async Task HandleShowOnStartupChanged(ChangeEventArgs args)
    {
        // The value may arrive as a bool or as text. "true" in any case parses to true, while null
        // or any unparsable text becomes false.
        var nextValue = args.Value is bool boolValue
            ? boolValue
            : bool.TryParse(args.Value?.ToString(), out var parsedValue) && parsedValue;

        _showOnStartup = nextValue;
        // The local field changes before persisting, so the checkbox keeps the user's choice even
        // if the persist call throws.
        await SessionStatePersistence.PersistShowProjectGalleryOnStartupAsync(nextValue);
    }

    private async Task ChangeProjectStorageTabAsync(ProjectStorageMode mode)
    {
        // The creation transaction owns the provider while its resulting
        // board binding and tab are being installed. Changing the visible
        // provider mid-install could save a new tab to one store and
        // open it from another.
        if (_creatingProject) return;
        // A mode whose tab the status hides is rejected, and so is the mode already selected. None
        // of these cases reload anything.
        if (mode == ProjectStorageMode.Local && !_projectStorageStatus.ShowLocalTab)
        {
            return;
        }

        if (mode == ProjectStorageMode.Cloud && !_projectStorageStatus.ShowCloudTab)
        {
            return;
        }

        if (_selectedProjectStorageMode == mode)
        {
            return;
        }

        // Both messages are cleared so the new tab starts without the previous tab's notices.
        // LoadProjectsAsync may then set the cloud limit message.
        _selectedProjectStorageMode = mode;
        _projectsStatusMessage = null;
        _projectActionMessage = null;

        // The Workspace panel is reloaded only for a usable, browsable Local provider. In any
        // other case the stale status message is cleared.
        if (ShouldLoadWorkspacePanel())
        {
            await LoadWorkspacePanelAsync();
        }
        else
        {
            _workspaceStatusMessage = null;
        }

        await LoadProjectsAsync();
    }

    /// <summary>
    /// Each call takes a new version and clears the list at once. Only the latest call may write
    /// rows, status messages or end the loading state. Callers that just fetched the status pass
    /// false to skip refetching it.
    /// </summary>
    private async Task LoadProjectsAsync(bool refreshStatus = true)
    {
        // Interlocked gives each overlapping call a distinct version. A slower earlier load
        // compares unequal after its awaits and returns without writing.
        var requestVersion = Interlocked.Increment(ref _projectsLoadVersion);
        _isProjectsLoading = true;
        _projectsStatusMessage = null;
        _projects.Clear();
        // Rendering here shows the spinner and the empty list before any await, so old rows never
        // sit under a loading indicator.
        StateHasChanged();

        try
        {
            if (refreshStatus)
            {
                // Visiting /boards remains public, but the service is
                // the authority on what identity is actually usable.
                // An unsigned visitor must not retain a Cloud button or
                // attempt the Hub for its own loading/error state.
                _projectStorageStatus = await ProjectStorageSelectionService.GetStatusAsync();
            }

            // Runs after the status refresh, so a tab the new status hides, such as Cloud after
            // signing out, is replaced before the mode checks below.
            EnsureValidSelectedProjectStorageMode();
            if (_selectedProjectStorageMode == ProjectStorageMode.Cloud &&
                string.IsNullOrWhiteSpace(_projectActionMessage))
            {
                // Cloud is available, but not every signed-in account has
                // a paid quota. Say the essential constraint before the
                // first save/copy fails instead of presenting a dead or
                // ambiguous action.
                _projectActionMessage = _projectStorageStatus.CloudLimitMessage;
            }

            if (_selectedProjectStorageMode == ProjectStorageMode.Cloud &&
                !_projectStorageStatus.CanUseCloudProjects)
            {
                // A superseded load returns without its message. The newer load decides what is
                // shown.
                if (requestVersion != _projectsLoadVersion)
                {
                    return;
                }
                _projectsStatusMessage = _projectStorageStatus.CloudStatusMessage ?? "Cloud 프로젝트를 불러올 수 없습니다.";
                return;
            }

            if (_selectedProjectStorageMode == ProjectStorageMode.Local &&
                !_projectStorageStatus.CanUseLocalProjects)
            {
                if (requestVersion != _projectsLoadVersion)
                {
                    return;
                }

                _projectsStatusMessage = _projectStorageStatus.LocalStatusMessage ?? "Local 프로젝트를 사용할 수 없습니다.";
                return;
            }

            // Boards come from the selection service for the selected mode only. Folder entries
            // are read separately below.
            var projects = await ProjectStorageSelectionService.GetBoardsAsync(_selectedProjectStorageMode);
            // A Canvas is one independent unit of code, documents and
            // state. A legacy compatibility snapshot can still contain
            // a forked project.json with another id. Never add that
            // outside Workspace to the same gallery; that was reported
            // as another unrelated file appearing inside this Canvas.
            // Copy must create and choose a truly new project id.
            var normalizedProjects = projects
                .GroupBy(project => project.Id)
                .Select(group => group.OrderByDescending(project => project.UpdatedAt).First())
                .OrderByDescending(project => project.UpdatedAt)
                .ToList();

            // Checked before the folder read, so a superseded load does not start a bridge scan.
            if (requestVersion != _projectsLoadVersion)
            {
                return;
            }

            // A copied but deliberately unopened business is Boards
            // metadata plus an unbound copy folder. The core provider
            // intentionally does not infer it from project.json files.
            await ReadCanvasFolderLabelsAsync(requestVersion);
            // The folder read awaited the bridge, so the version and disposal are checked again
            // before the list is replaced.
            if (_disposed || requestVersion != _projectsLoadVersion) return;
            // Cleared again so the list holds exactly this load's result, whatever happened to it
            // during the awaits.
            _projects.Clear();
            // The normalized boards and every folder entry go to CanvasCopyRecoveryPolicy, and its
            // result becomes the displayed list.
            _projects.AddRange(CanvasCopyRecoveryPolicy.IncludePendingCopies(
                normalizedProjects, _canvasFolders.Values));
        }
        catch (Exception ex)
        {
            // Errors from a superseded load are dropped, so they never overwrite a newer load's
            // state.
            if (requestVersion != _projectsLoadVersion)
            {
                return;
            }
            _projectsStatusMessage = "프로젝트 목록 로드 실패: " + ex.Message;
        }
        finally
        {
            // Only the latest load ends the loading state. An older load finishing first leaves
            // the spinner for the newer one to clear.
            if (requestVersion == _projectsLoadVersion)
            {
                _isProjectsLoading = false;
                StateHasChanged();
            }
        }
    }

    /// <summary>
    /// Copies a Local board to Cloud after refreshing the status and flushing open boards. The list
    /// reloads only when the copy returns a cloud board.
    /// </summary>
    private async Task UploadProjectToCloudAsync(BoardModel project)
    {
        // Only a repeated click on the same row is ignored. The mode and status checks happen
        // inside the try so the finally block resets the row's spinner.
        if (_copyingProjectId == project.Id)
        {
            return;
        }

        _projectActionMessage = null;
        _copyingProjectId = project.Id;
        StateHasChanged();
        try
        {
            if (_selectedProjectStorageMode != ProjectStorageMode.Local)
            {
                _projectActionMessage = "Local 프로젝트에서만 Cloud 업로드를 시작할 수 있습니다.";
                return;
            }

            // The status is refetched because sync permission can change after the list was drawn,
            // for example after the session changed.
            _projectStorageStatus = await ProjectStorageSelectionService.GetStatusAsync();
            if (!_projectStorageStatus.CanSyncLocalToCloud)
            {
                _projectActionMessage = _projectStorageStatus.CloudStatusMessage ?? "Cloud 저장을 사용할 수 없습니다.";
                return;
            }

            // Open boards are flushed first so the uploaded data matches what the user sees. A
            // failed flush stops before anything is copied.
            if (!await StateService.FlushBoardsForTransitionAsync())
            {
                _projectActionMessage = "'" + project.Title + "' Cloud 업로드에 실패했습니다. 열린 탭의 저장 상태를 확인해 주세요.";
                return;
            }
            var cloudProject = await ProjectStorageSelectionService.CopyLocalBoardToCloudAsync(project.Id);
            // The wording depends on whether the board was already linked to a cloud board before
            // this upload.
            var action = project.SyncedCloudBoardId.HasValue ? "Cloud 사본을 업데이트" : "Cloud로 업로드";
            _projectActionMessage = cloudProject is null
                ? "'" + project.Title + "' Cloud 업로드에 실패했습니다."
                : $"'{project.Title}'를 {action}했습니다.";

            // A null result is reported as a failure without reloading, so the list keeps its
            // current rows.
            if (cloudProject is not null)
            {
                await LoadProjectsAsync();
            }
        }
        catch (Exception ex)
        {
            _projectActionMessage = "Cloud 업로드 실패: " + ex.Message;
        }
        finally
        {
            _copyingProjectId = null;
            StateHasChanged();
        }
    }

    /// <summary>
    /// History is loaded before the bridge lookup so that saving the current path moves it to the
    /// front of the loaded list rather than a stale one. Connection failure or an exception clears
    /// _currentWorkspacePath. A blank root only sets the message and leaves the previous path as it
    /// was.
    /// </summary>
    private async Task LoadWorkspacePanelAsync()
    {
        _workspaceStatusMessage = null;
        await LoadWorkspacePathHistoryAsync();

        try
        {
            if (!await BridgeService.ConnectAsync())
            {
                _currentWorkspacePath = null;
                _workspaceStatusMessage = "Bridge가 연결되지 않았습니다.";
                return;
            }

            var workspace = await BridgeService.GetWorkspaceAsync();
            var path = workspace?.RootPath?.Trim();
            if (string.IsNullOrWhiteSpace(path))
            {
                _workspaceStatusMessage = "프로젝트 루트를 확인할 수 없습니다.";
                return;
            }

            _currentWorkspacePath = path;
            // The current root is recorded in the history each time the panel loads, so the
            // history lists every Workspace opened here, newest first.
            await SaveWorkspacePathHistoryEntryAsync(path);
        }
        catch (Exception ex)
        {
            _currentWorkspacePath = null;
            _workspaceStatusMessage = "루트 조회 실패: " + ex.Message;
        }
    }

    private async Task BrowseWorkspacePathAsync()
    {
        // Changing Workspace or Browse cancels the selected Cloud
        // creation/deletion path. Do not reload Local behind a selected
        // Cloud transaction, and do not let a modal Browse run under it.
        if (_creatingProject) return;
        // A Workspace switch already running ignores further browse clicks.
        if (_isWorkspaceSwitching)
        {
            return;
        }

        try
        {
            _workspaceStatusMessage = null;
            if (!await BridgeService.ConnectAsync())
            {
                _workspaceStatusMessage = "Bridge 연결에 실패했습니다.";
                return;
            }

            // The picker starts at the current Workspace. A blank result means the user cancelled,
            // which leaves the message empty and changes nothing.
            var picked = await BridgeService.BrowseWorkspacePathAsync(_currentWorkspacePath);
            if (string.IsNullOrWhiteSpace(picked))
            {
                return;
            }

            await SwitchWorkspaceAsync(picked);
        }
        catch (Exception ex)
        {
            _workspaceStatusMessage = "프로젝트 폴더 선택 실패: " + ex.Message;
        }
    }

    private async Task SwitchWorkspaceFromHistoryAsync(string path)
    {
        await SwitchWorkspaceAsync(path);
    }

    /// <summary>
    /// Trims the target, rejects a blank path or the current path (ignoring case), flushes open
    /// boards, switches the bridge, records the path and clears the board session. It then reloads
    /// the page so every service starts again in the new Workspace.
    /// </summary>
    private async Task SwitchWorkspaceAsync(string? rawPath)
    {
        if (_creatingProject) return;
        if (_isWorkspaceSwitching)
        {
            return;
        }

        var targetPath = (rawPath ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(targetPath))
        {
            _workspaceStatusMessage = "프로젝트 경로를 입력하세요.";
            return;
        }

        if (!string.IsNullOrWhiteSpace(_currentWorkspacePath) &&
            string.Equals(_currentWorkspacePath, targetPath, StringComparison.OrdinalIgnoreCase))
        {
            _workspaceStatusMessage = "이미 현재 프로젝트 경로입니다.";
            return;
        }

        _isWorkspaceSwitching = true;
        _workspaceStatusMessage = "프로젝트 경로 전환 중...";
        StateHasChanged();

        try
        {
            // A failed flush stops before the bridge is asked to switch, so the current Workspace
            // and open Canvas stay as they are.
            if (!await StateService.FlushBoardsForTransitionAsync())
            {
                _workspaceStatusMessage = "Save failed; Workspace was not changed. Your current Canvas remains open.";
                return;
            }

            if (!await BridgeService.ConnectAsync())
            {
                _workspaceStatusMessage = "Bridge 연결에 실패했습니다.";
                return;
            }

            var switched = await BridgeService.SetWorkspaceAsync(targetPath);
            if (!switched)
            {
                _workspaceStatusMessage = "프로젝트 경로 전환에 실패했습니다.";
                return;
            }

            _currentWorkspacePath = targetPath;
            await SaveWorkspacePathHistoryEntryAsync(targetPath);
            // The board session is cleared before reloading so the page does not try to restore
            // tabs from the previous Workspace.
            await SessionStatePersistence.ClearBoardSessionAsync();
            _workspaceStatusMessage = "전환 완료. 워크스페이스를 다시 로드합니다.";
            await JS.InvokeVoidAsync("location.reload");
        }
        catch (Exception ex)
        {
            _workspaceStatusMessage = "프로젝트 경로 전환 실패: " + ex.Message;
        }
        finally
        {
            // The finally block also runs after the reload request. If the page is still alive,
            // the browse and history buttons become enabled again.
            _isWorkspaceSwitching = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Items are trimmed, and blank ones and repeats ignoring case are dropped, keeping the first
    /// copy. Reading stops at MaxWorkspacePathHistoryEntries. Any storage or parse failure leaves
    /// the history empty instead of partly filled.
    /// </summary>
    private async Task LoadWorkspacePathHistoryAsync()
    {
        try
        {
            _workspacePathHistory.Clear();
            var loaded = await BrowserStorage.GetJsonAsync<List<string>>(WorkspacePathHistoryStorageKey)
                         ?? new List<string>();
            if (loaded.Count == 0)
            {
                return;
            }

            foreach (var item in loaded)
            {
                var normalized = (item ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(normalized))
                {
                    continue;
                }

                if (_workspacePathHistory.Any(existing =>
                        string.Equals(existing, normalized, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                _workspacePathHistory.Add(normalized);
                if (_workspacePathHistory.Count >= MaxWorkspacePathHistoryEntries)
                {
                    break;
                }
            }
        }
        catch
        {
            _workspacePathHistory.Clear();
        }
    }

    /// <summary>
    /// Moves the path to the front and removes any entry equal to it ignoring case. Example:
    /// history [A, B, C] plus "b" gives [b, A, C]. Past the cap, the oldest entries are removed
    /// from the end before persisting.
    /// </summary>
    private async Task SaveWorkspacePathHistoryEntryAsync(string? rawPath)
    {
        var normalized = (rawPath ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return;
        }

        _workspacePathHistory.RemoveAll(existing =>
            string.Equals(existing, normalized, StringComparison.OrdinalIgnoreCase));
        _workspacePathHistory.Insert(0, normalized);

        if (_workspacePathHistory.Count > MaxWorkspacePathHistoryEntries)
        {
            _workspacePathHistory.RemoveRange(
                MaxWorkspacePathHistoryEntries,
                _workspacePathHistory.Count - MaxWorkspacePathHistoryEntries);
        }

        await PersistWorkspacePathHistoryAsync();
    }

    /// <summary>
    /// Persistence failures are swallowed, so the in-memory history stays correct for this session
    /// even when the browser store rejects it.
    /// </summary>
    private async Task PersistWorkspacePathHistoryAsync()
    {
        try
        {
            await BrowserStorage.SetJsonAsync(WorkspacePathHistoryStorageKey, _workspacePathHistory);
        }
        catch
        {
            // Ignore persistence failures.
        }
    }

    /// <summary>
    /// Only asks the parent to close. IsOpen stays true until the parent passes false back in.
    /// </summary>
    private async Task ClosePanel()
    {
        await OnClose.InvokeAsync();
    }

    /// <summary>
    /// Captures mode, view version, Workspace and list version, then asks MindMapStateService to
    /// create a board. The callback lets that service check, while it works, whether the popup
    /// still shows the same surface. If any captured value changed by the end, the result is
    /// ignored. A successful creation reloads the list and closes the popup.
    /// </summary>
    private async Task CreateNewProject()
    {
        // Reentrancy AND cancellation guards. A user switching Local/
        // Cloud or Workspace while Cloud waits on auth must not resume
        // and install a board into the new surface. Setting
        // _selectedProjectStorageMode directly for tests is enough to
        // make a changed mode/workspace discard the outcome.
        if (_creatingProject || _isWorkspaceSwitching ||
            _isProjectsLoading || _disposed)
        {
            return;
        }
        _creatingProject = true;
        _projectActionMessage = null;
        var mode = _selectedProjectStorageMode;
        var view = _creationViewVersion;
        var workspace = _currentWorkspacePath;
        // Any list reload started after this point, such as a tab change, bumps the version and
        // makes this creation's result stale.
        var listVersion = _projectsLoadVersion;
        // The project-list surface is separate from the mind map. Its
        // creation control must enter the same validated application
        // command as the visible plus tab; otherwise a plain InstallBoard
        // can still hit an async beforeunload/file lock and report that
        // only a tab was created. Direct tests may supply a disposal-only
        // state service; their existing InstallBoard path remains intact.
        var originalView = StateService.CaptureCanvasCreationViewGuard();
        try
        {
            // The lambda reads the fields live each time it is called, so the service sees a tab
            // change, Workspace switch, reload, close or disposal that happens after creation
            // starts.
            var result = await StateService.CreateCanvasAsync(
                mode,
                () => !_disposed && IsOpen && view == _creationViewVersion &&
                      mode == _selectedProjectStorageMode &&
                      workspace == _currentWorkspacePath &&
                      listVersion == _projectsLoadVersion);
            // The table was removed while the transition or initial
            // creation save was deciding. The command itself did not
            // cancel; a reopened Boards surface shows the retained notice.
            if (_disposed || !IsOpen || view != _creationViewVersion ||
                mode != _selectedProjectStorageMode ||
                workspace != _currentWorkspacePath ||
                listVersion != _projectsLoadVersion)
            {
                return;
            }

            if (!result.Opened)
            {
                // A creation that failed, or a declined unsaved transition,
                // changes nothing and never closes the Boards surface.
                if (result.NoticeIsCurrent?.Invoke() ?? originalView())
                {
                    _projectActionMessage = result.Message;
                }
                return;
            }

            // The board that creation made current is remembered. The popup closes only if it is
            // still current after the reload, so a later switch keeps the popup open.
            var opened = StateService.CurrentBoardId;
            await LoadProjectsAsync();
            // After the refreshed list is displayed, leave exactly
            // like an explicit selected row. Selecting the already
            // opened board only closes the popup; it must not reload.
            if (!_disposed && IsOpen && view == _creationViewVersion &&
                StateService.CurrentBoardId == opened)
            {
                await OnClose.InvokeAsync();
            }
        }
        finally
        {
            _creatingProject = false;
        }
    }

    /// <summary>
    /// Opens the chosen row: pending copies are resumed instead, rows are ignored while renaming,
    /// and the service's storage mode is aligned with the tab before any tab is opened. The popup
    /// closes after a successful switch or when the board was already current.
    /// </summary>
    private async Task SelectProject(BoardModel project)
    {
        // A project-list action is separate from tab switching. Wait for
        // the current visible surface to finish creation; otherwise the
        // shared current board/tab set could change after this row chose
        // its own board.
        if (_creatingProject) return;
        if (IsPendingBusinessCopy(project.Id))
        {
            await ResumeBusinessCopyAsync(project.Id);
            return;
        }
        if (_editingProjectId != null)
        {
            return;
        }

        // A mode change may need a flush. If that fails, the row is not opened and the failure
        // message is already set.
        if (!await PrepareProjectStorageModeSwitchAsync(_selectedProjectStorageMode))
        {
            return;
        }

        // Whether the tab is new is recorded before OpenTab, so a failed switch can remove only a
        // tab this call added.
        var addedTab = !StateService.OpenTabs.Any(t => t.BoardId == project.Id);
        StateService.OpenTab(project.Id, project.Title);
        if (project.Id != StateService.CurrentBoardId)
        {
            try
            {
                // Only IOException is caught here. Other exceptions propagate, and the popup stays
                // open.
                await StateService.SwitchToTab(project.Id);
            }
            catch (IOException ex)
            {
                // A timeout/immediate-writer lock/damaged manifest
                // refused the selected project before it became
                // current. A newly-added error tab must not contend
                // with the user's still-open project.
                if (addedTab) StateService.DiscardUnopenedTab(project.Id);
                await JS.InvokeVoidAsync(
                    "alert",
                    "보드를 열지 못했습니다. 파일은 바꾸지 않았습니다.\n" +
                    "This board could not be opened. Nothing was changed.\n" +
                    ex.Message);
                return;
            }
        }

        await OnClose.InvokeAsync();
    }

    /// <summary>
    /// A failed delete shows the exception text and keeps the list as it is. Deleting the current
    /// board re-applies the selected storage mode and reloads the page, while deleting any other
    /// board only reloads the list.
    /// </summary>
    private async Task DeleteProject(BoardModel project)
    {
        var shouldDelete = await JS.InvokeAsync<bool>("confirm", $"Delete '{project.Title}' board?");
        if (!shouldDelete) return;

        // Cloud owns a second resource with the same Board id. Removing
        // only the Redis/Blob map metadata (or a verified local folder)
        // leaves an unreachable cloud project file behind. Keep the
        // board open on a failed delete so the user can retry.
        try
        {
            await StateService.DeletePersistedBoardAsync(_selectedProjectStorageMode, project.Id);
        }
        catch (Exception ex)
        {
            _projectActionMessage = ex.Message;
            StateHasChanged();
            return;
        }

        if (project.Id == StateService.CurrentBoardId)
        {
            await ApplyProjectStorageModeAsync(_selectedProjectStorageMode);
            await JS.InvokeVoidAsync("location.reload");
        }
        else
        {
            await LoadProjectsAsync();
        }
    }

    private async Task StartEdit(BoardModel project)
    {
        // Rows awaiting their copy cannot be renamed.
        if (IsPendingBusinessCopy(project.Id)) return;
        _editingProjectId = project.Id;
        _tempTitle = project.Title;
        // The 50 ms wait gives the render a chance to create the input, so _editInputRef refers to
        // it when FocusAsync runs.
        await Task.Delay(50);
        try
        {
            await _editInputRef.FocusAsync();
        }
        catch
        {
            /* Inputが準備できていない場合はBlazor再描画後に自動フォーカスされる */
        }
    }

    private async Task HandleEditKeyDown(KeyboardEventArgs e, BoardModel project)
    {
        if (e.Key == "Enter") await SaveTitle(project);
        else if (e.Key == "Escape") _editingProjectId = null;
    }

    /// <summary>
    /// Updates the row first, then persists. On failure it rolls back only when the row still holds
    /// this attempt's title and timestamp, and leaves the editor open. An empty or unchanged title
    /// just closes the editor. The null check makes a blur after Enter or Escape a no-op.
    /// </summary>
    private async Task SaveTitle(BoardModel project)
    {
        if (_editingProjectId == null) return;
        var newTitle = _tempTitle.Trim();
        if (!string.IsNullOrEmpty(newTitle) && newTitle != project.Title)
        {
            var previousTitle = project.Title;
            var previousUpdatedAt = project.UpdatedAt;
            project.Title = newTitle;
            // This timestamp marks the attempt. Example: if a concurrent rename set a different
            // title or time before the failure, the condition below is false and that newer value
            // is kept.
            var attemptedUpdatedAt = DateTime.UtcNow;
            project.UpdatedAt = attemptedUpdatedAt;
            try
            {
                await StateService.PersistBoardTitleAsync(
                    _selectedProjectStorageMode, project.Id, newTitle);
                _projectActionMessage = null;
            }
            catch (Exception ex)
            {
                // A cross-store identity conflict leaves the previous
                // persisted row untouched. Restore that only at the
                // detectable attempt so a newer concurrent rename is
                // not reverted. Keep the editor open with the user's
                // typed text for a corrective title.
                if (string.Equals(project.Title, newTitle, StringComparison.Ordinal) &&
                    project.UpdatedAt == attemptedUpdatedAt)
                {
                    project.Title = previousTitle;
                    project.UpdatedAt = previousUpdatedAt;
                }
                // Reverts the text box to the previous title only if the user has not typed
                // something else since the attempt.
                if (string.Equals(_tempTitle, newTitle, StringComparison.Ordinal))
                {
                    _tempTitle = previousTitle;
                }
                _projectActionMessage = ex.Message;
                StateHasChanged();
                return;
            }
        }
        _editingProjectId = null;
        StateHasChanged();
    }

    /// <summary>
    /// Compares with the mode the service holds, not the selected tab. A change flushes open boards
    /// first, and a failed flush returns false without switching. The next tab switch then skips
    /// its autosave because the boards were just flushed.
    /// </summary>
    private async Task<bool> PrepareProjectStorageModeSwitchAsync(ProjectStorageMode targetMode)
    {
        var currentMode = await ProjectStorageSelectionService.GetCurrentModeAsync();
        if (currentMode == targetMode)
        {
            return true;
        }

        if (!await StateService.FlushBoardsForTransitionAsync())
        {
            _projectActionMessage = "저장을 완료하지 못해 저장소를 변경하지 않았습니다.";
            return false;
        }

        StateService.SkipNextTabSwitchAutoSave();
        await ApplyProjectStorageModeAsync(targetMode);
        return true;
    }

    /// <summary>
    /// Sets the selection service's mode, mirrors it into the storage settings when that service
    /// exists, then refreshes the status.
    /// </summary>
    private async Task ApplyProjectStorageModeAsync(ProjectStorageMode mode)
    {
        await ProjectStorageSelectionService.SetCurrentModeAsync(mode);

        if (_storageSettingsService is not null)
        {
            // Awaited before Settings is read. The returned mode is not used here.
            await _storageSettingsService.GetEffectiveStorageModeAsync();
            var settings = _storageSettingsService.Settings;
            // Only Mode and the three copied values are set on the new settings object. Any other
            // member takes its default.
            var updatedSettings = new StorageSettings
            {
                Mode = mode == ProjectStorageMode.Cloud
                    ? Core.Interfaces.StorageMode.Cloud
                    : Core.Interfaces.StorageMode.Local,
                CloudProxyUrl = settings.CloudProxyUrl,
                BridgeUrl = settings.BridgeUrl,
                LocalBasePath = settings.LocalBasePath
            };
            await _storageSettingsService.UpdateSettingsAsync(updatedSettings);
        }

        _projectStorageStatus = await ProjectStorageSelectionService.GetStatusAsync();
    }

    private string GetProjectStorageTabClass(ProjectStorageMode mode) =>
        _selectedProjectStorageMode == mode
            ? "bg-white text-gray-900 shadow-sm ring-1 ring-black/5"
            : "text-gray-500 hover:text-gray-900";

    private string GetProjectGalleryFolderClass(ProjectStorageMode mode) =>
        _selectedProjectStorageMode == mode
            ? "bg-white text-slate-900 shadow-sm ring-1 ring-blue-100/80"
            : "text-slate-500 hover:text-slate-900 hover:bg-white/70";

    /// <summary>
    /// Falls back to the provider label when no Workspace path is known, and otherwise shows the
    /// last path segment.
    /// </summary>
    private string GetLocalFolderSubtitle()
    {
        if (!_projectStorageStatus.CanUseLocalProjects)
        {
            return "Unavailable";
        }

        if (string.IsNullOrWhiteSpace(_currentWorkspacePath))
        {
            return GetLocalProviderLabel();
        }

        return GetPathLeaf(_currentWorkspacePath);
    }

    private string GetCloudFolderSubtitle()
    {
        if (!_projectStorageStatus.CanUseCloudProjects)
        {
            // When Cloud is unusable, the subtitle separates the sign-in case from other
            // unavailability.
            return _projectStorageStatus.RequiresCloudSignIn ? "Sign in required" : "Unavailable";
        }

        return $"{_projectStorageStatus.CurrentCloudBoardCount} boards";
    }

    /// <summary>
    /// Precedence is loading, then an unusable selected mode with its message, then the mode label
    /// with the row count.
    /// </summary>
    private string GetProjectGalleryStatusText()
    {
        if (_isProjectsLoading)
        {
            return "Loading canvases";
        }

        if (_selectedProjectStorageMode == ProjectStorageMode.Cloud && !_projectStorageStatus.CanUseCloudProjects)
        {
            return _projectStorageStatus.CloudStatusMessage ?? "Cloud projects are not available.";
        }

        if (_selectedProjectStorageMode == ProjectStorageMode.Local && !_projectStorageStatus.CanUseLocalProjects)
        {
            return _projectStorageStatus.LocalStatusMessage ?? "Local projects are not available.";
        }

        return $"{GetProjectStorageModeLabel(_selectedProjectStorageMode)} - {_projects.Count} canvases";
    }

    /// <summary>
    /// Green means the selected mode is usable, grey means it is not. Loading does not affect the
    /// colour.
    /// </summary>
    private string GetStorageStatusDotClass()
    {
        var selectedUsable = _selectedProjectStorageMode == ProjectStorageMode.Cloud
            ? _projectStorageStatus.CanUseCloudProjects
            : _projectStorageStatus.CanUseLocalProjects;

        return selectedUsable ? "bg-emerald-400" : "bg-slate-300";
    }

    private bool IsProjectOpenInTab(Guid boardId) =>
        StateService.OpenTabs.Any(tab => tab.BoardId == boardId);

    /// <summary>
    /// UTC values are converted to local time. Local or Unspecified values are formatted as they
    /// are, without conversion.
    /// </summary>
    private static string FormatProjectUpdatedAt(DateTime updatedAt)
    {
        var normalized = updatedAt.Kind == DateTimeKind.Utc ? updatedAt.ToLocalTime() : updatedAt;
        return normalized.ToString("yyyy.MM.dd HH:mm");
    }

    /// <summary>
    /// Trailing slashes and backslashes are removed before taking the last segment. Example:
    /// "/data/Alpha/" gives "Alpha". A path made only of separators trims to empty and becomes
    /// "Local Folder". If no file name can be taken, the trimmed path itself is returned.
    /// </summary>
    private static string GetPathLeaf(string? rawPath)
    {
        var trimmed = (rawPath ?? string.Empty).Trim().TrimEnd('\\', '/');
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return "Local Folder";
        }

        var leaf = Path.GetFileName(trimmed);
        return string.IsNullOrWhiteSpace(leaf) ? trimmed : leaf;
    }

    private int GetVisibleProjectStorageTabCount()
    {
        var count = 0;
        if (_projectStorageStatus.ShowLocalTab)
        {
            count++;
        }

        if (_projectStorageStatus.ShowCloudTab)
        {
            count++;
        }

        return Math.Max(count, 1);
    }

    private static string GetProjectStorageModeLabel(ProjectStorageMode mode) =>
        mode == ProjectStorageMode.Cloud ? "Cloud" : "Local";

    /// <summary>
    /// "Cloud limit reached" takes precedence in Cloud mode. The header's createDisabled check
    /// disables the button in the same case.
    /// </summary>
    private string GetCreateButtonLabel()
    {
        if (_selectedProjectStorageMode == ProjectStorageMode.Cloud && !_projectStorageStatus.CanCreateCloudBoards)
        {
            return "Cloud limit reached";
        }

        return _selectedProjectStorageMode == ProjectStorageMode.Cloud
            ? "New Cloud Mind Canvas"
            : "New Mind Canvas";
    }

    /// <summary>
    /// Any limit of at least int.MaxValue / 2 (1073741823) counts as unlimited. Example: 5 gives
    /// "5", and int.MaxValue gives "Unlimited".
    /// </summary>
    private string FormatCloudBoardLimit(int limit) =>
        limit >= int.MaxValue / 2 ? "Unlimited" : limit.ToString();

    private string GetEmptyProjectsMessage() =>
        _selectedProjectStorageMode == ProjectStorageMode.Cloud
            ? "No cloud Canvases yet"
            : "No Canvases yet";

    private string GetFooterStorageLabel() =>
        _selectedProjectStorageMode == ProjectStorageMode.Cloud ? "Cloud Canvases" : "Local Folder";

    private bool ShouldShowCloudLoginAction() =>
        _selectedProjectStorageMode == ProjectStorageMode.Cloud &&
        _projectStorageStatus.RequiresCloudSignIn &&
        !_projectStorageStatus.CanUseCloudProjects;

    /// <summary>
    /// The popup closes before navigating, so the parent's close logic runs first.
    /// </summary>
    private async Task NavigateToLogin()
    {
        await OnClose.InvokeAsync();
        Navigation.NavigateTo("/login");
    }

    /// <summary>
    /// The handler returns at once, and the work runs on the renderer's context through
    /// InvokeAsync. Exceptions are logged to the console and never reach the auth provider. An open
    /// popup reloads its panel and list, while a closed one only re-renders with the new status.
    /// </summary>
    private void HandleAuthenticationStateChanged(Task<AuthenticationState> authenticationStateTask)
    {
        _ = InvokeAsync(async () =>
        {
            try
            {
                await authenticationStateTask;
                _projectStorageStatus = await ProjectStorageSelectionService.GetStatusAsync();
                EnsureValidSelectedProjectStorageMode();
                if (IsOpen)
                {
                    if (ShouldLoadWorkspacePanel())
                    {
                        await LoadWorkspacePanelAsync();
                    }
                    else
                    {
                        _workspaceStatusMessage = null;
                    }

                    await LoadProjectsAsync();
                }
                else
                {
                    StateHasChanged();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ProjectListPopup] Failed to refresh auth-bound project state: {ex.Message}");
            }
        });
    }

    /// <summary>
    /// Keeps a selected mode whose tab is visible. Otherwise it falls back to Local first, then
    /// Cloud. With neither tab visible, the mode stays as it was.
    /// </summary>
    private void EnsureValidSelectedProjectStorageMode()
    {
        if (_selectedProjectStorageMode == ProjectStorageMode.Local && _projectStorageStatus.ShowLocalTab)
        {
            return;
        }

        if (_selectedProjectStorageMode == ProjectStorageMode.Cloud && _projectStorageStatus.ShowCloudTab)
        {
            return;
        }

        if (_projectStorageStatus.ShowLocalTab)
        {
            _selectedProjectStorageMode = ProjectStorageMode.Local;
            return;
        }

        if (_projectStorageStatus.ShowCloudTab)
        {
            _selectedProjectStorageMode = ProjectStorageMode.Cloud;
        }
    }

    /// <summary>
    /// The Workspace panel is loaded only when Local is selected and the status allows both using
    /// and browsing Local projects.
    /// </summary>
    private bool ShouldLoadWorkspacePanel() =>
        _selectedProjectStorageMode == ProjectStorageMode.Local &&
        _projectStorageStatus.CanUseLocalProjects &&
        _projectStorageStatus.CanBrowseLocalWorkspace;

    private bool IsHostedWebApp()
    {
        if (!Uri.TryCreate(Navigation.BaseUri, UriKind.Absolute, out var baseUri))
        {
            return true;
        }

        return !string.Equals(baseUri.Host, "localhost", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(baseUri.Host, "127.0.0.1", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(baseUri.Host, "::1", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only the two named provider kinds get specific labels. Every other kind falls through to
    /// "Local Storage".
    /// </summary>
    private string GetLocalProviderLabel() =>
        _projectStorageStatus.LocalProviderKind switch
        {
            LocalProjectProviderKind.BrowserOpfs => "Browser Local Storage",
            LocalProjectProviderKind.EmbeddedBrowserStorage => "Embedded Local Storage",
            _ => "Local Storage"
        };

    private string GetLocalProviderSummary() =>
        _projectStorageStatus.LocalProviderKind switch
        {
            LocalProjectProviderKind.BrowserOpfs => "This browser's private local project space (OPFS) is active.",
            LocalProjectProviderKind.EmbeddedBrowserStorage => "This local session is using embedded browser persistence.",
            _ => "Local project storage is active."
        };

    private string GetLocalProviderHint()
    {
        return _projectStorageStatus.LocalProviderKind switch
        {
            LocalProjectProviderKind.BrowserOpfs => _projects.Any()
                ? "현재 브라우저에 저장된 local 프로젝트 목록입니다."
                : "현재 브라우저에는 아직 local 프로젝트가 없습니다.",
            LocalProjectProviderKind.EmbeddedBrowserStorage => "브라우저 내부 저장소를 사용 중입니다.",
            _ => "Local 저장소를 사용할 수 있습니다."
        };
    }

    /// <summary>
    /// Runs once however many dispose paths call it. Setting _disposed makes pending async handlers
    /// skip their writes after their awaits.
    /// </summary>
    private void DisposeCore()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        AuthStateProvider.AuthenticationStateChanged -= HandleAuthenticationStateChanged;
    }

    public void Dispose() => DisposeCore();

    /// <summary>
    /// Unregistration is attempted only when the flag is set, and its failures are swallowed so
    /// disposal still completes. The JS reference is disposed before DisposeCore sets _disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_outsideCloseRegistered)
        {
            try
            {
                await JS.InvokeVoidAsync("unregisterSurfaceOutsideClickClose", _rootElement);
            }
            catch
            {
            }
        }
        _selfRef?.Dispose();
        DisposeCore();
    }
}
