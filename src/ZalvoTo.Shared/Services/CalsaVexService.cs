using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using Microsoft.JSInterop;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// VelleLin AI points: the service's readiness and the user's balance, the point packs on sale, and
/// the question the AI dialog is asking. Points are held and granted only by the service after a
/// verified payment; this client reads the balance and opens the checkout, and never adds points.
/// </summary>
public sealed partial class CalsaVexService
{
    private readonly HttpClient _httpClient;
    private readonly IAuthService? _authService;
    private readonly IJSRuntime _jsRuntime;
    private readonly string _functionsUrl;
    private TaskCompletionSource<CalsaVexDecision>? _pending;

    public CalsaVexService(HttpClient httpClient, IConfiguration configuration, IJSRuntime jsRuntime, IAuthService? authService = null)
    {
        _httpClient = httpClient;
        _jsRuntime = jsRuntime;
        _authService = authService;
        var baseUrl = configuration["Supabase:Url"]?.Trim().TrimEnd('/');
        _functionsUrl = string.IsNullOrEmpty(baseUrl) ? string.Empty : baseUrl + "/functions/v1/";
    }

    public event Action? Changed;

    public CalsaVexStatus Status { get; private set; } = CalsaVexStatus.Unavailable;

    /// <summary>The question shown in the AI dialog, or null when none is open.</summary>
    public CalsaVexPrompt? Prompt { get; private set; }

    /// <summary>"payment_opened" after a checkout page opened, "checkout_unavailable" when none could.</summary>
    public string? Notice { get; private set; }

    /// <summary>
    /// Reads readiness, balance, packs and catalog from the service. Without a project URL or on
    /// any failure the status becomes unavailable; a balance is read only with a session.
    /// </summary>
    public async Task RefreshAsync()
    {
        Status = await ReadStatusAsync();
        Changed?.Invoke();
    }

    /// <summary>Opens the dialog on the wallet: balance and packs, with nothing to run.</summary>
    public async Task ShowPointsAsync()
    {
        Notice = null;
        await RefreshAsync();
        Ask(new CalsaVexPrompt("wallet", "text", 0, false, false, false));
    }

    /// <summary>Closes the open question with the user's answer.</summary>
    public void Answer(string action, int limit = 0)
    {
        var pending = _pending;
        _pending = null;
        Prompt = null;
        Notice = null;
        pending?.TrySetResult(new CalsaVexDecision(action, limit));
        Changed?.Invoke();
    }

    /// <summary>
    /// Starts the purchase of a pack: the service creates a checkout for the signed-in user and the
    /// payment page opens in a new window. The balance changes only when the service has verified
    /// the payment and the status is refreshed.
    /// </summary>
    public async Task BuyAsync(string packId)
    {
        Notice = "checkout_unavailable";
        var token = await ReadTokenAsync();
        if (Status.CheckoutReady && token is not null && Status.Packs.Any(pack => pack.Id == packId))
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, _functionsUrl + "vellelin-ai-checkout")
                {
                    Content = JsonContent.Create(new { pack_id = packId })
                };
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var response = await _httpClient.SendAsync(request);
                if (response.IsSuccessStatusCode)
                {
                    var body = await response.Content.ReadFromJsonAsync<JsonElement>();
                    var url = body.TryGetProperty("checkout_url", out var value) ? value.GetString() : null;
                    if (Uri.TryCreate(url, UriKind.Absolute, out var checkout) && checkout.Scheme == Uri.UriSchemeHttps)
                    {
                        await _jsRuntime.InvokeVoidAsync("open", checkout.ToString(), "_blank", "noopener");
                        Notice = "payment_opened";
                    }
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException or JSException or TaskCanceledException)
            {
                Notice = "checkout_unavailable";
            }
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Shows the question in the dialog; its answer ("continue" with a limit, "codex" or "cancel")
    /// completes the returned source. A question still open is answered "cancel" first.
    /// </summary>
    private TaskCompletionSource<CalsaVexDecision> Ask(CalsaVexPrompt prompt)
    {
        _pending?.TrySetResult(new CalsaVexDecision("cancel"));
        _pending = new TaskCompletionSource<CalsaVexDecision>(TaskCreationOptions.RunContinuationsAsynchronously);
        Prompt = prompt;
        Changed?.Invoke();
        return _pending;
    }

    private async Task<CalsaVexStatus> ReadStatusAsync()
    {
        if (_functionsUrl.Length == 0) return CalsaVexStatus.Unavailable;
        try
        {
            var token = await ReadTokenAsync();
            using var request = new HttpRequestMessage(HttpMethod.Get, _functionsUrl + "vellelin-ai-status");
            if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await _httpClient.SendAsync(request);
            if (!response.IsSuccessStatusCode) return CalsaVexStatus.Unavailable;
            var body = await response.Content.ReadFromJsonAsync<StatusBody>();
            if (body is null || !body.Ready) return CalsaVexStatus.Unavailable;
            return new CalsaVexStatus(
                true,
                token is not null,
                token is null ? null : body.Balance,
                body.CheckoutReady && token is not null,
                body.Packs ?? [],
                body.Catalog ?? []);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or NotSupportedException or TaskCanceledException)
        {
            return CalsaVexStatus.Unavailable;
        }
    }

    private async Task<string?> ReadTokenAsync()
    {
        if (_authService is null) return null;
        try
        {
            var token = await _authService.GetAccessTokenAsync();
            return string.IsNullOrWhiteSpace(token) ? null : token;
        }
        catch
        {
            return null;
        }
    }

    private sealed class StatusBody
    {
        [JsonPropertyName("ready")] public bool Ready { get; set; }
        [JsonPropertyName("balance")] public int? Balance { get; set; }
        [JsonPropertyName("checkout_ready")] public bool CheckoutReady { get; set; }
        [JsonPropertyName("packs")] public VelleLinPointPack[]? Packs { get; set; }
        [JsonPropertyName("catalog")] public CalsaVexModel[]? Catalog { get; set; }
    }
}
