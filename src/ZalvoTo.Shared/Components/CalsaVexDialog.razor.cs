/*
 * Drives a Blazor dialog that answers the pending prompt of the injected CalsaVexService with
 * cancel, codex or continue. The service's Changed events, and the pane session's, re-render the
 * dialog and reset its local state whenever a new prompt instance appears. Signing in navigates to
 * the login page, and on success the service is refreshed and the user returns to /mindcanvas.
 * Dispose unsubscribes all four handlers and answers cancel.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Components;

/// <summary>Renders the dialog for choosing between the user's own Codex and paid AI points.</summary>
public partial class CalsaVexDialog : ComponentBase, IDisposable
{
    [Inject] private ProductionPaneSession PaneSession { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IAuthService Auth { get; set; } = default!;
    [Inject] private AppLanguageService Language { get; set; } = default!;
    [Inject] private CalsaVexService Ai { get; set; } = default!;

    private bool _busy, _packsOpen, _loginVisible;
    private int _limit;
    private CalsaVexPrompt? _last;

    protected override void OnInitialized() { Ai.Changed += OnChanged; Auth.AuthStateChanged += OnAuthChanged; Navigation.LocationChanged += OnLocation; PaneSession.Changed += OnChanged; }
    /// <summary>
    /// Handlers may fire off the render thread, so work runs through InvokeAsync. The limit and
    /// packs panel reset only when the prompt object itself changes; a new prompt with Points 40
    /// sets _limit to 40.
    /// </summary>
    private void OnChanged() => InvokeAsync(() => { if (!ReferenceEquals(_last, Ai.Prompt)) { _last = Ai.Prompt; _limit = Ai.Prompt?.Points ?? 0; _packsOpen = false; } StateHasChanged(); });
    private async Task RefreshAsync() { _busy = true; try { await Ai.RefreshAsync(); } finally { _busy = false; } }
    /// <summary>
    /// The _busy check stops a second purchase from starting while one is still running.
    /// </summary>
    private async Task BuyAsync(string id) { if (_busy) return; _busy = true; try { await Ai.BuyAsync(id); } finally { _busy = false; } }
    private void SignIn() { _loginVisible = true; Navigation.NavigateTo("/login?returnUrl=%2Fmindcanvas"); }
    /// <summary>
    /// This only reacts to a successful sign-in that this dialog started.
    /// </summary>
    private void OnAuthChanged(object? sender, AuthResult result) { if (result.Success && _loginVisible) InvokeAsync(async () => { _loginVisible = false; await Ai.RefreshAsync(); Navigation.NavigateTo("/mindcanvas"); StateHasChanged(); }); }
    private void OnLocation(object? sender, LocationChangedEventArgs args)
    {
        if (_loginVisible && new Uri(args.Location).AbsolutePath == "/mindcanvas") { _loginVisible = false; OnChanged(); }
    }
    public void Dispose() { Ai.Changed -= OnChanged; Auth.AuthStateChanged -= OnAuthChanged; Navigation.LocationChanged -= OnLocation; PaneSession.Changed -= OnChanged; Ai.Answer("cancel"); }
    private void Cancel() => Ai.Answer("cancel");
    private void UseCodex() => Ai.Answer("codex");
    /// <summary>
    /// The larger value is sent, so Points 40 with _limit 25 sends 40.
    /// </summary>
    private void Continue() => Ai.Answer("continue", Math.Max(Ai.Prompt?.Points ?? 0, _limit));
    private string Text(string en, string ko) => Language.CurrentCode == "ko" ? ko : en;
    /// <summary>
    /// A null balance counts as 0, so continuing is blocked unless the prompt costs 0 points.
    /// </summary>
    private bool CanContinue(CalsaVexPrompt p) => p.Reason != "wallet" && Ai.Status.Ready && Ai.Status.Authenticated && (Ai.Status.Balance ?? 0) >= p.Points;
}
