/*
 * Forwards a content-type string to the async handlers subscribed to OnPluginButtonClicked.
 */
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.Services
{
    /// <summary>
    /// 플러그인 이벤트 핸들러 - 전역 이벤트 전달용
    /// </summary>
    public class PluginEventHandler : IPluginEventHandler
    {
        public event Func<string, Task>? OnPluginButtonClicked;

        public async Task RaisePluginButtonClickedAsync(string contentType)
        {
            // With no subscribers the call finishes at once and does nothing.
            if (OnPluginButtonClicked != null)
                await OnPluginButtonClicked(contentType);
        }
    }
}
