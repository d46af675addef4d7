/*
 * Renders one mind-map node as a Blazor component and then renders each of its children as a
 * nested instance of itself. The markup depends on the node's content type: memo, text, note, pdf
 * or directory. For memos, values in the node's Metadata dictionary decide the styling, the
 * badges, the agent role selector and the output-artifact buttons. ShouldRender keeps a snapshot
 * of the node's fields, a metadata signature, the selection and the hover, and renders again only
 * when one of them differs. OnInitialized takes the first snapshot. Role changes go to
 * MindMapStateService, artifact clicks go out through OnCodeNoteArtifactOpen, and PDFs open
 * through JavaScript interop.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Timers;
using Microsoft.JSInterop;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using ZalvoTo.Shared.Services;
using ZalvoTo.Core.Models;
using Markdig;
using ZalvoTo.Shared.Services.CompanyCore;
using System.Text.Json;
using ZalvoTo.Shared.Services.CodeNotes;

namespace ZalvoTo.Shared.Pages.Shared
{
	/// <summary>
	/// Hover is tracked inside this instance through the wrapper's mouse events. Selection is read
	/// from MindMapStateService each time ShouldRender runs, so the two states come from different
	/// sources but are compared the same way.
	/// </summary>
	public class MapNode : ComponentBase, IDisposable
	{
        [Inject] private IJSRuntime JS { get; set; } = null!;
        [Inject] private ZalvoTo.Core.Interfaces.IStorageService StorageService { get; set; } = null!;
        /// <summary>
        /// Provides the currently selected node for UpdateSelectionState and receives role changes
        /// from the inline role selector.
        /// </summary>
        [Inject] private MindMapStateService StateService { get; set; } = null!;

        /// <summary>
        /// Every render path and helper reads Node without a null check, so the parent must always
        /// supply it.
        /// </summary>
        [Parameter] public NodeModel Node { get; set; } = null!;
        /// <summary>
        /// Only the text content type reads this. The exact value "high" gives the lod-high class,
        /// and any other value, including different casing, gives lod-low.
        /// </summary>
        [Parameter] public string LodLevel { get; set; } = "high";
        /// <summary>
        /// Passed on to every child instance, so an artifact click anywhere in the subtree reaches
        /// the same handler.
        /// </summary>
        [Parameter] public EventCallback<CodeNoteArtifactOpenRequest> OnCodeNoteArtifactOpen { get; set; }
        /// <summary>
        /// Child instances are not given this value, so nested nodes keep the default false and
        /// never show the Plan/Execute row.
        /// </summary>
        [Parameter] public bool RenderAgentCommandInlineActions { get; set; }

		/// <summary>
		/// One pipeline is shared by all instances. Soft line breaks become hard breaks, so a
		/// single newline in a response shows as a line break. Raw HTML in the source is not
		/// treated as markup, which matters because the output is inserted unescaped at the
		/// markdown-content element.
		/// </summary>
		private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
			.UseAdvancedExtensions()
			.UseSoftlineBreakAsHardlineBreak()
			.DisableHtml()
			.Build();
        /// <summary>
        /// The array order is the order of the role dropdown options. Any role left out of this
        /// array cannot be chosen from the inline selector.
        /// </summary>
        private static readonly AgentRole[] MindCanvasAgentRoleOptions =
        {
            AgentRole.Researcher,
            AgentRole.Marketer,
            AgentRole.Planner,
            AgentRole.Programmer,
            AgentRole.Reviewer,
            AgentRole.Ops,
            AgentRole.Ceo,
            AgentRole.Specialist
        };

        /// <summary>
        /// Holds the HTML last produced by EnsureMarkdownCache. It stays null until the first
        /// text-node render.
        /// </summary>
        private string cachedMarkdownHtml = null;
        /// <summary>
        /// Holds the untruncated response text that cachedMarkdownHtml was built from.
        /// EnsureMarkdownCache compares against it to skip reconversion.
        /// </summary>
        private string cachedMarkdownSource = null;
        /// <summary>
        /// Stays false until the first markdown conversion, so that first call always converts
        /// whatever the cached source holds.
        /// </summary>
        private bool hasBeenRenderedAsHigh = false;
        /// <summary>
        /// The previous* fields below are the snapshot that ShouldRender compares against. Only
        /// UpdatePreviousState writes them.
        /// </summary>
        private Guid previousNodeId;
        private string previousResponse;
        private string previousPrompt;
        private bool previousIsLoading;
        private string previousMetadataSignature;
        private bool previousIsSelected;
        private bool previousIsHovered;
        /// <summary>
        /// Recomputed from the state service at the start of every ShouldRender call, not when the
        /// selection changes.
        /// </summary>
        private bool isSelected = false;
        /// <summary>
        /// Changed only by the wrapper's mouse enter and leave handlers.
        /// </summary>
        private bool isHovered = false;
        private int previousWidth;
        private int previousHeight;
        // The node's type and the flags its menu shows (NodeMenu redraws only when this view does).
        private string previousKindState;

		/// <summary>
		/// Builds an outer wrapper holding the node menu when needed, then a map-node div with
		/// content for the node's type, then a container of child nodes. Each element and attribute
		/// is added in a fixed sequence of open and close calls.
		/// </summary>
		protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
		{
        // The hover handlers sit on this wrapper, so the pointer counts as hovering while it is
        // over the node's own content and also over its children container.
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "map-node-instance-wrapper");
        __builder.AddAttribute(2, "onmouseenter", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Action(HandleMouseEnter)));
        __builder.AddAttribute(3, "onmouseleave", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Action(HandleMouseLeave)));
        __builder.AddAttribute(4, "b-yfe2jwc13i");
            // The menu exists only while selected or hovered. Because of this,
            // GetNodeMenuVisibilityClass always returns the visible class when it is called here.
            if (isSelected || isHovered)
            {
                __builder.OpenElement(5, "div");
                __builder.AddAttribute(6, "class", "node-menu-wrapper " + GetNodeMenuVisibilityClass());
                __builder.AddAttribute(7, "b-yfe2jwc13i");
                __builder.OpenComponent<NodeMenu>(8);
                __builder.AddComponentParameter(9, "Node", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ZalvoTo.Core.Models.NodeModel>(Node));
                __builder.CloseComponent();
                __builder.CloseElement();
            }
            __builder.OpenElement(10, "div");
            __builder.AddAttribute(11, "class", "map-node");
            __builder.AddAttribute(12, "b-yfe2jwc13i");
            // The switch is case-sensitive. An unknown content type leaves the map-node div empty,
            // but the children are still rendered below it.
            switch (Node.ContentType)
            {
                case "memo":
                    // The SemanticType value picks between the agent, code-note and plain-memo
                    // variants. Every comparison ignores case, so "agentcommand" counts as an
                    // agent command.
                    string memoSemanticType = GetMetadata("SemanticType") ?? string.Empty;
                    bool isAgentCommandMemo = string.Equals(memoSemanticType, "AgentCommand", StringComparison.OrdinalIgnoreCase);
                    bool isMindCanvasAgentMemo = string.Equals(memoSemanticType, "MindCanvasAgent", StringComparison.OrdinalIgnoreCase);
                    bool isAgentStyledMemo = isAgentCommandMemo || isMindCanvasAgentMemo;
                    bool isCodeNoteMemo = string.Equals(memoSemanticType, "CodeNote", StringComparison.OrdinalIgnoreCase);
                    // Agent-styled memos read the AgentCommand keys. All other memos, including
                    // plain ones with no SemanticType, read the CodeNote keys, so a plain memo
                    // that has CodeNoteStatus set still shows that status pill.
                    string memoEventStatus = isAgentStyledMemo ? GetMetadata("AgentCommandStatus") : GetMetadata("CodeNoteStatus");
                    string memoEventMode = isAgentStyledMemo ? GetMetadata("AgentCommandMode") : GetMetadata("CodeNoteSyncState");
                    // The requested-role pill appears only for AgentCommand memos, not for
                    // MindCanvasAgent memos, even though both show the role selector.
                    string memoRequestedRole = isAgentCommandMemo ? GetMetadata("AgentCommandRequestedRole") : null;
                    string memoBadge = isAgentStyledMemo ? "AC" : (isCodeNoteMemo ? "CN" : "MEMO");
                    // Agent-styled memos show only the objective text that comes before the first
                    // "## " heading. Other memos show the whole response.
                    string memoBody = !isAgentStyledMemo
                        ? (Node.Response ?? string.Empty)
                        : GetAgentCommandObjectiveText();
                    // Artifacts are parsed for every memo, but the button row below appears only
                    // for code notes.
                    IReadOnlyList<string> codeNoteArtifacts = GetCodeNoteOutputArtifacts();
                    // Two buttons at most are shown. For example, five distinct artifacts give two
                    // buttons and a hidden count of 3, shown as "+3".
                    List<string> visibleCodeNoteArtifacts = codeNoteArtifacts.Take(2).ToList();
                    int hiddenCodeNoteArtifactCount = Math.Max(0, codeNoteArtifacts.Count - visibleCodeNoteArtifacts.Count);
                    // When the node has no positive size, agent-styled memos default to 500 wide
                    // and all other memos to 400. The default height is 300 in both cases.
                    int agentCommandWidth = Node.Width > 0 ? Node.Width : (isAgentStyledMemo ? 500 : 400);
                    int agentCommandHeight = Node.Height > 0 ? Node.Height : (isAgentStyledMemo ? 300 : 300);
                    bool showAgentCommandActions = RenderAgentCommandInlineActions && isAgentStyledMemo;
                    // The body leaves a smaller bottom gap of 8 when a footer row follows it,
                    // either the action buttons or the artifact row, and 14 otherwise.
                    int eventBodyBottomSpacing = showAgentCommandActions || (isCodeNoteMemo && visibleCodeNoteArtifacts.Count > 0) ? 8 : 14;
                    __builder.OpenElement(13, "div");
                    __builder.AddAttribute(14, "class", "map-node-bubble map-node-note map-node-code-note");
                    __builder.AddAttribute(15, "style", "width: " + agentCommandWidth.ToString() + "px; height: " + agentCommandHeight.ToString() + "px; box-sizing: border-box; overflow: hidden; display: flex; flex-direction: column;");
                    __builder.AddAttribute(16, "data-node-id", Node.Id);
                    __builder.AddAttribute(17, "b-yfe2jwc13i");
                    __builder.OpenElement(18, "div");
                    __builder.AddAttribute(19, "style", "padding: 12px 16px 0 16px;");
                    __builder.AddAttribute(20, "b-yfe2jwc13i");
                    __builder.OpenElement(21, "div");
                    __builder.AddAttribute(22, "style", "display: flex; align-items: flex-start; justify-content: space-between; gap: 8px; margin-bottom: 8px;");
                    __builder.AddAttribute(23, "b-yfe2jwc13i");
                    __builder.OpenElement(24, "input");
                    // The input's value is written one way from GetMemoTitleValue, and no input or
                    // change handler is attached here.
                    __builder.AddAttribute(25, "id", "node-memo-title-" + Node.Id.ToString());
                    __builder.AddAttribute(26, "class", "code-note-title-input");
                    __builder.AddAttribute(27, "type", "text");
                    __builder.AddAttribute(28, "value", GetMemoTitleValue(isAgentStyledMemo, isCodeNoteMemo));
                    __builder.AddAttribute(29, "style", "flex: 1 1 auto; min-width: 0; border: 0; background: transparent; color: #111827; font-size: 14px; font-weight: 700; line-height: 1.3; outline: none;");
                    __builder.AddAttribute(30, "spellcheck", "false");
                    __builder.AddAttribute(31, "b-yfe2jwc13i");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(32, "\n\t\t\t\t\t\t\t");
                    __builder.OpenElement(33, "div");
                    __builder.AddAttribute(34, "style", "display: flex; gap: 6px; flex-wrap: wrap; justify-content: flex-end; align-items: center;");
                    __builder.AddAttribute(35, "b-yfe2jwc13i");
                    __builder.OpenElement(36, "span");
                    // The badge colours switch between an indigo scheme for agent-styled memos and
                    // a sky-blue scheme for code notes and plain memos.
                    __builder.AddAttribute(37, "style", "display: inline-flex; align-items: center; height: 20px; padding: 0 8px; border-radius: 999px; background: " + (isAgentStyledMemo ? "#e0e7ff" : "#e0f2fe") + "; color: " + (isAgentStyledMemo ? "#4338ca" : "#075985") + "; font-size: 10px; font-weight: 800;");
                    __builder.AddAttribute(38, "b-yfe2jwc13i");
                    __builder.AddContent(39, memoBadge);
                    __builder.CloseElement();
                    if (!string.IsNullOrWhiteSpace(memoEventStatus))
                    {
                        __builder.OpenElement(40, "span");
                        __builder.AddAttribute(41, "style", "display: inline-flex; align-items: center; height: 20px; padding: 0 8px; border-radius: 999px; background: #f1f5f9; color: #334155; font-size: 10px; font-weight: 700;");
                        __builder.AddAttribute(42, "b-yfe2jwc13i");
                        __builder.AddContent(43, memoEventStatus);
                        __builder.CloseElement();
                    }
                    if (!string.IsNullOrWhiteSpace(memoEventMode))
                    {
                        __builder.OpenElement(44, "span");
                        __builder.AddAttribute(45, "style", "display: inline-flex; align-items: center; height: 20px; padding: 0 8px; border-radius: 999px; background: #fef3c7; color: #92400e; font-size: 10px; font-weight: 700;");
                        __builder.AddAttribute(46, "b-yfe2jwc13i");
                        __builder.AddContent(47, memoEventMode);
                        __builder.CloseElement();
                    }
                    if (!string.IsNullOrWhiteSpace(memoRequestedRole))
                    {
                        __builder.OpenElement(48, "span");
                        __builder.AddAttribute(49, "style", "display: inline-flex; align-items: center; height: 20px; padding: 0 8px; border-radius: 999px; background: #ecfeff; color: #155e75; font-size: 10px; font-weight: 700;");
                        __builder.AddAttribute(50, "b-yfe2jwc13i");
                        __builder.AddContent(51, memoRequestedRole);
                        __builder.CloseElement();
                    }
                    // The role selector appears for both AgentCommand and MindCanvasAgent memos.
                    if (isAgentStyledMemo)
                    {
                        __builder.OpenElement(52, "select");
                        __builder.AddAttribute(53, "class", "agent-role-select agent-role-select-inline");
                        __builder.AddAttribute(54, "title", "Agent role");
                        // The selected option comes from the requested-role metadata, falling back
                        // to Researcher when that value is missing or does not parse.
                        __builder.AddAttribute(55, "value", CurrentMindCanvasAgentRole.ToString());
                        // Disabled while the command status is Running or Paused, so the role
                        // cannot change mid-run.
                        __builder.AddAttribute(56, "disabled", IsMindCanvasAgentRoleLocked);
                        __builder.AddAttribute(57, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, new global::System.Action<Microsoft.AspNetCore.Components.ChangeEventArgs>(HandleMindCanvasAgentRoleChanged)));
                        // Stopping propagation of change, click and mousedown keeps interaction
                        // with the dropdown from reaching handlers on ancestor elements.
                        Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 58, "onchange", true);
                        Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 59, "onclick", true);
                        Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 60, "onmousedown", true);
                        __builder.AddAttribute(61, "b-yfe2jwc13i");
                        foreach (AgentRole role in MindCanvasAgentRoleOptions)
                        {
                            __builder.OpenElement(62, "option");
                            __builder.AddAttribute(63, "value", role.ToString());
                            __builder.AddAttribute(64, "b-yfe2jwc13i");
                            __builder.AddContent(65, GetMindCanvasAgentRoleLabel(role));
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(66, "\n\t\t\t\t\t\t<hr style=\"border: none; border-top: 1px solid #e5e7eb; margin: 0 0 10px 0;\" b-yfe2jwc13i>");
                    __builder.CloseElement();
                    // The loading line shows only while loading and before any response text
                    // exists. It disappears as soon as the first text arrives, even if loading is
                    // still true.
                    if (Node.IsLoading && string.IsNullOrEmpty(Node.Response))
                    {
                        __builder.OpenElement(67, "div");
                        __builder.AddAttribute(68, "id", "node-loading-" + Node.Id.ToString());
                        __builder.AddAttribute(69, "class", "flex items-center gap-1.5 text-gray-500 italic text-sm");
                        __builder.AddAttribute(70, "style", "padding: 0 16px 12px 16px;");
                        __builder.AddAttribute(71, "b-yfe2jwc13i");
                        __builder.AddMarkupContent(72, "<span b-yfe2jwc13i>AI is generating a response...</span>\n\t                        <i class=\"fa-solid fa-spinner fa-spin\" b-yfe2jwc13i></i>");
                        __builder.CloseElement();
                    }
                    // The body text is set as the textarea's content, and no handler binds edits
                    // back to the node from here.
                    __builder.OpenElement(73, "textarea");
                    __builder.AddAttribute(74, "id", "node-response-" + Node.Id.ToString());
                    __builder.AddAttribute(75, "class", "code-note-body-input");
                    __builder.AddAttribute(76, "style", "width: calc(100% - 32px); flex: 1 1 0; min-height: 0; margin: 0 16px " + eventBodyBottomSpacing.ToString() + "px 16px; border: 0; border-radius: 18px; outline: none; resize: none; background: rgba(255, 255, 255, 0.72); box-shadow: inset 0 0 0 1px rgba(255, 255, 255, 0.78); color: #1f2937; font-size: 12px; line-height: 1.55;");
                    __builder.AddAttribute(77, "spellcheck", "false");
                    __builder.AddAttribute(78, "b-yfe2jwc13i");
                    __builder.AddContent(79, memoBody);
                    __builder.CloseElement();
                    // Neither button has a handler in this component. The action is identified
                    // only by its data-agent-command-action and data-node-id attributes, and
                    // stopping click propagation keeps the click from reaching ancestor handlers.
                    if (showAgentCommandActions)
                    {
                        __builder.OpenElement(80, "div");
                        __builder.AddAttribute(81, "style", "display: flex; flex: 0 0 auto; justify-content: flex-end; gap: 8px; margin: 0 16px 14px 16px; padding-top: 2px; position: relative; z-index: 2;");
                        __builder.AddAttribute(82, "b-yfe2jwc13i");
                        __builder.OpenElement(83, "button");
                        __builder.AddAttribute(84, "type", "button");
                        __builder.AddAttribute(85, "data-agent-command-action", "plan");
                        __builder.AddAttribute(86, "data-node-id", Node.Id);
                        __builder.AddAttribute(87, "style", "display: inline-flex; align-items: center; justify-content: center; height: 26px; padding: 0 10px; border-radius: 999px; border: 1px solid #cbd5e1; background: #ffffff; color: #334155; font-size: 10px; font-weight: 800; letter-spacing: 0.02em; cursor: pointer;");
                        Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 88, "onclick", true);
                        __builder.AddAttribute(89, "b-yfe2jwc13i");
                        __builder.AddContent(90, "Plan");
                        __builder.CloseElement();
                        __builder.AddMarkupContent(91, "\n\t\t\t\t\t\t\t");
                        __builder.OpenElement(92, "button");
                        __builder.AddAttribute(93, "type", "button");
                        __builder.AddAttribute(94, "data-agent-command-action", "execute");
                        __builder.AddAttribute(95, "data-node-id", Node.Id);
                        __builder.AddAttribute(96, "style", "display: inline-flex; align-items: center; justify-content: center; height: 26px; padding: 0 10px; border-radius: 999px; border: 1px solid #1d4ed8; background: #2563eb; color: #ffffff; font-size: 10px; font-weight: 800; letter-spacing: 0.02em; cursor: pointer;");
                        Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 97, "onclick", true);
                        __builder.AddAttribute(98, "b-yfe2jwc13i");
                        __builder.AddContent(99, "Execute");
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    if (isCodeNoteMemo && visibleCodeNoteArtifacts.Count > 0)
                    {
                        __builder.OpenElement(100, "div");
                        __builder.AddAttribute(101, "style", "display: flex; flex-wrap: wrap; align-items: center; gap: 6px; margin: 0 16px 14px 16px; padding-top: 2px;");
                        __builder.AddAttribute(102, "b-yfe2jwc13i");
                        __builder.AddMarkupContent(103, "<span style=\"display: inline-flex; align-items: center; height: 20px; padding: 0 8px; border-radius: 999px; background: #f8fafc; color: #475569; font-size: 10px; font-weight: 700;\" b-yfe2jwc13i>Outputs</span>");
                        foreach (string artifactPath in visibleCodeNoteArtifacts)
                        {
                            __builder.OpenElement(104, "button");
                            __builder.AddAttribute(105, "type", "button");
                            __builder.AddAttribute(106, "title", artifactPath);
                            __builder.AddAttribute(107, "style", "display: inline-flex; align-items: center; max-width: 172px; height: 22px; padding: 0 9px; border-radius: 999px; border: 1px solid #ddd6fe; background: #f5f3ff; color: #6d28d9; font-size: 10px; font-weight: 700; cursor: pointer; overflow: hidden; text-overflow: ellipsis; white-space: nowrap;");
                            Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 108, "onclick", true);
                            // The foreach variable is new on each iteration, so each button's
                            // lambda opens its own artifactPath.
                            __builder.AddAttribute(109, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new Func<Task>(() => {
                                        return OpenCodeNoteArtifactAsync(artifactPath);
                                    }
                                )));
                            __builder.AddAttribute(110, "b-yfe2jwc13i");
                            __builder.AddContent(111, GetArtifactLabel(artifactPath));
                            __builder.CloseElement();
                        }
                        // The pill shows how many distinct artifacts did not fit among the two
                        // visible buttons.
                        if (hiddenCodeNoteArtifactCount > 0)
                        {
                            __builder.OpenElement(112, "span");
                            __builder.AddAttribute(113, "style", "display: inline-flex; align-items: center; height: 20px; padding: 0 8px; border-radius: 999px; background: #f1f5f9; color: #64748b; font-size: 10px; font-weight: 700;");
                            __builder.AddAttribute(114, "b-yfe2jwc13i");
                            __builder.AddContent(115, "+");
                            __builder.AddContent(116, hiddenCodeNoteArtifactCount);
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                    }
                    // Stopping pointerdown and mousedown keeps a drag that starts on the resize
                    // handle from reaching handlers on ancestor elements.
                    __builder.OpenElement(117, "div");
                    __builder.AddAttribute(118, "class", "resize-handle");
                    __builder.AddAttribute(119, "data-node-id", Node.Id);
                    Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 120, "onpointerdown", true);
                    Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 121, "onmousedown", true);
                    __builder.AddAttribute(122, "b-yfe2jwc13i");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    break;

                case "text":
                    __builder.OpenElement(123, "div");
                    // The text bubble is the only content type whose class depends on LodLevel.
                    __builder.AddAttribute(124, "class", "map-node-bubble node-container " + (LodLevel == "high" ? "lod-high" : "lod-low"));
                    // When the width is not positive the attribute value is null, and the style
                    // attribute is left out.
                    __builder.AddAttribute(125, "style", Node.Width > 0 ? $"width: {Node.Width}px;" : null);
                    __builder.AddAttribute(126, "data-node-id", Node.Id);
                    __builder.AddAttribute(127, "b-yfe2jwc13i");
                    if (!string.IsNullOrEmpty(Node.Prompt))
                    {
                        __builder.OpenElement(128, "div");
                        __builder.AddAttribute(129, "class", "flex items-center gap-1.5 text-gray-900 font-bold mb-2 text-sm");
                        __builder.AddAttribute(130, "b-yfe2jwc13i");
                        __builder.OpenElement(131, "span");
                        __builder.AddAttribute(132, "class", "truncate");
                        __builder.AddAttribute(133, "b-yfe2jwc13i");
                        __builder.AddContent(134, Node.Prompt);
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    // The divider is shown only between a title and something below it, either a
                    // response or the loading line.
                    if (!string.IsNullOrEmpty(Node.Prompt))
                    {
                        if (!string.IsNullOrEmpty(Node.Response) || Node.IsLoading)
                        {
                            __builder.AddMarkupContent(135, "<hr class=\"border-t border-gray-200 my-2\" b-yfe2jwc13i>");
                        }
                    }
                    if (Node.IsLoading && string.IsNullOrEmpty(Node.Response))
                    {
                        __builder.OpenElement(136, "div");
                        __builder.AddAttribute(137, "id", "node-loading-" + Node.Id.ToString());
                        __builder.AddAttribute(138, "class", "flex items-center gap-1.5 text-gray-500 italic text-sm");
                        __builder.AddAttribute(139, "b-yfe2jwc13i");
                        __builder.AddMarkupContent(140, "<span b-yfe2jwc13i>AI is generating a response...</span>\n\t                            <i class=\"fa-solid fa-spinner fa-spin\" b-yfe2jwc13i></i>");
                        __builder.CloseElement();
                    }
                    __builder.OpenElement(141, "div");
                    __builder.AddAttribute(142, "id", "node-response-" + Node.Id.ToString());
                    __builder.AddAttribute(143, "class", "prose max-w-none text-sm text-gray-800 leading-normal");
                    __builder.AddAttribute(144, "b-yfe2jwc13i");
                    __builder.OpenElement(145, "div");
                    __builder.AddAttribute(146, "class", "simple-content");
                    __builder.AddAttribute(147, "b-yfe2jwc13i");
                    // The first 300 characters of plain text and the full markdown HTML are both
                    // always emitted, each in its own element.
                    __builder.AddContent(148, GetSimpleContent());
                    __builder.CloseElement();
                    // Called during rendering so the cached HTML matches the current response
                    // before it is written out.
                    EnsureMarkdownCache();
                    __builder.OpenElement(149, "div");
                    __builder.AddAttribute(150, "class", "markdown-content");
                    __builder.AddAttribute(151, "b-yfe2jwc13i");
                    // MarkupString inserts the HTML without escaping, so what reaches the page
                    // depends on the pipeline's DisableHtml setting.
                    __builder.AddContent(152, (Microsoft.AspNetCore.Components.MarkupString)(cachedMarkdownHtml ?? string.Empty));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(153, "\n\n\t\t\t\t\t");
                    __builder.OpenElement(154, "div");
                    __builder.AddAttribute(155, "class", "resize-handle");
                    __builder.AddAttribute(156, "data-node-id", Node.Id);
                    Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 157, "onpointerdown", true);
                    Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 158, "onmousedown", true);
                    __builder.AddAttribute(159, "b-yfe2jwc13i");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    break;

                case "note":
                    // Plain notes always get explicit pixel dimensions, defaulting to 400 by 300.
                    int noteWidth = Node.Width > 0 ? Node.Width : 400;
                    int noteHeight = Node.Height > 0 ? Node.Height : 300;
                    __builder.OpenElement(160, "div");
                    __builder.AddAttribute(161, "class", "map-node-bubble map-node-note");
                    __builder.AddAttribute(162, "style", "width: " + noteWidth.ToString() + "px; height: " + noteHeight.ToString() + "px; box-sizing: border-box; overflow: hidden; display: flex; flex-direction: column;");
                    __builder.AddAttribute(163, "data-node-id", Node.Id);
                    // The canvas script draws the note's company controls from its binding.
                    var noteCompany = CompanyBindingMetadata.Read(Node);
                    __builder.AddAttribute(239, "data-company-id", noteCompany.CompanyId);
                    __builder.AddAttribute(240, "data-company-status", noteCompany.Status);
                    __builder.AddAttribute(241, "data-company-message", noteCompany.LastMessage);
                    __builder.AddAttribute(164, "b-yfe2jwc13i");

                    // Check if the prompt is just a default title and we should hide it
                    var defaultTitles = new[] { "Note", "Pasted Text", "에이전트 메모" };
                    bool showTitle = !string.IsNullOrEmpty(Node.Prompt) &&
                                     !defaultTitles.Contains(Node.Prompt, StringComparer.OrdinalIgnoreCase);

                    if (showTitle)
                    {
                        __builder.OpenElement(165, "div");
                        __builder.AddAttribute(166, "style", "padding: 12px 16px 0 16px;");
                        __builder.AddAttribute(167, "b-yfe2jwc13i");
                        __builder.OpenElement(168, "div");
                        __builder.AddAttribute(169, "style", "font-weight: 600; color: #1f2937; font-size: 14px; margin-bottom: 8px;");
                        __builder.AddAttribute(170, "b-yfe2jwc13i");
                        __builder.AddContent(171, Node.Prompt);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(172, "\n\t\t\t\t\t\t<hr style=\"border: none; border-top: 1px solid #e5e7eb; margin: 0 0 0 0;\" b-yfe2jwc13i>");
                        __builder.CloseElement();
                    }

                    if (Node.IsLoading && string.IsNullOrEmpty(Node.Response))
                    {
                        __builder.OpenElement(173, "div");
                        __builder.AddAttribute(174, "id", "node-loading-" + Node.Id.ToString());
                        __builder.AddAttribute(175, "class", "flex items-center gap-1.5 text-gray-500 italic text-sm");
                        __builder.AddAttribute(176, "style", "padding: 12px 16px;");
                        __builder.AddAttribute(177, "b-yfe2jwc13i");
                        __builder.AddMarkupContent(178, "<span b-yfe2jwc13i>AI is generating a response...</span>\n\t                        <i class=\"fa-solid fa-spinner fa-spin\" b-yfe2jwc13i></i>");
                        __builder.CloseElement();
                    }

                    // Always render the textarea for plain notes so input stays active
                    __builder.OpenElement(179, "textarea");
                    __builder.AddAttribute(180, "id", "node-textarea-" + Node.Id.ToString());
                    __builder.AddAttribute(181, "class", "note-textarea");
                    // The extra top padding appears only when the title block sits above the
                    // textarea.
                    __builder.AddAttribute(182, "style", (showTitle ? "padding-top: 8px !important;" : "") + " flex: 1 1 auto; min-height: 0; pointer-events: auto; cursor: text; user-select: text;");
                    // Stopping mousedown propagation lets text selection and cursor placement in
                    // the note stay inside the textarea instead of reaching ancestor handlers.
                    Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 183, "onmousedown", true);
                    __builder.AddAttribute(184, "spellcheck", "false");
                    __builder.AddAttribute(185, "b-yfe2jwc13i");
                    __builder.AddContent(186, Node.Response);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(187, "\n\t\t\t\t\t\n\t\t\t\t\t");
                    __builder.OpenElement(188, "div");
                    __builder.AddAttribute(189, "class", "resize-handle");
                    __builder.AddAttribute(190, "data-node-id", Node.Id);
                    Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 191, "onpointerdown", true);
                    Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 192, "onmousedown", true);
                    __builder.AddAttribute(193, "b-yfe2jwc13i");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    break;

                case "pdf":
                    __builder.OpenElement(194, "div");
                    __builder.AddAttribute(195, "class", "map-node-bubble map-node-file");
                    // Width and height are each added only when positive. When neither is
                    // positive, the style is a single space.
                    __builder.AddAttribute(196, "style", (Node.Width > 0 ? $"width: {Node.Width}px;" : null) + " " + (Node.Height > 0 ? $"height: {Node.Height}px;" : null));
                    __builder.AddAttribute(197, "data-node-id", Node.Id);
                    __builder.AddAttribute(198, "b-yfe2jwc13i");
                    __builder.OpenElement(199, "button");
                    __builder.AddAttribute(200, "type", "button");
                    __builder.AddAttribute(201, "title", "Open PDF in new tab");
                    __builder.AddAttribute(202, "class", "file-link bg-transparent border-0 p-0 text-left cursor-pointer");
                    __builder.AddAttribute(203, "draggable", "false");
                    Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 204, "onclick", true);
                    // Clicks open the file through OpenPdfInNewTabAsync, and stopping propagation
                    // keeps the click from reaching ancestor handlers.
                    __builder.AddAttribute(205, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OpenPdfInNewTabAsync));
                    __builder.AddAttribute(206, "b-yfe2jwc13i");
                    __builder.OpenElement(207, "strong");
                    __builder.AddAttribute(208, "class", "prompt-text file-name");
                    __builder.AddAttribute(209, "b-yfe2jwc13i");
                    __builder.AddContent(210, Node.Prompt);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                    break;

                case "directory":
                    __builder.OpenElement(211, "div");
                    __builder.AddAttribute(212, "class", "map-node-bubble map-node-directory flex flex-col items-center justify-center p-4 bg-white border-2 border-yellow-400 rounded-lg shadow-sm");
                    __builder.AddAttribute(213, "style", (Node.Width > 0 ? $"width: {Node.Width}px;" : null) + " " + (Node.Height > 0 ? $"height: {Node.Height}px;" : null));
                    __builder.AddAttribute(214, "data-node-id", Node.Id);
                    __builder.AddAttribute(215, "b-yfe2jwc13i");
                    __builder.OpenElement(216, "div");
                    __builder.AddAttribute(217, "class", "directory-content flex flex-col items-center text-center overflow-hidden w-full");
                    __builder.AddAttribute(218, "b-yfe2jwc13i");
                    __builder.OpenElement(219, "strong");
                    __builder.AddAttribute(220, "class", "prompt-text text-gray-800 truncate w-full px-2");
                    __builder.AddAttribute(221, "title", Node.Prompt);
                    __builder.AddAttribute(222, "b-yfe2jwc13i");
                    __builder.AddContent(223, Node.Prompt);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(224, "\n\t                        ");
                    __builder.AddMarkupContent(225, "<div class=\"permission-status mt-1\" b-yfe2jwc13i><i class=\"fa-solid fa-lock text-gray-400 text-xs\" title=\"Permission required\" b-yfe2jwc13i></i></div>");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(226, "\n\t\t\t\t\t");
                    __builder.OpenElement(227, "div");
                    __builder.AddAttribute(228, "class", "resize-handle");
                    __builder.AddAttribute(229, "data-node-id", Node.Id);
                    Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 230, "onpointerdown", true);
                    Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 231, "onmousedown", true);
                    __builder.AddAttribute(232, "b-yfe2jwc13i");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    break;

                default:
                    break;
            }
        __builder.CloseElement();
            // Children render only when the list is non-null and non-empty. Each child receives
            // only Node and the artifact callback, so LodLevel and RenderAgentCommandInlineActions
            // keep their defaults in the subtree.
            if (Node.Children != null && Node.Children.Any())
            {
                __builder.OpenElement(233, "div");
                __builder.AddAttribute(234, "class", "map-node-children-container");
                __builder.AddAttribute(235, "b-yfe2jwc13i");
                foreach (var child in Node.Children)
                {
                    __builder.OpenComponent<MapNode>(236);
                    __builder.AddComponentParameter(237, "Node", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ZalvoTo.Core.Models.NodeModel>(child));
                    __builder.AddComponentParameter(238, "OnCodeNoteArtifactOpen", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<ZalvoTo.Shared.Services.CodeNotes.CodeNoteArtifactOpenRequest>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<ZalvoTo.Shared.Services.CodeNotes.CodeNoteArtifactOpenRequest>(this, OnCodeNoteArtifactOpen)));
                    __builder.CloseComponent();
                }
                __builder.CloseElement();
            }
        __builder.CloseElement();
        }

		/// <summary>
		/// Converts the response to HTML only on the first call or when the response text differs
		/// from the last converted text. Responses longer than 15000 characters are cut to that
		/// length and followed by a truncation notice; a 20000-character response, for example,
		/// converts only its first 15000 characters. The untruncated text is stored as the cache
		/// key, so a later edit beyond the cut still triggers reconversion. The result is always
		/// true and the caller ignores it.
		/// </summary>
		private bool EnsureMarkdownCache()
		{
			string raw = Node.Response ?? string.Empty;
			if (!hasBeenRenderedAsHigh || cachedMarkdownSource != raw)
			{
				string truncated = raw;
				if (truncated.Length > 15000)
				{
					truncated = truncated.Substring(0, 15000) + "\n\n...(Content Truncated for Performance)...";
				}
				cachedMarkdownHtml = Markdown.ToHtml(truncated, Pipeline);
				cachedMarkdownSource = raw;
				hasBeenRenderedAsHigh = true;
			}
			return true;
		}

		/// <summary>
		/// Returns an empty string for null or whitespace-only responses. Anything over 300
		/// characters is cut to 300 and given an ellipsis, so a 500-character response returns 300
		/// characters plus "…".
		/// </summary>
		private string GetSimpleContent()
		{
			string raw = Node.Response ?? string.Empty;
			if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
			if (raw.Length > 300) return raw.Substring(0, 300) + "…";
			return raw;
		}

		/// <summary>
		/// Returns null both when there is no Metadata dictionary and when the key is missing. Key
		/// matching follows the dictionary's own comparer.
		/// </summary>
		private string GetMetadata(string key)
		{
			if (Node.Metadata == null) return null;
			return Node.Metadata.TryGetValue(key, out string value) ? value : null;
		}

        /// <summary>
        /// Agent-styled memos show "Agent" when the trimmed prompt is blank or equals "Agent
        /// Command" in any casing, and show the prompt otherwise. Other memos show the trimmed
        /// prompt, or "Code Note" or "Memo" when it is blank.
        /// </summary>
        private string GetMemoTitleValue(bool isAgentStyledMemo, bool isCodeNote)
        {
            string prompt = Node.Prompt?.Trim();
            if (isAgentStyledMemo)
            {
                return string.IsNullOrWhiteSpace(prompt) || string.Equals(prompt, "Agent Command", StringComparison.OrdinalIgnoreCase)
                    ? "Agent"
                    : prompt;
            }
            if (!string.IsNullOrWhiteSpace(prompt))
            {
                return prompt;
            }
            return isCodeNote ? "Code Note" : "Memo";
        }

        /// <summary>
        /// The role name is parsed ignoring case, so "planner" gives Planner. A missing or
        /// unparsable value gives Researcher.
        /// </summary>
        private AgentRole CurrentMindCanvasAgentRole =>
            Enum.TryParse(GetMetadata("AgentCommandRequestedRole"), true, out AgentRole role)
                ? role
                : AgentRole.Researcher;

        /// <summary>
        /// Compares the status text, ignoring case, with the names of the Running and Paused
        /// command statuses. Any other status, or no status, leaves the selector enabled.
        /// </summary>
        private bool IsMindCanvasAgentRoleLocked
        {
            get
            {
                string status = GetMetadata("AgentCommandStatus");
                return string.Equals(status, ZalvoTo.Shared.Services.AgentCommands.AgentCommandStatus.Running.ToString(), StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(status, ZalvoTo.Shared.Services.AgentCommands.AgentCommandStatus.Paused.ToString(), StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Selected values that do not parse as a role are ignored. This component re-renders only
        /// if the state service's change shows up in a field that ShouldRender tracks, such as the
        /// requested-role metadata.
        /// </summary>
        private void HandleMindCanvasAgentRoleChanged(ChangeEventArgs args)
        {
            if (!Enum.TryParse(args.Value?.ToString(), true, out AgentRole role))
            {
                return;
            }
            StateService.SetAgentCommandRequestedRole(Node.Id, role);
        }

        /// <summary>
        /// Specialist is shown as "Agent" and Ceo as "CEO". Any role not listed falls back to its
        /// enum name.
        /// </summary>
        private static string GetMindCanvasAgentRoleLabel(AgentRole role) =>
            role switch
            {
                AgentRole.Ceo => "CEO",
                AgentRole.Planner => "Planner",
                AgentRole.Researcher => "Researcher",
                AgentRole.Programmer => "Programmer",
                AgentRole.Reviewer => "Reviewer",
                AgentRole.Marketer => "Marketer",
                AgentRole.Ops => "Ops",
                AgentRole.Specialist => "Agent",
                _ => role.ToString()
            };

        /// <summary>
        /// Normalizes CRLF line endings to LF and returns the text before the first line that
        /// starts with "## ", trimmed. For example, "Fix login\n\n## Plan\n..." returns "Fix
        /// login". A response that opens with "## " returns an empty string.
        /// </summary>
        private string GetAgentCommandObjectiveText()
        {
            string raw = Node.Response ?? string.Empty;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return string.Empty;
            }

            string normalized = raw.Replace("\r\n", "\n", StringComparison.Ordinal);
            if (normalized.StartsWith("## ", StringComparison.Ordinal))
            {
                return string.Empty;
            }

            int sectionIndex = normalized.IndexOf("\n## ", StringComparison.Ordinal);
            return sectionIndex < 0 ? normalized.Trim() : normalized.Substring(0, sectionIndex).Trim();
        }

		/// <summary>
		/// Refreshes the selection first so that a selection change made elsewhere triggers a
		/// render. The snapshot is updated only when this method returns true, so the next call
		/// compares against what was last rendered.
		/// </summary>
		protected override bool ShouldRender()
		{
			// 선택/호버 상태 업데이트
			UpdateSelectionState();
			
			// 노드 ID가 변경되었으면 무조건 렌더링
			if (previousNodeId != Node.Id)
			{
				UpdatePreviousState();
				return true;
			}
			
			// 다른 속성들이 변경되었는지 확인
			if (previousResponse != Node.Response ||
				previousPrompt != Node.Prompt ||
				previousIsLoading != Node.IsLoading ||
                previousMetadataSignature != GetRenderMetadataSignature() ||
				previousWidth != Node.Width || 
				previousHeight != Node.Height ||
				previousIsSelected != isSelected ||
				previousIsHovered != isHovered ||
				previousKindState != $"{Node.ContentType}|{Node.IsAiEnabled}|{Node.IsWordWrap}")
			{
				UpdatePreviousState();
				return true;
			}
			
			return false;
		}

		/// <summary>
		/// The kind string must match the one built in ShouldRender exactly, or every call would
		/// look like a change and always render.
		/// </summary>
		private void UpdatePreviousState()
		{
			previousNodeId = Node.Id;
			previousResponse = Node.Response;
			previousPrompt = Node.Prompt;
			previousIsLoading = Node.IsLoading;
            previousMetadataSignature = GetRenderMetadataSignature();
			previousWidth = Node.Width;
			previousHeight = Node.Height;
			previousIsSelected = isSelected;
			previousIsHovered = isHovered;
			previousKindState = $"{Node.ContentType}|{Node.IsAiEnabled}|{Node.IsWordWrap}";
		}

        /// <summary>
        /// Agent-styled memos are keyed on their semantic type, status, mode, requested role and
        /// mission id. All other nodes are keyed on their semantic type, code-note status, sync
        /// state, the raw artifact JSON text and the company binding signature. A change to a key
        /// not listed here does not re-render the node on its own.
        /// </summary>
        private string GetRenderMetadataSignature()
        {
            string semanticType = GetMetadata("SemanticType") ?? string.Empty;
            if (string.Equals(semanticType, "AgentCommand", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(semanticType, "MindCanvasAgent", StringComparison.OrdinalIgnoreCase))
            {
                string status = GetMetadata("AgentCommandStatus") ?? string.Empty;
                string mode = GetMetadata("AgentCommandMode") ?? string.Empty;
                string requestedRole = GetMetadata("AgentCommandRequestedRole") ?? string.Empty;
                string missionId = GetMetadata("AgentCommandMissionId") ?? string.Empty;
                return $"{semanticType}|{status}|{mode}|{requestedRole}|{missionId}";
            }

            string codeNoteStatus = GetMetadata("CodeNoteStatus") ?? string.Empty;
            string codeNoteSyncState = GetMetadata("CodeNoteSyncState") ?? string.Empty;
            string codeNoteArtifacts = GetMetadata("CodeNoteOutputArtifacts") ?? string.Empty;
            string boundCompanySignature = ZalvoTo.Shared.Services.CompanyCore.CompanyBindingMetadata.Signature(Node);
            return $"{semanticType}|{codeNoteStatus}|{codeNoteSyncState}|{codeNoteArtifacts}|{boundCompanySignature}";
        }

        /// <summary>
        /// Compares ids, so the node counts as selected whenever the selected node has the same id,
        /// even if it is a different object. When nothing is selected the comparison is false.
        /// </summary>
        private void UpdateSelectionState()
        {
            isSelected = (StateService.SelectedNode?.Id == Node.Id);
        }

        /// <summary>
        /// Does nothing when the node has no display reference. A response that is already a blob:
        /// URL is used as it is. Otherwise the URL is resolved from storage.
        /// </summary>
        private async Task OpenPdfInNewTabAsync()
        {
            if (string.IsNullOrWhiteSpace(NodeAssetReferenceHelper.GetPreferredDisplayReference(Node))) return;

            // A blob URL is the file this page loaded from browser storage; its stored path is no URL.
            string url = Node.Response?.StartsWith("blob:", StringComparison.OrdinalIgnoreCase) == true
                ? Node.Response
                : await NodeAssetReferenceHelper.ResolveDisplayUrlAsync(Node, StorageService);
            // A non-blank result is written back to Node.Response. If that result is a blob: URL,
            // later clicks skip resolving it again.
            if (!string.IsNullOrWhiteSpace(url))
            {
                Node.Response = url;
            }

            // Tries the page's authenticated opener first. Any exception from that call falls back
            // to a plain window.open of the same URL in a new tab.
            try
            {
                await JS.InvokeAsync<bool>("mindMap.openUrlWithAuth", url);
            }
            catch
            {
                await JS.InvokeVoidAsync("open", url, "_blank");
            }
        }

        /// <summary>
        /// Reads the metadata value as a JSON array of strings, trims each entry, drops blank ones
        /// and removes duplicates ignoring case, keeping the first one seen. For example,
        /// ["a.txt"," A.TXT ",""] gives ["a.txt"]. Blank metadata, the JSON null literal or
        /// malformed JSON all give an empty list.
        /// </summary>
        private IReadOnlyList<string> GetCodeNoteOutputArtifacts()
        {
            string raw = GetMetadata("CodeNoteOutputArtifacts");
            if (string.IsNullOrWhiteSpace(raw))
            {
                return Array.Empty<string>();
            }

            try
            {
                return (JsonSerializer.Deserialize<List<string>>(raw) ?? new List<string>())
                    .Select(path => (path ?? string.Empty).Trim())
                    .Where(path => !string.IsNullOrWhiteSpace(path))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Shows only the file-name part, so "out/report.md" shows as "report.md". A path with no
        /// file-name part, such as one ending in a separator, shows in full. A blank path shows
        /// "(artifact)".
        /// </summary>
        private static string GetArtifactLabel(string path)
        {
            string normalized = (path ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return "(artifact)";
            }

            string fileName = global::System.IO.Path.GetFileName(normalized);
            return string.IsNullOrWhiteSpace(fileName) ? normalized : fileName;
        }

        /// <summary>
        /// Sends the trimmed path with this node's id. It completes at once without raising
        /// anything when the path is blank or no listener is attached.
        /// </summary>
        private Task OpenCodeNoteArtifactAsync(string path)
        {
            string normalized = (path ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized) || !OnCodeNoteArtifactOpen.HasDelegate)
            {
                return Task.CompletedTask;
            }

            return OnCodeNoteArtifactOpen.InvokeAsync(
                new CodeNoteArtifactOpenRequest(Node.Id, normalized));
        }

        /// <summary>
        /// Returns an empty string unless the node is selected or hovered.
        /// </summary>
        private string GetNodeMenuVisibilityClass()
        {
            if (!isSelected && !isHovered)
            {
                return string.Empty;
            }

            return "node-menu-visible";
        }

        /// <summary>
        /// The early return avoids asking for a render when the pointer is already counted as
        /// inside.
        /// </summary>
        private void HandleMouseEnter()
        {
            if (isHovered)
            {
                return;
            }

            isHovered = true;
            StateHasChanged();
        }

        /// <summary>
        /// Clearing the flag and calling StateHasChanged makes ShouldRender see a hover change, so
        /// the menu is removed unless the node is still selected.
        /// </summary>
        private void HandleMouseLeave()
        {
            if (!isHovered)
            {
                return;
            }

            isHovered = false;
            StateHasChanged();
        }

		/// <summary>
		/// Parameters are already set at this point. Taking the snapshot here means the first
		/// ShouldRender call compares against the node as it was at startup.
		/// </summary>
		protected override void OnInitialized()
		{
            UpdatePreviousState();
        }

		public void Dispose()
		{
		}
	}
}
