/*
 * Draws a modal that shows a PDF in an iframe from PdfUrl, above a collapsible panel holding the
 * text extracted from it, or an explanation when there is none. The component keeps no open or
 * closed state of its own. The backdrop and the close button both only raise OnClose, and the
 * parent decides whether to keep rendering the dialog.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ZalvoTo.Shared.Components;

public class PdfViewerDialog : ComponentBase
{
    [Parameter] public string PdfUrl { get; set; } = string.Empty;
    [Parameter] public string FileName { get; set; } = "PDF Document";
    [Parameter] public string ExtractedText { get; set; } = string.Empty;
    [Parameter] public string ExtractionError { get; set; } = string.Empty;

    [Parameter] public EventCallback OnClose { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Backdrop closes the dialog when clicked outside the panel.
        builder.OpenElement(0, "div");
        // The overlay covers the whole viewport and acts as the click target for closing; any
        // click that reaches it raises OnClose.
        builder.AddAttribute(1, "class", "fixed inset-0 z-50 flex items-center justify-center bg-black/50");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePopup));

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "relative bg-white rounded-lg shadow-xl w-[80vw] h-[80vh] flex flex-col");
        // Stops clicks inside the panel from bubbling up to the backdrop handler. Without it,
        // clicking the viewer, the header or the text panel would close the dialog.
        builder.AddEventStopPropagationAttribute(5, "onclick", true);

        // Header
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "sticky top-0 bg-white z-10 flex items-center justify-between p-4 border-b");
        builder.OpenElement(8, "h3");
        builder.AddAttribute(9, "class", "text-lg font-semibold text-gray-900 truncate");
        builder.AddContent(10, FileName);
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n         ");
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePopup));
        builder.AddAttribute(14, "type", "button");
        builder.AddAttribute(15, "class", "text-gray-400 bg-transparent hover:bg-gray-200 hover:text-gray-900 rounded-lg text-sm w-8 h-8 ms-auto inline-flex justify-center items-center flex-shrink-0");
        builder.AddMarkupContent(16, "<svg class=\"w-3 h-3\" aria-hidden=\"true\" xmlns=\"http://www.w3.org/2000/svg\" fill=\"none\" viewBox=\"0 0 14 14\"><path stroke=\"currentColor\" stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"2\" d=\"m1 1 6 6m0 0 6 6M7 7l6-6M7 7l-6 6\"></path></svg>\n           ");
        builder.AddMarkupContent(17, "<span class=\"sr-only\">Close modal</span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(18, "\n\n    ");

        // Viewer
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "flex-1 overflow-hidden");
        builder.OpenElement(21, "iframe");
        builder.AddAttribute(22, "src", PdfUrl);
        builder.AddAttribute(23, "class", "w-full h-full border-0");
        builder.AddAttribute(24, "title", "PDF Viewer");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n        ");

        // Extracted text
        builder.OpenElement(26, "details");
        builder.AddAttribute(27, "class", "border-t p-3 max-h-[35vh] overflow-auto");
        // Adds a marker attribute with no value; the error and text blocks below are marked the
        // same way.
        builder.AddAttribute(28, "data-pdf-text-details");
        builder.AddMarkupContent(29, "<summary class=\"cursor-pointer text-sm font-semibold\">Extracted text for AI</summary>");
        // Text that is only whitespace counts as missing. In that case ExtractionError is written
        // first and the fixed guidance follows it, so an empty error leaves just the guidance in
        // the paragraph.
        if (string.IsNullOrWhiteSpace(ExtractedText))
        {
            builder.OpenElement(30, "p");
            builder.AddAttribute(31, "class", "text-sm p-2");
            builder.AddAttribute(32, "data-pdf-extraction-error");
            builder.AddContent(33, ExtractionError);
            builder.AddContent(34, " Text is unavailable. Import a text-based PDF of up to 4 MiB and 24 pages. Scanned-page OCR is not supported.");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(35, "pre");
            builder.AddAttribute(36, "class", "whitespace-pre-wrap text-sm p-2");
            builder.AddAttribute(37, "data-pdf-extracted-text");
            builder.AddContent(38, ExtractedText);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Closes the popup.
    /// </summary>
    private async Task ClosePopup()
    {
        // An EventCallback with no handler assigned completes without doing anything, so without
        // an OnClose binding neither close path has any effect.
        await OnClose.InvokeAsync();
    }
}
