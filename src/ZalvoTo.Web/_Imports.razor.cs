/*
 * An empty class whose Execute method has an empty body; the using directives above apply only
 * within this file.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.WebAssembly.Http;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace ZalvoTo.Web;

public class _Imports
{
    protected void Execute() { }
}
