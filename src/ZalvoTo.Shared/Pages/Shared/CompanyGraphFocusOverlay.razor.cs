/*
 * Draws a full-screen focus overlay for one company graph, driven by the shared overlay service:
 * when the service is open and holds a current model, the render tree shows a backdrop, a header
 * with status chips and lifecycle buttons, a lane-by-lane graph projection, and a side panel for
 * follow-up tasks, pending approvals and artifacts. Action buttons forward to the node binding
 * service, passing the current model's root node or the clicked approval or artifact, while the
 * close controls call the overlay service directly. The component's only local state is the
 * follow-up text. It subscribes to the overlay service's change event on initialization and
 * unsubscribes on dispose, so any change in the service re-renders the overlay.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ZalvoTo.Shared.Services.CompanyCore;

namespace ZalvoTo.Shared.Pages.Shared;

/// <summary>
/// Builds its markup by hand in BuildRenderTree rather than from a template, and implements
/// IDisposable only so that the OnChange subscription made in OnInitialized can be removed.
/// </summary>
public class CompanyGraphFocusOverlay : ComponentBase, IDisposable
{
    /// <summary>
    /// Turns the overlay model's snapshot into lanes, nodes, connections and node and edge counts;
    /// it is used only while rendering, and the projection is rebuilt on every render.
    /// </summary>
    [Inject] private CompanyGraphProjectionService GraphProjection { get; set; } = default!;
    [Inject] private CompanyNodeBindingService CompanyBinding { get; set; } = default!;
    /// <summary>
    /// Shared state for the overlay: open flag, current model, busy, error and notice messages, and
    /// the selected artifact with its content. Every visible value except the follow-up text is
    /// read from here at render time.
    /// </summary>
    [Inject] private CompanyGraphOverlayService Overlay { get; set; } = default!;

    /// <summary>
    /// Text of the follow-up instruction, kept across re-renders because it is a field. It is
    /// changed by the textarea binder and emptied by SubmitFollowUpTaskAsync; nothing in this class
    /// clears it when the overlay closes.
    /// </summary>
    private string followUpInstruction = string.Empty;

    /// <summary>
    /// Sequence numbers are fixed literals tied to each source position, so the renderer can match
    /// elements between renders. Inside the loops the same numbers repeat for every item and no
    /// keys are set, so items are matched by position. Any new element needs its own unused number;
    /// reusing one would confuse the diff.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Emits nothing at all when the overlay is closed or has no model. The component stays
        // subscribed to OnChange, so opening the overlay later triggers a fresh render that takes
        // the full path.
        if (!Overlay.IsOpen || Overlay.Current is null)
        {
            return;
        }

        var model = Overlay.Current;
        var snapshot = model.Snapshot;
        // Binding metadata from the root node supplies ExecutionMode, which feeds both the
        // optional header chip and the always-present Mode label in the side panel.
        var binding = CompanyBindingMetadata.Read(model.RootNode);
        // The projection's SelectedNodeCount and TotalNodeCount are shown side by side in the
        // graph header, so the user can see when the projection shows fewer nodes than the
        // snapshot holds.
        var graph = GraphProjection.Project(snapshot, 120);
        // An approval counts as pending when its status is Pending, Requested or Created in any
        // letter case, or when the status is null or blank. The header chip shows all approvals,
        // but the side panel shows only this filtered list. For example, with 5 approvals of which
        // 2 are Approved and 3 are "pending", the header reads 5 and the panel reads 3.
        var pendingApprovals = model.Approvals
            .Where(item =>
                string.Equals(item.Status, "Pending", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(item.Status, "Requested", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(item.Status, "Created", StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(item.Status))
            .ToList();

        // Backdrop
        builder.OpenElement(0, "div");
        // The backdrop is a sibling of the panel rather than its parent, so it only receives
        // clicks that land outside the panel.
        builder.AddAttribute(1, "class", "fixed inset-0 z-[2300] bg-slate-950/70 backdrop-blur-sm");
        // A click on the backdrop closes the overlay through the service. The resulting OnChange
        // leads to an empty render.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.CloseElement();
        builder.AddMarkupContent(3, "\n    ");

        builder.OpenElement(4, "section");
        builder.AddAttribute(5, "class", "fixed inset-[18px] z-[2301] overflow-hidden rounded-[28px] border border-slate-200 bg-slate-50 text-slate-950 shadow-2xl");
        // Stops clicks inside the panel from bubbling to any elements that contain this component.
        builder.AddEventStopPropagationAttribute(6, "onclick", true);

        // Header
        builder.OpenElement(7, "header");
        builder.AddAttribute(8, "class", "flex items-center justify-between gap-4 border-b border-slate-200 bg-white px-5 py-4");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "flex min-w-0 items-center gap-3");
        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "type", "button");
        builder.AddAttribute(13, "class", "inline-flex h-10 w-10 items-center justify-center rounded-full border border-slate-200 bg-white text-slate-600 transition hover:bg-slate-100");
        // The back arrow uses the same Close handler as the backdrop, so both exits behave the
        // same.
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddAttribute(15, "title", "Back to Canvas");
        builder.AddMarkupContent(16, "<i class=\"fa-solid fa-arrow-left\"></i>");
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n                ");
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "min-w-0");
        builder.AddMarkupContent(20, "<div class=\"text-xs font-black uppercase tracking-[0.22em] text-teal-700\">Company Graph Focus</div>\n                    ");
        builder.OpenElement(21, "h2");
        builder.AddAttribute(22, "class", "truncate text-xl font-black text-slate-950");
        builder.AddContent(23, snapshot.Name);
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n                    ");
        builder.OpenElement(25, "p");
        builder.AddAttribute(26, "class", "truncate text-xs text-slate-500");
        builder.AddContent(27, snapshot.TopGoal);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(28, "\n            ");

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "flex shrink-0 flex-wrap items-center justify-end gap-2 text-xs font-bold");
        builder.OpenElement(31, "span");
        builder.AddAttribute(32, "class", "rounded-full bg-slate-900 px-3 py-1.5 text-white");
        builder.AddContent(33, snapshot.Status);
        builder.CloseElement();

        // The header chip appears only when an execution mode is set, whereas the side panel
        // always shows a label and falls back to "Auto / General".
        if (!string.IsNullOrWhiteSpace(binding.ExecutionMode))
        {
            builder.OpenElement(34, "span");
            builder.AddAttribute(35, "class", "rounded-full bg-violet-50 px-3 py-1.5 text-violet-700");
            builder.AddContent(36, GetExecutionModeLabel(binding.ExecutionMode));
            builder.CloseElement();
        }

        builder.OpenElement(37, "span");
        builder.AddAttribute(38, "class", "rounded-full bg-blue-50 px-3 py-1.5 text-blue-700");
        builder.AddContent(39, "Agents ");
        builder.AddContent(40, snapshot.RunningAgentCount);
        builder.CloseElement();
        builder.AddMarkupContent(41, "\n                ");
        builder.OpenElement(42, "span");
        builder.AddAttribute(43, "class", "rounded-full bg-amber-50 px-3 py-1.5 text-amber-700");
        builder.AddContent(44, "Approvals ");
        builder.AddContent(45, model.Approvals.Count);
        builder.CloseElement();
        builder.AddMarkupContent(46, "\n                ");
        builder.OpenElement(47, "span");
        builder.AddAttribute(48, "class", "rounded-full bg-emerald-50 px-3 py-1.5 text-emerald-700");
        builder.AddContent(49, "Artifacts ");
        builder.AddContent(50, model.Artifacts.Count);
        builder.CloseElement();

        // Picks one lifecycle button from the status, compared case-insensitively. Paused shows
        // Resume. Any status other than Archived shows Pause; "Running", a blank status and
        // unknown values all get Pause. Archived shows a static disabled button with no handler.
        if (string.Equals(snapshot.Status, "Paused", StringComparison.OrdinalIgnoreCase))
        {
            builder.OpenElement(51, "button");
            builder.AddAttribute(52, "type", "button");
            builder.AddAttribute(53, "class", "rounded-full border border-emerald-300 bg-emerald-50 px-3 py-1.5 text-emerald-700 transition hover:bg-emerald-100");
            builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResumeCompanyAsync));
            // The button is disabled whenever BusyMessage is non-null, even if it is empty. The
            // banner, by contrast, treats a whitespace-only message as absent.
            builder.AddAttribute(55, "disabled", Overlay.BusyMessage is not null);
            builder.AddMarkupContent(56, "\n                        Resume\n                    ");
            builder.CloseElement();
        }
        else if (!string.Equals(snapshot.Status, "Archived", StringComparison.OrdinalIgnoreCase))
        {
            builder.OpenElement(57, "button");
            builder.AddAttribute(58, "type", "button");
            builder.AddAttribute(59, "class", "rounded-full border border-amber-300 bg-amber-50 px-3 py-1.5 text-amber-700 transition hover:bg-amber-100");
            builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PauseCompanyAsync));
            builder.AddAttribute(61, "disabled", Overlay.BusyMessage is not null);
            builder.AddMarkupContent(62, "\n                        Pause\n                    ");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(63, "<button type=\"button\" class=\"rounded-full border border-slate-300 bg-slate-100 px-3 py-1.5 text-slate-600\" disabled=\"true\">\n                        Archived\n                    </button>");
        }

        // Archive is offered for every status except Archived, so a paused company shows both
        // Resume and Archive.
        if (!string.Equals(snapshot.Status, "Archived", StringComparison.OrdinalIgnoreCase))
        {
            builder.OpenElement(64, "button");
            builder.AddAttribute(65, "type", "button");
            builder.AddAttribute(66, "class", "rounded-full border border-slate-300 bg-slate-50 px-3 py-1.5 text-slate-700 transition hover:bg-slate-100");
            builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ArchiveCompanyAsync));
            builder.AddAttribute(68, "disabled", Overlay.BusyMessage is not null);
            builder.AddMarkupContent(69, "\n                        Archive\n                    ");
            builder.CloseElement();
        }

        // Remove is rendered for every status, including Archived.
        builder.OpenElement(70, "button");
        builder.AddAttribute(71, "type", "button");
        builder.AddAttribute(72, "class", "rounded-full border border-rose-300 bg-rose-50 px-3 py-1.5 text-rose-700 transition hover:bg-rose-100");
        builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RemoveCompanyAsync));
        builder.AddAttribute(74, "disabled", Overlay.BusyMessage is not null);
        builder.AddMarkupContent(75, "\n                    Remove\n                ");
        builder.CloseElement();
        builder.AddMarkupContent(76, "\n                ");
        builder.OpenElement(77, "button");
        builder.AddAttribute(78, "type", "button");
        builder.AddAttribute(79, "class", "rounded-full border border-slate-200 bg-white px-3 py-1.5 text-slate-700 transition hover:bg-slate-100");
        // Refresh re-opens the same root node through the binding service instead of reloading
        // anything locally.
        builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
        builder.AddAttribute(81, "disabled", Overlay.BusyMessage is not null);
        builder.AddMarkupContent(82, "\n                    Refresh\n                ");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Status banner
        if (!string.IsNullOrWhiteSpace(Overlay.BusyMessage) ||
            !string.IsNullOrWhiteSpace(Overlay.ErrorMessage) ||
            !string.IsNullOrWhiteSpace(Overlay.NoticeMessage))
        {
            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "class", "border-b border-slate-200 px-5 py-2 text-sm " + GetBannerClass());
            builder.AddContent(85, Overlay.ErrorMessage ?? Overlay.NoticeMessage ?? Overlay.BusyMessage);
            builder.CloseElement();
        }

        builder.OpenElement(86, "div");
        // Two columns: the graph takes the remaining width and the side panel is fixed at 360px.
        // The grid height subtracts 76px from the panel for the header above it.
        builder.AddAttribute(87, "class", "grid h-[calc(100%-76px)] grid-cols-[minmax(0,1fr)_360px] gap-0");

        // Main column
        builder.OpenElement(88, "main");
        builder.AddAttribute(89, "class", "overflow-auto p-5");

        builder.OpenElement(90, "div");
        builder.AddAttribute(91, "class", "mb-4 grid gap-3 md:grid-cols-4");
        builder.OpenElement(92, "div");
        builder.AddAttribute(93, "class", "rounded-2xl border border-blue-100 bg-blue-50 p-3");
        builder.AddMarkupContent(94, "<div class=\"text-[10px] font-black uppercase tracking-[0.18em] text-blue-500\">Missions</div>\n                        ");
        builder.OpenElement(95, "div");
        builder.AddAttribute(96, "class", "mt-1 text-2xl font-black text-blue-950");
        builder.AddContent(97, snapshot.ActiveMissionCount);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(98, "\n                    ");
        builder.OpenElement(99, "div");
        builder.AddAttribute(100, "class", "rounded-2xl border border-slate-200 bg-white p-3");
        builder.AddMarkupContent(101, "<div class=\"text-[10px] font-black uppercase tracking-[0.18em] text-slate-400\">Population</div>\n                        ");
        builder.OpenElement(102, "div");
        builder.AddAttribute(103, "class", "mt-1 text-2xl font-black text-slate-950");
        // Falls back to the running agent count when the snapshot has no population data.
        builder.AddContent(104, snapshot.Population?.TotalAgents ?? snapshot.RunningAgentCount);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(105, "\n                    ");
        builder.OpenElement(106, "div");
        builder.AddAttribute(107, "class", "rounded-2xl border border-teal-100 bg-teal-50 p-3");
        builder.AddMarkupContent(108, "<div class=\"text-[10px] font-black uppercase tracking-[0.18em] text-teal-600\">Growth</div>\n                        ");
        builder.OpenElement(109, "div");
        builder.AddAttribute(110, "class", "mt-1 text-2xl font-black text-teal-950");
        // Growth and Revenue tiles show summed item counts from GetGrowthCount and
        // GetRevenueCount, not any single collection.
        builder.AddContent(111, GetGrowthCount(model));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(112, "\n                    ");
        builder.OpenElement(113, "div");
        builder.AddAttribute(114, "class", "rounded-2xl border border-amber-100 bg-amber-50 p-3");
        builder.AddMarkupContent(115, "<div class=\"text-[10px] font-black uppercase tracking-[0.18em] text-amber-600\">Revenue</div>\n                        ");
        builder.OpenElement(116, "div");
        builder.AddAttribute(117, "class", "mt-1 text-2xl font-black text-amber-950");
        builder.AddContent(118, GetRevenueCount(model));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(119, "\n\n                ");

        builder.OpenElement(120, "div");
        builder.AddAttribute(121, "class", "rounded-3xl border border-slate-200 bg-white p-4 shadow-sm");
        builder.OpenElement(122, "div");
        builder.AddAttribute(123, "class", "mb-3 flex items-center justify-between gap-3");
        builder.AddMarkupContent(124, "<div><h3 class=\"text-sm font-black uppercase tracking-[0.18em] text-slate-500\">Virtual Flow Graph</h3>\n                            <p class=\"mt-1 text-xs text-slate-500\">Snapshot nodes stay virtual, but we now project them into edge-aware lanes so the company flow is easier to read.</p></div>\n                        ");
        builder.OpenElement(125, "div");
        builder.AddAttribute(126, "class", "flex flex-wrap items-center gap-2 text-xs font-bold");
        builder.OpenElement(127, "span");
        builder.AddAttribute(128, "class", "rounded-full bg-slate-100 px-3 py-1 text-slate-600");
        builder.AddContent(129, graph.SelectedNodeCount);
        builder.AddContent(130, " / ");
        builder.AddContent(131, graph.TotalNodeCount);
        builder.AddContent(132, " nodes");
        builder.CloseElement();
        builder.AddMarkupContent(133, "\n                            ");
        builder.OpenElement(134, "span");
        builder.AddAttribute(135, "class", "rounded-full bg-cyan-50 px-3 py-1 text-cyan-700");
        builder.AddContent(136, graph.SelectedEdgeCount);
        builder.AddContent(137, " edges");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(138, "\n                    ");

        builder.OpenElement(139, "div");
        builder.AddAttribute(140, "class", "overflow-x-auto pb-2");
        builder.OpenElement(141, "div");
        builder.AddAttribute(142, "class", "flex min-w-max items-start gap-4");
        // Each lane becomes a fixed 300px column inside a horizontally scrolling row, so many
        // lanes widen the row instead of squeezing the columns.
        foreach (var lane in graph.Lanes)
        {
            builder.OpenElement(143, "section");
            builder.AddAttribute(144, "class", "w-[300px] shrink-0 rounded-3xl border border-slate-200 bg-slate-50 p-3");
            builder.OpenElement(145, "div");
            builder.AddAttribute(146, "class", "mb-3 flex items-center justify-between gap-3");
            builder.OpenElement(147, "div");
            builder.OpenElement(148, "div");
            builder.AddAttribute(149, "class", "text-[10px] font-black uppercase tracking-[0.16em] text-slate-500");
            builder.AddContent(150, lane.Label);
            builder.CloseElement();
            builder.AddMarkupContent(151, "\n                                            ");
            builder.OpenElement(152, "div");
            builder.AddAttribute(153, "class", "mt-1 text-xs text-slate-500");
            builder.AddContent(154, lane.Nodes.Count);
            builder.AddContent(155, " node(s)");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(156, "\n                                        ");
            builder.OpenElement(157, "span");
            builder.AddAttribute(158, "class", "rounded-full bg-white px-2 py-1 text-[10px] font-black uppercase tracking-[0.12em] text-slate-500");
            // The lane key is shown next to its label as a small badge.
            builder.AddContent(159, lane.Key);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(160, "\n\n                                    ");

            builder.OpenElement(161, "div");
            builder.AddAttribute(162, "class", "space-y-3");
            foreach (var node in lane.Nodes)
            {
                builder.OpenElement(163, "article");
                builder.AddAttribute(164, "class", "rounded-2xl border border-slate-200 bg-white p-3 shadow-sm");
                builder.OpenElement(165, "div");
                builder.AddAttribute(166, "class", "mb-2 flex items-center justify-between gap-2");
                builder.OpenElement(167, "span");
                builder.AddAttribute(168, "class", "rounded-full bg-slate-50 px-2 py-1 text-[10px] font-black uppercase tracking-[0.12em] text-slate-500");
                builder.AddContent(169, node.Type);
                builder.CloseElement();
                // The status badge is drawn only for a non-blank status, so GetStatusBackground
                // and GetStatusColor never receive null from here. Its colours are inline styles
                // chosen by the lowercased status.
                if (!string.IsNullOrWhiteSpace(node.Status))
                {
                    builder.OpenElement(170, "span");
                    builder.AddAttribute(171, "class", "rounded-full px-2 py-1 text-[10px] font-bold");
                    builder.AddAttribute(172, "style", "background:" + GetStatusBackground(node.Status) + "; color:" + GetStatusColor(node.Status) + ";");
                    builder.AddContent(173, node.Status);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(174, "\n\n                                                ");

                builder.OpenElement(175, "h4");
                builder.AddAttribute(176, "class", "line-clamp-2 text-sm font-extrabold text-slate-900");
                builder.AddContent(177, node.Title);
                builder.CloseElement();
                if (!string.IsNullOrWhiteSpace(node.Subtitle))
                {
                    builder.OpenElement(178, "p");
                    builder.AddAttribute(179, "class", "mt-1 line-clamp-2 text-xs leading-5 text-slate-500");
                    builder.AddContent(180, node.Subtitle);
                    builder.CloseElement();
                }

                builder.OpenElement(181, "div");
                builder.AddAttribute(182, "class", "mt-3 h-1.5 overflow-hidden rounded-full bg-slate-200");
                builder.OpenElement(183, "div");
                builder.AddAttribute(184, "class", "h-full rounded-full bg-teal-500");
                // The inner bar's width comes from GetProgressStyle, which clamps the node's
                // progress to 0–100%.
                builder.AddAttribute(185, "style", GetProgressStyle(node.Progress));
                builder.CloseElement();
                builder.CloseElement();

                // Incoming connections are listed under "From" and outgoing ones under "Next".
                // Each chip shows the connected node's title, with its type as the hover title. A
                // section is omitted when its list is empty.
                if (node.Incoming.Count > 0)
                {
                    builder.OpenElement(186, "div");
                    builder.AddAttribute(187, "class", "mt-3");
                    builder.AddMarkupContent(188, "<div class=\"text-[10px] font-black uppercase tracking-[0.12em] text-slate-400\">From</div>\n                                                        ");
                    builder.OpenElement(189, "div");
                    builder.AddAttribute(190, "class", "mt-1 flex flex-wrap gap-1");
                    foreach (var connection in node.Incoming)
                    {
                        builder.OpenElement(191, "span");
                        builder.AddAttribute(192, "class", "rounded-full bg-blue-50 px-2 py-1 text-[10px] font-bold text-blue-700");
                        builder.AddAttribute(193, "title", connection.NodeType);
                        builder.AddContent(194, connection.NodeTitle);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }

                if (node.Outgoing.Count > 0)
                {
                    builder.OpenElement(195, "div");
                    builder.AddAttribute(196, "class", "mt-3");
                    builder.AddMarkupContent(197, "<div class=\"text-[10px] font-black uppercase tracking-[0.12em] text-slate-400\">Next</div>\n                                                        ");
                    builder.OpenElement(198, "div");
                    builder.AddAttribute(199, "class", "mt-1 flex flex-wrap gap-1");
                    foreach (var connection in node.Outgoing)
                    {
                        builder.OpenElement(200, "span");
                        builder.AddAttribute(201, "class", "rounded-full bg-emerald-50 px-2 py-1 text-[10px] font-bold text-emerald-700");
                        builder.AddAttribute(202, "title", connection.NodeType);
                        builder.AddContent(203, connection.NodeTitle);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(204, "\n\n            ");

        // Side panel
        builder.OpenElement(205, "aside");
        builder.AddAttribute(206, "class", "overflow-auto border-l border-slate-200 bg-white p-4");

        builder.OpenElement(207, "section");
        builder.AddAttribute(208, "class", "mb-5 rounded-2xl border border-slate-200 bg-slate-50 p-3");
        builder.AddMarkupContent(209, "<div class=\"text-xs font-black uppercase tracking-[0.2em] text-slate-500\">Next Task</div>\n                    ");
        builder.AddMarkupContent(210, "<p class=\"mt-2 text-xs leading-5 text-slate-500\">Send a follow-up instruction to the same company without leaving this note. This keeps the company running from the original goal node.</p>\n                    ");
        // The textarea uses the onchange event, so followUpInstruction updates only when the
        // browser fires change, typically on blur, not on each keystroke. SetUpdatesAttributeName
        // tells the renderer that the browser itself updates value, which keeps the element and
        // the field in sync when the field is cleared.
        builder.OpenElement(211, "textarea");
        builder.AddAttribute(212, "class", "mt-3 min-h-[120px] w-full rounded-2xl border border-slate-200 bg-white px-3 py-3 text-sm text-slate-800 outline-none transition focus:border-teal-400");
        builder.AddAttribute(213, "placeholder", "Examples:\n- Generate the next practical revenue validation task.\n- Focus on overseas solo founders and produce 3 higher-signal experiments.\n- Review the current approvals and propose the safest next action.");
        builder.AddAttribute(214, "value", BindConverter.FormatValue(followUpInstruction));
        builder.AddAttribute(215, "onchange", EventCallback.Factory.CreateBinder(
            this,
            (string? value) => followUpInstruction = value ?? string.Empty,
            followUpInstruction));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(216, "\n                    ");
        builder.OpenElement(217, "div");
        builder.AddAttribute(218, "class", "mt-3 flex items-center justify-between gap-2");
        builder.OpenElement(219, "div");
        builder.AddAttribute(220, "class", "text-[11px] leading-5 text-slate-500");
        builder.AddContent(221, "Mode: ");
        builder.OpenElement(222, "strong");
        builder.AddContent(223, GetExecutionModeLabel(binding.ExecutionMode));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(224, "\n                        ");
        builder.OpenElement(225, "button");
        builder.AddAttribute(226, "type", "button");
        builder.AddAttribute(227, "class", "rounded-full bg-slate-950 px-3 py-1.5 text-xs font-bold text-white");
        // Send Task is enabled only when a model is present, the instruction has visible text and
        // no busy message is set. Because the field updates on change, the button state catches up
        // only after the textarea fires change.
        builder.AddAttribute(228, "disabled", !CanSubmitFollowUpTask() || Overlay.BusyMessage is not null);
        builder.AddAttribute(229, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitFollowUpTaskAsync));
        builder.AddMarkupContent(230, "\n                            Send Task\n                        ");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(231, "\n\n                ");

        builder.OpenElement(232, "section");
        builder.AddAttribute(233, "class", "mb-5");
        builder.OpenElement(234, "div");
        builder.AddAttribute(235, "class", "mb-2 flex items-center justify-between");
        builder.AddMarkupContent(236, "<h3 class=\"text-xs font-black uppercase tracking-[0.2em] text-slate-500\">Approvals</h3>\n                        ");
        builder.OpenElement(237, "span");
        builder.AddAttribute(238, "class", "rounded-full bg-amber-50 px-2 py-1 text-xs font-bold text-amber-700");
        builder.AddContent(239, pendingApprovals.Count);
        builder.CloseElement();
        builder.CloseElement();
        // With no pending approvals, the panel shows a fixed note instead of an empty list.
        if (pendingApprovals.Count == 0)
        {
            builder.AddMarkupContent(240, "<p class=\"rounded-2xl bg-slate-50 p-3 text-sm text-slate-500\">No pending approval. The company can keep moving.</p>");
        }
        else
        {
            builder.OpenElement(241, "div");
            builder.AddAttribute(242, "class", "space-y-3");
            foreach (var approval in pendingApprovals)
            {
                builder.OpenElement(243, "article");
                builder.AddAttribute(244, "class", "rounded-2xl border border-amber-200 bg-amber-50/60 p-3");
                builder.OpenElement(245, "div");
                builder.AddAttribute(246, "class", "text-xs font-black uppercase tracking-[0.14em] text-amber-700");
                builder.AddContent(247, approval.RiskLevel);
                builder.CloseElement();
                builder.AddMarkupContent(248, "\n                                    ");
                builder.OpenElement(249, "h4");
                builder.AddAttribute(250, "class", "mt-1 text-sm font-extrabold text-slate-950");
                builder.AddContent(251, approval.Action);
                builder.CloseElement();
                builder.AddMarkupContent(252, "\n                                    ");
                builder.OpenElement(253, "p");
                builder.AddAttribute(254, "class", "mt-1 text-xs leading-5 text-slate-600");
                builder.AddContent(255, approval.Summary);
                builder.CloseElement();
                if (!string.IsNullOrWhiteSpace(approval.ExpectedImpact))
                {
                    builder.OpenElement(256, "p");
                    builder.AddAttribute(257, "class", "mt-2 text-xs leading-5 text-slate-500");
                    builder.AddMarkupContent(258, "<strong>Impact:</strong> ");
                    builder.AddContent(259, approval.ExpectedImpact);
                    builder.CloseElement();
                }
                builder.OpenElement(260, "div");
                builder.AddAttribute(261, "class", "mt-3 flex gap-2");
                builder.OpenElement(262, "button");
                builder.AddAttribute(263, "type", "button");
                builder.AddAttribute(264, "class", "rounded-full bg-slate-950 px-3 py-1.5 text-xs font-bold text-white");
                // Each lambda captures its own approval, because foreach gives every iteration a
                // fresh variable, so each button acts on the approval it is drawn next to. Unlike
                // the header buttons, Approve and Reject are not disabled while busy.
                builder.AddAttribute(265, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ApproveAsync(approval)));
                builder.AddMarkupContent(266, "Approve &amp; Run");
                builder.CloseElement();
                builder.AddMarkupContent(267, "\n                                        ");
                builder.OpenElement(268, "button");
                builder.AddAttribute(269, "type", "button");
                builder.AddAttribute(270, "class", "rounded-full border border-slate-300 bg-white px-3 py-1.5 text-xs font-bold text-slate-700");
                builder.AddAttribute(271, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RejectAsync(approval)));
                builder.AddContent(272, "Reject");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(273, "\n\n                ");

        builder.OpenElement(274, "section");
        builder.OpenElement(275, "div");
        builder.AddAttribute(276, "class", "mb-2 flex items-center justify-between");
        builder.AddMarkupContent(277, "<h3 class=\"text-xs font-black uppercase tracking-[0.2em] text-slate-500\">Artifacts</h3>\n                        ");
        builder.OpenElement(278, "span");
        builder.AddAttribute(279, "class", "rounded-full bg-emerald-50 px-2 py-1 text-xs font-bold text-emerald-700");
        builder.AddContent(280, model.Artifacts.Count);
        builder.CloseElement();
        builder.CloseElement();
        if (model.Artifacts.Count == 0)
        {
            builder.AddMarkupContent(281, "<p class=\"rounded-2xl bg-slate-50 p-3 text-sm text-slate-500\">No artifact yet.</p>");
        }
        else
        {
            builder.OpenElement(282, "div");
            builder.AddAttribute(283, "class", "space-y-2");
            // Only the first 30 artifacts get buttons, while the counter above shows the full
            // count. With 45 artifacts, the chip reads 45 and 30 buttons are listed.
            foreach (var artifact in model.Artifacts.Take(30))
            {
                builder.OpenElement(284, "button");
                builder.AddAttribute(285, "type", "button");
                builder.AddAttribute(286, "class", "w-full rounded-2xl border border-slate-200 bg-slate-50 p-3 text-left transition hover:border-teal-300 hover:bg-teal-50");
                // Clicking forwards the artifact to the binding service. The preview section below
                // reads Overlay.SelectedArtifact and SelectedArtifactContent, not anything stored
                // in this component.
                builder.AddAttribute(287, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PreviewArtifactAsync(artifact)));
                builder.OpenElement(288, "div");
                builder.AddAttribute(289, "class", "text-[10px] font-black uppercase tracking-[0.14em] text-slate-500");
                builder.AddContent(290, artifact.Type);
                builder.CloseElement();
                builder.AddMarkupContent(291, "\n                                    ");
                builder.OpenElement(292, "div");
                builder.AddAttribute(293, "class", "mt-1 line-clamp-2 text-sm font-bold text-slate-900");
                builder.AddContent(294, artifact.Summary);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        // The preview appears only while the overlay service holds a selected artifact, and its
        // body is rendered as plain text in a pre block.
        if (Overlay.SelectedArtifact is not null)
        {
            builder.OpenElement(295, "section");
            builder.AddAttribute(296, "class", "mt-5 rounded-2xl border border-teal-200 bg-teal-50 p-3");
            builder.AddMarkupContent(297, "<div class=\"text-xs font-black uppercase tracking-[0.18em] text-teal-700\">Preview</div>\n                        ");
            builder.OpenElement(298, "h4");
            builder.AddAttribute(299, "class", "mt-1 text-sm font-extrabold text-slate-950");
            builder.AddContent(300, Overlay.SelectedArtifact.Type);
            builder.CloseElement();
            builder.AddMarkupContent(301, "\n                        ");
            builder.OpenElement(302, "pre");
            builder.AddAttribute(303, "class", "mt-3 max-h-72 overflow-auto whitespace-pre-wrap rounded-xl bg-white p-3 text-xs leading-5 text-slate-700");
            builder.AddContent(304, Overlay.SelectedArtifactContent);
            builder.CloseElement();
            builder.AddMarkupContent(305, "\n                        ");
            builder.OpenElement(306, "button");
            builder.AddAttribute(307, "type", "button");
            builder.AddAttribute(308, "class", "mt-3 rounded-full bg-teal-700 px-3 py-1.5 text-xs font-bold text-white");
            // Add to Canvas passes no argument; the binding service works from its own idea of the
            // selected artifact.
            builder.AddAttribute(309, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddSelectedArtifactToCanvasAsync));
            builder.AddContent(310, "Add to Canvas");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Subscribes once per component instance. Dispose removes the same handler, so the two must
    /// stay paired.
    /// </summary>
    protected override void OnInitialized()
    {
        Overlay.OnChange += HandleOverlayChanged;
    }

    private void HandleOverlayChanged()
    {
        // OnChange may be raised outside the renderer's context, so StateHasChanged is marshalled
        // through InvokeAsync. The returned task is discarded on purpose, so the raiser does not
        // wait for the render.
        _ = InvokeAsync(StateHasChanged);
    }

    private void Close()
    {
        Overlay.Close();
    }

    /// <summary>
    /// The lifecycle handlers check Current again at click time, because the overlay can be closed
    /// or cleared between the render that drew the button and the click. With no model they do
    /// nothing.
    /// </summary>
    private Task RefreshAsync()
    {
        if (Overlay.Current is null)
        {
            return Task.CompletedTask;
        }

        return CompanyBinding.OpenCompanyGraphAsync(Overlay.Current.RootNode);
    }

    private Task PauseCompanyAsync()
    {
        if (Overlay.Current is null)
        {
            return Task.CompletedTask;
        }

        return CompanyBinding.PauseCompanyAsync(Overlay.Current.RootNode);
    }

    private Task ResumeCompanyAsync()
    {
        if (Overlay.Current is null)
        {
            return Task.CompletedTask;
        }

        return CompanyBinding.ResumeCompanyAsync(Overlay.Current.RootNode);
    }

    private Task ArchiveCompanyAsync()
    {
        if (Overlay.Current is null)
        {
            return Task.CompletedTask;
        }

        return CompanyBinding.ArchiveCompanyAsync(Overlay.Current.RootNode);
    }

    private Task RemoveCompanyAsync()
    {
        if (Overlay.Current is null)
        {
            return Task.CompletedTask;
        }

        return CompanyBinding.RemoveCompanyAsync(Overlay.Current.RootNode);
    }

    /// <summary>
    /// Approval and artifact handlers pass the clicked item straight through without checking
    /// Current, since the item itself identifies the target.
    /// </summary>
    private Task ApproveAsync(CompanyCoreApproval approval)
    {
        return CompanyBinding.ApproveAndRunAsync(approval);
    }

    private Task RejectAsync(CompanyCoreApproval approval)
    {
        return CompanyBinding.RejectAsync(approval);
    }

    private Task PreviewArtifactAsync(CompanyCoreArtifact artifact)
    {
        return CompanyBinding.PreviewArtifactAsync(artifact);
    }

    private Task AddSelectedArtifactToCanvasAsync()
    {
        return CompanyBinding.AddSelectedArtifactToCanvasAsync();
    }

    /// <summary>
    /// Banner colour priority matches the text order used when rendering: error is red, then notice
    /// is amber, and otherwise the busy banner is cyan. Whitespace-only messages are skipped here.
    /// </summary>
    private string GetBannerClass()
    {
        if (!string.IsNullOrWhiteSpace(Overlay.ErrorMessage))
        {
            return "bg-red-50 text-red-700";
        }

        if (!string.IsNullOrWhiteSpace(Overlay.NoticeMessage))
        {
            return "bg-amber-50 text-amber-800";
        }

        return "bg-cyan-50 text-cyan-800";
    }

    /// <summary>
    /// Used only for the Send button's disabled state. SubmitFollowUpTaskAsync repeats the same
    /// check itself, so a stale enabled button still cannot submit blank text.
    /// </summary>
    private bool CanSubmitFollowUpTask()
    {
        return Overlay.Current is not null &&
               !string.IsNullOrWhiteSpace(followUpInstruction);
    }

    /// <summary>
    /// Captures the model before awaiting, so the task goes to the root node that was current at
    /// click time even if the overlay changes during the call.
    /// </summary>
    private async Task SubmitFollowUpTaskAsync()
    {
        var model = Overlay.Current;
        if (model is null || string.IsNullOrWhiteSpace(followUpInstruction))
        {
            return;
        }

        // The instruction is trimmed, then the field is cleared before the await, so the next
        // render shows an empty textarea while the request runs. If the call fails, the text is
        // not restored.
        var normalizedInstruction = followUpInstruction.Trim();
        followUpInstruction = string.Empty;
        // runImmediately: true queues the task and starts it at once.
        await CompanyBinding.SubmitFollowUpTaskAsync(
            model.RootNode,
            normalizedInstruction,
            runImmediately: true);
    }

    /// <summary>
    /// Adds up the counts of eight growth collections, each counting as 0 when Growth is null. For
    /// example, 3 experiments and 2 signals with everything else empty gives 5.
    /// </summary>
    private static int GetGrowthCount(CompanyGraphOverlayModel model)
    {
        return (model.Growth?.Experiments.Count ?? 0) +
               (model.Growth?.Signals.Count ?? 0) +
               (model.Growth?.Assets.Count ?? 0) +
               (model.Growth?.Metrics.Count ?? 0) +
               (model.Growth?.Decisions.Count ?? 0) +
               (model.Growth?.PainClusters.Count ?? 0) +
               (model.Growth?.MessageVariants.Count ?? 0) +
               (model.Growth?.DemoScenarios.Count ?? 0);
    }

    /// <summary>
    /// Same pattern over six revenue collections. A null Revenue gives 0, which the tile shows
    /// as-is.
    /// </summary>
    private static int GetRevenueCount(CompanyGraphOverlayModel model)
    {
        return (model.Revenue?.Experiments.Count ?? 0) +
               (model.Revenue?.Metrics.Count ?? 0) +
               (model.Revenue?.Decisions.Count ?? 0) +
               (model.Revenue?.SocialSignals.Count ?? 0) +
               (model.Revenue?.ViralPatterns.Count ?? 0) +
               (model.Revenue?.ContentAssets.Count ?? 0);
    }

    /// <summary>
    /// Status matching lowercases the input first, so "WaitingForApproval" and "waitingforapproval"
    /// both hit the same case. Any unlisted status gets the neutral default. GetStatusColor below
    /// uses the same keys and must be kept in step with this method.
    /// </summary>
    private static string GetStatusBackground(string status)
    {
        return status.ToLowerInvariant() switch
        {
            "running" => "#dbeafe",
            "completed" => "#dcfce7",
            "failed" => "#fee2e2",
            "waitingforapproval" => "#fef3c7",
            _ => "#f1f5f9"
        };
    }

    private static string GetStatusColor(string status)
    {
        return status.ToLowerInvariant() switch
        {
            "running" => "#1d4ed8",
            "completed" => "#166534",
            "failed" => "#991b1b",
            "waitingforapproval" => "#92400e",
            _ => "#475569"
        };
    }

    /// <summary>
    /// Progress is treated as a fraction: 0.456 becomes 45.6, which is formatted as "46%". Values
    /// of 1.7 or −0.2 clamp to 100 and 0.
    /// </summary>
    private static string GetProgressStyle(double progress)
    {
        var width = Math.Clamp(progress * 100d, 0d, 100d);
        return $"width:{width:0}%";
    }

    /// <summary>
    /// Unlike the status helpers, this match is exact and case-sensitive, so "growthvalidation",
    /// null or an empty string all fall to "Auto / General".
    /// </summary>
    private static string GetExecutionModeLabel(string executionMode)
    {
        return executionMode switch
        {
            "GrowthValidation" => "Growth Validation",
            "RevenueAffiliate" => "Revenue / Affiliate",
            "ProductBuild" => "Product Build",
            "ResearchOnly" => "Research Only",
            "GeneralCompany" => "General Company",
            _ => "Auto / General"
        };
    }

    /// <summary>
    /// Removes the OnChange handler so the service stops holding this component and no longer asks
    /// a disposed component to re-render.
    /// </summary>
    public void Dispose()
    {
        Overlay.OnChange -= HandleOverlayChanged;
    }
}
