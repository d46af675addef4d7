using System.Text.Json;

namespace ZalvoTo.Shared.Services;

/// <summary>The service's media ids for the sources of one video request.</summary>
public sealed record VelleLinVideoSources(IReadOnlyList<string> MediaIds);

public sealed partial class CalsaVexService
{
    /// <summary>
    /// Asks the service to price a video for the prompt and optional reference image. Nothing is
    /// charged here; the quote only says what a later, separately approved request would cost.
    /// ensureCurrent runs once the answer arrives, so a stale quote is refused before it is used.
    /// </summary>
    public async Task<VelleLinVideoQuote> QuoteVideoAsync(string prompt, string? imageUrl, CancellationToken ct, Action? ensureCurrent = null)
    {
        var token = await ReadTokenAsync() ?? throw new CalsaVexException("sign_in_required");
        var quote = await PostAsync("vellelin-ai-quote", new { mode = "video", scope = "task:video", request = new { prompt, image = imageUrl } }, token, null, ct);
        ensureCurrent?.Invoke();
        var requestId = quote.TryGetProperty("request_id", out var id) && id.TryGetGuid(out var parsed) ? parsed : Guid.Empty;
        var points = quote.TryGetProperty("points", out var p) && p.TryGetInt32(out var value) ? value : 0;
        var seconds = quote.TryGetProperty("seconds", out var s) && s.TryGetInt32(out var length) ? length : 0;
        var size = quote.TryGetProperty("size", out var z) && z.ValueKind == JsonValueKind.String ? z.GetString()! : "";
        var userId = quote.TryGetProperty("user_id", out var u) && u.ValueKind == JsonValueKind.String ? u.GetString()! : "";
        var expires = quote.TryGetProperty("expires_at", out var e) && e.TryGetDateTimeOffset(out var at) ? at : DateTimeOffset.MinValue;
        if (requestId == Guid.Empty || points < 1 || seconds < 1 || size.Length == 0 || userId.Length == 0 || expires <= DateTimeOffset.UtcNow)
            throw new CalsaVexException("video_quote_unavailable");
        await RefreshAsync();
        return new VelleLinVideoQuote(requestId, userId, points, seconds, size, expires);
    }

    /// <summary>Has the service confirm the prompt and the chosen reference image as this video's sources.</summary>
    public async Task<VelleLinVideoSources> EnsureVideoSourcesAsync(CancellationToken ct, string prompt, string? imageId)
    {
        var token = await ReadTokenAsync() ?? throw new CalsaVexException("sign_in_required");
        var response = await PostAsync("vellelin-ai-video-sources", new { prompt, image_id = imageId }, token, null, ct);
        var ids = response.TryGetProperty("media_ids", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(item => item.GetString() ?? "").Where(item => item.Length > 0).ToArray()
            : throw new CalsaVexException("service_unavailable");
        return new VelleLinVideoSources(ids);
    }

    /// <summary>
    /// Sends the approved request under its saved id. The service charges the quoted points and
    /// refuses an expired quote or a short balance; this client grants nothing.
    /// </summary>
    public async Task<JsonElement> CreateVideoAsync(Guid rootId, Guid stepId, Guid requestId, VelleLinVideoQuote quote, IReadOnlyList<string> mediaIds, CancellationToken ct)
    {
        if (quote.ExpiresAt <= DateTimeOffset.UtcNow) throw new CalsaVexException("quote_expired", requestId);
        var token = await ReadTokenAsync() ?? throw new CalsaVexException("sign_in_required", requestId);
        var response = await PostAsync("vellelin-ai-execute",
            new { request_id = requestId, quote_id = quote.RequestId, limit = quote.Points, mode = "video", scope = $"task:{rootId:N}:{stepId:N}", request = new { media_ids = mediaIds } },
            token, requestId, ct);
        await RefreshAsync();
        return ResultOf(response);
    }

    /// <summary>Asks for the outcome of a request already sent, without sending or charging it again.</summary>
    public async Task<VelleLinVideoResult> RecoverVideoAsync(Guid rootId, Guid stepId, Guid requestId, CancellationToken ct)
    {
        var token = await ReadTokenAsync() ?? throw new CalsaVexException("sign_in_required", requestId);
        var response = await PostAsync("vellelin-ai-result", new { request_id = requestId, scope = $"task:{rootId:N}:{stepId:N}" }, token, requestId, ct);
        var status = response.ValueKind == JsonValueKind.Object && response.TryGetProperty("status", out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
        return new VelleLinVideoResult(status, ResultOf(response));
    }
}
