/*
 * Makes the web component, virtualization and JS interop namespaces global across this project.
 */
global using Microsoft.AspNetCore.Components.Web;
global using Microsoft.AspNetCore.Components.Web.Virtualization;
global using Microsoft.JSInterop;

namespace ZalvoTo.Plugins.Directory;

public class _Imports
{
    protected void Execute()
    {
    }
}
