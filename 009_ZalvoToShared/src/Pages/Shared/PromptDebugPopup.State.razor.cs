using System;
using Microsoft.AspNetCore.Components;

namespace ZalvoTo.Shared.Pages.Shared;

public partial class PromptDebugPopup
{
    public void Dispose()
    {
    }
}
