// Stand-in for the CompanyCore API that the local companion program ("the bridge") serves under
// /api/company-core; both are another product and cannot be had here. The routes answer from
// CompanyCoreState, in the JSON shapes the app's CompanyCore client reads.
namespace Bridge;

/// <summary>
/// Every route reads or changes the shared CompanyCoreState only inside state.Locked, so requests
/// never interleave on it; company routes go through WithCompany, which gives 404 when the id
/// matches no company or when the action returns null (as an unknown publishing job does). List
/// limits are clamped into a fixed range (20 runs from 1 to 200; 100 jobs, metrics or decisions and
/// 50 reflections, each from 1 to 500). Starting a run and reading a snapshot both call Advance on
/// the company first, so each poll can move it forward. The signal, asset and pain-cluster lists
/// always come back empty, and both signal-search posts always answer 503.
/// </summary>
public static class CompanyCoreRoutes
{
    private const string NoWeb = "Signal search needs web access, which is not available here.";

    public static void Map(WebApplication app)
    {
        var api = app.MapGroup("/api/company-core");
        var state = app.Services.GetRequiredService<CompanyCoreState>();

        api.MapGet("/health", () => new { status = "ok", version = "stand-in" });
        api.MapGet("/companies", () => state.Locked(() => state.Companies
            .Select(c => new { id = c.Id, name = c.Name, status = c.Status }).ToList()));
        api.MapGet("/runs", (int? limit) => state.Locked(() => state.Companies
            .SelectMany(c => c.Jobs).Reverse().Take(Math.Clamp(limit ?? 20, 1, 200))
            .Select(j => new { id = j.Id, companyId = j.CompanyId, status = j.Status }).ToList()));

        api.MapPost("/companies/run", (RunBody body) =>
        {
            if (string.IsNullOrWhiteSpace(body.Goal))
                return Results.BadRequest(new { error = "A goal is required." });
            return Results.Json(state.Locked(() =>
            {
                var (company, job) = state.CreateAndRun(body.Name, body.Goal, body.EnableSubAgents, body.IdempotencyKey, body.ExecutionMode);
                state.Advance(company);
                return new
                {
                    company = new { id = company.Id, name = company.Name, status = company.Status },
                    job = new { id = job.Id, companyId = company.Id, status = job.Status }
                };
            }));
        });

        api.MapPost("/companies/{id}/goal", (string id, GoalBody body) => string.IsNullOrWhiteSpace(body.Goal)
            ? Results.BadRequest(new { error = "A goal is required." })
            : WithCompany(state, id, c => { state.SyncGoal(c, body.Goal, body.Name, body.EnableSubAgents, body.ExecutionMode); return Ok; }));
        api.MapGet("/companies/{id}/snapshot", (string id) => WithCompany(state, id, c =>
        {
            state.Advance(c);
            return CompanyCoreState.Snapshot(c);
        }));
        api.MapGet("/companies/{id}/approvals", (string id, bool? includeResolved) => WithCompany(state, id, c => c.Approvals
            .Where(a => includeResolved == true || a.Status == "Pending")
            .Select(a => new { id = a.Id, companyId = a.CompanyId, action = a.Action, toolName = a.ToolName, summary = a.Summary, riskLevel = a.RiskLevel, expectedImpact = a.ExpectedImpact, status = a.Status })
            .ToList()));
        api.MapGet("/companies/{id}/artifacts", (string id) => WithCompany(state, id, c => c.Artifacts.Select(CompanyCoreState.ToJson).ToList()));
        api.MapGet("/artifacts/{id}/content", (string id) => state.Locked(() =>
        {
            var artifact = state.Companies.SelectMany(c => c.Artifacts).FirstOrDefault(a => a.Id == id);
            return artifact is null
                ? Results.NotFound(new { error = "No such artifact." })
                : Results.Json(new { artifact = CompanyCoreState.ToJson(artifact), hasContent = artifact.Content.Length > 0, content = artifact.Content, message = (string?)null });
        }));
        api.MapGet("/companies/{id}/publishing", (string id, int? limit) => WithCompany(state, id, c => new
        {
            jobs = c.Publishing.TakeLast(Math.Clamp(limit ?? 100, 1, 500))
                .Select(j => new { id = j.Id, action = j.Action, channel = j.Channel, status = j.Status, externalUrl = j.ExternalUrl }).ToList()
        }));
        api.MapGet("/companies/{id}/growth", (string id, int? limit) => WithCompany(state, id, c =>
        {
            var n = Math.Clamp(limit ?? 100, 1, 500);
            return new
            {
                experiments = c.GrowthExperiments.TakeLast(n), signals = Array.Empty<object>(), assets = Array.Empty<object>(),
                metrics = c.GrowthMetrics.TakeLast(n), decisions = c.GrowthDecisions.TakeLast(n), painClusters = Array.Empty<object>(),
                messageVariants = Array.Empty<object>(), demoScenarios = Array.Empty<object>()
            };
        }));
        api.MapGet("/companies/{id}/revenue", (string id, int? limit) => WithCompany(state, id, c =>
        {
            var n = Math.Clamp(limit ?? 100, 1, 500);
            return new
            {
                experiments = c.RevenueExperiments.TakeLast(n), metrics = c.RevenueMetrics.TakeLast(n),
                decisions = c.RevenueDecisions.TakeLast(n), socialSignals = Array.Empty<object>(),
                viralPatterns = Array.Empty<object>(), contentAssets = Array.Empty<object>()
            };
        }));
        api.MapGet("/companies/{id}/reflections", (string id, int? limit) => WithCompany(state, id, c => new
        {
            reflections = c.Reflections.TakeLast(Math.Clamp(limit ?? 50, 1, 500))
                .Select(r => new { scope = r.Scope, summary = r.Summary, ruleUpdate = r.RuleUpdate }).ToList()
        }));

        api.MapPost("/companies/{id}/tasks", (string id, TaskBody body) => string.IsNullOrWhiteSpace(body.Instruction)
            ? Results.BadRequest(new { error = "An instruction is required." })
            : WithCompany(state, id, c => { state.SubmitTask(c, body.Instruction, body.RunImmediately); return Ok; }));
        api.MapPost("/companies/{id}/pause", (string id) => WithCompany(state, id, c =>
        {
            if (c.Status != "Archived") c.Status = "Paused";
            return Ok;
        }));
        api.MapPost("/companies/{id}/resume", (string id) => WithCompany(state, id, c =>
        {
            if (c.Status == "Paused") c.Status = "Running";
            return Ok;
        }));
        api.MapPost("/companies/{id}/archive", (string id) => WithCompany(state, id, c =>
        {
            c.Status = "Archived";
            foreach (var job in c.Jobs.Where(j => j.Status == "Running")) job.Status = "Cancelled";
            return Ok;
        }));

        api.MapPost("/approvals/{id}/approve", (string id) => state.Locked(() =>
        {
            var company = state.Companies.FirstOrDefault(c => c.Approvals.Any(a => a.Id == id));
            if (company is null)
                return Results.NotFound(new { error = "No such approval." });
            var (executed, message) = state.Approve(company.Approvals.First(a => a.Id == id), company);
            return Results.Json(new { executed, message });
        }));
        api.MapPost("/approvals/{id}/reject", (string id) => state.Locked(() =>
        {
            var approval = state.Companies.SelectMany(c => c.Approvals).FirstOrDefault(a => a.Id == id);
            if (approval is null)
                return Results.NotFound(new { error = "No such approval." });
            if (approval.Status == "Pending") approval.Status = "Rejected";
            return Results.Json(Ok);
        }));

        api.MapPost("/companies/{id}/growth/approvals", (string id) => WithCompany(state, id, c => { state.RequestGrowthApprovals(c); return Ok; }));
        api.MapPost("/companies/{id}/growth/plan", (string id) => WithCompany(state, id, c => { state.EnsureGrowthPlan(c); return Ok; }));
        api.MapPost("/companies/{id}/growth/decision", (string id, ExperimentBody body) => WithCompany(state, id, c => { state.RunGrowthDecision(c, body.ExperimentId); return Ok; }));
        api.MapPost("/companies/{id}/growth/metrics", (string id, MetricBody body) => string.IsNullOrWhiteSpace(body.Name)
            ? Results.BadRequest(new { error = "A metric name is required." })
            : WithCompany(state, id, c => { state.AddGrowthMetric(c, body.ExperimentId, body.Name, body.Value, body.Source); return Ok; }));
        api.MapPost("/companies/{id}/revenue/plan", (string id, NicheBody body) => string.IsNullOrWhiteSpace(body.Niche)
            ? Results.BadRequest(new { error = "A niche is required." })
            : WithCompany(state, id, c => { state.EnsureRevenuePlan(c, body.Niche.Trim()); return Ok; }));
        api.MapPost("/companies/{id}/revenue/metrics", (string id, MetricBody body) => string.IsNullOrWhiteSpace(body.Name)
            ? Results.BadRequest(new { error = "A metric name is required." })
            : WithCompany(state, id, c => { state.AddRevenueMetric(c, body.ExperimentId, body.Name, body.Value, body.Unit, body.Source); return Ok; }));
        api.MapPost("/companies/{id}/revenue/decision", (string id, ExperimentBody body) => WithCompany(state, id, c => { state.RunRevenueDecision(c, body.ExperimentId); return Ok; }));
        api.MapPost("/companies/{id}/publishing/{jobId}/published", (string id, string jobId, UrlBody body) => WithCompany(state, id, c =>
        {
            var job = c.Publishing.FirstOrDefault(j => j.Id == jobId);
            if (job is null)
                return (object?)null;
            job.Status = "Published";
            job.ExternalUrl = body.Url;
            return Ok;
        }));
        api.MapPost("/companies/{id}/growth/channel-signals", () => Results.Json(new { error = NoWeb }, statusCode: StatusCodes.Status503ServiceUnavailable));
        api.MapPost("/companies/{id}/revenue/social-signals", () => Results.Json(new { error = NoWeb }, statusCode: StatusCodes.Status503ServiceUnavailable));
    }

    private static readonly object Ok = new { success = true };

    /// <summary>Runs <paramref name="action"/> on the company under the state lock; 404 when it or its result is missing.</summary>
    private static IResult WithCompany(CompanyCoreState state, string id, Func<CompanyCoreState.Company, object?> action) => state.Locked(() =>
    {
        var company = state.Find(id);
        var result = company is null ? null : action(company);
        return result is null
            ? Results.NotFound(new { error = company is null ? "No such company." : "Not found." })
            : Results.Json(result);
    });

    private sealed record RunBody(string? Name, string? Goal, bool EnableSubAgents, string? IdempotencyKey, string? ExecutionMode);
    private sealed record GoalBody(string? Goal, string? Name, bool EnableSubAgents, string? IdempotencyKey, string? ExecutionMode);
    private sealed record TaskBody(string? Instruction, bool RunImmediately, bool EnableSubAgents, string? ExecutionMode);
    private sealed record ExperimentBody(string? ExperimentId);
    private sealed record MetricBody(string? ExperimentId, string? Name, double Value, string? Unit, string? Source);
    private sealed record NicheBody(string? Niche);
    private sealed record UrlBody(string? Url);
}
