/*
 * Layout component that renders the page's Body directly, with no surrounding markup.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace ZalvoTo.Shared.Layout
{
    // Minimal layout that just renders the component directly
    public class EmptyLayout : LayoutComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // The whole layout is this single content node at sequence 0.
            __builder.AddContent(0, base.Body);
        }
    }
}
