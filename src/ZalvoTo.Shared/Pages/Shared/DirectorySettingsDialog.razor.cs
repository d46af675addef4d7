/*
 * Renders a modal that edits two comma-separated text settings, stored under the "Include" and
 * "Exclude" keys of a node's Metadata. On first initialization the current values are copied into
 * local properties. The two inputs edit only those copies, and nothing reaches the node until Save
 * writes both back and raises OnSave. Cancel, the close icon and any click on the dimmed backdrop
 * outside the panel only raise OnClose, so unsaved edits are dropped. The parent owns the node and
 * decides when to hide the dialog in response to either callback.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Pages.Shared;

/// <summary>
/// Inspector modal for Directory nodes. Configures which project files
/// the Directory scanner picks up: a comma-separated include list of
/// extensions (e.g., ".cs, .js, .razor, .css") and an exclude list of
/// folder names / path fragments (e.g., "bin, obj, .git, node_modules").
///
/// Operates on an in-place mutation of <c>NodeModel.Metadata</c>.
/// </summary>
public class DirectorySettingsDialog : ComponentBase
{
    /// <summary>
    /// Node whose Metadata is read and written; when it is null the inputs start empty and Save
    /// does nothing.
    /// </summary>
    [Parameter] public NodeModel? Node { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public EventCallback OnSave { get; set; }

    /// <summary>
    /// Working copies of the two settings that hold edits until Save, so closing without saving
    /// leaves Metadata unchanged.
    /// </summary>
    private string IncludePattern { get; set; } = "";
    private string ExcludePattern { get; set; } = "";

    /// <summary>
    /// Runs once per component instance, so if the parent later swaps Node without recreating the
    /// dialog, the inputs keep the values loaded here. A missing key gives an empty string, which
    /// the include help text describes as including all files.
    /// </summary>
    protected override void OnInitialized()
    {
        if (Node is not null)
        {
            IncludePattern = Node.Metadata.GetValueOrDefault("Include", "");
            ExcludePattern = Node.Metadata.GetValueOrDefault("Exclude", "");
        }
    }

    private async Task Save()
    {
        if (Node is not null)
        {
            // Both keys are always written, even as empty strings, overwriting whatever the node
            // held. The text is stored exactly as typed, without trimming or splitting on commas.
            Node.Metadata["Include"] = IncludePattern;
            Node.Metadata["Exclude"] = ExcludePattern;
            // OnSave is raised only after the metadata is updated, so a handler reading the node
            // sees the new values; with a null Node neither step happens and the dialog stays
            // open.
            await OnSave.InvokeAsync();
        }
    }

    private async Task Close()
    {
        await OnClose.InvokeAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Backdrop
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fixed inset-0 z-[1000] flex items-center justify-center bg-black/50 backdrop-blur-sm");
        // A click on the backdrop itself closes the dialog, and the stop-propagation flag keeps
        // that click from bubbling to elements behind the modal.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddEventStopPropagationAttribute(3, "onclick", true);

        // Dialog panel
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "bg-white rounded-xl shadow-2xl w-[32rem] overflow-hidden border border-gray-200");
        // Stopping propagation on the panel keeps clicks inside it, on inputs and buttons, from
        // reaching the backdrop handler, which would otherwise close the dialog on every click.
        builder.AddEventStopPropagationAttribute(6, "onclick", true);

        // Header
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "bg-gray-50 px-6 py-4 border-b border-gray-200 flex justify-between items-center");
        builder.AddMarkupContent(9, "<h3 class=\"text-lg font-bold text-gray-800 flex items-center\"><i class=\"fa-solid fa-folder-tree text-amber-500 mr-2\"></i> Folder Scan Settings</h3>");
        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddAttribute(12, "class", "text-gray-400 hover:text-gray-600");
        builder.AddMarkupContent(13, "<i class=\"fa-solid fa-xmark\"></i>");
        builder.CloseElement();
        builder.CloseElement();

        // Body
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "p-6 space-y-4");

        builder.OpenElement(17, "div");
        builder.AddMarkupContent(18, "<label class=\"block text-sm font-semibold text-gray-700 mb-1\">Extensions to include (comma-separated)</label>");
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "relative");
        builder.AddMarkupContent(21, "<div class=\"absolute inset-y-0 left-0 pl-3 flex items-center pointer-events-none\"><i class=\"fa-solid fa-filter text-gray-400 text-xs\"></i></div>");
        builder.OpenElement(22, "input");
        builder.AddAttribute(23, "class", "block w-full pl-8 border-gray-300 rounded-md shadow-sm focus:ring-blue-500 focus:border-blue-500 sm:text-sm");
        builder.AddAttribute(24, "placeholder", ".cs, .js, .razor, .css");
        builder.AddAttribute(25, "value", BindConverter.FormatValue(IncludePattern));
        // The binder fires on the change event, so IncludePattern updates when the field is
        // committed (blur or Enter), not on each keystroke. SetUpdatesAttributeName tells the
        // renderer that the browser changes the value attribute itself.
        builder.AddAttribute(26, "onchange", EventCallback.Factory.CreateBinder(this, value => IncludePattern = value, IncludePattern));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(28, "<p class=\"text-xs text-gray-500 mt-1 ml-1\">Leave empty to include all files.</p>");
        builder.CloseElement();

        builder.OpenElement(30, "div");
        builder.AddMarkupContent(31, "<label class=\"block text-sm font-semibold text-gray-700 mb-1\">Paths/files to exclude</label>");
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "relative");
        builder.AddMarkupContent(34, "<div class=\"absolute inset-y-0 left-0 pl-3 flex items-center pointer-events-none\"><i class=\"fa-solid fa-ban text-red-400 text-xs\"></i></div>");
        builder.OpenElement(35, "input");
        builder.AddAttribute(36, "class", "block w-full pl-8 border-gray-300 rounded-md shadow-sm focus:ring-red-500 focus:border-red-500 sm:text-sm");
        builder.AddAttribute(37, "placeholder", "bin, obj, .git, node_modules");
        builder.AddAttribute(38, "value", BindConverter.FormatValue(ExcludePattern));
        // Same change-event binding as the include field, writing into ExcludePattern instead.
        builder.AddAttribute(39, "onchange", EventCallback.Factory.CreateBinder(this, value => ExcludePattern = value, ExcludePattern));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // Footer
        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "bg-gray-50 px-6 py-4 flex justify-end space-x-3 border-t border-gray-200");
        builder.OpenElement(43, "button");
        // Cancel goes through Close, the same path as the icon and the backdrop, and never touches
        // Metadata.
        builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddAttribute(45, "class", "px-4 py-2 text-sm font-medium text-gray-700 hover:bg-gray-100 rounded-lg transition-colors");
        builder.AddMarkupContent(46, "Cancel");
        builder.CloseElement();
        builder.OpenElement(48, "button");
        // Save does not raise OnClose, so closing the dialog after a save is left to the OnSave
        // handler.
        builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        builder.AddAttribute(50, "class", "px-4 py-2 text-sm font-medium text-white bg-blue-600 hover:bg-blue-700 rounded-lg shadow-sm transition-colors flex items-center");
        builder.AddMarkupContent(51, "<i class=\"fa-solid fa-check mr-1.5\"></i> Save");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }
}
