/*
 * Holds a fixed catalog of nine mission skills, each with trigger keywords and per-role overlays
 * that carry a prompt fragment, allowed tool names and prefixes, plugin ids and sometimes a
 * browser actionbook guide. A request becomes a skill list in one of two ways: explicit ids are
 * looked up case-insensitively, and if none of them match, the user instruction is scanned for
 * keywords. The resolved skills then feed two outputs. BuildRuntimeProfile merges each skill's
 * role overlay into a base agent profile. BuildExecutionHintBlock renders a text block that
 * recommends a first Browser.Actionbook or Code.Actionbook call, with JSON arguments derived from
 * the mission objective and the work item title and goal. The catalog is static and read-only, and
 * the only per-instance state is the id lookup built from it.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Stateless apart from the id dictionary, so one instance can serve any number of callers; every
/// public method reads the same static catalog.
/// </summary>
public sealed class MissionSkillCatalogService
{
    /// <summary>
    /// Entry order matters: keyword resolution walks this list front to back and keeps at most the
    /// first two matches, and GetAll hands the list out in this order. Each overlay dictionary is
    /// keyed by role; a role with no entry is served by the fallback chain in
    /// ResolveRuntimeOverlay. Only overlays that carry an actionbook guide can produce a browser
    /// hint, and ids must stay unique ignoring case or building _definitionsById throws.
    /// </summary>
    private static readonly IReadOnlyList<MissionSkillDefinition> Definitions =
    [
        new MissionSkillDefinition(
            "repo-bugfix",
            "Repo Bugfix",
            "코드 버그 수정, 원인 분석, 회귀 점검을 위한 스킬",
            AgentRole.Programmer,
            [AgentRole.Programmer, AgentRole.Reviewer],
            ["bug", "fix", "debug", "error", "exception", "hotfix", "버그", "수정", "디버그", "오류", "예외", "고쳐"],
            new Dictionary<AgentRole, MissionSkillRuntimeOverlay>
            {
                [AgentRole.Programmer] = new(
                    "Active skill: Repo Bugfix. Reproduce the issue from the available evidence, isolate root cause, implement the smallest safe fix, and verify with focused checks before concluding. Default coding loop: Code.Actionbook(template=bugfix) to inspect the focused file bundle, then WriteFile for the minimal patch, then Test.Runbook for verification. Use browser tools only when external docs or release notes materially help the fix.",
                    [
                        "ReadFile",
                        "WriteFile",
                        "ExecuteShell",
                        "ListDirectory",
                        "CreateDirectory",
                        "Code.Actionbook",
                        "Test.Runbook",
                        "Web.Search",
                        "Web.FetchPage",
                        "Download.File",
                        "Extract.Structured",
                        "Evidence.Save",
                        "Browser.Actionbook",
                        "Browser.Open",
                        "Browser.Snapshot",
                        "Browser.Extract",
                        "Browser.Act",
                        "FinalAnswer"
                    ],
                    ["Concept."],
                    ["Concept", "WebResearch", "CodeWorkflow"],
                    new MissionSkillActionbookGuide(
                        "docs",
                        "official documentation release notes known issue",
                        false,
                        false,
                        1800,
                        null,
                        "Use the compact docs actionbook before raw page dumps when external docs or release notes materially help the fix.")),
                [AgentRole.Reviewer] = new(
                    "Active skill: Repo Bugfix. Validate the fix against regression risk, missing tests, rollback concerns, and edge cases. Use Code.Actionbook(template=review) for a compact file bundle and Test.Runbook for focused validation. Findings should be concrete and prioritized.",
                    [
                        "ReadFile",
                        "ExecuteShell",
                        "ListDirectory",
                        "Code.Actionbook",
                        "Test.Runbook",
                        "FinalAnswer"
                    ])
            },
            allowToolCalling: false),
        new MissionSkillDefinition(
            "code-review",
            "Code Review",
            "변경 검토, 리스크 점검, 회귀 확인을 위한 스킬",
            AgentRole.Reviewer,
            [AgentRole.Reviewer, AgentRole.Programmer],
            ["review", "qa", "validate", "regression", "risk", "리뷰", "검토", "검증", "리스크", "회귀"],
            new Dictionary<AgentRole, MissionSkillRuntimeOverlay>
            {
                [AgentRole.Reviewer] = new(
                    "Active skill: Code Review. Review from a bug and regression perspective. Lead with findings, then residual risks, and keep summaries brief. Prefer Code.Actionbook(template=review) for compact multi-file inspection and Test.Runbook for focused verification commands.",
                    [
                        "ReadFile",
                        "ExecuteShell",
                        "ListDirectory",
                        "Code.Actionbook",
                        "Test.Runbook",
                        "FinalAnswer"
                    ]),
                [AgentRole.Programmer] = new(
                    "Active skill: Code Review. When proposing fixes or follow-up changes, keep patches small, directly justified by the review findings, and easy to verify. Use Code.Actionbook(template=review) to inspect the target bundle and Test.Runbook to confirm the fix.",
                    [
                        "ReadFile",
                        "WriteFile",
                        "ExecuteShell",
                        "ListDirectory",
                        "CreateDirectory",
                        "Code.Actionbook",
                        "Test.Runbook",
                        "FinalAnswer"
                    ],
                    ["Concept."],
                    ["Concept", "CodeWorkflow"])
            },
            allowToolCalling: false),
        new MissionSkillDefinition(
            "general-research",
            "General Research",
            "일반 주제 조사, 정보 수집, 정리를 위한 스킬",
            AgentRole.Researcher,
            [AgentRole.Planner, AgentRole.Researcher, AgentRole.Specialist],
            ["research", "조사", "리서치", "분석", "알아봐", "정리", "설명", "찾아", "검색", "investigate", "study", "explore", "explain", "summarize"],
            new Dictionary<AgentRole, MissionSkillRuntimeOverlay>
            {
                [AgentRole.Researcher] = new(
                    "Active skill: General Research. Collect evidence from authoritative sources (official sites, encyclopedias, academic references), synthesize findings into a concise brief, and save it as a deliverable file. Default flow: Web.Search -> Browser.Actionbook(template=docs) or Web.FetchPage -> Extract.Structured -> Evidence.Save. Use Download.File only when the source includes a reusable asset. When enough evidence is gathered (typically 2-3 sources), stop searching and write the deliverable immediately instead of continuing to loop.",
                    [
                        "ReadFile",
                        "WriteFile",
                        "ListDirectory",
                        "CreateDirectory",
                        "Web.Search",
                        "Web.FetchPage",
                        "Download.File",
                        "Extract.Structured",
                        "Evidence.Save",
                        "Browser.Actionbook",
                        "Browser.Open",
                        "Browser.Snapshot",
                        "Browser.Extract",
                        "Browser.Act",
                        "FinalAnswer"
                    ],
                    [],
                    ["WebResearch"],
                    new MissionSkillActionbookGuide("docs", "", false, false, 1800, null,
                        "Use the docs actionbook to extract structured content (headings, main, faq) from authoritative sources. After collecting evidence from 2-3 sources, write a concise deliverable file immediately.")),
                [AgentRole.Planner] = new(
                    "Active skill: General Research. Turn collected evidence into a structured brief with key findings, sources, and actionable next steps. Prefer Browser.Actionbook(template=docs) and targeted extracts such as headings, main, and faq over raw page dumps.",
                    [
                        "ReadFile",
                        "WriteFile",
                        "ListDirectory",
                        "CreateDirectory",
                        "Web.Search",
                        "Web.FetchPage",
                        "Download.File",
                        "Extract.Structured",
                        "Evidence.Save",
                        "Browser.Actionbook",
                        "Browser.Open",
                        "Browser.Snapshot",
                        "Browser.Extract",
                        "Browser.Act",
                        "FinalAnswer"
                    ],
                    [],
                    ["WebResearch"],
                    new MissionSkillActionbookGuide("docs", "", false, false, 1800, null,
                        "Start with a docs actionbook pass to gather evidence from authoritative sources, then synthesize into a structured brief.")),
                [AgentRole.Specialist] = new(
                    "Active skill: General Research. Investigate the topic using authoritative sources and produce a concise deliverable. Use Browser.Actionbook(template=docs) for structured extraction. After collecting sufficient evidence (2-3 sources), write the deliverable immediately.",
                    [
                        "ReadFile",
                        "WriteFile",
                        "ListDirectory",
                        "CreateDirectory",
                        "Web.Search",
                        "Web.FetchPage",
                        "Download.File",
                        "Extract.Structured",
                        "Evidence.Save",
                        "Browser.Actionbook",
                        "Browser.Open",
                        "Browser.Snapshot",
                        "Browser.Extract",
                        "Browser.Act",
                        "FinalAnswer"
                    ],
                    [],
                    ["WebResearch"],
                    new MissionSkillActionbookGuide("docs", "", false, false, 1800, null,
                        "Use the docs actionbook to extract structured content from authoritative sources. Stop gathering after 2-3 sources and write the deliverable."))
            },
            allowToolCalling: true),
        new MissionSkillDefinition(
            "market-research",
            "Market Research",
            "시장 조사, 비교 분석, 포지셔닝 정리를 위한 스킬",
            AgentRole.Researcher,
            [AgentRole.Planner, AgentRole.Researcher, AgentRole.Marketer],
            ["market", "competitor", "benchmark", "market data", "data collection", "시장", "경쟁사", "비교", "전망", "웹 데이터", "포지셔닝", "pricing", "가격"],
            new Dictionary<AgentRole, MissionSkillRuntimeOverlay>
            {
                [AgentRole.Researcher] = new(
                    "Active skill: Market Research. Produce evidence-based comparisons, competitor summaries, and concise takeaways. Default flow: Web.Search -> Browser.Actionbook(template=market) or Web.FetchPage -> Extract.Structured -> Evidence.Save, then Browser.Act only if needed. Persist reusable briefs or notes when it helps the mission.",
                    [
                        "ReadFile",
                        "WriteFile",
                        "ListDirectory",
                        "CreateDirectory",
                        "Web.Search",
                        "Web.FetchPage",
                        "Download.File",
                        "Extract.Structured",
                        "Evidence.Save",
                        "Browser.Actionbook",
                        "Browser.Open",
                        "Browser.Snapshot",
                        "Browser.Extract",
                        "Browser.Act",
                        "FinalAnswer"
                    ],
                    [],
                    ["WebResearch"],
                    new MissionSkillActionbookGuide("market", "competitor comparison pricing positioning", false, false, 1800, null,
                        "Start with a compact market actionbook run, then persist a concise evidence brief instead of dumping raw HTML.")),
                [AgentRole.Planner] = new(
                    "Active skill: Market Research. Turn findings into a structured brief with themes, gaps, recommendations, and next experiments. Prefer Browser.Actionbook(template=market) and targeted extracts such as hero, headings, pricing, and faq over raw page dumps.",
                    [
                        "ReadFile",
                        "WriteFile",
                        "ListDirectory",
                        "CreateDirectory",
                        "Web.Search",
                        "Web.FetchPage",
                        "Download.File",
                        "Extract.Structured",
                        "Evidence.Save",
                        "Browser.Actionbook",
                        "Browser.Open",
                        "Browser.Snapshot",
                        "Browser.Extract",
                        "Browser.Act",
                        "FinalAnswer"
                    ],
                    [],
                    ["WebResearch"],
                    new MissionSkillActionbookGuide("market", "competitor comparison pricing positioning", false, false, 1800, null,
                        "Use a market actionbook pass to gather evidence, then convert it into a structured brief with recommendations.")),
                [AgentRole.Marketer] = new(
                    "Active skill: Market Research. Convert market signals into positioning, messaging angles, and concise campaign-ready notes. Prefer Browser.Actionbook(template=market) and targeted extracts such as hero, headings, pricing, and faq over raw page dumps. Save outputs as reusable docs when possible.",
                    [
                        "ReadFile",
                        "WriteFile",
                        "ListDirectory",
                        "CreateDirectory",
                        "Web.Search",
                        "Web.FetchPage",
                        "Download.File",
                        "Extract.Structured",
                        "Evidence.Save",
                        "Browser.Actionbook",
                        "Browser.Open",
                        "Browser.Snapshot",
                        "Browser.Extract",
                        "Browser.Act",
                        "FinalAnswer"
                    ],
                    [],
                    ["WebResearch"],
                    new MissionSkillActionbookGuide("market", "competitor comparison pricing positioning", false, false, 1800, null,
                        "Use the market actionbook to collect high-signal messaging and pricing evidence before drafting positioning notes."))
            },
            allowToolCalling: true),
        new MissionSkillDefinition(
            "landing-page-growth",
            "Landing Page Growth",
            "랜딩페이지 개선, 전환 분석, 카피/구현/검토를 묶는 스킬",
            AgentRole.Planner,
            [AgentRole.Planner, AgentRole.Researcher, AgentRole.Programmer, AgentRole.Reviewer, AgentRole.Marketer],
            ["landing", "conversion", "copy", "funnel", "seo", "랜딩", "전환", "카피", "퍼널", "seo"],
            new Dictionary<AgentRole, MissionSkillRuntimeOverlay>
            {
                [AgentRole.Planner] = new(
                    "Active skill: Landing Page Growth. Keep work oriented around conversion improvements, clear hypotheses, experiment structure, and decision-ready briefs. Default browsing flow: Web.Search -> Browser.Actionbook(template=landing) or Web.FetchPage -> Extract.Structured -> Evidence.Save, then Browser.Act if needed.",
                    [
                        "ReadFile",
                        "WriteFile",
                        "ListDirectory",
                        "CreateDirectory",
                        "Web.Search",
                        "Web.FetchPage",
                        "Download.File",
                        "Extract.Structured",
                        "Evidence.Save",
                        "Browser.Actionbook",
                        "Browser.Open",
                        "Browser.Snapshot",
                        "Browser.Extract",
                        "Browser.Act",
                        "FinalAnswer"
                    ],
                    [],
                    ["WebResearch"],
                    new MissionSkillActionbookGuide("landing", "landing page conversion hero pricing faq cta", true, false, 1800, null,
                        "Use the landing actionbook first so the brief is based on hero, CTA, pricing, and FAQ extracts instead of raw page text.")),
                [AgentRole.Researcher] = new(
                    "Active skill: Landing Page Growth. Gather evidence on audience pain points, competitor patterns, and conversion opportunities. Use Browser.Actionbook(template=landing) and targeted extracts such as hero, cta, pricing, faq, and headings before any raw fetch fallback, then condense it with Extract.Structured and save the strongest source with Evidence.Save. Summaries should be actionable for copy and implementation.",
                    [
                        "ReadFile",
                        "WriteFile",
                        "ListDirectory",
                        "CreateDirectory",
                        "Web.Search",
                        "Web.FetchPage",
                        "Download.File",
                        "Extract.Structured",
                        "Evidence.Save",
                        "Browser.Actionbook",
                        "Browser.Open",
                        "Browser.Snapshot",
                        "Browser.Extract",
                        "Browser.Act",
                        "FinalAnswer"
                    ],
                    [],
                    ["WebResearch"],
                    new MissionSkillActionbookGuide("landing", "landing page conversion hero pricing faq cta", true, false, 1800, null,
                        "Run the landing actionbook first and keep the output focused on conversion evidence, audience pain points, and CTA structure.")),
                [AgentRole.Marketer] = new(
                    "Active skill: Landing Page Growth. Write concrete copy variants, messaging experiments, and CTA options. Use Browser.Actionbook(template=landing) and browser extract scopes such as hero, cta, headings, pricing, and faq before writing, then condense the evidence with Extract.Structured and keep the strongest source in Evidence.Save. Persist deliverables as files instead of only chat summaries.",
                    [
                        "ReadFile",
                        "WriteFile",
                        "ListDirectory",
                        "CreateDirectory",
                        "Web.Search",
                        "Web.FetchPage",
                        "Download.File",
                        "Extract.Structured",
                        "Evidence.Save",
                        "Browser.Actionbook",
                        "Browser.Open",
                        "Browser.Snapshot",
                        "Browser.Extract",
                        "Browser.Act",
                        "FinalAnswer"
                    ],
                    [],
                    ["WebResearch"],
                    new MissionSkillActionbookGuide("landing", "landing page conversion hero pricing faq cta", true, false, 1800, null,
                        "Use the landing actionbook to collect hero, CTA, pricing, and FAQ context before drafting copy variants or experiments.")),
                [AgentRole.Programmer] = new(
                    "Active skill: Landing Page Growth. Translate copy and UX changes into focused implementation steps, keeping experiments easy to validate and revert. Use Code.Actionbook(template=implementation) to inspect the relevant page/component bundle, then WriteFile, then Test.Runbook for focused validation.",
                    [
                        "ReadFile",
                        "WriteFile",
                        "ExecuteShell",
                        "ListDirectory",
                        "CreateDirectory",
                        "Code.Actionbook",
                        "Test.Runbook",
                        "FinalAnswer"
                    ],
                    ["Concept."],
                    ["Concept", "CodeWorkflow"]),
                [AgentRole.Reviewer] = new(
                    "Active skill: Landing Page Growth. Review for conversion intent, implementation regressions, and missing verification steps before sign-off. Use Code.Actionbook(template=review) plus Test.Runbook when targeted validation is needed.",
                    [
                        "ReadFile",
                        "ExecuteShell",
                        "ListDirectory",
                        "Code.Actionbook",
                        "Test.Runbook",
                        "FinalAnswer"
                    ])
            },
            allowToolCalling: true),
        new MissionSkillDefinition(
            "ops-automation",
            "Ops Automation",
            "운영 자동화, 배포, 스크립트 작업을 위한 스킬",
            AgentRole.Ops,
            [AgentRole.Planner, AgentRole.Ops, AgentRole.Reviewer],
            ["deploy", "release", "cron", "automation", "script", "ops", "배포", "운영", "자동화", "스크립트"],
            new Dictionary<AgentRole, MissionSkillRuntimeOverlay>
            {
                [AgentRole.Ops] = new(
                    "Active skill: Ops Automation. Prefer reproducible scripts, explicit run steps, idempotent changes, and environment-safe automation. Use Code.Actionbook(template=ops) to inspect the relevant scripts/config bundle, then WriteFile, then Test.Runbook for the validation command. When vendor documentation matters, use Web.Search/Web.FetchPage or Browser.Actionbook, condense it with Extract.Structured, and save the evidence before acting on it.",
                    [
                        "ReadFile",
                        "WriteFile",
                        "ExecuteShell",
                        "ListDirectory",
                        "CreateDirectory",
                        "Code.Actionbook",
                        "Test.Runbook",
                        "Web.Search",
                        "Web.FetchPage",
                        "Download.File",
                        "Extract.Structured",
                        "Evidence.Save",
                        "Browser.Actionbook",
                        "Browser.Open",
                        "Browser.Snapshot",
                        "Browser.Extract",
                        "Browser.Act",
                        "FinalAnswer"
                    ],
                    ["Concept."],
                    ["Concept", "WebResearch", "CodeWorkflow"],
                    new MissionSkillActionbookGuide("docs", "official documentation setup configuration best practices", false, false, 1800, null,
                        "Use the docs actionbook first when you need vendor docs or setup references for automation and operational steps.")),
                [AgentRole.Planner] = new(
                    "Active skill: Ops Automation. Produce concrete rollout plans, checklists, and operational runbooks that others can execute safely.",
                    [
                        "ReadFile",
                        "WriteFile",
                        "ListDirectory",
                        "CreateDirectory",
                        "Web.Search",
                        "Web.FetchPage",
                        "Download.File",
                        "Extract.Structured",
                        "Evidence.Save",
                        "Browser.Actionbook",
                        "Browser.Open",
                        "Browser.Snapshot",
                        "Browser.Extract",
                        "Browser.Act",
                        "FinalAnswer"
                    ],
                    [],
                    ["WebResearch"],
                    new MissionSkillActionbookGuide("docs", "official documentation setup configuration best practices", false, false, 1800, null,
                        "Start from a docs actionbook pass, then turn the findings into a concrete rollout checklist or runbook.")),
                [AgentRole.Reviewer] = new(
                    "Active skill: Ops Automation. Check rollback paths, risk boundaries, observability, and operational validation before release. Use Code.Actionbook(template=review) and Test.Runbook for compact verification evidence.",
                    [
                        "ReadFile",
                        "ExecuteShell",
                        "ListDirectory",
                        "Code.Actionbook",
                        "Test.Runbook",
                        "FinalAnswer"
                    ])
            },
            allowToolCalling: true),
        new MissionSkillDefinition(
            "code-note-plan",
            "Code Note Plan",
            "자연어 구현 목표를 Code Note 세트로 먼저 구조화하는 스킬",
            AgentRole.Planner,
            [AgentRole.Planner, AgentRole.Programmer],
            ["code note", "코드 노트", "설계 노트", "구현 블록", "plan from goal"],
            new Dictionary<AgentRole, MissionSkillRuntimeOverlay>
            {
                [AgentRole.Planner] = new(
                    "Active skill: Code Note Plan. Before implementation, create or update Code Notes on the canvas so the intended structure, rationale, related files, and done criteria are visible. Prefer Canvas.ListCodeNotes first, then Canvas.CreateCodeNote or Canvas.UpdateCodeNote. Keep notes compact and implementation-oriented.",
                    [
                        "ReadFile",
                        "ListDirectory",
                        "CreateDirectory",
                        "Canvas.ListCodeNotes",
                        "Canvas.CreateCodeNote",
                        "Canvas.UpdateCodeNote",
                        "FinalAnswer"
                    ],
                    [],
                    ["CodeNoteCanvas"]),
                [AgentRole.Programmer] = new(
                    "Active skill: Code Note Plan. If the task is not trivial, do not jump straight to code. Inspect the existing Code Notes first and create or refine them before proposing implementation.",
                    [
                        "ReadFile",
                        "ListDirectory",
                        "Canvas.ListCodeNotes",
                        "Canvas.CreateCodeNote",
                        "Canvas.UpdateCodeNote",
                        "FinalAnswer"
                    ],
                    [],
                    ["CodeNoteCanvas"])
            },
            allowToolCalling: false),
        new MissionSkillDefinition(
            "code-note-implement",
            "Code Note Implement",
            "승인된 Code Note를 근거로 구현하고 결과를 다시 연결하는 스킬",
            AgentRole.Programmer,
            [AgentRole.Programmer, AgentRole.Reviewer],
            ["implement approved notes", "code note implement", "노트 기반 구현", "코드 노트 구현"],
            new Dictionary<AgentRole, MissionSkillRuntimeOverlay>
            {
                [AgentRole.Programmer] = new(
                    "Active skill: Code Note Implement. Treat approved Code Notes as the implementation contract. Inspect notes first, inspect the code bundle second, then patch minimally and sync the changed files back to the note state. Default loop: Canvas.ListCodeNotes -> Canvas.UpdateCodeNote/Canvas.SetCodeNoteState -> Code.Actionbook -> WriteFile -> Test.Runbook -> Canvas.LinkCodeNote.",
                    [
                        "ReadFile",
                        "WriteFile",
                        "ExecuteShell",
                        "ListDirectory",
                        "CreateDirectory",
                        "Canvas.ListCodeNotes",
                        "Canvas.CreateCodeNote",
                        "Canvas.UpdateCodeNote",
                        "Canvas.LinkCodeNote",
                        "Canvas.SetCodeNoteState",
                        "Code.Actionbook",
                        "Test.Runbook",
                        "FinalAnswer"
                    ],
                    ["Concept."],
                    ["Concept", "CodeWorkflow", "CodeNoteCanvas"]),
                [AgentRole.Reviewer] = new(
                    "Active skill: Code Note Implement. Review whether the changed files still match the Code Note contract, acceptance criteria, and sync state. Call out drift clearly.",
                    [
                        "ReadFile",
                        "ExecuteShell",
                        "ListDirectory",
                        "Canvas.ListCodeNotes",
                        "Canvas.SetCodeNoteState",
                        "Code.Actionbook",
                        "Test.Runbook",
                        "FinalAnswer"
                    ],
                    [],
                    ["CodeNoteCanvas"])
            },
            allowToolCalling: false),
        new MissionSkillDefinition(
            "code-note-sync",
            "Code Note Sync",
            "Code Note와 실제 코드 변경의 정합성을 갱신하는 스킬",
            AgentRole.Reviewer,
            [AgentRole.Programmer, AgentRole.Reviewer],
            ["code note sync", "노트 동기화", "out of sync", "정합성", "드리프트"],
            new Dictionary<AgentRole, MissionSkillRuntimeOverlay>
            {
                [AgentRole.Reviewer] = new(
                    "Active skill: Code Note Sync. Compare the implementation result against the Code Note contract, then mark notes as InSync, NeedsReview, or OutOfSync. Keep the sync state concise and actionable.",
                    [
                        "ReadFile",
                        "ListDirectory",
                        "Canvas.ListCodeNotes",
                        "Canvas.UpdateCodeNote",
                        "Canvas.SetCodeNoteState",
                        "FinalAnswer"
                    ],
                    [],
                    ["CodeNoteCanvas"]),
                [AgentRole.Programmer] = new(
                    "Active skill: Code Note Sync. After implementation, update the linked Code Notes with changed files, mission ids, and sync state before concluding.",
                    [
                        "ReadFile",
                        "WriteFile",
                        "ListDirectory",
                        "Canvas.ListCodeNotes",
                        "Canvas.UpdateCodeNote",
                        "Canvas.LinkCodeNote",
                        "Canvas.SetCodeNoteState",
                        "FinalAnswer"
                    ],
                    [],
                    ["CodeNoteCanvas"])
            },
            allowToolCalling: false)
    ];

    /// <summary>
    /// Built once per instance from the static list. ToDictionary throws ArgumentException if two
    /// ids differ only by case, so that uniqueness is a precondition for constructing the service.
    /// Lookups ignore case, so "Repo-Bugfix" finds the repo-bugfix entry.
    /// </summary>
    private readonly Dictionary<string, MissionSkillDefinition> _definitionsById = Definitions
        .ToDictionary(skill => skill.Id, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the shared static list itself in catalog order, not a copy, so every caller sees the
    /// same read-only instance.
    /// </summary>
    public IReadOnlyList<MissionSkillDefinition> GetAll()
    {
        return Definitions;
    }

    /// <summary>
    /// Explicit skill ids take priority. Keyword matching on the user instruction runs only when no
    /// explicit id resolves, and only that keyword path is capped at two skills.
    /// </summary>
    public IReadOnlyList<MissionSkillDefinition> ResolveSkills(MissionRequest request)
    {
        // resolved keeps insertion order, which is request order for ids and catalog order for
        // keywords; seen keys on the canonical Id so the same skill is never added twice.
        List<MissionSkillDefinition> resolved = new();
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

        // A null SkillIds collection is treated as empty, which sends the request straight to
        // keyword matching.
        foreach (string skillId in request.SkillIds ?? Array.Empty<string>())
        {
            // Each id is trimmed before lookup, and seen.Add uses the catalog's own Id. For
            // example, "code-review" and " CODE-REVIEW " resolve to a single entry, and unknown
            // ids are dropped silently.
            if (_definitionsById.TryGetValue(skillId.Trim(), out MissionSkillDefinition? skill) && seen.Add(skill.Id))
            {
                resolved.Add(skill);
            }
        }

        // Any successful explicit id ends resolution here, with no cap on the count. When every id
        // was unknown, seen is still empty at this point, so the keyword pass below starts clean.
        if (resolved.Count > 0)
        {
            return resolved;
        }

        // A null instruction becomes an empty string, so the whitespace check below returns an
        // empty result instead of throwing.
        string instruction = (request.UserInstruction ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(instruction))
        {
            return Array.Empty<MissionSkillDefinition>();
        }

        // The instruction is lowered once, and each skill is tested in catalog order against its
        // keywords.
        string lowered = instruction.ToLowerInvariant();
        foreach (MissionSkillDefinition skill in Definitions)
        {
            // This is a plain substring test, so a short keyword also hits inside a longer word.
            // For example, "ops" matches "stops" and "fix" matches "prefix". Any single keyword
            // hit is enough to select the skill.
            bool matched = skill.TriggerKeywords.Any(keyword => lowered.Contains(keyword, StringComparison.OrdinalIgnoreCase));
            if (matched && seen.Add(skill.Id))
            {
                resolved.Add(skill);
            }
        }

        // Only the first two matches in catalog order survive. Take "Do market research on
        // competitor pricing": "research" selects general-research and "market" selects
        // market-research, so both are returned and any later match would be cut.
        return resolved
            .Take(2)
            .ToList();
    }

    /// <summary>
    /// Used by the id-based overloads of BuildRuntimeProfile and BuildExecutionHintBlock. Unlike
    /// the request overload, it never falls back to keywords and never caps the count.
    /// </summary>
    public IReadOnlyList<MissionSkillDefinition> ResolveSkills(IEnumerable<string> skillIds)
    {
        // A null sequence yields an empty array rather than an exception, so callers can pass
        // stored ids without checking them first.
        if (skillIds is null)
        {
            return Array.Empty<MissionSkillDefinition>();
        }

        List<MissionSkillDefinition> resolved = new();
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

        foreach (string skillId in skillIds)
        {
            // Null, empty and whitespace-only entries are skipped before the Trim call, so they
            // neither throw nor occupy a slot.
            if (string.IsNullOrWhiteSpace(skillId))
            {
                continue;
            }

            // Same trim, case-insensitive lookup and dedupe as the request overload, and input
            // order is preserved. For example, ["ops-automation", "repo-bugfix", "Ops-Automation"]
            // yields two skills in that order.
            if (_definitionsById.TryGetValue(skillId.Trim(), out MissionSkillDefinition? skill) && seen.Add(skill.Id))
            {
                resolved.Add(skill);
            }
        }

        return resolved;
    }

    /// <summary>
    /// Resolves the ids first, which drops blank, unknown and duplicate entries, and then merges
    /// the resulting skills.
    /// </summary>
    public AgentRuntimeProfile BuildRuntimeProfile(AgentRole role, IEnumerable<string> skillIds, AgentRuntimeProfile baseProfile)
    {
        return BuildRuntimeProfile(role, ResolveSkills(skillIds), baseProfile);
    }

    /// <summary>
    /// Folds each skill's role-specific overlay into the profile, one Merge call per skill in the
    /// order given. How two profiles combine is decided by AgentRuntimeProfile.Merge.
    /// </summary>
    public AgentRuntimeProfile BuildRuntimeProfile(
        AgentRole role,
        IEnumerable<MissionSkillDefinition> skills,
        AgentRuntimeProfile baseProfile)
    {
        // A null base profile starts from AllowAll, so skills are layered onto an unrestricted
        // profile instead of failing.
        AgentRuntimeProfile resolved = baseProfile ?? AgentRuntimeProfile.AllowAll();
        // With no skill sequence at all, the caller gets the base (or AllowAll) profile back
        // unchanged.
        if (skills is null)
        {
            return resolved;
        }

        foreach (MissionSkillDefinition skill in skills)
        {
            // Null entries are skipped. SkillAppliesToRole returns true for every pair, so in
            // practice only nulls are filtered and the role never excludes a skill.
            if (skill is null || !SkillAppliesToRole(skill, role))
            {
                continue;
            }

            // The overlay comes from the fallback chain, so a role the skill has no entry for
            // still receives some overlay, or the empty one.
            MissionSkillRuntimeOverlay overlay = ResolveRuntimeOverlay(skill, role);
            // The overlay text is wrapped with the skill name and description, so the merged
            // prompt always identifies which skill it came from.
            string prompt = BuildRoleScopedSkillPrompt(skill, role, overlay.RuntimePromptFragment);
            // Each merge returns a new value that is reassigned, so the next skill merges onto the
            // result of the previous merge rather than onto the base.
            resolved = resolved.Merge(new AgentRuntimeProfile(
                prompt,
                overlay.AllowedToolNames,
                overlay.AllowedToolPrefixes,
                overlay.EnabledPluginIds));
        }

        return resolved;
    }

    /// <summary>
    /// Both BuildRuntimeProfile and the two passes of BuildExecutionHintBlock call this check.
    /// Because it returns true, a skill applies to a role even when its overlay map has no key for
    /// that role.
    /// </summary>
    private static bool SkillAppliesToRole(MissionSkillDefinition skill, AgentRole role)
    {
        // Skill guidance is contextual and should be available to every generic agent.
        // Role-specific work is resolved by the runtime overlay/profile inside the skill.
        _ = skill;
        _ = role;
        return true;
    }

    /// <summary>
    /// Picks the overlay for a role through a fixed chain: the exact role, then the skill's
    /// EntryRole, then Specialist, then whatever Values yields first. For example, a Marketer under
    /// code-review has no own entry, so it gets the EntryRole overlay if that key exists.
    /// </summary>
    private static MissionSkillRuntimeOverlay ResolveRuntimeOverlay(MissionSkillDefinition skill, AgentRole role)
    {
        // An empty map yields the shared Empty overlay, so callers never receive null from this
        // method.
        if (skill.RuntimeOverlays.Count == 0)
        {
            return MissionSkillRuntimeOverlay.Empty;
        }

        if (skill.RuntimeOverlays.TryGetValue(role, out MissionSkillRuntimeOverlay? overlay))
        {
            return overlay;
        }

        // The entry role's overlay serves as the default for roles the skill does not list.
        if (skill.RuntimeOverlays.TryGetValue(skill.EntryRole, out MissionSkillRuntimeOverlay? fallbackOverlay))
        {
            return fallbackOverlay;
        }

        // Specialist is tried only when neither the requested role nor the entry role has an
        // overlay.
        if (skill.RuntimeOverlays.TryGetValue(AgentRole.Specialist, out MissionSkillRuntimeOverlay? specialistOverlay))
        {
            return specialistOverlay;
        }

        // This is the last resort. It takes the first value in enumeration order, and the
        // null-coalescing keeps the no-null guarantee even if a stored overlay is null.
        return skill.RuntimeOverlays.Values.FirstOrDefault() ?? MissionSkillRuntimeOverlay.Empty;
    }

    /// <summary>
    /// Resolves the ids first (blank, unknown and duplicate ids are dropped) and then builds the
    /// hint from the resolved skills.
    /// </summary>
    public string BuildExecutionHintBlock(
        AgentRole role,
        IEnumerable<string> skillIds,
        string missionObjective,
        string workItemTitle,
        string? workItemGoal = null)
    {
        return BuildExecutionHintBlock(
            role,
            ResolveSkills(skillIds),
            missionObjective,
            workItemTitle,
            workItemGoal);
    }

    /// <summary>
    /// Produces at most one hint block, and a browser hint outranks a code hint. The first pass
    /// returns the first skill whose overlay has an actionbook guide; only if none does, a second
    /// pass looks for a skill with a code template. Otherwise the result is an empty string.
    /// </summary>
    public string BuildExecutionHintBlock(
        AgentRole role,
        IEnumerable<MissionSkillDefinition> skills,
        string missionObjective,
        string workItemTitle,
        string? workItemGoal = null)
    {
        // A null sequence returns an empty string, meaning "no hint", rather than throwing.
        if (skills is null)
        {
            return string.Empty;
        }

        // The sequence is enumerated up to twice, so callers should pass a materialized
        // collection, as the id overload does, rather than a one-shot enumerable.
        foreach (MissionSkillDefinition skill in skills)
        {
            if (skill is null || !SkillAppliesToRole(skill, role))
            {
                continue;
            }

            MissionSkillRuntimeOverlay overlay = ResolveRuntimeOverlay(skill, role);
            // The first guide found wins, even if an earlier skill in the list only has a code
            // template. Take [code-review, market-research] for a Researcher: code-review's
            // overlay has no guide, so market-research's market guide is used.
            if (overlay.ActionbookGuide is not null)
            {
                return BuildActionbookHintBlock(skill, overlay.ActionbookGuide, missionObjective, workItemTitle, workItemGoal);
            }
        }

        // This second pass is reached only when no applicable overlay carries a guide. For
        // example, code-review alone for a Reviewer lands here and gets the "review" code
        // template.
        foreach (MissionSkillDefinition skill in skills)
        {
            if (skill is null || !SkillAppliesToRole(skill, role))
            {
                continue;
            }

            // The code hint depends only on the skill id, not the role, so any role can receive it
            // once the browser pass finds nothing.
            string codeWorkflowHint = BuildCodeWorkflowHintBlock(skill, missionObjective, workItemTitle, workItemGoal);
            if (!string.IsNullOrWhiteSpace(codeWorkflowHint))
            {
                return codeWorkflowHint;
            }
        }

        // An empty string means neither kind of hint applied, for example with only code-note
        // skills.
        return string.Empty;
    }

    /// <summary>
    /// Renders the browser recommendation. It picks a seed text, finds a URL in the seed or the
    /// objective, builds the Browser.Actionbook arguments from the guide and serializes them as
    /// indented JSON between the fixed header lines and the guidance lines.
    /// </summary>
    private static string BuildActionbookHintBlock(
        MissionSkillDefinition skill,
        MissionSkillActionbookGuide guide,
        string missionObjective,
        string workItemTitle,
        string? workItemGoal)
    {
        // The seed is a short goal, else the mission objective, else the title; see
        // SelectActionbookSeed.
        string seed = SelectActionbookSeed(missionObjective, workItemTitle, workItemGoal);
        // The URL search falls back to the full mission objective, because the seed may be a short
        // goal with no link in it.
        string? detectedUrl = TryExtractFirstUrl(seed) ?? TryExtractFirstUrl(missionObjective);
        // The host is extracted only so it can become targetDomain when the hint uses a search
        // query instead of a direct URL.
        string? detectedDomain = TryExtractDomain(detectedUrl);

        // The keys are case-insensitive, and System.Text.Json writes them in insertion order, so
        // template, includeSnapshot and maxChars always appear first in the JSON.
        Dictionary<string, object?> args = new(StringComparer.OrdinalIgnoreCase)
        {
            ["template"] = guide.Template,
            ["includeSnapshot"] = guide.IncludeSnapshot,
            ["maxChars"] = Math.Clamp(guide.MaxChars, 800, 6000)
        };

        // A direct url argument is used only when the guide asks for it and a URL was found. In
        // that case query and targetDomain are left out entirely.
        if (guide.PreferDetectedUrl && !string.IsNullOrWhiteSpace(detectedUrl))
        {
            args["url"] = detectedUrl;
        }
        else
        {
            // Without a direct URL, the seed becomes a search query, with links stripped and the
            // guide's suffix appended; see BuildActionbookQuery.
            string query = BuildActionbookQuery(seed, guide.QuerySuffix);
            if (!string.IsNullOrWhiteSpace(query))
            {
                args["query"] = query;
            }

            // The detected host narrows the search to the site that was mentioned, even though the
            // link itself is not passed.
            if (!string.IsNullOrWhiteSpace(detectedDomain))
            {
                args["targetDomain"] = detectedDomain;
            }
        }

        // followText is added only when the guide sets non-blank text; a null value means the key
        // never appears in the JSON.
        if (!string.IsNullOrWhiteSpace(guide.FollowText))
        {
            args["followText"] = guide.FollowText;
        }

        // Indented JSON keeps the arguments readable when the block is embedded in an agent
        // prompt.
        string argsJson = JsonSerializer.Serialize(args, new JsonSerializerOptions { WriteIndented = true });
        // The leading empty string makes the block start with a newline, so it can be appended
        // directly after existing prompt text. A blank guide guidance falls back to the stock
        // sentence.
        return string.Join(
            Environment.NewLine,
            "",
            "Recommended first browser pass:",
            "Tool: Browser.Actionbook",
            "Args:",
            argsJson,
            string.IsNullOrWhiteSpace(guide.Guidance)
                ? "Use this compact browser pass before raw HTML fetching unless the actionbook path fails."
                : guide.Guidance.Trim(),
            $"Skill context: {skill.DisplayName}. Persist a concise deliverable after the actionbook run instead of only chat output.");
    }

    /// <summary>
    /// Chooses the text that drives the hint. A work item goal is used only when it is a short
    /// single line that is not a restated mission objective; otherwise the mission objective is
    /// used, and then the title.
    /// </summary>
    private static string SelectActionbookSeed(
        string missionObjective,
        string workItemTitle,
        string? workItemGoal)
    {
        string normalizedGoal = (workItemGoal ?? string.Empty).Trim();
        // A goal beginning "Mission objective:" (in any casing) is cleared, so the fallback uses
        // the real mission objective instead of that restated copy.
        if (normalizedGoal.StartsWith("Mission objective:", StringComparison.OrdinalIgnoreCase))
        {
            normalizedGoal = string.Empty;
        }

        // The goal must be non-blank, at most 220 characters and free of Environment.NewLine. A
        // 300-character goal, for example, falls through to the mission objective.
        if (!string.IsNullOrWhiteSpace(normalizedGoal) &&
            normalizedGoal.Length <= 220 &&
            !normalizedGoal.Contains(Environment.NewLine, StringComparison.Ordinal))
        {
            return normalizedGoal;
        }

        // A null or blank objective is skipped here, leaving the title as the last option.
        if (!string.IsNullOrWhiteSpace(missionObjective))
        {
            return missionObjective.Trim();
        }

        // A null title yields an empty string, so this method never returns null.
        return (workItemTitle ?? string.Empty).Trim();
    }

    /// <summary>
    /// Turns seed text into a search query of at most 180 characters. For example, a seed of one
    /// link plus "compare plans" with the market suffix becomes "compare plans competitor
    /// comparison pricing positioning".
    /// </summary>
    private static string BuildActionbookQuery(string seed, string querySuffix)
    {
        // Links are removed, since a direct URL is passed separately or was not wanted. Each http
        // or https token is replaced up to the next whitespace.
        string normalized = Regex.Replace(seed ?? string.Empty, @"https?://\S+", " ", RegexOptions.IgnoreCase);
        // Collapsing whitespace cleans up the gaps left where links were removed and turns
        // multi-line text into one line.
        normalized = Regex.Replace(normalized, @"\s+", " ").Trim();

        // A seed that was only links or blanks still gets a generic query, so the query argument
        // is never empty.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            normalized = "relevant reference";
        }

        // The suffix is appended only when the whole trimmed suffix is not already a
        // case-insensitive substring of the query. A blank suffix, as in the general-research
        // guides, adds nothing.
        if (!string.IsNullOrWhiteSpace(querySuffix) &&
            !normalized.Contains(querySuffix.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            normalized = $"{normalized} {querySuffix.Trim()}".Trim();
        }

        // Cuts at 180 characters and then trims trailing spaces, so a cut that lands right after a
        // space never leaves a dangling blank. The cut can split a word.
        return normalized.Length <= 180
            ? normalized
            : normalized[..180].TrimEnd();
    }

    /// <summary>
    /// Returns the first http or https link found in the text, or null for blank text or text
    /// without one.
    /// </summary>
    private static string? TryExtractFirstUrl(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // The match stops at whitespace, ']' or ')', so a link written inside markdown brackets or
        // parentheses comes out without the closing bracket. Other trailing punctuation, such as a
        // period, stays in the match.
        Match match = Regex.Match(text, @"https?://[^\s\]\)]+", RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            return null;
        }

        return match.Value.Trim();
    }

    private static string? TryExtractDomain(string? url)
    {
        // Only absolute URIs are accepted. A link that Uri cannot parse yields null, so no
        // targetDomain is emitted.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
        {
            return null;
        }

        // Returns just the host name, without scheme, port or path.
        return string.IsNullOrWhiteSpace(uri.Host) ? null : uri.Host.Trim();
    }

    /// <summary>
    /// Renders the Code.Actionbook recommendation for skills with a code template. The objective
    /// comes from the same seed logic as the browser hint, and file paths come from bullet lines in
    /// the work item goal.
    /// </summary>
    private static string BuildCodeWorkflowHintBlock(
        MissionSkillDefinition skill,
        string missionObjective,
        string workItemTitle,
        string? workItemGoal)
    {
        // Skills without a template mapping get no code hint. This empty result is the signal the
        // second pass in BuildExecutionHintBlock checks for.
        string templateName = ResolveCodeTemplate(skill.Id);
        if (string.IsNullOrWhiteSpace(templateName))
        {
            return string.Empty;
        }

        // Files are read only from the goal text, not from the objective or the title, and at most
        // four are taken.
        List<string> contextFiles = ExtractCodeContextFiles(workItemGoal, maxCount: 4);
        // maxFiles matches the four-file cap used when extracting paths, and perFileChars bounds
        // how much of each file the pass should return.
        Dictionary<string, object?> codeArgs = new(StringComparer.OrdinalIgnoreCase)
        {
            ["template"] = templateName,
            ["objective"] = SelectActionbookSeed(missionObjective, workItemTitle, workItemGoal),
            ["maxFiles"] = 4,
            ["perFileChars"] = 700
        };

        // The files key is emitted only when at least one bullet path was found. Otherwise the
        // tool is left to pick files from the objective alone.
        if (contextFiles.Count > 0)
        {
            codeArgs["files"] = contextFiles;
        }

        // Serialized as indented JSON, with the file list rendered as a JSON array.
        string argsJson = JsonSerializer.Serialize(codeArgs, new JsonSerializerOptions { WriteIndented = true });
        // Same layout as the browser hint: a leading newline, a header, the tool name, the JSON
        // arguments and two guidance lines.
        return string.Join(
            Environment.NewLine,
            "",
            "Recommended first code pass:",
            "Tool: Code.Actionbook",
            "Args:",
            argsJson,
            "After the compact code pass, either make the smallest justified change or run the narrowest validation needed for the task.",
            $"Skill context: {skill.DisplayName}. Keep the output concrete and tied to the requested fix, review, or implementation.");
    }

    /// <summary>
    /// Maps a skill id to a Code.Actionbook template. Only four catalog skills have one; the
    /// research and code-note skills map to an empty string and so never get a code hint.
    /// </summary>
    private static string ResolveCodeTemplate(string skillId)
    {
        // The id is lowered before matching, so "Repo-Bugfix" still maps to "bugfix".
        return skillId.ToLowerInvariant() switch
        {
            "repo-bugfix" => "bugfix",
            "code-review" => "review",
            "landing-page-growth" => "implementation",
            "ops-automation" => "ops",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Pulls file paths from bullet lines. For example, "- src/App.cs#Main (entry point)" gives
    /// "src/App.cs": the text after " (" is dropped, then the text after '#'.
    /// </summary>
    private static List<string> ExtractCodeContextFiles(string? text, int maxCount)
    {
        // Blank or null text yields a new empty list, which the caller treats as "no files".
        if (string.IsNullOrWhiteSpace(text))
        {
            return new List<string>();
        }

        List<string> results = new();
        // Splitting on both '\r' and '\n' handles either line ending, and empty pieces are
        // removed. TrimEntries strips indentation, so indented bullets also count.
        string[] lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (string rawLine in lines)
        {
            // Only lines starting with a dash and a space count; asterisk bullets and numbered
            // lines are ignored.
            if (!rawLine.StartsWith("- ", StringComparison.Ordinal))
            {
                continue;
            }

            // Takes the text after the two-character "- " prefix.
            string candidate = rawLine[2..].Trim();
            // Only a space followed by a parenthesis starts an annotation, so a parenthesis inside
            // a path with no space before it is kept.
            int parenIndex = candidate.IndexOf(" (", StringComparison.Ordinal);
            if (parenIndex >= 0)
            {
                candidate = candidate[..parenIndex].Trim();
            }

            // Cuts at the first '#', which drops any symbol anchor after the path.
            int symbolIndex = candidate.IndexOf('#');
            if (symbolIndex >= 0)
            {
                candidate = candidate[..symbolIndex].Trim();
            }

            // A bullet that was only an annotation or an anchor leaves nothing behind and is
            // skipped.
            if (string.IsNullOrWhiteSpace(candidate))
            {
                continue;
            }

            results.Add(candidate);
            // Math.Max makes the limit at least one, so a maxCount of zero or less still returns
            // one path. Duplicate paths are not merged.
            if (results.Count >= Math.Max(1, maxCount))
            {
                break;
            }
        }

        return results;
    }

    /// <summary>
    /// Builds the prompt fragment merged into the runtime profile: a fixed lead sentence with the
    /// display name, the skill description, a newline, and then the overlay text.
    /// </summary>
    private static string BuildRoleScopedSkillPrompt(
        MissionSkillDefinition skill,
        AgentRole role,
        string overlayPrompt)
    {
        string rolePrefix = $"Active skill: {skill.DisplayName}. Apply it as reusable guidance for this generic execution agent.";
        // With a blank overlay prompt, such as from the Empty overlay, the description is used
        // again, so the fragment never ends in an empty line.
        string resolvedOverlay = string.IsNullOrWhiteSpace(overlayPrompt)
            ? skill.Description
            : overlayPrompt.Trim();
        // Overlay prompts in the catalog begin with their own "Active skill:" sentence, so the
        // skill name appears once in the prefix and again after the line break.
        return $"{rolePrefix} Skill intent: {skill.Description}{Environment.NewLine}{resolvedOverlay}";
    }
}
