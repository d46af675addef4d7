using Microsoft.AspNetCore.Components;
using ZalvoTo.Core.Abstractions;
using ZalvoTo.Core.Models;
using ZalvoTo.Core.Services;

namespace ZalvoTo.Plugins.Admin.Pages;

public partial class Dashboard : ComponentBase
{
}
