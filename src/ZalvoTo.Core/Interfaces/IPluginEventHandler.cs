/*
 * Declares an async event carrying a content type string, plus its raise method.
 */
namespace ZalvoTo.Core.Interfaces
{
    public interface IPluginEventHandler
    {
        event Func<string, Task>? OnPluginButtonClicked;
        Task RaisePluginButtonClickedAsync(string contentType);
    }
}
