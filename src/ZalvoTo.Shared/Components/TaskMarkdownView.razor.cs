/*
 * Renders a Markdown string as HTML inside a section and converts it again only when the Text
 * parameter actually changes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Components;

public class TaskMarkdownView : ComponentBase
{
    [Parameter] public string Text { get; set; } = "";
    private string _source = "";
    private string _html = "";
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "task-markdown");
        builder.AddAttribute(2, "data-task-markdown", "true");
        builder.AddAttribute(3, "role", "document");
        // MarkupString inserts _html without escaping, so the output of TaskMarkdown.Render goes
        // into the DOM unchanged.
        builder.AddContent(4, new MarkupString(_html));
        builder.CloseElement();
    }
    protected override void OnParametersSet()
    {
        // An ordinal match with the last converted text skips conversion on parent rerenders; the
        // first call with empty Text leaves _html empty without calling Render.
        if (string.Equals(_source, Text, StringComparison.Ordinal)) return;
        _source = Text;
        _html = TaskMarkdown.Render(Text);
    }
}
