/*
 * Builds the action toolbar for one canvas node as a hand-written Blazor render tree, picking
 * buttons from the node's content type and its string metadata. No Blazor event handlers are
 * attached. Most buttons are raw markup that carries `js-btn-*` class names, and the container
 * only stops three mouse events from bubbling. ShouldRender compares the node against a snapshot
 * of its fields and derived metadata flags, which OnInitialized and UpdatePreviousState keep
 * current, so the tree is rebuilt only when something shown in it has changed.
 */
using ZalvoTo.Core.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ZalvoTo.Shared.Pages.Shared;

public class NodeMenu : ComponentBase
{
    /// <summary>
    /// Whitespace appended after some button markups so that consecutive buttons in the output are
    /// separated, as in hand-written markup.
    /// </summary>
    private const string Gap = "\n                ";
    private const string SeparatorMarkup = "<div class=\"menu-separator\"></div>";
    private const string DeleteButtonMarkup = "<button class=\"menu-btn delete-btn js-btn-delete\" title=\"Delete\"><i class=\"fa-solid fa-trash\"></i></button>";
    private const string EditButtonMarkup = "<button class=\"menu-btn js-btn-edit\" title=\"Edit content\"><i class=\"fa-solid fa-pen-to-square\"></i></button>";
    private const string CopyButtonMarkup = "<button class=\"menu-btn js-btn-copy\" title=\"Copy content\"><i class=\"fa-regular fa-copy\"></i></button>";
    private const string FitTextHeightButtonMarkup = "<button class=\"menu-btn js-btn-fit-text-height\" title=\"Fit text height\"><i class=\"fa-solid fa-arrows-up-down\"></i></button>";
    /// <summary>
    /// Unlike the other buttons, this one has no `js-btn-*` hook class, only a `disabled` class.
    /// </summary>
    private const string ShareButtonMarkup = "<button class=\"menu-btn disabled\" title=\"Share (coming soon)\"><i class=\"fa-solid fa-share-nodes\"></i></button>";

    /// <summary>
    /// Snapshot of the values that decide the rendered output. UpdatePreviousState writes all of
    /// them together, and ShouldRender compares each one against the live node.
    /// </summary>
    private Guid _previousNodeId;
    private string? _previousContentType;
    private bool _previousIsAiEnabled;
    private bool _previousIsWordWrap;
    private bool _previousCanRunExecutableNode;
    private string? _previousExecutableRunState;
    private bool _previousIsRemoteFleetMonitorNode;

    /// <summary>
    /// BuildRenderTree and ShouldRender read Node members directly without a null check, so a value
    /// must be supplied before rendering. The metadata helpers tolerate null with `Node?`.
    /// </summary>
    [Parameter] public NodeModel Node { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "node-menu-container");
        // Stops click, mousedown and mouseup from bubbling past the menu container, so pressing a
        // button does not also reach handlers on ancestor elements.
        builder.AddEventStopPropagationAttribute(2, "onclick", true);
        builder.AddEventStopPropagationAttribute(3, "onmousedown", true);
        builder.AddEventStopPropagationAttribute(4, "onmouseup", true);

        // Remote fleet monitor nodes get only the delete button, whatever their content type.
        if (IsRemoteFleetMonitorNode())
        {
            builder.AddMarkupContent(5, DeleteButtonMarkup);
        }
        else
        {
            // Image nodes never get the AI toggle. The leading separator logic below also depends
            // on this flag.
            var isImage = Node.ContentType == "image";

            if (!isImage)
            {
                builder.OpenElement(6, "button");
                builder.AddAttribute(7, "class", "menu-btn js-btn-ai " + (Node.IsAiEnabled ? "active-ai" : "inactive-ai"));
                builder.AddAttribute(8, "title", Node.IsAiEnabled ? "Disable AI reference" : "Enable AI reference");
                builder.AddMarkupContent(9, "<i class=\"fa-solid fa-brain\"></i>");
                if (!Node.IsAiEnabled)
                {
                    // A slash overlay on the brain icon marks AI reference as off. When AI is
                    // enabled, only the icon is rendered.
                    builder.AddMarkupContent(10, "<span class=\"slash-overlay\">\\</span>");
                }
                builder.CloseElement();
            }

            // Only root business-automation ai-task nodes get a run button.
            if (CanRunExecutableNode())
            {
                var isRunning = IsExecutableNodeRunning();
                builder.OpenElement(11, "button");
                builder.AddAttribute(12, "class", "menu-btn js-btn-node-run " + (isRunning ? "disabled" : string.Empty));
                builder.AddAttribute(13, "title", isRunning ? "Node is running" : "Run node");
                // While running, the button is disabled and shows a spinner. When `isRunning` is
                // false, Blazor omits the boolean `disabled` attribute entirely.
                builder.AddAttribute(14, "disabled", isRunning);
                builder.OpenElement(15, "i");
                builder.AddAttribute(16, "class", "fa-solid " + (isRunning ? "fa-spinner" : "fa-play"));
                builder.CloseElement();
                builder.CloseElement();
            }

            // The separator appears only if a button was rendered above it. For example, an image
            // node without a run button starts directly with its copy-image button.
            if (!isImage || CanRunExecutableNode())
            {
                builder.AddMarkupContent(17, SeparatorMarkup);
            }

            // A content type not listed here adds no middle buttons, but the node still gets the
            // trailing separator and the delete button.
            switch (Node.ContentType)
            {
                case "text":
                    // Text nodes backed by a source file get no edit button. Copy, fit-height and
                    // share are still shown.
                    if (string.IsNullOrEmpty(Node.SourceFilePath))
                    {
                        builder.AddMarkupContent(18, EditButtonMarkup);
                    }
                    builder.AddMarkupContent(19, CopyButtonMarkup + Gap);
                    builder.AddMarkupContent(20, FitTextHeightButtonMarkup + Gap);
                    builder.AddMarkupContent(21, ShareButtonMarkup);
                    break;
                case "note":
                    builder.AddMarkupContent(22, EditButtonMarkup + Gap);
                    builder.AddMarkupContent(23, CopyButtonMarkup + Gap);
                    builder.AddMarkupContent(24, FitTextHeightButtonMarkup + Gap);
                    builder.AddMarkupContent(25, ShareButtonMarkup);
                    break;
                case "memo":
                    builder.AddMarkupContent(26, FitTextHeightButtonMarkup);
                    break;
                case "code":
                    builder.OpenElement(27, "button");
                    // The `active-nowrap` class and the left-right icon mark wrapping as off. With
                    // wrap on, the class suffix is empty.
                    builder.AddAttribute(28, "class", "menu-btn js-btn-wordwrap " + (Node.IsWordWrap ? string.Empty : "active-nowrap"));
                    builder.AddAttribute(29, "title", Node.IsWordWrap ? "Disable word wrap" : "Enable word wrap");
                    if (Node.IsWordWrap)
                    {
                        builder.AddMarkupContent(30, "<i class=\"fa-solid fa-align-left\"></i>");
                    }
                    else
                    {
                        builder.AddMarkupContent(31, "<i class=\"fa-solid fa-arrows-left-right\"></i>");
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(32, Gap);
                    builder.AddMarkupContent(33, EditButtonMarkup + Gap);
                    builder.AddMarkupContent(34, CopyButtonMarkup + Gap);
                    builder.AddMarkupContent(35, FitTextHeightButtonMarkup + Gap);
                    builder.AddMarkupContent(36, ShareButtonMarkup);
                    break;
                case "markdown":
                    builder.AddMarkupContent(37, CopyButtonMarkup + Gap);
                    builder.AddMarkupContent(38, FitTextHeightButtonMarkup + Gap);
                    builder.AddMarkupContent(39, ShareButtonMarkup);
                    break;
                case "file":
                    builder.AddMarkupContent(40, CopyButtonMarkup);
                    break;
                case "directory":
                    builder.AddMarkupContent(41, "<button class=\"menu-btn js-btn-settings\" title=\"Folder settings\"><i class=\"fa-solid fa-gear\"></i></button>");
                    break;
                case "image":
                    builder.AddMarkupContent(42, "<button class=\"menu-btn js-btn-copy-image\" title=\"Copy image to clipboard\"><i class=\"fa-regular fa-copy\"></i></button>");
                    break;
                case "video":
                    builder.AddMarkupContent(43, "<button class=\"menu-btn js-btn-video-play\" title=\"Play video\"><i class=\"fa-solid fa-play\"></i></button>" + Gap);
                    builder.AddMarkupContent(44, "<button class=\"menu-btn js-btn-video-pause\" title=\"Pause video\"><i class=\"fa-solid fa-pause\"></i></button>");
                    break;
            }

            // Every call site uses its own fixed sequence number, even across exclusive branches,
            // which Blazor's diffing relies on.
            builder.AddMarkupContent(45, SeparatorMarkup + "\n        ");
            builder.AddMarkupContent(46, DeleteButtonMarkup);
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Node can be the same object mutated between renders, so changes are detected by comparing
    /// against the snapshot rather than trusting parameter updates. For example, AutomationRunState
    /// changing from "" to "running" differs from the snapshot, so the method refreshes it and
    /// re-renders with a disabled spinner button.
    /// </summary>
    protected override bool ShouldRender()
    {
        // A different node id forces a render without checking any other field.
        if (_previousNodeId != Node.Id)
        {
            UpdatePreviousState();
            return true;
        }

        if (_previousContentType != Node.ContentType ||
            _previousIsAiEnabled != Node.IsAiEnabled ||
            _previousIsWordWrap != Node.IsWordWrap ||
            _previousCanRunExecutableNode != CanRunExecutableNode() ||
            _previousExecutableRunState != GetExecutableRunState() ||
            _previousIsRemoteFleetMonitorNode != IsRemoteFleetMonitorNode())
        {
            UpdatePreviousState();
            return true;
        }

        return false;
    }

    protected override void OnInitialized()
    {
        // Takes the first snapshot so that later ShouldRender calls have values to compare
        // against.
        UpdatePreviousState();
    }

    private void UpdatePreviousState()
    {
        _previousNodeId = Node.Id;
        _previousContentType = Node.ContentType;
        _previousIsAiEnabled = Node.IsAiEnabled;
        _previousIsWordWrap = Node.IsWordWrap;
        _previousCanRunExecutableNode = CanRunExecutableNode();
        _previousExecutableRunState = GetExecutableRunState();
        _previousIsRemoteFleetMonitorNode = IsRemoteFleetMonitorNode();
    }

    /// <summary>
    /// SemanticType is matched ordinally and case-sensitively here, whereas
    /// IsBusinessAutomationRootAiTaskNode ignores case.
    /// </summary>
    private bool IsRemoteFleetMonitorNode() =>
        Node?.Metadata != null &&
        Node.Metadata.TryGetValue("SemanticType", out var semanticType) &&
        string.Equals(semanticType, "RemoteFleetMonitor", StringComparison.Ordinal);

    /// <summary>
    /// Returns false when metadata is null. Otherwise the answer rests entirely on the root ai-task
    /// check.
    /// </summary>
    private bool CanRunExecutableNode()
    {
        if (Node?.Metadata == null)
        {
            return false;
        }

        return IsBusinessAutomationRootAiTaskNode();
    }

    private bool IsBusinessAutomationRootAiTaskNode()
    {
        // Both SemanticType "BusinessAutomationNode" and AutomationNodeKind "ai-task" must be
        // present, matched ignoring case. A missing key, a null value or any other value fails.
        if (Node?.Metadata == null
            || !Node.Metadata.TryGetValue("SemanticType", out var semanticType)
            || !string.Equals(semanticType, "BusinessAutomationNode", StringComparison.OrdinalIgnoreCase)
            || !Node.Metadata.TryGetValue("AutomationNodeKind", out var kind)
            || !string.Equals(kind, "ai-task", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A missing role key yields an empty string, and a null value stays null. Both count as
        // root below, as does a whitespace-only role. For example, " Root " trims to "Root" and
        // matches ignoring case, while "child" returns false.
        var role = Node.Metadata.TryGetValue("AutomationNodeRole", out var rawRole)
            ? rawRole?.Trim()
            : string.Empty;

        return string.IsNullOrWhiteSpace(role) || string.Equals(role, "root", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches "running" ignoring case, so "Running" also disables the run button.
    /// </summary>
    private bool IsExecutableNodeRunning() =>
        string.Equals(GetExecutableRunState(), "running", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A missing key and a null value both become an empty string. The snapshot comparison
    /// therefore treats them as the same state.
    /// </summary>
    private string GetExecutableRunState()
    {
        if (Node?.Metadata == null)
        {
            return string.Empty;
        }

        return Node.Metadata.TryGetValue("AutomationRunState", out var status)
            ? status ?? string.Empty
            : string.Empty;
    }
}
