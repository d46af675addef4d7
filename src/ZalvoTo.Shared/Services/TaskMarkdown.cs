/*
 * Renders Markdown to HTML with raw HTML disabled, pipe tables, autolinks and soft line breaks
 * turned into hard breaks. Both link renderers are replaced so that only URLs accepted by
 * IsSafeLink become anchors that open in a new tab with noopener noreferrer. Rejected links still
 * show their text, but without an anchor.
 */
using System.Net.Sockets;
using Markdig;
using Markdig.Helpers;
using Markdig.Renderers;
using Markdig.Renderers.Html;
using Markdig.Extensions.AutoLinks;
using Markdig.Renderers.Html.Inlines;
using Markdig.Syntax.Inlines;

namespace ZalvoTo.Shared.Services;

public static partial class TaskMarkdown
{
    static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder().DisableHtml().UsePipeTables().UseAutoLinks().UseSoftlineBreakAsHardlineBreak().Build();
    sealed class SafeLinkRenderer : HtmlObjectRenderer<LinkInline>
    {
        protected override void Write(HtmlRenderer renderer, LinkInline link)
        {
            // Writes the link's child inlines whether or not the URL is accepted, so only the
            // anchor tags depend on the check.
            var safe = IsSafeLink(link.Url);
            if (safe) OpenLink(renderer, link.Url!);
            renderer.WriteChildren(link);
            if (safe) renderer.Write("</a>");
        }
    }
    sealed class SafeAutolinkRenderer : HtmlObjectRenderer<AutolinkInline>
    {
        protected override void Write(HtmlRenderer renderer, AutolinkInline link)
        {
            // Email autolinks are checked and linked as mailto: URLs, but the bare address is what
            // gets displayed.
            var target = link.IsEmail ? "mailto:" + link.Url : link.Url;
            var safe = IsSafeLink(target);
            if (safe) OpenLink(renderer, target);
            renderer.WriteEscape(link.Url);
            if (safe) renderer.Write("</a>");
        }
    }
    static void OpenLink(HtmlRenderer renderer, string url)
    {
        renderer.Write("<a target=\"_blank\" rel=\"noopener noreferrer\" href=\"");
        renderer.WriteEscape(url);
        renderer.Write("\">");
    }
    public static string Render(string? source)
    {
        if (string.IsNullOrEmpty(source)) return string.Empty;
        // A new writer and renderer are built on each call, so no renderer state is shared between
        // calls.
        using var output = new StringWriter(global::System.Globalization.CultureInfo.InvariantCulture); var renderer = new HtmlRenderer(output);
        Pipeline.Setup(renderer);
        // Swapping both default link renderers makes every link and autolink go through the
        // IsSafeLink check.
        renderer.ObjectRenderers.Replace<LinkInlineRenderer>(new SafeLinkRenderer());
        renderer.ObjectRenderers.Replace<AutolinkInlineRenderer>(new SafeAutolinkRenderer());
        renderer.Render(Markdig.Markdown.Parse(source, Pipeline));
        return output.ToString();
    }
}

public sealed record TaskOutputRevisionStep(Guid Id, string Title, string Kind, bool ChangesFiles);
