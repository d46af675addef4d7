/*
 * Renders a fixed HTML snippet naming the library, added as one markup frame at sequence 0.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ZalvoTo.Plugins.Directory;

public class Component1 : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<div class=\"my-component\">\r\n    This component is defined in the <strong>ZalvoTo.Plugins.Directory</strong> library.\r\n</div>");
    }
}
