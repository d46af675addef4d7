// Stand-in for the CompanyCore runtime that the local companion program ("the bridge") serves under
// /api/company-core; both are another product and cannot be had here. Companies live in memory:
// a goal becomes missions with work items, each snapshot read moves a running company one work
// item on, a finished run leaves a report artifact and asks for approval to publish it, and growth
// and revenue decisions are worked out from the metrics recorded. Searching channels or social
// networks needs the web, which this stand-in does not have.
using System.Text.RegularExpressions;

namespace Bridge;

public sealed partial class CompanyCoreState
{
    private readonly object _sync = new();
    private readonly List<Company> _companies = [];
    private readonly Dictionary<string, string> _idempotency = new(StringComparer.Ordinal);

    public sealed class Company
    {
        public string Id { get; } = NewId("company");
        public string Name { get; set; } = "";
        public string Goal { get; set; } = "";
        public string Status { get; set; } = "Running";
        public string ExecutionMode { get; set; } = "General";
        public bool SubAgents { get; set; }
        public List<Mission> Missions { get; } = [];
        public List<RunJob> Jobs { get; } = [];
        public List<Approval> Approvals { get; } = [];
        public List<Artifact> Artifacts { get; } = [];
        public List<PublishingJob> Publishing { get; } = [];
        public List<Dictionary<string, object?>> GrowthExperiments { get; } = [];
        public List<Dictionary<string, object?>> GrowthMetrics { get; } = [];
        public List<Dictionary<string, object?>> GrowthDecisions { get; } = [];
        public List<Dictionary<string, object?>> RevenueExperiments { get; } = [];
        public List<Dictionary<string, object?>> RevenueMetrics { get; } = [];
        public List<RevenueDecision> RevenueDecisions { get; } = [];
        public List<Reflection> Reflections { get; } = [];
    }

    public sealed record Mission(string Id, string Title, List<WorkItem> Items);

    public sealed class WorkItem(string title)
    {
        public string Id { get; } = NewId("work");
        public string Title { get; } = title;
        public string Status { get; set; } = "Queued";
    }

    public sealed record RunJob(string Id, string CompanyId)
    {
        public string Status { get; set; } = "Running";
    }

    public sealed record Approval(string Id, string CompanyId, string Action, string? ToolName, string Summary, string RiskLevel, string ExpectedImpact, string? ArtifactId)
    {
        public string Status { get; set; } = "Pending";
    }

    public sealed record Artifact(string Id, string CompanyId, string Type, string Summary, string? Path, DateTimeOffset CreatedAt, string Content);

    public sealed record PublishingJob(string Id, string Action, string? Channel)
    {
        public string Status { get; set; } = "Ready";
        public string? ExternalUrl { get; set; }
    }

    public sealed record RevenueDecision(string Decision, string Reason, double Score, List<string> NextExperimentIdeas);

    public sealed record Reflection(string Scope, string Summary, string? RuleUpdate);

    public T Locked<T>(Func<T> read)
    {
        lock (_sync)
            return read();
    }

    public IReadOnlyList<Company> Companies => _companies;

    public Company? Find(string id) => _companies.FirstOrDefault(c => c.Id == id);

    /// <summary>Creates a company and starts its first run; a repeated idempotency key returns the same run.</summary>
    public (Company Company, RunJob Job) CreateAndRun(string? name, string goal, bool subAgents, string? idempotencyKey, string? mode)
    {
        var key = string.IsNullOrWhiteSpace(idempotencyKey) ? null : $"{idempotencyKey}\n{name}\n{goal}";
        if (key is not null && _idempotency.TryGetValue(key, out var existingId) && Find(existingId) is { } existing)
            return (existing, existing.Jobs[^1]);

        var company = new Company
        {
            Name = string.IsNullOrWhiteSpace(name) ? Title(goal) : name.Trim(),
            Goal = goal.Trim(),
            SubAgents = subAgents,
            ExecutionMode = string.IsNullOrWhiteSpace(mode) ? "General" : mode.Trim()
        };
        PlanMissions(company, company.Goal);
        var job = new RunJob(NewId("run"), company.Id);
        company.Jobs.Add(job);
        _companies.Add(company);
        if (key is not null)
            _idempotency[key] = company.Id;
        return (company, job);
    }

    public void SyncGoal(Company company, string goal, string? name, bool subAgents, string? mode)
    {
        company.Goal = goal.Trim();
        if (!string.IsNullOrWhiteSpace(name)) company.Name = name.Trim();
        if (!string.IsNullOrWhiteSpace(mode)) company.ExecutionMode = mode.Trim();
        company.SubAgents = subAgents;
        // Work not yet started is planned again from the new goal; finished work stays.
        foreach (var mission in company.Missions)
            mission.Items.RemoveAll(i => i.Status == "Queued");
        company.Missions.RemoveAll(m => m.Items.Count == 0);
        PlanMissions(company, company.Goal);
        company.Reflections.Add(new Reflection("goal", "The goal was updated; work not yet started was planned again.", null));
        Restart(company);
    }

    public void SubmitTask(Company company, string instruction, bool runNow)
    {
        var mission = company.Missions.FirstOrDefault(m => m.Title == "Operator tasks");
        if (mission is null)
            company.Missions.Add(mission = new Mission(NewId("mission"), "Operator tasks", []));
        mission.Items.Add(new WorkItem(instruction.Trim()));
        if (runNow)
            Restart(company);
    }

    /// <summary>
    /// One step of a running company: the running work item is finished and the next queued one
    /// started. When nothing is left the run completes with a report and a publish approval.
    /// </summary>
    public void Advance(Company company)
    {
        if (company.Status != "Running")
            return;
        var items = company.Missions.SelectMany(m => m.Items).ToList();
        if (items.FirstOrDefault(i => i.Status == "Running") is { } running)
            running.Status = "Done";
        if (items.FirstOrDefault(i => i.Status == "Queued") is { } next)
        {
            next.Status = "Running";
            return;
        }

        company.Status = "Idle";
        var finished = company.Jobs.Where(j => j.Status == "Running").ToList();
        if (finished.Count == 0)
            return;
        foreach (var job in finished)
            job.Status = "Completed";
        var done = items.Where(i => i.Status == "Done").Select(i => i.Title).ToList();
        var content = $"# {company.Name}\n\nGoal: {company.Goal}\n\n## Work done\n" +
                      string.Join("\n", done.Select(t => "- " + t)) + "\n";
        var artifact = new Artifact(NewId("artifact"), company.Id, "report",
            $"Run report: {done.Count} work item(s) done for \"{Title(company.Goal)}\"",
            $"company-core/{company.Id}/report-{company.Artifacts.Count + 1}.md", DateTimeOffset.UtcNow, content);
        company.Artifacts.Add(artifact);
        company.Approvals.Add(new Approval(NewId("approval"), company.Id, "publish-report", "publisher",
            $"Publish the run report of {done.Count} work item(s)", "medium", "The report becomes visible outside the company.", artifact.Id));
        company.Reflections.Add(new Reflection("run", $"Run finished with {done.Count} work item(s) done.", null));
    }

    public (bool Executed, string Message) Approve(Approval approval, Company company)
    {
        if (approval.Status != "Pending")
            return (false, $"The approval is already {approval.Status.ToLowerInvariant()}.");
        approval.Status = "Approved";
        if (approval.Action == "publish-report")
        {
            company.Publishing.Add(new PublishingJob(NewId("publish"), approval.Summary, "manual"));
            return (true, "A publishing job is ready; mark it published with the URL where it appeared.");
        }

        if (approval.Action == "launch-experiment")
        {
            var experiment = company.GrowthExperiments.FirstOrDefault(e => Equals(e["id"], approval.ArtifactId));
            if (experiment is not null) experiment["status"] = "running";
            return (true, "The experiment is running; record its metrics.");
        }

        return (true, "Approved.");
    }

    public void EnsureGrowthPlan(Company company)
    {
        if (company.GrowthExperiments.Count > 0)
            return;
        foreach (var (channel, index) in new[] { "community posts", "direct outreach" }.Select((c, i) => (c, i)))
        {
            company.GrowthExperiments.Add(new Dictionary<string, object?>
            {
                ["id"] = NewId("growth"),
                ["hypothesis"] = $"{Title(company.Goal)} draws interest through {channel}",
                ["channel"] = channel,
                ["metric"] = index == 0 ? "replies" : "meetings",
                ["status"] = "planned"
            });
        }
    }

    public void RequestGrowthApprovals(Company company)
    {
        EnsureGrowthPlan(company);
        foreach (var experiment in company.GrowthExperiments.Where(e => Equals(e["status"], "planned")))
        {
            var id = (string)experiment["id"]!;
            if (company.Approvals.Any(a => a.ArtifactId == id))
                continue;
            company.Approvals.Add(new Approval(NewId("approval"), company.Id, "launch-experiment", "distribution",
                $"Launch: {experiment["hypothesis"]}", "low", $"Messages are sent through {experiment["channel"]}.", id));
        }
    }

    public void AddGrowthMetric(Company company, string? experimentId, string name, double value, string? source) =>
        company.GrowthMetrics.Add(Metric(experimentId, name, value, null, source));

    public void AddRevenueMetric(Company company, string? experimentId, string name, double value, string? unit, string? source) =>
        company.RevenueMetrics.Add(Metric(experimentId, name, value, unit, source));

    public void RunGrowthDecision(Company company, string? experimentId)
    {
        var (decision, score, reason) = Decide(company.GrowthMetrics, experimentId);
        company.GrowthDecisions.Add(new Dictionary<string, object?>
        {
            ["id"] = NewId("decision"),
            ["experimentId"] = experimentId,
            ["decision"] = decision,
            ["score"] = score,
            ["reason"] = reason,
            ["decidedAt"] = DateTimeOffset.UtcNow.ToString("O")
        });
        company.Reflections.Add(new Reflection("growth", $"Growth decision: {decision}. {reason}", decision == "stop" ? "Drop channels whose metrics fall." : null));
    }

    public void EnsureRevenuePlan(Company company, string niche)
    {
        if (company.RevenueExperiments.Any(e => Equals(e["niche"], niche)))
            return;
        company.RevenueExperiments.Add(new Dictionary<string, object?>
        {
            ["id"] = NewId("revenue"),
            ["niche"] = niche,
            ["offer"] = $"A content asset on {niche} that links to one offer",
            ["metric"] = "clicks",
            ["status"] = "planned"
        });
    }

    public void RunRevenueDecision(Company company, string? experimentId)
    {
        var (decision, score, reason) = Decide(company.RevenueMetrics, experimentId);
        var niches = company.RevenueExperiments.Select(e => e["niche"]?.ToString()).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
        var topic = niches.LastOrDefault() ?? Title(company.Goal);
        var ideas = decision switch
        {
            "continue" => new List<string> { $"Publish a second asset on {topic}", $"Try a higher-value offer for {topic}" },
            "change" => new List<string> { $"Change the headline and offer for {topic}" },
            "stop" => new List<string> { $"Pick a niche other than {topic}" },
            _ => new List<string> { $"Record clicks and sales for {topic}" }
        };
        company.RevenueDecisions.Add(new RevenueDecision(decision, reason, score, ideas));
        company.Reflections.Add(new Reflection("revenue", $"Revenue decision: {decision}. {reason}", null));
    }

    /// <summary>
    /// Compares each metric's latest value with its first: the score is the share of metrics that
    /// held or grew and are above zero. 0.6 and up continues, 0.3 and up changes, less stops.
    /// </summary>
    private static (string Decision, double Score, string Reason) Decide(List<Dictionary<string, object?>> metrics, string? experimentId)
    {
        var relevant = metrics.Where(m => experimentId is null || Equals(m["experimentId"], experimentId)).ToList();
        if (relevant.Count == 0)
            return ("collect-data", 0, "No metrics are recorded yet.");
        var byName = relevant.GroupBy(m => (string)m["name"]!).ToList();
        var held = byName.Count(g => (double)g.Last()["value"]! >= (double)g.First()["value"]! && (double)g.Last()["value"]! > 0);
        var score = Math.Round((double)held / byName.Count, 2);
        var decision = score >= 0.6 ? "continue" : score >= 0.3 ? "change" : "stop";
        return (decision, score, $"{held} of {byName.Count} metric(s) held or grew above zero.");
    }

    private static Dictionary<string, object?> Metric(string? experimentId, string name, double value, string? unit, string? source) => new()
    {
        ["id"] = NewId("metric"),
        ["experimentId"] = experimentId,
        ["name"] = name,
        ["value"] = value,
        ["unit"] = unit,
        ["source"] = source,
        ["recordedAt"] = DateTimeOffset.UtcNow.ToString("O")
    };

    private static void Restart(Company company)
    {
        if (company.Status is "Archived" or "Paused")
            return;
        company.Status = "Running";
        if (company.Jobs.All(j => j.Status != "Running"))
            company.Jobs.Add(new RunJob(NewId("run"), company.Id));
    }

    /// <summary>Each sentence or line of the goal becomes a mission with a research, a do and a check item.</summary>
    private static void PlanMissions(Company company, string goal)
    {
        var parts = Sentences().Split(goal).Select(p => p.Trim(' ', '-', '*', '\t')).Where(p => p.Length > 3).Take(4).ToList();
        if (parts.Count == 0)
            parts.Add(string.IsNullOrWhiteSpace(goal) ? company.Name : goal);
        foreach (var part in parts)
        {
            var title = Title(part);
            if (company.Missions.Any(m => m.Title == title))
                continue;
            company.Missions.Add(new Mission(NewId("mission"), title,
                [new WorkItem($"Research: {title}"), new WorkItem($"Do: {title}"), new WorkItem($"Check: {title}")]));
        }
    }

    public static string Title(string text)
    {
        var words = (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var title = string.Join(' ', words.Take(8));
        return words.Length > 8 ? title + "…" : title;
    }

    private static string NewId(string prefix) => $"{prefix}-{Guid.NewGuid():N}"[..(prefix.Length + 13)];

    [GeneratedRegex(@"(?<=[.!?])\s+|\r?\n")]
    private static partial Regex Sentences();

    public static object Snapshot(Company c)
    {
        var nodes = new List<object> { new { id = c.Id, type = "Company", title = c.Name, subtitle = Title(c.Goal), status = c.Status, progress = Progress(c.Missions.SelectMany(m => m.Items)) } };
        var edges = new List<object>();
        foreach (var m in c.Missions)
        {
            nodes.Add(new { id = m.Id, type = "Mission", title = m.Title, subtitle = (string?)null, status = m.Items.All(i => i.Status == "Done") ? "Done" : "Active", progress = Progress(m.Items) });
            edges.Add(new { from = c.Id, to = m.Id, type = "has-mission" });
            foreach (var i in m.Items)
            {
                nodes.Add(new { id = i.Id, type = "WorkItem", title = i.Title, subtitle = (string?)null, status = i.Status, progress = i.Status == "Done" ? 1.0 : i.Status == "Running" ? 0.5 : 0.0 });
                edges.Add(new { from = m.Id, to = i.Id, type = "has-work" });
            }
        }

        var agents = c.SubAgents ? c.Missions.Count + 1 : 1;
        var runningAgents = c.Status == "Running" ? (c.SubAgents ? c.Missions.Count(m => m.Items.Any(i => i.Status == "Running")) + 1 : 1) : 0;
        for (var a = 0; a < agents; a++)
        {
            var agentId = $"{c.Id}-agent-{a}";
            nodes.Add(new { id = agentId, type = "Agent", title = a == 0 ? "Lead agent" : $"Agent for {c.Missions[a - 1].Title}", subtitle = (string?)null, status = a < runningAgents ? "Running" : "Idle", progress = 0.0 });
            edges.Add(new { from = agentId, to = a == 0 ? c.Id : c.Missions[a - 1].Id, type = "works-on" });
        }

        return new
        {
            companyId = c.Id,
            name = c.Name,
            status = c.Status,
            topGoal = c.Goal,
            executionMode = c.ExecutionMode,
            runningAgentCount = runningAgents,
            activeMissionCount = c.Missions.Count(m => m.Items.Any(i => i.Status != "Done")),
            waitingApprovalCount = c.Approvals.Count(a => a.Status == "Pending"),
            population = new { totalAgents = agents, activeAgents = runningAgents },
            nodes,
            edges
        };
    }

    private static double Progress(IEnumerable<WorkItem> items)
    {
        var list = items.ToList();
        return list.Count == 0 ? 0 : Math.Round(list.Count(i => i.Status == "Done") / (double)list.Count, 2);
    }

    public static object ToJson(Artifact a) => new { id = a.Id, companyId = a.CompanyId, type = a.Type, summary = a.Summary, path = a.Path, createdAt = a.CreatedAt };
}
