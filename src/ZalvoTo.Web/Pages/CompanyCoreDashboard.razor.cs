/*
 * Renders one routed Blazor page as a control panel for the service behind the injected
 * CompanyCoreBridgeClient, building its whole UI by hand with RenderTreeBuilder. Every button
 * handler runs through RunUiActionAsync, which sets IsBusy, clears Error and turns any exception
 * into an on-screen message. Most handlers call one client method and then
 * LoadSelectedCompanyAsync, which reloads the snapshot, approvals, artifacts, publishing, growth,
 * revenue and reflection data for SelectedCompanyId into fields that the Render* methods read on
 * the next render. Nothing is fetched on first paint. The first load happens when the user presses
 * Connect / Refresh, which runs RefreshAllAsync: a health check, then the company and run lists,
 * then the selected company's panels.
 */
using ZalvoTo.Shared.Services.CompanyCore;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;
using System.Text.Json;

namespace ZalvoTo.Web.Pages;

/// <summary>
/// The page is reachable only at this path. It has no route parameters, so the selected company
/// lives only in component state and is lost on navigation.
/// </summary>
[Route("/company-core")]
public class CompanyCoreDashboard : ComponentBase
{
    /// <summary>
    /// Every network call on the page goes through this client. The default! initializer only
    /// silences the nullable warning, since dependency injection assigns the property before any
    /// lifecycle method runs.
    /// </summary>
    [Inject] private CompanyCoreBridgeClient CompanyCore { get; set; } = default!;

    /// <summary>
    /// These four lists start empty so the render methods can read Count and enumerate them before
    /// any load. The load methods replace them with fresh ToList copies, and the reset paths call
    /// Clear on them.
    /// </summary>
    private List<CompanyCoreCompany> Companies { get; set; } = [];
    private List<CompanyCoreRunJob> Runs { get; set; } = [];
    private List<CompanyCoreApproval> Approvals { get; set; } = [];
    private List<CompanyCoreArtifact> Artifacts { get; set; } = [];
    /// <summary>
    /// Publishing and Reflections start as fresh instances rather than null, so RenderDetailSection
    /// enumerates Jobs and Reflections without a null check. The reset paths assign new empty
    /// instances instead of null for the same reason.
    /// </summary>
    private CompanyCorePublishingSummary Publishing { get; set; } = new();
    private CompanyCoreReflectionSummary Reflections { get; set; } = new();
    /// <summary>
    /// Holds the draft URL typed into each unpublished job's input, keyed by job id. An entry is
    /// written on every keystroke and removed only after MarkPublishedAsync succeeds for that job,
    /// so drafts survive reloads of the company data.
    /// </summary>
    private Dictionary<string, string> PublishUrls { get; } = new();
    /// <summary>
    /// Null until a health call returns a value. RefreshAllAsync treats null as "bridge not
    /// available" and wipes all loaded state.
    /// </summary>
    private CompanyCoreHealth? Health { get; set; }
    /// <summary>
    /// Snapshot, Growth and Revenue are null when no company is selected or nothing has loaded yet.
    /// The render code falls back to "-", "0" or empty sequences in that case.
    /// </summary>
    private CompanyCoreSnapshot? Snapshot { get; set; }
    /// <summary>
    /// Set only by LoadArtifactContentAsync and cleared only by the empty-selection branch of
    /// LoadSelectedCompanyAsync, so a loaded preview stays on screen across reloads of a selected
    /// company.
    /// </summary>
    private CompanyCoreArtifactContent? SelectedArtifactContent { get; set; }
    private CompanyCoreGrowthSummary? Growth { get; set; }
    private CompanyCoreRevenueSummary? Revenue { get; set; }
    /// <summary>
    /// An empty string means no company is selected. CanOperateCompany and LoadSelectedCompanyAsync
    /// both treat a whitespace-only value the same way.
    /// </summary>
    private string SelectedCompanyId { get; set; } = "";
    /// <summary>
    /// The following form fields are prefilled defaults bound to inputs with onchange. The handlers
    /// send whatever the fields hold at click time, after checking the required ones for blank
    /// text.
    /// </summary>
    private string NewCompanyName { get; set; } = "VelleLin Revenue Company";
    private string NewCompanyGoal { get; set; } = "Find overseas revenue opportunities, create approved distribution assets, track validation metrics, and generate the next experiment.";
    private string TaskInstruction { get; set; } = "Generate the next practical revenue validation task for this company.";
    private string SignalQuery { get; set; } = "AI coding workflow memory problem";
    private string SocialNiche { get; set; } = "AI coding solo founder";
    private string RevenueNiche { get; set; } = "AI tools for solo developers";
    private string GrowthMetricName { get; set; } = "cta_click_rate";
    /// <summary>
    /// Numeric metric values are formatted and parsed with the invariant culture in the inputs, so
    /// a value such as 0.08 always uses a dot separator whatever the browser locale.
    /// </summary>
    private double GrowthMetricValue { get; set; } = 0.08;
    private string RevenueMetricName { get; set; } = "commission_amount";
    private double RevenueMetricValue { get; set; } = 10;
    private string RevenueMetricUnit { get; set; } = "usd";
    /// <summary>
    /// Passed through to both CreateAndRunAsync and SubmitTaskAsync on the client. It is bound to
    /// the Sub-agents checkbox.
    /// </summary>
    private bool EnableSubAgents { get; set; } = true;
    /// <summary>
    /// True while RunUiActionAsync is awaiting an action. Every button passes it as part of its
    /// disabled flag, so a second click cannot start a parallel request while one is in flight.
    /// </summary>
    private bool IsBusy { get; set; }
    /// <summary>
    /// Used only to hide the first-run hint in RenderConnectionNotice once the user has pressed
    /// Connect, even if that attempt failed.
    /// </summary>
    private bool HasAttemptedConnection { get; set; }
    /// <summary>
    /// Written by RunUiActionAsync (cleared at start, set on exception), by RefreshAllAsync when
    /// health is null, and directly by MarkPublishedAsync when the URL is blank. Any non-blank
    /// value replaces the connection hint with a red banner.
    /// </summary>
    private string? Error { get; set; }
    /// <summary>
    /// Success text set at the end of each action. A non-blank value is one of the three conditions
    /// that makes BuildRenderTree show the action section.
    /// </summary>
    private string? LastActionMessage { get; set; }

    /// <summary>
    /// Gates every company-specific button and handler. For example, a SelectedCompanyId of "" or "
    /// " yields false, so Submit task, Growth plan and the other company buttons render disabled
    /// and their handlers return early.
    /// </summary>
    private bool CanOperateCompany => !string.IsNullOrWhiteSpace(SelectedCompanyId);
    /// <summary>
    /// When the loaded artifact reports HasContent, shows its Content truncated to 6000 characters.
    /// Otherwise it shows the artifact's Message, and an empty string when nothing is loaded. For
    /// example, a 10,000-character report shows its first 6000 characters followed by a newline and
    /// "...".
    /// </summary>
    private string ArtifactPreview => SelectedArtifactContent?.HasContent == true
        ? Truncate(SelectedArtifactContent.Content ?? string.Empty, 6000)
        : SelectedArtifactContent?.Message ?? string.Empty;

    /// <summary>
    /// Builds the page in a fixed order: title, header, connection notice, launch form, status
    /// cards, the optional action section, then the growth/revenue, graph/approval and detail
    /// sections. Each Render* method uses its own block of hard-coded sequence numbers; these must
    /// stay constant per call site so Blazor's diff matches frames between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // PageTitle sets the browser tab title. Its content is passed as a ChildContent render
        // fragment whose inner builder uses its own sequence numbering.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "CompanyCore")));
        builder.CloseComponent();

        // The outer column container that every section below is rendered into, closed at the end
        // of this method.
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "mx-auto flex w-full max-w-7xl flex-col gap-5 px-4 py-6 text-slate-900");
        RenderHeader(builder);
        RenderConnectionNotice(builder);
        RenderLaunchSection(builder);
        RenderStatusCards(builder);
        // The action card appears only when there is something to act on or report: a success
        // message, at least one pending approval, or at least one artifact. On a fresh page with
        // no connection, none of these hold, so the section is omitted.
        if (!string.IsNullOrWhiteSpace(LastActionMessage) || Approvals.Count > 0 || Artifacts.Count > 0)
        {
            RenderActionSection(builder);
        }
        RenderGrowthAndRevenueSection(builder);
        RenderGraphAndApprovalSection(builder);
        RenderDetailSection(builder);
        builder.CloseElement();
    }

    /// <summary>
    /// Draws the title banner and the two top-level buttons. The buttons' handlers do the real
    /// work; this method only emits static markup and wiring.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(6, "header");
        builder.AddAttribute(7, "class", "overflow-hidden rounded-3xl border border-slate-200 bg-white shadow-xl shadow-slate-900/5");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "bg-[radial-gradient(circle_at_top_left,_rgba(15,118,110,0.18),_transparent_35%),linear-gradient(135deg,_#f8fafc,_#ecfeff)] px-6 py-6");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "flex flex-col gap-4 lg:flex-row lg:items-end lg:justify-between");
        // AddMarkupContent inserts this literal as raw HTML without encoding, which is acceptable
        // here only because the string contains no runtime data.
        builder.AddMarkupContent(12,
            "<div><div class=\"text-xs font-semibold uppercase tracking-[0.25em] text-teal-700\">VelleLin Bridge</div>" +
            "<h1 class=\"mt-2 text-3xl font-black tracking-tight text-slate-950\">CompanyCore Control Deck</h1>" +
            "<p class=\"mt-2 max-w-3xl text-sm leading-6 text-slate-600\">VelleLin local bridge (`vellelin`) proxies all commands. CompanyCore remains the runtime; this page is the lightweight web cockpit.</p></div>");
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "flex flex-wrap items-center gap-2");
        // AddButton consumes five sequence numbers starting at the one passed (15 through 19), so
        // the next call starts at 21 to keep the blocks from overlapping.
        AddButton(builder, 15, "rounded-xl border border-slate-300 bg-white px-4 py-2 text-sm font-semibold text-slate-700 transition hover:bg-slate-50 disabled:opacity-50", RefreshAllAsync, IsBusy, "Connect / Refresh");
        // Create + Run is disabled only by IsBusy, not by CanOperateCompany, because it creates a
        // new company rather than acting on the selected one.
        AddButton(builder, 21, "rounded-xl bg-slate-950 px-4 py-2 text-sm font-semibold text-white transition hover:bg-slate-800 disabled:opacity-50", CreateAndRunAsync, IsBusy, "Create + Run");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Shows at most one notice. A non-blank Error always wins. The setup hint appears only before
    /// the first Connect press and while no health result exists; after a failed first attempt the
    /// hint stays hidden even though Health is still null.
    /// </summary>
    private void RenderConnectionNotice(RenderTreeBuilder builder)
    {
        if (!string.IsNullOrWhiteSpace(Error))
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "rounded-2xl border border-red-200 bg-red-50 px-4 py-3 text-sm text-red-700");
            // AddContent encodes the text, so an exception message is shown as plain text and
            // never interpreted as markup.
            builder.AddContent(28, Error);
            builder.CloseElement();
        }
        else if (!HasAttemptedConnection && Health is null)
        {
            // Static hint markup; it contains no runtime data, which is what allows it to go
            // through AddMarkupContent unencoded.
            builder.AddMarkupContent(29,
                "<div class=\"rounded-2xl border border-cyan-200 bg-cyan-50 px-4 py-3 text-sm leading-6 text-cyan-800\">" +
                "Run <strong>npx @vellelin/cli</strong>, then click <strong>Connect / Refresh</strong>. Chrome may ask for permission to access " +
                "the local/loopback network; allow it so VelleLin can talk to CompanyCore on your machine.</div>");
        }
    }

    /// <summary>
    /// Renders the launch form on the left and the connection summary with the company picker on
    /// the right, in a two-column grid on large screens.
    /// </summary>
    private void RenderLaunchSection(RenderTreeBuilder builder)
    {
        builder.OpenElement(30, "section");
        builder.AddAttribute(31, "class", "grid gap-4 lg:grid-cols-[1.2fr_0.8fr]");

        builder.OpenElement(32, "article");
        builder.AddAttribute(33, "class", "rounded-3xl border border-slate-200 bg-white p-5 shadow-sm");
        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "flex items-center justify-between gap-3");
        builder.AddMarkupContent(36,
            "<div><h2 class=\"text-lg font-bold text-slate-950\">Launch Request</h2>" +
            "<p class=\"mt-1 text-sm text-slate-500\">Start another company without leaving VelleLin.</p></div>");
        builder.OpenElement(37, "label");
        builder.AddAttribute(38, "class", "inline-flex items-center gap-2 rounded-full bg-slate-100 px-3 py-1 text-xs font-semibold text-slate-600");
        builder.OpenElement(39, "input");
        builder.AddAttribute(40, "type", "checkbox");
        builder.AddAttribute(41, "class", "rounded border-slate-300");
        // The checkbox is bound the way @bind does it. FormatValue writes the current bool,
        // CreateBinder parses the checked state back into EnableSubAgents, and
        // SetUpdatesAttributeName tells the renderer that the element itself changes "checked", so
        // the DOM and the field stay in sync.
        builder.AddAttribute(42, "checked", BindConverter.FormatValue(EnableSubAgents));
        builder.AddAttribute(43, "onchange", EventCallback.Factory.CreateBinder(this, value => EnableSubAgents = value, EnableSubAgents));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(44, "Sub-agents");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "mt-4 grid gap-3");
        builder.OpenElement(48, "input");
        builder.AddAttribute(49, "class", "rounded-2xl border border-slate-200 bg-slate-50 px-4 py-3 text-sm outline-none transition focus:border-teal-400 focus:bg-white");
        builder.AddAttribute(50, "placeholder", "Company name");
        builder.AddAttribute(51, "value", BindConverter.FormatValue(NewCompanyName));
        // Text inputs bind on onchange, so the field updates when the input commits (typically on
        // blur), not on each keystroke.
        builder.AddAttribute(52, "onchange", EventCallback.Factory.CreateBinder(this, value => NewCompanyName = value, NewCompanyName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.OpenElement(54, "textarea");
        builder.AddAttribute(55, "class", "min-h-28 rounded-2xl border border-slate-200 bg-slate-50 px-4 py-3 text-sm outline-none transition focus:border-teal-400 focus:bg-white");
        builder.AddAttribute(56, "placeholder", "Goal");
        builder.AddAttribute(57, "value", BindConverter.FormatValue(NewCompanyGoal));
        builder.AddAttribute(58, "onchange", EventCallback.Factory.CreateBinder(this, value => NewCompanyGoal = value, NewCompanyGoal));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "flex flex-wrap gap-2");
        // Creating a company uses NewCompanyName and NewCompanyGoal as they stand; blank values
        // are not checked here or in CreateAndRunAsync.
        AddButton(builder, 62, "rounded-xl bg-teal-700 px-4 py-2 text-sm font-semibold text-white transition hover:bg-teal-800 disabled:opacity-50", CreateAndRunAsync, IsBusy, "Create and queue run");
        // Submitting a task needs a selected company. SubmitTaskAsync also returns early when
        // TaskInstruction is blank, although the button does not reflect that.
        AddButton(builder, 68, "rounded-xl border border-slate-300 bg-white px-4 py-2 text-sm font-semibold text-slate-700 transition hover:bg-slate-50 disabled:opacity-50", SubmitTaskAsync, !CanOperateCompany || IsBusy, "Submit task");
        builder.CloseElement();
        builder.OpenElement(74, "textarea");
        builder.AddAttribute(75, "class", "min-h-20 rounded-2xl border border-slate-200 bg-slate-50 px-4 py-3 text-sm outline-none transition focus:border-teal-400 focus:bg-white");
        builder.AddAttribute(76, "placeholder", "Optional task for selected company");
        builder.AddAttribute(77, "value", BindConverter.FormatValue(TaskInstruction));
        builder.AddAttribute(78, "onchange", EventCallback.Factory.CreateBinder(this, value => TaskInstruction = value, TaskInstruction));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(80, "article");
        builder.AddAttribute(81, "class", "rounded-3xl border border-slate-200 bg-white p-5 shadow-sm");
        builder.AddMarkupContent(82, "<h2 class=\"text-lg font-bold text-slate-950\">Connection</h2>");
        builder.OpenElement(83, "div");
        builder.AddAttribute(84, "class", "mt-4 grid gap-3 text-sm");
        builder.OpenElement(85, "div");
        builder.AddAttribute(86, "class", "flex items-center justify-between rounded-2xl bg-slate-50 px-4 py-3");
        builder.AddMarkupContent(87, "<span class=\"text-slate-500\">Bridge / Core</span>");
        builder.OpenElement(88, "span");
        // Only the exact status string "ok" gets the teal colour. Any other value, including a
        // missing Health, renders amber, and the label falls back to "unknown".
        builder.AddAttribute(89, "class", "font-bold " + (Health?.Status == "ok" ? "text-teal-700" : "text-amber-700"));
        builder.AddContent(90, Health?.Status ?? "unknown");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(92, "div");
        builder.AddAttribute(93, "class", "flex items-center justify-between rounded-2xl bg-slate-50 px-4 py-3");
        builder.AddMarkupContent(94, "<span class=\"text-slate-500\">Companies</span>");
        builder.OpenElement(95, "span");
        builder.AddAttribute(96, "class", "font-bold text-slate-900");
        // Both counts reflect the lists last loaded by RefreshAllAsync; they do not change when a
        // different company is selected.
        builder.AddContent(97, Companies.Count);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(99, "div");
        builder.AddAttribute(100, "class", "flex items-center justify-between rounded-2xl bg-slate-50 px-4 py-3");
        builder.AddMarkupContent(101, "<span class=\"text-slate-500\">Recent runs</span>");
        builder.OpenElement(102, "span");
        builder.AddAttribute(103, "class", "font-bold text-slate-900");
        builder.AddContent(104, Runs.Count);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(106, "<label class=\"mt-4 block text-xs font-semibold uppercase tracking-[0.18em] text-slate-400\">Selected company</label>");
        builder.OpenElement(107, "select");
        builder.AddAttribute(108, "class", "mt-2 w-full rounded-2xl border border-slate-200 bg-white px-4 py-3 text-sm outline-none focus:border-teal-400");
        // Binding the select's value to SelectedCompanyId makes an empty id match the placeholder
        // option below. A selected id that is no longer in Companies matches no option.
        builder.AddAttribute(109, "value", SelectedCompanyId);
        // Changing the selection reloads every company panel through RunUiActionAsync, so a bridge
        // failure here is caught into Error. The select itself is not disabled by IsBusy.
        builder.AddAttribute(110, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnCompanyChangedAsync));
        // The placeholder has an empty value. Choosing it sets SelectedCompanyId to "", and
        // LoadSelectedCompanyAsync then clears every company panel instead of calling the client.
        builder.OpenElement(111, "option");
        builder.AddAttribute(112, "value");
        builder.AddContent(113, "Select a company");
        builder.CloseElement();
        // Each option shows "Name (Status)", for example a company named Alpha with status running
        // appears as "Alpha (running)", and its value is the company id.
        foreach (var company in Companies)
        {
            builder.OpenElement(114, "option");
            builder.AddAttribute(115, "value", company.Id);
            builder.AddContent(116, company.Name);
            builder.AddContent(117, " (");
            builder.AddContent(118, company.Status);
            builder.AddContent(119, ")");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The four summary cards read from the snapshot when one is loaded, with fallbacks for the
    /// case where no company is selected.
    /// </summary>
    private void RenderStatusCards(RenderTreeBuilder builder)
    {
        builder.OpenElement(121, "section");
        builder.AddAttribute(122, "class", "grid gap-4 md:grid-cols-2 xl:grid-cols-4");
        AddStatusCard(builder, 123, "Status", Snapshot?.Status ?? "-");
        // When Snapshot is null the whole conditional chain is null and the card shows "0".
        AddStatusCard(builder, 130, "Missions", Snapshot?.ActiveMissionCount.ToString() ?? "0");
        // Prefers Population.TotalAgents. If the snapshot has no Population it falls back to
        // RunningAgentCount, and with no snapshot it shows "0". For example, a snapshot with
        // Population null and RunningAgentCount 3 shows "3".
        AddStatusCard(builder, 137, "Agents",
            Snapshot?.Population?.TotalAgents.ToString() ?? Snapshot?.RunningAgentCount.ToString() ?? "0");
        // Uses the snapshot's waiting count when a snapshot exists, and otherwise the length of
        // the loaded approval list.
        AddStatusCard(builder, 144, "Approvals", Snapshot?.WaitingApprovalCount.ToString() ?? Approvals.Count.ToString());
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the "action required" card for the first pending approval and a short list of the
    /// newest artifacts side by side.
    /// </summary>
    private void RenderActionSection(RenderTreeBuilder builder)
    {
        builder.OpenElement(150, "section");
        builder.AddAttribute(151, "class", "grid gap-4 xl:grid-cols-[0.95fr_1.05fr]");

        builder.OpenElement(152, "article");
        builder.AddAttribute(153, "class", "rounded-3xl border border-amber-200 bg-amber-50 p-5 shadow-sm");
        builder.OpenElement(154, "div");
        builder.AddAttribute(155, "class", "flex flex-col gap-3 lg:flex-row lg:items-start lg:justify-between");
        builder.OpenElement(156, "div");
        builder.AddMarkupContent(157, "<div class=\"text-xs font-black uppercase tracking-[0.18em] text-amber-700\">Action required</div>");
        builder.OpenElement(158, "h2");
        builder.AddAttribute(159, "class", "mt-1 text-lg font-black text-slate-950");
        builder.AddContent(160, Approvals.Count > 0 ? $"{Approvals.Count} approval waiting" : "No pending approvals");
        builder.CloseElement();
        builder.OpenElement(162, "p");
        builder.AddAttribute(163, "class", "mt-1 text-sm leading-6 text-slate-600");
        // With pending approvals a fixed explanation is shown. Otherwise the last success message,
        // or a default line when there is none.
        builder.AddContent(164, Approvals.Count > 0
            ? "CompanyCore finished the local work and is waiting before changing external reality."
            : LastActionMessage ?? "CompanyCore is up to date.");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Only the first approval, in the order the client returned them, gets inline buttons
        // here; the full queue is rendered in RenderGraphAndApprovalSection.
        var approval = Approvals.FirstOrDefault();
        if (approval is not null)
        {
            builder.OpenElement(165, "div");
            builder.AddAttribute(166, "class", "mt-4 rounded-2xl border border-amber-200 bg-white px-4 py-3");
            builder.OpenElement(167, "div");
            builder.AddAttribute(168, "class", "flex flex-wrap items-center gap-2");
            builder.OpenElement(169, "span");
            builder.AddAttribute(170, "class", "rounded-full bg-amber-100 px-2.5 py-1 text-xs font-black uppercase tracking-[0.12em] text-amber-800");
            builder.AddContent(171, approval.RiskLevel);
            builder.CloseElement();
            builder.OpenElement(173, "span");
            builder.AddAttribute(174, "class", "text-xs font-semibold text-slate-500");
            builder.AddContent(175, approval.ToolName);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(177, "div");
            builder.AddAttribute(178, "class", "mt-2 text-sm font-bold text-slate-950");
            builder.AddContent(179, approval.Action);
            builder.CloseElement();
            builder.OpenElement(181, "div");
            builder.AddAttribute(182, "class", "mt-1 text-xs leading-5 text-slate-600");
            builder.AddContent(183, approval.Summary);
            builder.CloseElement();
            builder.OpenElement(185, "div");
            builder.AddAttribute(186, "class", "mt-3 flex flex-wrap gap-2");
            // The lambda captures this approval's id, so the button acts on that approval even
            // though the list is replaced on the next reload.
            AddButton(builder, 187, "rounded-lg bg-slate-950 px-3 py-1.5 text-xs font-bold text-white disabled:opacity-50", () => ApproveAsync(approval.Id), IsBusy, "Approve & run");
            AddButton(builder, 193, "rounded-lg border border-slate-300 bg-white px-3 py-1.5 text-xs font-bold text-slate-700 disabled:opacity-50", () => RejectAsync(approval.Id), IsBusy, "Reject");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(199, "article");
        builder.AddAttribute(200, "class", "rounded-3xl border border-cyan-200 bg-cyan-50 p-5 shadow-sm");
        builder.OpenElement(201, "div");
        builder.AddAttribute(202, "class", "flex flex-col gap-3 lg:flex-row lg:items-start lg:justify-between");
        builder.OpenElement(203, "div");
        builder.AddMarkupContent(204, "<div class=\"text-xs font-black uppercase tracking-[0.18em] text-cyan-700\">Latest artifacts</div>");
        builder.OpenElement(205, "h2");
        builder.AddAttribute(206, "class", "mt-1 text-lg font-black text-slate-950");
        builder.AddContent(207, Artifacts.Count > 0 ? $"{Artifacts.Count} output files created" : "No artifacts yet");
        builder.CloseElement();
        builder.AddMarkupContent(209, "<p class=\"mt-1 text-sm leading-6 text-slate-600\">Reports, landing page drafts, screenshots, and inspection output show up here first.</p>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(211, "div");
        builder.AddAttribute(212, "class", "mt-4 grid gap-2");
        // Artifacts are sorted newest first in LoadSelectedCompanyAsync, so these are the three
        // most recent, each with a View button that loads its content into the preview panel.
        foreach (var artifact in Artifacts.Take(3))
        {
            builder.OpenElement(213, "div");
            builder.AddAttribute(214, "class", "rounded-2xl border border-cyan-100 bg-white px-4 py-3");
            builder.OpenElement(215, "div");
            builder.AddAttribute(216, "class", "flex items-start justify-between gap-3");
            builder.OpenElement(217, "div");
            builder.AddAttribute(218, "class", "min-w-0");
            builder.OpenElement(219, "div");
            builder.AddAttribute(220, "class", "text-xs font-black uppercase tracking-[0.12em] text-cyan-700");
            builder.AddContent(221, artifact.Type);
            builder.CloseElement();
            builder.OpenElement(223, "div");
            builder.AddAttribute(224, "class", "mt-1 truncate text-sm font-bold text-slate-950");
            builder.AddContent(225, artifact.Summary);
            builder.CloseElement();
            builder.CloseElement();
            // Each View button's lambda captures its own artifact id; the result appears in the
            // preview panel of the detail section, not in this card.
            AddButton(builder, 227, "shrink-0 rounded-lg border border-slate-300 bg-white px-2.5 py-1 text-xs font-bold text-slate-700 disabled:opacity-50", () => LoadArtifactContentAsync(artifact.Id), IsBusy, "View");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the growth card (signal searches, a quick metric, counts and recent signals) and the
    /// revenue card (niche plan, a quick metric, counts and recent decisions) in two columns.
    /// </summary>
    private void RenderGrowthAndRevenueSection(RenderTreeBuilder builder)
    {
        builder.OpenElement(232, "section");
        builder.AddAttribute(233, "class", "grid gap-4 xl:grid-cols-2");

        builder.OpenElement(234, "article");
        builder.AddAttribute(235, "class", "rounded-3xl border border-slate-200 bg-white p-5 shadow-sm");
        builder.OpenElement(236, "div");
        builder.AddAttribute(237, "class", "flex flex-col gap-3 lg:flex-row lg:items-start lg:justify-between");
        builder.AddMarkupContent(238,
            "<div><h2 class=\"text-lg font-bold text-slate-950\">Growth Signal Lab</h2>" +
            "<p class=\"mt-1 text-sm text-slate-500\">Collect read-only market evidence, run growth decisions, and let CompanyCore generate the next experiment.</p></div>");
        builder.OpenElement(239, "div");
        builder.AddAttribute(240, "class", "flex flex-wrap gap-2");
        // Both growth buttons need a selected company and no action in flight; their handlers
        // repeat the CanOperateCompany check.
        AddButton(builder, 241, "rounded-xl border border-slate-300 bg-white px-3 py-2 text-xs font-bold text-slate-700 transition hover:bg-slate-50 disabled:opacity-50", EnsureGrowthPlanAsync, !CanOperateCompany || IsBusy, "Growth plan");
        AddButton(builder, 247, "rounded-xl bg-slate-950 px-3 py-2 text-xs font-bold text-white transition hover:bg-slate-800 disabled:opacity-50", RunGrowthDecisionAsync, !CanOperateCompany || IsBusy, "Decide");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(253, "div");
        builder.AddAttribute(254, "class", "mt-4 grid gap-3 lg:grid-cols-2");
        builder.OpenElement(255, "div");
        builder.AddAttribute(256, "class", "rounded-2xl bg-slate-50 p-3");
        builder.AddMarkupContent(257, "<label class=\"text-xs font-black uppercase tracking-[0.16em] text-slate-400\">Market signal query</label>");
        builder.OpenElement(258, "div");
        builder.AddAttribute(259, "class", "mt-2 flex gap-2");
        builder.OpenElement(260, "input");
        builder.AddAttribute(261, "class", "min-w-0 flex-1 rounded-xl border border-slate-200 bg-white px-3 py-2 text-xs outline-none focus:border-teal-400");
        builder.AddAttribute(262, "value", BindConverter.FormatValue(SignalQuery));
        builder.AddAttribute(263, "onchange", EventCallback.Factory.CreateBinder(this, value => SignalQuery = value, SignalQuery));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        // The search is skipped in its handler when SignalQuery is blank, even though the button
        // stays enabled.
        AddButton(builder, 265, "rounded-xl bg-teal-700 px-3 py-2 text-xs font-bold text-white disabled:opacity-50", SearchMarketSignalsAsync, !CanOperateCompany || IsBusy, "Search");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(271, "div");
        builder.AddAttribute(272, "class", "rounded-2xl bg-slate-50 p-3");
        builder.AddMarkupContent(273, "<label class=\"text-xs font-black uppercase tracking-[0.16em] text-slate-400\">Social signal niche</label>");
        builder.OpenElement(274, "div");
        builder.AddAttribute(275, "class", "mt-2 flex gap-2");
        builder.OpenElement(276, "input");
        builder.AddAttribute(277, "class", "min-w-0 flex-1 rounded-xl border border-slate-200 bg-white px-3 py-2 text-xs outline-none focus:border-teal-400");
        builder.AddAttribute(278, "value", BindConverter.FormatValue(SocialNiche));
        builder.AddAttribute(279, "onchange", EventCallback.Factory.CreateBinder(this, value => SocialNiche = value, SocialNiche));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        AddButton(builder, 281, "rounded-xl bg-teal-700 px-3 py-2 text-xs font-bold text-white disabled:opacity-50", SearchSocialSignalsAsync, !CanOperateCompany || IsBusy, "Search");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(287, "div");
        builder.AddAttribute(288, "class", "mt-3 rounded-2xl bg-slate-50 p-3");
        builder.AddMarkupContent(289, "<label class=\"text-xs font-black uppercase tracking-[0.16em] text-slate-400\">Quick growth metric</label>");
        builder.OpenElement(290, "div");
        builder.AddAttribute(291, "class", "mt-2 grid gap-2 sm:grid-cols-[1fr_0.6fr_auto]");
        builder.OpenElement(292, "input");
        builder.AddAttribute(293, "class", "rounded-xl border border-slate-200 bg-white px-3 py-2 text-xs outline-none focus:border-teal-400");
        builder.AddAttribute(294, "value", BindConverter.FormatValue(GrowthMetricName));
        builder.AddAttribute(295, "onchange", EventCallback.Factory.CreateBinder(this, value => GrowthMetricName = value, GrowthMetricName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.OpenElement(297, "input");
        builder.AddAttribute(298, "type", "number");
        builder.AddAttribute(299, "step", "0.001");
        builder.AddAttribute(300, "class", "rounded-xl border border-slate-200 bg-white px-3 py-2 text-xs outline-none focus:border-teal-400");
        // Formatting and parsing with the invariant culture keeps the number input's dot-decimal
        // text consistent with the double field, for example 0.08 round-trips as "0.08".
        builder.AddAttribute(301, "value", BindConverter.FormatValue(GrowthMetricValue, CultureInfo.InvariantCulture));
        builder.AddAttribute(302, "onchange", EventCallback.Factory.CreateBinder(this, value => GrowthMetricValue = value, GrowthMetricValue, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        // The metric is attached to the first growth experiment with a string id, or to "global"
        // when none exists; see AddGrowthMetricAsync.
        AddButton(builder, 304, "rounded-xl bg-slate-950 px-3 py-2 text-xs font-bold text-white disabled:opacity-50", AddGrowthMetricAsync, !CanOperateCompany || IsBusy, "Add metric");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(310, "div");
        builder.AddAttribute(311, "class", "mt-4 grid gap-3 md:grid-cols-3");
        // Each tile shows the list's count, or 0 when no growth summary is loaded.
        AddMetricTile(builder, 312, "Experiments", Growth?.Experiments.Count ?? 0);
        AddMetricTile(builder, 319, "Signals", Growth?.Signals.Count ?? 0);
        AddMetricTile(builder, 326, "Decisions", Growth?.Decisions.Count ?? 0);
        builder.CloseElement();

        builder.OpenElement(333, "div");
        builder.AddAttribute(334, "class", "mt-4 max-h-72 space-y-3 overflow-auto pr-1");
        // Shows at most the first eight signals in the order the summary returned them, and
        // nothing when Growth is null.
        foreach (var signal in Growth?.Signals.Take(8) ?? Enumerable.Empty<CompanyCoreChannelSignal>())
        {
            builder.OpenElement(335, "div");
            builder.AddAttribute(336, "class", "rounded-2xl border border-slate-100 bg-slate-50 px-4 py-3");
            builder.OpenElement(337, "div");
            builder.AddAttribute(338, "class", "flex items-center justify-between gap-3");
            builder.OpenElement(339, "span");
            builder.AddAttribute(340, "class", "text-xs font-black uppercase tracking-[0.16em] text-teal-700");
            builder.AddContent(341, signal.Community);
            builder.CloseElement();
            builder.OpenElement(343, "span");
            builder.AddAttribute(344, "class", "text-xs font-semibold text-slate-500");
            // Relevance is shown with two decimals using the current culture's separator, so
            // 0.8567 displays as "0.86".
            builder.AddContent(345, signal.Relevance.ToString("0.00"));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(347, "a");
            builder.AddAttribute(348, "class", "mt-1 block line-clamp-2 text-sm font-semibold text-slate-900 hover:text-teal-700");
            // The signal's URL becomes the link target and opens in a new tab.
            builder.AddAttribute(349, "href", signal.Url);
            builder.AddAttribute(350, "target", "_blank");
            builder.AddContent(351, signal.Text);
            builder.CloseElement();
            builder.OpenElement(353, "div");
            builder.AddAttribute(354, "class", "mt-1 text-xs text-slate-500");
            builder.AddContent(355, signal.DetectedPain);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(357, "article");
        builder.AddAttribute(358, "class", "rounded-3xl border border-slate-200 bg-white p-5 shadow-sm");
        builder.OpenElement(359, "div");
        builder.AddAttribute(360, "class", "flex flex-col gap-3 lg:flex-row lg:items-start lg:justify-between");
        builder.AddMarkupContent(361,
            "<div><h2 class=\"text-lg font-bold text-slate-950\">Revenue Operating Loop</h2>" +
            "<p class=\"mt-1 text-sm text-slate-500\">Seed affiliate/social experiments, import metrics later, and run scale/pivot/kill decisions.</p></div>");
        // This button and the Run button in the detail section call the same handler.
        AddButton(builder, 362, "rounded-xl bg-slate-950 px-3 py-2 text-xs font-bold text-white transition hover:bg-slate-800 disabled:opacity-50", RunRevenueDecisionAsync, !CanOperateCompany || IsBusy, "Revenue decide");
        builder.CloseElement();

        builder.OpenElement(368, "div");
        builder.AddAttribute(369, "class", "mt-4 rounded-2xl bg-slate-50 p-3");
        builder.AddMarkupContent(370, "<label class=\"text-xs font-black uppercase tracking-[0.16em] text-slate-400\">Revenue niche</label>");
        builder.OpenElement(371, "div");
        builder.AddAttribute(372, "class", "mt-2 flex gap-2");
        builder.OpenElement(373, "input");
        builder.AddAttribute(374, "class", "min-w-0 flex-1 rounded-xl border border-slate-200 bg-white px-3 py-2 text-xs outline-none focus:border-teal-400");
        builder.AddAttribute(375, "value", BindConverter.FormatValue(RevenueNiche));
        builder.AddAttribute(376, "onchange", EventCallback.Factory.CreateBinder(this, value => RevenueNiche = value, RevenueNiche));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        // The plan request sends RevenueNiche as entered; EnsureRevenuePlanAsync does not check it
        // for blank text.
        AddButton(builder, 378, "rounded-xl bg-teal-700 px-3 py-2 text-xs font-bold text-white disabled:opacity-50", EnsureRevenuePlanAsync, !CanOperateCompany || IsBusy, "Plan");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(384, "div");
        builder.AddAttribute(385, "class", "mt-3 rounded-2xl bg-slate-50 p-3");
        builder.AddMarkupContent(386, "<label class=\"text-xs font-black uppercase tracking-[0.16em] text-slate-400\">Quick revenue metric</label>");
        builder.OpenElement(387, "div");
        builder.AddAttribute(388, "class", "mt-2 grid gap-2 sm:grid-cols-[1fr_0.6fr_0.45fr_auto]");
        builder.OpenElement(389, "input");
        builder.AddAttribute(390, "class", "rounded-xl border border-slate-200 bg-white px-3 py-2 text-xs outline-none focus:border-teal-400");
        builder.AddAttribute(391, "value", BindConverter.FormatValue(RevenueMetricName));
        builder.AddAttribute(392, "onchange", EventCallback.Factory.CreateBinder(this, value => RevenueMetricName = value, RevenueMetricName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.OpenElement(394, "input");
        builder.AddAttribute(395, "type", "number");
        builder.AddAttribute(396, "step", "0.001");
        builder.AddAttribute(397, "class", "rounded-xl border border-slate-200 bg-white px-3 py-2 text-xs outline-none focus:border-teal-400");
        // Same invariant-culture binding as the growth metric value, so a value such as 10 or 12.5
        // round-trips with a dot.
        builder.AddAttribute(398, "value", BindConverter.FormatValue(RevenueMetricValue, CultureInfo.InvariantCulture));
        builder.AddAttribute(399, "onchange", EventCallback.Factory.CreateBinder(this, value => RevenueMetricValue = value, RevenueMetricValue, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        // The unit is free text. A blank unit is replaced with "count" when the metric is saved.
        builder.OpenElement(401, "input");
        builder.AddAttribute(402, "class", "rounded-xl border border-slate-200 bg-white px-3 py-2 text-xs outline-none focus:border-teal-400");
        builder.AddAttribute(403, "value", BindConverter.FormatValue(RevenueMetricUnit));
        builder.AddAttribute(404, "onchange", EventCallback.Factory.CreateBinder(this, value => RevenueMetricUnit = value, RevenueMetricUnit));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        AddButton(builder, 406, "rounded-xl bg-slate-950 px-3 py-2 text-xs font-bold text-white disabled:opacity-50", AddRevenueMetricAsync, !CanOperateCompany || IsBusy, "Add metric");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(412, "div");
        builder.AddAttribute(413, "class", "mt-4 grid gap-3 md:grid-cols-3");
        AddMetricTile(builder, 414, "Experiments", Revenue?.Experiments.Count ?? 0);
        AddMetricTile(builder, 421, "Content", Revenue?.ContentAssets.Count ?? 0);
        AddMetricTile(builder, 428, "Decisions", Revenue?.Decisions.Count ?? 0);
        builder.CloseElement();

        builder.OpenElement(435, "div");
        builder.AddAttribute(436, "class", "mt-4 max-h-72 space-y-3 overflow-auto pr-1");
        // Shows at most the first eight revenue decisions. The detail section lists all of them
        // with less information.
        foreach (var decision in Revenue?.Decisions.Take(8) ?? Enumerable.Empty<CompanyCoreRevenueDecision>())
        {
            builder.OpenElement(437, "div");
            builder.AddAttribute(438, "class", "rounded-2xl border border-slate-100 bg-slate-50 px-4 py-3");
            builder.OpenElement(439, "div");
            builder.AddAttribute(440, "class", "flex items-center justify-between gap-3");
            builder.OpenElement(441, "span");
            builder.AddAttribute(442, "class", "text-xs font-black uppercase tracking-[0.16em] text-teal-700");
            builder.AddContent(443, decision.Decision);
            builder.CloseElement();
            builder.OpenElement(445, "span");
            builder.AddAttribute(446, "class", "text-xs font-semibold text-slate-500");
            // Score is shown with three decimals, so 0.4 displays as "0.400".
            builder.AddContent(447, decision.Score.ToString("0.000"));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(449, "div");
            builder.AddAttribute(450, "class", "mt-1 text-xs leading-5 text-slate-600");
            builder.AddContent(451, decision.Reason);
            builder.CloseElement();
            // Only the first next-experiment idea is shown, and only when the list is non-empty,
            // which avoids indexing into an empty list.
            if (decision.NextExperimentIdeas.Count > 0)
            {
                builder.OpenElement(452, "div");
                builder.AddAttribute(453, "class", "mt-2 text-xs font-semibold text-slate-700");
                builder.AddContent(454, "Next: ");
                builder.AddContent(455, decision.NextExperimentIdeas[0]);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the snapshot's node list on the left and the full approval queue on the right.
    /// </summary>
    private void RenderGraphAndApprovalSection(RenderTreeBuilder builder)
    {
        builder.OpenElement(457, "section");
        builder.AddAttribute(458, "class", "grid gap-4 xl:grid-cols-[1fr_1fr]");

        builder.OpenElement(459, "article");
        builder.AddAttribute(460, "class", "rounded-3xl border border-slate-200 bg-white p-5 shadow-sm");
        builder.OpenElement(461, "div");
        builder.AddAttribute(462, "class", "flex items-center justify-between gap-3");
        builder.AddMarkupContent(463,
            "<div><h2 class=\"text-lg font-bold text-slate-950\">Snapshot Graph</h2>" +
            "<p class=\"mt-1 text-sm text-slate-500\">CompanyNode-ready nodes and edges from CompanyCore.</p></div>");
        builder.OpenElement(464, "span");
        builder.AddAttribute(465, "class", "rounded-full bg-slate-100 px-3 py-1 text-xs font-bold text-slate-600");
        // The badge counts all nodes and edges in the snapshot, even though the list below renders
        // at most sixty nodes.
        builder.AddContent(466, Snapshot?.Nodes.Count ?? 0);
        builder.AddContent(467, " nodes / ");
        builder.AddContent(468, Snapshot?.Edges.Count ?? 0);
        builder.AddContent(469, " edges");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(471, "div");
        builder.AddAttribute(472, "class", "mt-4 max-h-96 space-y-2 overflow-auto pr-1");
        // The list is capped at sixty nodes to bound render cost; edges are counted but not
        // listed.
        foreach (var node in Snapshot?.Nodes.Take(60) ?? Enumerable.Empty<CompanyCoreNodeDto>())
        {
            builder.OpenElement(473, "div");
            builder.AddAttribute(474, "class", "rounded-2xl border border-slate-100 bg-slate-50 px-4 py-3");
            builder.OpenElement(475, "div");
            builder.AddAttribute(476, "class", "flex items-center justify-between gap-3");
            builder.OpenElement(477, "span");
            builder.AddAttribute(478, "class", "text-xs font-black uppercase tracking-[0.16em] text-teal-700");
            builder.AddContent(479, node.Type);
            builder.CloseElement();
            builder.OpenElement(481, "span");
            builder.AddAttribute(482, "class", "text-xs font-semibold text-slate-500");
            builder.AddContent(483, node.Status);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(485, "div");
            builder.AddAttribute(486, "class", "mt-1 text-sm font-semibold text-slate-900");
            builder.AddContent(487, node.Title);
            builder.CloseElement();
            // A node's subtitle row is emitted only when it has visible text, so empty subtitles
            // leave no blank line.
            if (!string.IsNullOrWhiteSpace(node.Subtitle))
            {
                builder.OpenElement(488, "div");
                builder.AddAttribute(489, "class", "mt-1 line-clamp-2 text-xs leading-5 text-slate-500");
                builder.AddContent(490, node.Subtitle);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(492, "article");
        builder.AddAttribute(493, "class", "rounded-3xl border border-slate-200 bg-white p-5 shadow-sm");
        builder.OpenElement(494, "div");
        builder.AddAttribute(495, "class", "flex items-center justify-between gap-3");
        builder.AddMarkupContent(496,
            "<div><h2 class=\"text-lg font-bold text-slate-950\">Approval Queue</h2>" +
            "<p class=\"mt-1 text-sm text-slate-500\">External publish, money, and destructive actions stay gated.</p></div>");
        // Asks the service to create growth approvals for the selected company; the new items
        // appear in this queue after the reload.
        AddButton(builder, 497, "rounded-xl border border-slate-300 bg-white px-3 py-2 text-xs font-bold text-slate-700 transition hover:bg-slate-50 disabled:opacity-50", RequestGrowthApprovalsAsync, !CanOperateCompany || IsBusy, "Generate growth approvals");
        builder.CloseElement();

        builder.OpenElement(503, "div");
        builder.AddAttribute(504, "class", "mt-4 max-h-96 space-y-3 overflow-auto pr-1");
        // With no approvals a dashed placeholder is shown; the loop below then renders nothing.
        if (Approvals.Count == 0)
        {
            builder.AddMarkupContent(505, "<div class=\"rounded-2xl border border-dashed border-slate-200 px-4 py-8 text-center text-sm text-slate-500\">No pending approvals.</div>");
        }
        // Every pending approval is listed here with its own Approve and Reject buttons, unlike
        // the action card, which shows only the first.
        foreach (var approval in Approvals)
        {
            builder.OpenElement(506, "div");
            builder.AddAttribute(507, "class", "rounded-2xl border border-amber-200 bg-amber-50/60 px-4 py-3");
            builder.OpenElement(508, "div");
            builder.AddAttribute(509, "class", "flex items-center justify-between gap-3");
            builder.OpenElement(510, "span");
            builder.AddAttribute(511, "class", "text-xs font-black uppercase tracking-[0.16em] text-amber-700");
            builder.AddContent(512, approval.RiskLevel);
            builder.CloseElement();
            builder.OpenElement(514, "span");
            builder.AddAttribute(515, "class", "text-xs font-semibold text-amber-800");
            builder.AddContent(516, approval.Status);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(518, "div");
            builder.AddAttribute(519, "class", "mt-1 text-sm font-bold text-slate-900");
            builder.AddContent(520, approval.ToolName);
            builder.AddContent(521, " / ");
            builder.AddContent(522, approval.Action);
            builder.CloseElement();
            builder.OpenElement(524, "div");
            builder.AddAttribute(525, "class", "mt-1 line-clamp-3 text-xs leading-5 text-slate-600");
            builder.AddContent(526, approval.Summary);
            builder.CloseElement();
            builder.OpenElement(528, "div");
            builder.AddAttribute(529, "class", "mt-3 flex flex-wrap gap-2");
            // These buttons call the same handlers as the action card's buttons, so approving from
            // either place has the same effect.
            AddButton(builder, 530, "rounded-lg bg-slate-950 px-3 py-1.5 text-xs font-bold text-white transition hover:bg-slate-800 disabled:opacity-50", () => ApproveAsync(approval.Id), IsBusy, "Approve & run");
            AddButton(builder, 536, "rounded-lg border border-slate-300 bg-white px-3 py-1.5 text-xs font-bold text-slate-700 transition hover:bg-slate-50 disabled:opacity-50", () => RejectAsync(approval.Id), IsBusy, "Reject");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders four columns: artifacts with the preview panel, publishing jobs, all revenue
    /// decisions, and reflections.
    /// </summary>
    private void RenderDetailSection(RenderTreeBuilder builder)
    {
        builder.OpenElement(542, "section");
        builder.AddAttribute(543, "class", "grid gap-4 xl:grid-cols-4");

        builder.OpenElement(544, "article");
        builder.AddAttribute(545, "class", "rounded-3xl border border-slate-200 bg-white p-5 shadow-sm");
        builder.AddMarkupContent(546, "<h2 class=\"text-lg font-bold text-slate-950\">Artifacts</h2>");
        builder.AddMarkupContent(547, "<p class=\"mt-1 text-sm text-slate-500\">Open reports, drafts, and browser inspection output by artifact id.</p>");
        builder.OpenElement(548, "div");
        builder.AddAttribute(549, "class", "mt-4 max-h-80 space-y-3 overflow-auto pr-1");
        if (Artifacts.Count == 0)
        {
            builder.AddMarkupContent(550, "<div class=\"rounded-2xl border border-dashed border-slate-200 px-4 py-8 text-center text-sm text-slate-500\">No artifacts yet.</div>");
        }
        // Lists up to thirty artifacts, newest first because of the sort in
        // LoadSelectedCompanyAsync.
        foreach (var artifact in Artifacts.Take(30))
        {
            builder.OpenElement(551, "div");
            builder.AddAttribute(552, "class", "rounded-2xl border border-slate-100 bg-slate-50 px-4 py-3");
            builder.OpenElement(553, "div");
            builder.AddAttribute(554, "class", "flex items-center justify-between gap-3");
            builder.OpenElement(555, "span");
            builder.AddAttribute(556, "class", "text-xs font-black uppercase tracking-[0.16em] text-cyan-700");
            builder.AddContent(557, artifact.Type);
            builder.CloseElement();
            AddButton(builder, 559, "rounded-lg border border-slate-300 bg-white px-2.5 py-1 text-xs font-bold text-slate-700 transition hover:bg-slate-50 disabled:opacity-50", () => LoadArtifactContentAsync(artifact.Id), IsBusy, "View");
            builder.CloseElement();
            builder.OpenElement(565, "div");
            builder.AddAttribute(566, "class", "mt-1 text-sm font-semibold text-slate-900");
            builder.AddContent(567, artifact.Summary);
            builder.CloseElement();
            builder.OpenElement(569, "div");
            builder.AddAttribute(570, "class", "mt-1 truncate text-xs text-slate-500");
            builder.AddContent(571, artifact.Path);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        // The preview panel appears once any artifact content has been loaded and stays until the
        // selection is cleared.
        if (SelectedArtifactContent is not null)
        {
            builder.OpenElement(572, "div");
            builder.AddAttribute(573, "class", "mt-4 rounded-2xl border border-slate-200 bg-slate-950 p-3 text-xs text-slate-100");
            builder.OpenElement(574, "div");
            builder.AddAttribute(575, "class", "mb-2 flex items-center justify-between gap-3");
            builder.OpenElement(576, "span");
            builder.AddAttribute(577, "class", "font-bold text-cyan-200");
            // The header shows the artifact's type when the content result carries artifact
            // details, and the result's message next to it.
            builder.AddContent(578, SelectedArtifactContent.Artifact?.Type);
            builder.CloseElement();
            builder.OpenElement(580, "span");
            builder.AddAttribute(581, "class", "text-slate-400");
            builder.AddContent(582, SelectedArtifactContent.Message);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(584, "pre");
            builder.AddAttribute(585, "class", "max-h-64 overflow-auto whitespace-pre-wrap break-words");
            // The pre block preserves line breaks in the content; ArtifactPreview has already
            // capped it at 6000 characters.
            builder.AddContent(586, ArtifactPreview);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(588, "article");
        builder.AddAttribute(589, "class", "rounded-3xl border border-slate-200 bg-white p-5 shadow-sm");
        builder.AddMarkupContent(590, "<h2 class=\"text-lg font-bold text-slate-950\">Publishing Jobs</h2>");
        builder.OpenElement(591, "div");
        builder.AddAttribute(592, "class", "mt-4 max-h-80 space-y-3 overflow-auto pr-1");
        // Every job in the publishing summary is listed without a cap.
        foreach (var job in Publishing.Jobs)
        {
            builder.OpenElement(593, "div");
            builder.AddAttribute(594, "class", "rounded-2xl border border-slate-100 bg-slate-50 px-4 py-3");
            builder.OpenElement(595, "div");
            builder.AddAttribute(596, "class", "flex items-center justify-between gap-3");
            builder.OpenElement(597, "span");
            builder.AddAttribute(598, "class", "text-xs font-black uppercase tracking-[0.16em] text-slate-500");
            builder.AddContent(599, job.Channel);
            builder.CloseElement();
            builder.OpenElement(601, "span");
            builder.AddAttribute(602, "class", "text-xs font-semibold text-slate-600");
            builder.AddContent(603, job.Status);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(605, "div");
            builder.AddAttribute(606, "class", "mt-1 text-sm font-semibold text-slate-900");
            builder.AddContent(607, job.Action);
            builder.CloseElement();
            // A job that already has an external URL shows it as a link. Any other job shows a URL
            // input and a Mark button, which records the URL through MarkPublishedAsync.
            if (!string.IsNullOrWhiteSpace(job.ExternalUrl))
            {
                builder.OpenElement(608, "a");
                builder.AddAttribute(609, "class", "mt-1 block truncate text-xs font-semibold text-teal-700 underline");
                builder.AddAttribute(610, "href", job.ExternalUrl);
                builder.AddAttribute(611, "target", "_blank");
                builder.AddContent(612, job.ExternalUrl);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(613, "div");
                builder.AddAttribute(614, "class", "mt-3 flex gap-2");
                builder.OpenElement(615, "input");
                builder.AddAttribute(616, "class", "min-w-0 flex-1 rounded-xl border border-slate-200 bg-white px-3 py-2 text-xs outline-none focus:border-teal-400");
                // The input shows the draft stored in PublishUrls for this job, or empty text when
                // none has been typed.
                builder.AddAttribute(617, "value", GetPublishUrl(job.Id));
                // Uses oninput, so the draft is stored on every keystroke. Each job's lambda
                // captures its own id, so drafts for different jobs do not mix.
                builder.AddAttribute(618, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, args => SetPublishUrl(job.Id, args.Value?.ToString())));
                builder.AddAttribute(619, "placeholder", "Published URL");
                builder.CloseElement();
                // Mark reads the stored draft, not the element's current value, which is why the
                // draft is kept in sync on each keystroke.
                AddButton(builder, 621, "rounded-xl bg-teal-700 px-3 py-2 text-xs font-bold text-white disabled:opacity-50", () => MarkPublishedAsync(job.Id), IsBusy, "Mark");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(627, "article");
        builder.AddAttribute(628, "class", "rounded-3xl border border-slate-200 bg-white p-5 shadow-sm");
        builder.OpenElement(629, "div");
        builder.AddAttribute(630, "class", "flex items-center justify-between gap-3");
        builder.AddMarkupContent(631,
            "<div><h2 class=\"text-lg font-bold text-slate-950\">Revenue Decisions</h2>" +
            "<p class=\"mt-1 text-sm text-slate-500\">Run continue / scale / pivot / kill checks.</p></div>");
        // Same handler as the Revenue decide button in the growth/revenue section.
        AddButton(builder, 632, "rounded-xl bg-slate-950 px-3 py-2 text-xs font-bold text-white transition hover:bg-slate-800 disabled:opacity-50", RunRevenueDecisionAsync, !CanOperateCompany || IsBusy, "Run");
        builder.CloseElement();
        builder.OpenElement(638, "div");
        builder.AddAttribute(639, "class", "mt-4 max-h-80 space-y-3 overflow-auto pr-1");
        // Lists every revenue decision, falling back to an empty list when no revenue summary is
        // loaded.
        foreach (var decision in Revenue?.Decisions ?? new List<CompanyCoreRevenueDecision>())
        {
            builder.OpenElement(640, "div");
            builder.AddAttribute(641, "class", "rounded-2xl border border-slate-100 bg-slate-50 px-4 py-3");
            builder.OpenElement(642, "div");
            builder.AddAttribute(643, "class", "text-xs font-black uppercase tracking-[0.16em] text-teal-700");
            builder.AddContent(644, decision.Decision);
            builder.CloseElement();
            builder.OpenElement(646, "div");
            builder.AddAttribute(647, "class", "mt-1 text-xs leading-5 text-slate-600");
            builder.AddContent(648, decision.Reason);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(650, "article");
        builder.AddAttribute(651, "class", "rounded-3xl border border-slate-200 bg-white p-5 shadow-sm");
        builder.AddMarkupContent(652, "<h2 class=\"text-lg font-bold text-slate-950\">Reflections</h2>");
        builder.OpenElement(653, "div");
        builder.AddAttribute(654, "class", "mt-4 max-h-80 space-y-3 overflow-auto pr-1");
        // Lists every reflection in the loaded summary; the rule-update line appears only when it
        // has text.
        foreach (var reflection in Reflections.Reflections)
        {
            builder.OpenElement(655, "div");
            builder.AddAttribute(656, "class", "rounded-2xl border border-slate-100 bg-slate-50 px-4 py-3");
            builder.OpenElement(657, "div");
            builder.AddAttribute(658, "class", "text-xs font-black uppercase tracking-[0.16em] text-slate-500");
            builder.AddContent(659, reflection.Scope);
            builder.CloseElement();
            builder.OpenElement(661, "div");
            builder.AddAttribute(662, "class", "mt-1 text-sm font-semibold text-slate-900");
            builder.AddContent(663, reflection.Summary);
            builder.CloseElement();
            if (!string.IsNullOrWhiteSpace(reflection.RuleUpdate))
            {
                builder.OpenElement(664, "div");
                builder.AddAttribute(665, "class", "mt-1 text-xs leading-5 text-slate-600");
                builder.AddContent(666, reflection.RuleUpdate);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Emits a button using five consecutive sequence numbers, sequence through sequence + 4, which
    /// is why callers space their calls six apart. A false disabled value leaves the attribute off
    /// the element. Creating the callback with this as receiver makes the component re-render after
    /// the handler's task finishes.
    /// </summary>
    private void AddButton(RenderTreeBuilder builder, int sequence, string cssClass, Func<Task> onClick, bool disabled, string label)
    {
        builder.OpenElement(sequence, "button");
        builder.AddAttribute(sequence + 1, "class", cssClass);
        builder.AddAttribute(sequence + 2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddAttribute(sequence + 3, "disabled", disabled);
        builder.AddContent(sequence + 4, label);
        builder.CloseElement();
    }

    /// <summary>
    /// Emits a card using six sequence numbers, sequence through sequence + 5, so callers space
    /// calls seven apart. The label is inserted as raw markup, which suits only the literal labels
    /// passed in; the value goes through AddContent and is encoded.
    /// </summary>
    private static void AddStatusCard(RenderTreeBuilder builder, int sequence, string label, string value)
    {
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "class", "rounded-3xl border border-slate-200 bg-white p-5 shadow-sm");
        builder.AddMarkupContent(sequence + 2, $"<div class=\"text-xs font-bold uppercase tracking-[0.18em] text-slate-400\">{label}</div>");
        builder.OpenElement(sequence + 3, "div");
        builder.AddAttribute(sequence + 4, "class", "mt-2 text-2xl font-black text-slate-950");
        builder.AddContent(sequence + 5, value);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Same layout rules as AddStatusCard: six sequence numbers, a raw-markup label and an encoded
    /// integer value.
    /// </summary>
    private static void AddMetricTile(RenderTreeBuilder builder, int sequence, string label, int value)
    {
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "class", "rounded-2xl bg-slate-50 px-4 py-3");
        builder.AddMarkupContent(sequence + 2, $"<div class=\"text-xs font-semibold text-slate-500\">{label}</div>");
        builder.OpenElement(sequence + 3, "div");
        builder.AddAttribute(sequence + 4, "class", "mt-1 text-xl font-black text-slate-950");
        builder.AddContent(sequence + 5, value);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Deliberately loads nothing, so the page renders without contacting the service; the first
    /// request happens only when the user presses Connect / Refresh.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Keep first paint instant. Some browsers may prompt for local-network
        // access on loopback calls; users can grant it from the Connect button.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Reloads everything. It checks health, fetches the companies and the twenty most recent runs,
    /// keeps the current selection or picks the first company, then loads that company's panels.
    /// Any exception is turned into Error by RunUiActionAsync.
    /// </summary>
    private async Task RefreshAllAsync()
    {
        // Set before the request so the setup hint disappears even if this attempt fails.
        HasAttemptedConnection = true;
        await RunUiActionAsync(async () =>
        {
            // A null health result resets every list, summary and the selection, then shows a
            // fixed setup error and stops without calling any other endpoint.
            Health = await CompanyCore.GetHealthAsync();
            if (Health is null)
            {
                Companies.Clear();
                Runs.Clear();
                SelectedCompanyId = "";
                Snapshot = null;
                Approvals.Clear();
                Artifacts.Clear();
                Publishing = new CompanyCorePublishingSummary();
                Growth = null;
                Revenue = null;
                Reflections = new CompanyCoreReflectionSummary();
                LastActionMessage = null;
                Error = "VelleLin local bridge / CompanyCore is not configured for this hosted deployment. Run npx @vellelin/cli and use a loopback-enabled session before refreshing.";
                return;
            }

            // Lists are copied with ToList so later rendering works on a stable snapshot of what
            // the client returned.
            var companies = await CompanyCore.ListCompaniesAsync();
            Companies = companies.ToList();
            var runs = await CompanyCore.GetRecentRunsAsync(20);
            Runs = runs.ToList();
            // An existing selection is kept even if that company is no longer listed. Only an
            // empty selection falls back to the first company, or to "" when there are none.
            if (string.IsNullOrWhiteSpace(SelectedCompanyId))
            {
                SelectedCompanyId = Companies.FirstOrDefault()?.Id ?? "";
            }

            // Loads the selected company's panels; with an empty selection this only clears them.
            await LoadSelectedCompanyAsync();
            // Error was already cleared by RunUiActionAsync; resetting it here also covers an
            // Error set earlier in the same action.
            Error = null;
            LastActionMessage = $"Connected. {Companies.Count} companies and {Runs.Count} recent runs loaded.";
        });
    }

    /// <summary>
    /// Handles the company select. The new id is stored before the reload so
    /// LoadSelectedCompanyAsync reads it.
    /// </summary>
    private async Task OnCompanyChangedAsync(ChangeEventArgs args)
    {
        // The placeholder option yields "", which LoadSelectedCompanyAsync treats as "no company"
        // and clears every panel.
        SelectedCompanyId = args.Value?.ToString() ?? "";
        await RunUiActionAsync(LoadSelectedCompanyAsync);
    }

    /// <summary>
    /// Loads every panel for SelectedCompanyId one request after another. Each field is assigned as
    /// soon as its request returns, so if a later call throws, the fields already assigned hold the
    /// new company's data while the rest keep their previous values.
    /// </summary>
    private async Task LoadSelectedCompanyAsync()
    {
        if (string.IsNullOrWhiteSpace(SelectedCompanyId))
        {
            Snapshot = null;
            Approvals.Clear();
            Artifacts.Clear();
            SelectedArtifactContent = null;
            Publishing = new CompanyCorePublishingSummary();
            Growth = null;
            Revenue = null;
            Reflections = new CompanyCoreReflectionSummary();
            return;
        }

        // Approvals are requested with false as the second argument; the result is shown as the
        // pending queue.
        Snapshot = await CompanyCore.GetSnapshotAsync(SelectedCompanyId);
        var approvals = await CompanyCore.GetApprovalsAsync(SelectedCompanyId, false);
        Approvals = approvals.ToList();
        var artifacts = await CompanyCore.GetArtifactsAsync(SelectedCompanyId);
        // Sorting newest first by CreatedAt is what makes Take(3) in the action card and Take(30)
        // in the detail section show the most recent artifacts.
        Artifacts = artifacts.OrderByDescending(artifact => artifact.CreatedAt).ToList();
        // The publishing, growth and revenue summaries are requested with a limit of 100, and
        // reflections with 50.
        var publishing = await CompanyCore.GetPublishingSummaryAsync(SelectedCompanyId, 100);
        Publishing = publishing;
        var growth = await CompanyCore.GetGrowthSummaryAsync(SelectedCompanyId, 100);
        Growth = growth;
        var revenue = await CompanyCore.GetRevenueSummaryAsync(SelectedCompanyId, 100);
        Revenue = revenue;
        var reflections = await CompanyCore.GetReflectionSummaryAsync(SelectedCompanyId, 50);
        Reflections = reflections;
    }

    /// <summary>
    /// Creates a company from the launch form and runs it, selects the new company when the
    /// response identifies it, then performs a full refresh.
    /// </summary>
    private async Task CreateAndRunAsync()
    {
        await RunUiActionAsync(async () =>
        {
            // The fixed string and the null are passed through unchanged; the envelope may be
            // null, which the checks below handle.
            var envelope = await CompanyCore.CreateAndRunAsync(NewCompanyName, NewCompanyGoal, EnableSubAgents, "zalvoto-web", null);
            // Prefers the company id from the envelope and falls back to the job's company id. If
            // neither is present, the current selection is kept and RefreshAllAsync decides it.
            if (!string.IsNullOrWhiteSpace(envelope?.Company?.Id))
            {
                SelectedCompanyId = envelope.Company.Id;
            }
            else if (!string.IsNullOrWhiteSpace(envelope?.Job?.CompanyId))
            {
                SelectedCompanyId = envelope.Job.CompanyId;
            }
            // RefreshAllAsync runs its own RunUiActionAsync, which catches its own errors into
            // Error. Either way control returns here and the message below replaces the
            // "Connected" text.
            await RefreshAllAsync();
            LastActionMessage = "Company run completed or queued; latest status, approvals, and artifacts are loaded.";
        });
    }

    /// <summary>
    /// Submits TaskInstruction for the selected company with true and the sub-agent flag, then
    /// reloads that company. It returns without a request when no company is selected or the
    /// instruction is blank.
    /// </summary>
    private async Task SubmitTaskAsync()
    {
        if (!CanOperateCompany || string.IsNullOrWhiteSpace(TaskInstruction)) return;
        await RunUiActionAsync(async () =>
        {
            await CompanyCore.SubmitTaskAsync(SelectedCompanyId, TaskInstruction, true, EnableSubAgents, null);
            await LoadSelectedCompanyAsync();
            LastActionMessage = "Task submitted and the selected company was refreshed.";
        });
    }

    /// <summary>
    /// Asks the service to generate growth approvals and reloads, so the new items appear in the
    /// approval queue.
    /// </summary>
    private async Task RequestGrowthApprovalsAsync()
    {
        if (!CanOperateCompany) return;
        await RunUiActionAsync(async () =>
        {
            await CompanyCore.RequestGrowthApprovalsAsync(SelectedCompanyId);
            await LoadSelectedCompanyAsync();
            LastActionMessage = "Growth approvals generated. Review the approval queue before external actions run.";
        });
    }

    /// <summary>
    /// Creates or refreshes the growth plan for the selected company, then reloads its panels.
    /// </summary>
    private async Task EnsureGrowthPlanAsync()
    {
        if (!CanOperateCompany) return;
        await RunUiActionAsync(async () =>
        {
            await CompanyCore.EnsureGrowthPlanAsync(SelectedCompanyId);
            await LoadSelectedCompanyAsync();
            LastActionMessage = "Growth plan generated or refreshed.";
        });
    }

    /// <summary>
    /// Searches market signals for SignalQuery with a limit of 10; it returns early on a blank
    /// query or no selection.
    /// </summary>
    private async Task SearchMarketSignalsAsync()
    {
        if (!CanOperateCompany || string.IsNullOrWhiteSpace(SignalQuery)) return;
        await RunUiActionAsync(async () =>
        {
            await CompanyCore.SearchChannelSignalsAsync(SelectedCompanyId, SignalQuery, 10, "zalvoto-web");
            await LoadSelectedCompanyAsync();
            LastActionMessage = "Market signals collected and saved.";
        });
    }

    /// <summary>
    /// Searches social signals for SocialNiche with a limit of 10, under the same guards as the
    /// market search.
    /// </summary>
    private async Task SearchSocialSignalsAsync()
    {
        if (!CanOperateCompany || string.IsNullOrWhiteSpace(SocialNiche)) return;
        await RunUiActionAsync(async () =>
        {
            await CompanyCore.SearchSocialSignalsAsync(SelectedCompanyId, SocialNiche, 10);
            await LoadSelectedCompanyAsync();
            LastActionMessage = "Social signals collected and saved.";
        });
    }

    /// <summary>
    /// Requests a growth decision with null as the second argument, then reloads so the Decisions
    /// tile and list update.
    /// </summary>
    private async Task RunGrowthDecisionAsync()
    {
        if (!CanOperateCompany) return;
        await RunUiActionAsync(async () =>
        {
            await CompanyCore.RunGrowthDecisionAsync(SelectedCompanyId, null);
            await LoadSelectedCompanyAsync();
            LastActionMessage = "Growth decision generated from current experiments and metrics.";
        });
    }

    /// <summary>
    /// Saves GrowthMetricValue under GrowthMetricName for the selected company; a blank metric name
    /// skips the request.
    /// </summary>
    private async Task AddGrowthMetricAsync()
    {
        if (!CanOperateCompany || string.IsNullOrWhiteSpace(GrowthMetricName)) return;
        await RunUiActionAsync(async () =>
        {
            // Uses the first growth experiment with a non-blank string id. When Growth is null or
            // no experiment has one, the metric goes to "global". For example, experiments
            // [{"id":""},{"id":"x1"}] give "x1".
            var latestExperimentId = LatestExperimentId(Growth?.Experiments) ?? "global";
            await CompanyCore.AddGrowthMetricAsync(SelectedCompanyId, latestExperimentId, GrowthMetricName, GrowthMetricValue, "zalvoto-web");
            await LoadSelectedCompanyAsync();
            LastActionMessage = "Growth metric saved.";
        });
    }

    /// <summary>
    /// Creates or refreshes the revenue plan using the current RevenueNiche text.
    /// </summary>
    private async Task EnsureRevenuePlanAsync()
    {
        if (!CanOperateCompany) return;
        await RunUiActionAsync(async () =>
        {
            await CompanyCore.EnsureRevenuePlanAsync(SelectedCompanyId, RevenueNiche);
            await LoadSelectedCompanyAsync();
            LastActionMessage = "Revenue plan generated or refreshed.";
        });
    }

    /// <summary>
    /// Saves a revenue metric; unlike the growth path there is no "global" fallback, so a null
    /// experiment id is passed when no revenue experiment has a string id.
    /// </summary>
    private async Task AddRevenueMetricAsync()
    {
        if (!CanOperateCompany || string.IsNullOrWhiteSpace(RevenueMetricName)) return;
        await RunUiActionAsync(async () =>
        {
            var latestExperimentId = LatestExperimentId(Revenue?.Experiments);
            await CompanyCore.AddRevenueMetricAsync(
                SelectedCompanyId,
                latestExperimentId,
                RevenueMetricName,
                RevenueMetricValue,
                string.IsNullOrWhiteSpace(RevenueMetricUnit) ? "count" : RevenueMetricUnit,
                "zalvoto-web");
            await LoadSelectedCompanyAsync();
            LastActionMessage = "Revenue metric saved.";
        });
    }

    /// <summary>
    /// Approves by id without checking CanOperateCompany, since the id comes from an approval
    /// already on screen. The reload then shows the updated queue.
    /// </summary>
    private async Task ApproveAsync(string approvalId)
    {
        await RunUiActionAsync(async () =>
        {
            await CompanyCore.ApproveAsync(approvalId);
            await LoadSelectedCompanyAsync();
            LastActionMessage = "Approval accepted. CompanyCore refreshed the latest state.";
        });
    }

    /// <summary>
    /// Rejects by id, mirroring ApproveAsync, then reloads the selected company.
    /// </summary>
    private async Task RejectAsync(string approvalId)
    {
        await RunUiActionAsync(async () =>
        {
            await CompanyCore.RejectAsync(approvalId);
            await LoadSelectedCompanyAsync();
            LastActionMessage = "Approval rejected. CompanyCore refreshed the latest state.";
        });
    }

    /// <summary>
    /// Requests a revenue decision with null as the second argument, then reloads so both decision
    /// lists update.
    /// </summary>
    private async Task RunRevenueDecisionAsync()
    {
        if (!CanOperateCompany) return;
        await RunUiActionAsync(async () =>
        {
            await CompanyCore.RunRevenueDecisionAsync(SelectedCompanyId, null);
            await LoadSelectedCompanyAsync();
            LastActionMessage = "Revenue decision generated from current experiments and metrics.";
        });
    }

    /// <summary>
    /// Fetches one artifact's content by id and stores the whole result; ArtifactPreview decides
    /// whether to show the content or the message.
    /// </summary>
    private async Task LoadArtifactContentAsync(string artifactId)
    {
        await RunUiActionAsync(async () =>
        {
            var artifact = await CompanyCore.GetArtifactContentAsync(artifactId);
            SelectedArtifactContent = artifact;
            LastActionMessage = "Artifact loaded below.";
        });
    }

    /// <summary>
    /// Records a publish URL for a job. Validation happens outside RunUiActionAsync, so a blank URL
    /// sets Error directly and makes no request; the event callback still re-renders to show it.
    /// </summary>
    private async Task MarkPublishedAsync(string jobId)
    {
        if (!CanOperateCompany)
        {
            return;
        }

        var publishedUrl = GetPublishUrl(jobId);
        if (string.IsNullOrWhiteSpace(publishedUrl))
        {
            Error = "Published URL is required.";
            return;
        }

        await RunUiActionAsync(async () =>
        {
            await CompanyCore.MarkPublishingJobPublishedAsync(SelectedCompanyId, jobId, publishedUrl);
            // The draft is removed only after the service call succeeds; if the call throws, the
            // typed URL stays in the input for another try.
            PublishUrls.Remove(jobId);
            await LoadSelectedCompanyAsync();
        });
    }

    /// <summary>
    /// Returns the stored draft for the job, or an empty string when none exists, so the input and
    /// the blank check both see a non-null value.
    /// </summary>
    private string GetPublishUrl(string jobId) => PublishUrls.TryGetValue(jobId, out var value) ? value : string.Empty;

    /// <summary>
    /// A null input value is stored as an empty string, keeping every stored draft non-null.
    /// </summary>
    private void SetPublishUrl(string jobId, string? value)
    {
        PublishUrls[jobId] = value ?? string.Empty;
    }

    /// <summary>
    /// Returns the value unchanged when it is null, empty or within the limit. Otherwise it keeps
    /// the first maxLength characters and appends a newline and "...". For example, a
    /// 6010-character string with maxLength 6000 becomes 6000 characters plus "\n...".
    /// </summary>
    private static string Truncate(string value, int maxLength) =>
        string.IsNullOrEmpty(value) || value.Length <= maxLength
            ? value
            : value[..maxLength] + "\n...";

    /// <summary>
    /// Scans the experiments in the order given and returns the first id that is a non-blank
    /// string. It returns null when the input is null, empty, or holds no usable id. For example,
    /// [{"id":5},{"id":"e2"}] gives "e2".
    /// </summary>
    private static string? LatestExperimentId(IEnumerable<JsonElement>? experiments) =>
        experiments?
            .Select(ReadJsonId)
            .FirstOrDefault(id => !string.IsNullOrWhiteSpace(id));

    /// <summary>
    /// Yields the "id" property only when the element is a JSON object and that property is a
    /// string; numbers, arrays and missing ids give null. For example, {"id":"a"} gives "a" and
    /// {"id":7} gives null.
    /// </summary>
    private static string? ReadJsonId(JsonElement element) =>
        element.ValueKind == JsonValueKind.Object &&
        element.TryGetProperty("id", out var id) &&
        id.ValueKind == JsonValueKind.String
            ? id.GetString()
            : null;

    /// <summary>
    /// Wraps every UI action. Because the handler is awaited through an EventCallback, the
    /// component renders once when the action first yields, with IsBusy true and buttons disabled,
    /// and again after it completes. No exception escapes this method.
    /// </summary>
    private async Task RunUiActionAsync(Func<Task> action)
    {
        IsBusy = true;
        Error = null;
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            // Messages mentioning either network-permission phrase, in any letter case, are
            // replaced with fixed guidance to allow local network access and reconnect. Any other
            // exception's own message is shown as is.
            Error = ex.Message.Contains("loopback", StringComparison.OrdinalIgnoreCase) ||
                    ex.Message.Contains("Local Network", StringComparison.OrdinalIgnoreCase)
                ? "Chrome blocked access to the local loopback network. Click the browser permission prompt and allow local network access for dashboard.example, then press Connect / Refresh again."
                : ex.Message;
        }
        finally
        {
            // Runs on success and failure alike, so buttons are re-enabled even after an
            // exception.
            IsBusy = false;
        }
    }
}
