/*
 * Wraps every CompanyCore operation the bridge offers as a typed async call, and all of them go
 * through SendAsync. SendAsync fetches page credentials, builds an absolute URL from the bridge
 * origin, Root and a route, and sends an optional camelCase JSON body. It reads the reply as text
 * and deserializes it with the same options. Company-scoped routes come from Company, which
 * escapes the id; other ids are escaped inline. Error statuses become CompanyCoreBridgeException,
 * with a short message that ReadError pulls out of the body.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Components.WebAssembly.Http;

namespace ZalvoTo.Shared.Services.CompanyCore;

/// <summary>A CompanyCore call the bridge answered with an error status.</summary>
public sealed class CompanyCoreBridgeException(HttpStatusCode statusCode, string message) : Exception(message)
{
    /// <summary>
    /// The HTTP status the bridge answered with, so callers can tell, for example, a 404 from a 500
    /// without parsing the message.
    /// </summary>
    public HttpStatusCode StatusCode { get; } = statusCode;
}

/// <summary>
/// Client of the CompanyCore API that the local bridge serves under /api/company-core. Every
/// request carries the page credentials of BridgePageAuthentication. GetHealthAsync answers null
/// when CompanyCore cannot be reached; the other calls throw CompanyCoreBridgeException on an
/// error status.
/// </summary>
public sealed class CompanyCoreBridgeClient
{
    /// <summary>
    /// Relative, with no leading slash and a trailing slash, so Uri appends it to the origin's path
    /// instead of replacing that path.
    /// </summary>
    private const string Root = "api/company-core/";
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, and they keep null members
    /// when writing. One instance serves both request bodies and replies.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    private readonly BridgePageAuthentication _authentication;

    public CompanyCoreBridgeClient(HttpClient httpClient, BridgePageAuthentication authentication)
    {
        _httpClient = httpClient;
        _authentication = authentication;
    }

    /// <summary>
    /// Answers null instead of throwing when the bridge or CompanyCore cannot be reached or replies
    /// badly, so callers can treat null as "offline".
    /// </summary>
    public async Task<CompanyCoreHealth?> GetHealthAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            return await SendAsync<CompanyCoreHealth>(HttpMethod.Get, "health", null, cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or CompanyCoreBridgeException or InvalidOperationException or JsonException
                                   || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // Reached on network failures, error statuses, unparsable JSON and
            // InvalidOperationException. It is also reached on cancellations the caller did not
            // ask for, such as an HttpClient timeout. If the caller's own token was cancelled, the
            // filter fails and the cancellation propagates.
            return null;
        }
    }

    /// <summary>
    /// A blank success body makes SendAsync return null, which becomes an empty list here, so the
    /// result is never null.
    /// </summary>
    public async Task<IReadOnlyList<CompanyCoreCompany>> ListCompaniesAsync(CancellationToken cancellationToken = default)
        => await SendAsync<List<CompanyCoreCompany>>(HttpMethod.Get, "companies", null, cancellationToken) ?? [];

    public async Task<IReadOnlyList<CompanyCoreRunJob>> GetRecentRunsAsync(int limit, CancellationToken cancellationToken = default)
        => await SendAsync<List<CompanyCoreRunJob>>(HttpMethod.Get, $"runs?limit={limit}", null, cancellationToken) ?? [];

    /// <summary>
    /// The anonymous object is sent as
    /// {"name","goal","enableSubAgents","idempotencyKey","executionMode"}. Null optional values are
    /// written as JSON null rather than left out.
    /// </summary>
    public Task<CompanyCoreRunEnvelope?> CreateAndRunAsync(string name, string goal, bool enableSubAgents, string? idempotencyKey, string? executionMode, CancellationToken cancellationToken = default)
        => SendAsync<CompanyCoreRunEnvelope>(HttpMethod.Post, "companies/run", new { name, goal, enableSubAgents, idempotencyKey, executionMode }, cancellationToken);

    /// <summary>
    /// The reply is parsed as a JsonElement only to check that it is JSON and is then dropped. A
    /// blank body is accepted, but non-JSON text on success throws JsonException.
    /// </summary>
    public Task SyncGoalAsync(string companyId, string goal, string? name, bool enableSubAgents, string? idempotencyKey, string? executionMode, CancellationToken cancellationToken = default)
        => SendAsync<JsonElement>(HttpMethod.Post, Company(companyId, "goal"), new { goal, name, enableSubAgents, idempotencyKey, executionMode }, cancellationToken);

    public Task<CompanyCoreSnapshot?> GetSnapshotAsync(string companyId, CancellationToken cancellationToken = default)
        => SendAsync<CompanyCoreSnapshot>(HttpMethod.Get, Company(companyId, "snapshot"), null, cancellationToken);

    /// <summary>
    /// includeResolved is written as lowercase "true"/"false" by hand, because bool.ToString would
    /// give "True"/"False".
    /// </summary>
    public async Task<IReadOnlyList<CompanyCoreApproval>> GetApprovalsAsync(string companyId, bool includeResolved, CancellationToken cancellationToken = default)
        => await SendAsync<List<CompanyCoreApproval>>(HttpMethod.Get, Company(companyId, $"approvals?includeResolved={(includeResolved ? "true" : "false")}"), null, cancellationToken) ?? [];

    public async Task<IReadOnlyList<CompanyCoreArtifact>> GetArtifactsAsync(string companyId, CancellationToken cancellationToken = default)
        => await SendAsync<List<CompanyCoreArtifact>>(HttpMethod.Get, Company(companyId, "artifacts"), null, cancellationToken) ?? [];

    /// <summary>
    /// EscapeDataString turns '/' in the id into %2F, so an id such as "a/b" stays one path
    /// segment.
    /// </summary>
    public Task<CompanyCoreArtifactContent?> GetArtifactContentAsync(string artifactId, CancellationToken cancellationToken = default)
        => SendAsync<CompanyCoreArtifactContent>(HttpMethod.Get, $"artifacts/{Uri.EscapeDataString(artifactId)}/content", null, cancellationToken);

    /// <summary>
    /// Never null: an empty body gives a fresh summary whose Jobs list is empty.
    /// </summary>
    public async Task<CompanyCorePublishingSummary> GetPublishingSummaryAsync(string companyId, int limit, CancellationToken cancellationToken = default)
        => await SendAsync<CompanyCorePublishingSummary>(HttpMethod.Get, Company(companyId, $"publishing?limit={limit}"), null, cancellationToken) ?? new();

    public Task<CompanyCoreGrowthSummary?> GetGrowthSummaryAsync(string companyId, int limit, CancellationToken cancellationToken = default)
        => SendAsync<CompanyCoreGrowthSummary>(HttpMethod.Get, Company(companyId, $"growth?limit={limit}"), null, cancellationToken);

    public Task<CompanyCoreRevenueSummary?> GetRevenueSummaryAsync(string companyId, int limit, CancellationToken cancellationToken = default)
        => SendAsync<CompanyCoreRevenueSummary>(HttpMethod.Get, Company(companyId, $"revenue?limit={limit}"), null, cancellationToken);

    public async Task<CompanyCoreReflectionSummary> GetReflectionSummaryAsync(string companyId, int limit, CancellationToken cancellationToken = default)
        => await SendAsync<CompanyCoreReflectionSummary>(HttpMethod.Get, Company(companyId, $"reflections?limit={limit}"), null, cancellationToken) ?? new();

    public Task SubmitTaskAsync(string companyId, string instruction, bool runImmediately, bool enableSubAgents, string? executionMode, CancellationToken cancellationToken = default)
        => SendAsync<JsonElement>(HttpMethod.Post, Company(companyId, "tasks"), new { instruction, runImmediately, enableSubAgents, executionMode }, cancellationToken);

    /// <summary>
    /// new { } is sent as the body "{}" rather than no body, because SendAsync only skips content
    /// for a null body.
    /// </summary>
    public Task PauseCompanyAsync(string companyId, CancellationToken cancellationToken = default)
        => SendAsync<JsonElement>(HttpMethod.Post, Company(companyId, "pause"), new { }, cancellationToken);

    public Task ResumeCompanyAsync(string companyId, CancellationToken cancellationToken = default)
        => SendAsync<JsonElement>(HttpMethod.Post, Company(companyId, "resume"), new { }, cancellationToken);

    public Task ArchiveCompanyAsync(string companyId, CancellationToken cancellationToken = default)
        => SendAsync<JsonElement>(HttpMethod.Post, Company(companyId, "archive"), new { }, cancellationToken);

    public Task<CompanyCoreApprovalExecutionResult?> ApproveAsync(string approvalId, CancellationToken cancellationToken = default)
        => SendAsync<CompanyCoreApprovalExecutionResult>(HttpMethod.Post, $"approvals/{Uri.EscapeDataString(approvalId)}/approve", new { }, cancellationToken);

    public Task RejectAsync(string approvalId, CancellationToken cancellationToken = default)
        => SendAsync<JsonElement>(HttpMethod.Post, $"approvals/{Uri.EscapeDataString(approvalId)}/reject", new { }, cancellationToken);

    public Task RequestGrowthApprovalsAsync(string companyId, CancellationToken cancellationToken = default)
        => SendAsync<JsonElement>(HttpMethod.Post, Company(companyId, "growth/approvals"), new { }, cancellationToken);

    public Task EnsureGrowthPlanAsync(string companyId, CancellationToken cancellationToken = default)
        => SendAsync<JsonElement>(HttpMethod.Post, Company(companyId, "growth/plan"), new { }, cancellationToken);

    public Task SearchChannelSignalsAsync(string companyId, string query, int limit, string? source, CancellationToken cancellationToken = default)
        => SendAsync<JsonElement>(HttpMethod.Post, Company(companyId, "growth/channel-signals"), new { query, limit, source }, cancellationToken);

    public Task RunGrowthDecisionAsync(string companyId, string? experimentId, CancellationToken cancellationToken = default)
        => SendAsync<JsonElement>(HttpMethod.Post, Company(companyId, "growth/decision"), new { experimentId }, cancellationToken);

    public Task AddGrowthMetricAsync(string companyId, string experimentId, string name, double value, string? source, CancellationToken cancellationToken = default)
        => SendAsync<JsonElement>(HttpMethod.Post, Company(companyId, "growth/metrics"), new { experimentId, name, value, source }, cancellationToken);

    public Task SearchSocialSignalsAsync(string companyId, string niche, int limit, CancellationToken cancellationToken = default)
        => SendAsync<JsonElement>(HttpMethod.Post, Company(companyId, "revenue/social-signals"), new { niche, limit }, cancellationToken);

    public Task EnsureRevenuePlanAsync(string companyId, string niche, CancellationToken cancellationToken = default)
        => SendAsync<JsonElement>(HttpMethod.Post, Company(companyId, "revenue/plan"), new { niche }, cancellationToken);

    public Task AddRevenueMetricAsync(string companyId, string? experimentId, string name, double value, string unit, string? source, CancellationToken cancellationToken = default)
        => SendAsync<JsonElement>(HttpMethod.Post, Company(companyId, "revenue/metrics"), new { experimentId, name, value, unit, source }, cancellationToken);

    public Task RunRevenueDecisionAsync(string companyId, string? experimentId, CancellationToken cancellationToken = default)
        => SendAsync<JsonElement>(HttpMethod.Post, Company(companyId, "revenue/decision"), new { experimentId }, cancellationToken);

    /// <summary>
    /// The URL goes out under the JSON name "url", not "publishedUrl".
    /// </summary>
    public Task MarkPublishingJobPublishedAsync(string companyId, string jobId, string publishedUrl, CancellationToken cancellationToken = default)
        => SendAsync<JsonElement>(HttpMethod.Post, Company(companyId, $"publishing/{Uri.EscapeDataString(jobId)}/published"), new { url = publishedUrl }, cancellationToken);

    /// <summary>
    /// A null id becomes an empty segment, giving "companies//goal". An id "a b" gives
    /// "companies/a%20b/goal". tail is not escaped, so any query string in it passes through
    /// unchanged.
    /// </summary>
    private static string Company(string companyId, string tail)
        => $"companies/{Uri.EscapeDataString(companyId ?? string.Empty)}/{tail}";

    private async Task<T?> SendAsync<T>(HttpMethod method, string route, object? body, CancellationToken cancellationToken)
    {
        // Credentials are obtained first, so failing to get them stops the call before any request
        // is built or sent.
        var credentials = await _authentication.RequireAsync(cancellationToken);
        var url = new Uri(new Uri(_authentication.BridgeOrigin.TrimEnd('/') + "/"), Root + route);
        using var request = new HttpRequestMessage(method, url);
        if (body != null)
        {
            request.Content = JsonContent.Create(body, options: JsonOptions);
        }

        // Attaches the credentials from RequireAsync to this request; every call carries them.
        BridgePageAuthentication.Authenticate(request, credentials);
        // Passes the browser fetch option targetAddressSpace=loopback, which marks the request as
        // going to an address on the local machine.
        request.SetBrowserRequestOption("targetAddressSpace", "loopback");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // Runs before the body is read and before the generic status check, so its handling of an
        // unauthorized answer comes ahead of CompanyCoreBridgeException.
        BridgePageAuthentication.RejectUnauthorized(response);
        // The body is read even on failure so that ReadError can put the server's message into the
        // exception.
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // A 503 on "health" whose body is {"error":"down"} gives the message "CompanyCore
            // health failed (503): down".
            throw new CompanyCoreBridgeException(response.StatusCode, $"CompanyCore {route} failed ({(int)response.StatusCode}): {ReadError(text)}");
        }

        // A blank body gives default(T): null for classes, and an Undefined element for
        // JsonElement. A JSON null literal also gives null for class types.
        return string.IsNullOrWhiteSpace(text) ? default : JsonSerializer.Deserialize<T>(text, JsonOptions);
    }

    /// <summary>
    /// Prefers a string "error" member and then a string "message" member of a JSON object;
    /// otherwise it falls back to the raw body, cut to 300 characters.
    /// </summary>
    private static string ReadError(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            // If "error" exists but is not a string, the || has already succeeded, so "message" is
            // never tried and the raw body is used instead.
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && (document.RootElement.TryGetProperty("error", out var error) || document.RootElement.TryGetProperty("message", out error))
                && error.ValueKind == JsonValueKind.String)
            {
                return error.GetString() ?? string.Empty;
            }
        }
        catch (JsonException)
        {
            // Not JSON: the raw text is the message.
        }

        // A 500-character body yields its first 300 characters. An empty body yields an empty
        // string, after Parse has thrown on it.
        return body.Length > 300 ? body[..300] : body;
    }
}
