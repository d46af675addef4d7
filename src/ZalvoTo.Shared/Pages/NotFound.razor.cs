/*
 * Renders a static not-found heading and message inside MainLayout at /not-found.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using ZalvoTo.Shared.Layout;

namespace ZalvoTo.Shared.Pages;

[Route("/not-found")]
[Layout(typeof(MainLayout))]
public class NotFound : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Fixed sequence numbers keep each markup fragment stable across renders.
        builder.AddMarkupContent(0, "<h3>Not Found</h3>\n");
        builder.AddMarkupContent(1, "<p>Sorry, the content you are looking for does not exist.</p>");
    }
}
