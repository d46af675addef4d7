/*
 * Handles the layout's login, credit-menu, project-gallery, Template Studio and navigation-menu
 * actions, and the visibility changes the browser reports through JS interop. Most handlers first
 * check guards on shared layout state such as query, the open-menu flags and the current page.
 * When a guard fails they return and leave that state as it was. Otherwise they change it and
 * re-render with InvokeAsync(StateHasChanged). Auth hydration drops its result if
 * _authPresentationRevision changes while the user is being fetched.
 */
using ZalvoTo.Shared.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.JSInterop;
using System.Security.Claims;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Services;
using ZalvoTo.Shared.Models;
using ZalvoTo.Core.Models;
using Markdig;
using Supabase;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System.Numerics.Tensors;
using UglyToad.PdfPig;

namespace ZalvoTo.Shared.Layout;

public partial class MainLayout : LayoutComponentBase, IDisposable
{
    private async Task NavigateToLogin()
    {
        // Both menus are closed before navigating so they are not shown open after the route
        // changes; forceLoad false keeps this a client-side navigation.
        isProfileMenuOpen = false;
        _isCreditMenuOpen = false;
        await InvokeAsync(StateHasChanged);
        NavManager.NavigateTo("/login", forceLoad: false, replace: false);
    }

    /// <summary>
    /// Called from browser script. eventAtUtc is the event time as text; when it is blank or cannot
    /// be parsed, the server's current UTC time is used instead.
    /// </summary>
    [JSInvokable]
    public async Task HandleBrowserDocumentVisibilityChanged(bool isVisible, string? eventAtUtc)
    {
        var observedAtUtc = DateTime.UtcNow;
        if (!string.IsNullOrWhiteSpace(eventAtUtc)
            && DateTimeOffset.TryParse(eventAtUtc, out var eventAt))
        {
            // A timestamp with an offset, such as one ending in +09:00, is converted to UTC here,
            // so both services receive UTC times.
            observedAtUtc = eventAt.UtcDateTime;
        }

        ExecutionViewState.RecordDocumentVisibility(isVisible, observedAtUtc);
        // The hidden path only records the time and returns without a render. The visible path
        // waits for the resume before it renders, so the UI shows the resumed state.
        if (!isVisible)
        {
            FleetService.RecordBrowserHidden(observedAtUtc);
            return;
        }

        await FleetService.ResumeBrowserExecutionAsync(observedAtUtc);

        await InvokeAsync(StateHasChanged);
    }

    private async Task OpenCreditMenu()
    {
        isProfileMenuOpen = false;
        _isCreditMenuOpen = true;
        // The point simulation state is refreshed before the render so the menu opens with current
        // values.
        await RefreshPointSimulationStateAsync();
        await InvokeAsync(StateHasChanged);
    }

    private async Task MaybeOpenProjectPopupOnStartupAsync()
    {
        // The startup preference is read at most once per layout instance. The flag is set before
        // the awaited load, so a second call during that load also returns early.
        if (_projectGalleryStartupPreferenceChecked
            || !IsOnMindMapPage
            || isProjectPopupOpen)
        {
            return;
        }

        _projectGalleryStartupPreferenceChecked = true;
        var shouldOpen = await SessionStatePersistence.LoadShowProjectGalleryOnStartupAsync();
        if (!shouldOpen)
        {
            return;
        }

        // The launcher panel and sidebar hover card are cleared so neither stays open over the
        // gallery.
        CloseCanvasLauncherPanel();
        ClearSidebarHoverCard();
        isProjectPopupOpen = true;
        await LogStartupTimingAsync("mindcanvas-project-gallery-opened", new
        {
            startupPreferenceSaved = true
        });
        await InvokeAsync(StateHasChanged);
    }

    private async Task LaunchCanvasTemplateStudioTestAsync()
    {
        // A null result stops here with no message; a result that is not valid shows a toolbar
        // hint and creates no launcher.
        var compiled = CompileTemplateStudioInternal();
        if (compiled is null)
        {
            return;
        }

        if (!compiled.IsValid)
        {
            SetMindCanvasToolbarHint(
                "Template Studio",
                "먼저 오른쪽 패널의 이슈를 정리한 뒤 Test Create를 실행하세요.",
                null);
            return;
        }

        // The id is "studio-" plus the draft's template id, so template id "abc" gives
        // "studio-abc".
        _templateStudioTestLauncher = new CanvasLauncherManifest
        {
            Id = "studio-" + _templateStudioDraft.TemplateId,
            Label = _templateStudioDraft.TemplateTitle,
            Description = "Template Studio test create",
            Prompt = "테스트 입력값으로 실제 보드를 생성해 템플릿 흐름을 확인합니다."
        };

        // The values from the previous test are cleared, then each input gets its default; if an
        // input key repeats, the last default wins.
        _templateStudioTestInputValues.Clear();
        foreach (var input in compiled.Template.Inputs)
        {
            _templateStudioTestInputValues[input.Key] = CanvasTemplateVariableResolver.GetDefaultInputValue(input);
        }

        // The test launcher opens like a launcher: its form, then Create makes the test board.
        OpenCanvasLauncher(new CanvasLauncherButton(_templateStudioTestLauncher, _templateStudioTestLauncher.Label, _templateStudioTestLauncher.Description, "fa-solid fa-flask"));
        await InvokeAsync(StateHasChanged);
    }

    private async Task HandleBusinessNavigation(string? draft)
    {
        if (!IsOnMindMapPage || _businessNavigationItem == null)
        {
            return;
        }

        // This check runs before the draft is validated. If the catalog rejects the current query,
        // an error is set and the typed text stays in place.
        if (!BusinessNavigationCatalog.CanInsertDraft(query))
        {
            _businessNavigationError = BusinessNavigationCatalog.IsKorean(LanguageService.CurrentCode)
                ? "입력창에 작성 중인 내용이 있습니다. 그대로 보존했습니다. 먼저 보내거나 비운 뒤 다시 넣어주세요."
                : "There is already text in the chat input. It has been preserved. Send or clear it before inserting this draft.";
            return;
        }

        // A draft that is empty, only whitespace or longer than 6000 characters is ignored
        // silently; exactly 6000 characters is accepted.
        if (string.IsNullOrWhiteSpace(draft) || draft.Length > 6000)
        {
            return;
        }

        query = draft;
        CloseBusinessNavigation();
        // The render happens before the focus call so the textarea already holds the new draft
        // when the script focuses it.
        await InvokeAsync(StateHasChanged);
        try
        {
            await JS.InvokeVoidAsync("focusGlobalTextarea");
        }
        catch (Microsoft.JSInterop.JSException)
        {
            // Focus remains available and the prompt is preserved if the browser cannot focus the textarea.
        }
    }

    private async Task HandleMarketingNavigation(MarketingMenuChoice choice)
    {
        // A choice is only acted on when it belongs to the marketing menu that is currently open;
        // a choice carrying another menu id is ignored.
        if (!IsOnMindMapPage
            || _marketingNavigationItem?.Id != choice.MenuId)
        {
            return;
        }

        var action = MarketingNavigationCatalog.FindAction(choice);
        if (action is null)
        {
            return;
        }

        var context = _marketingNavigationContext;
        if (context is null
            || !MarketingNavigationCatalog.CanPrepare(query, context, MapStateService.KnowledgeContext()))
        {
            // The message depends on the cause. Non-blank query means the user's text blocked the
            // request; otherwise the Canvas context is not ready.
            _marketingNavigationError = !string.IsNullOrWhiteSpace(query)
                ? MarketingText(
                    "Your existing input is preserved. Send it or clear it before preparing a new request.",
                    "입력창에 작성 중인 내용이 있습니다. 그대로 보존했습니다. 먼저 보내거나 비운 뒤 다시 선택해 주세요.")
                : MarketingText(
                    "Open a ready Canvas and choose this task again.",
                    "캔버스가 준비된 뒤 이 메뉴를 다시 열어 주세요.");
            return;
        }

        if (!VelleLinReleasePolicy.IsInputModeEnabled(action.Mode))
        {
            _marketingNavigationError = MarketingText(
                "This generation mode is unavailable in this build. Your input is unchanged.",
                "이 버전에서는 해당 생성 모드를 사용할 수 없습니다. 입력 내용은 그대로입니다.");
            return;
        }
        // Text-mode actions must also set the creative studio purpose; if that fails, the Canvas
        // is treated as changed.
        if (action.Mode == GlobalAiInputMode.Text
            && !MapStateService.TrySetCreativeStudioPurpose(action.Purpose))
        {
            _marketingNavigationError = MarketingText(
                "The Canvas changed. Choose this task again.",
                "캔버스가 바뀌었습니다. 이 메뉴를 다시 열어 주세요.");
            return;
        }

        if (action.StartsInTaskMode
            && !await MapStateService.PrepareCreativeTaskInputModeAsync(context))
        {
            _marketingNavigationError = MarketingNavigationCatalog.Korean(LanguageService.CurrentCode)
                ? "캔버스가 바뀌었습니다. 같은 캔버스에서 다시 선택해 주세요. 입력은 바꾸지 않았습니다."
                : "The Canvas changed. Select the action again; your input was not replaced.";
            return;
        }

        // CanPrepare is checked again after the awaited preparation, since query or the knowledge
        // context may have changed during it; this failure returns without a message.
        if (!MarketingNavigationCatalog.CanPrepare(query, context, MapStateService.KnowledgeContext()))
        {
            return;
        }

        // The revision is incremented before it is captured, so _pendingMarketingDraft pairs the
        // new revision with the context and the exact request text written to query.
        _globalDraftRevision++;
        query = action.Request(LanguageService.CurrentCode);
        SetInputMode(action.Mode);
        CloseMarketingNavigation();
        _pendingMarketingDraft = (context, _globalDraftRevision, query);
        await InvokeAsync(StateHasChanged);
    }

    private async Task HydrateAuthStateSafely()
    {
        // The revision is captured before the await. If it has changed by the time the call
        // returns or fails, the method returns before the sync-loop wake and render as well.
        var authPresentationRevision = _authPresentationRevision;
        try
        {
            var currentUser = await AuthService.GetCurrentUserAsync();
            if (authPresentationRevision != _authPresentationRevision)
            {
                return;
            }

            ApplyAccountPresentation(currentUser);
        }
        catch
        {
            if (authPresentationRevision != _authPresentationRevision)
            {
                return;
            }

            // On failure the empty AuthResult is applied only when no account is shown as
            // authenticated, so an error does not replace an existing signed-in presentation.
            if (!_isAuthenticated)
            {
                ApplyAccountPresentation(new AuthResult());
            }
        }

        // Reached after a successful apply, or after a handled failure, as long as the revision is
        // unchanged.
        WakeRemoteFleetRegistrySyncLoop();
        await InvokeAsync(StateHasChanged);
    }
}
