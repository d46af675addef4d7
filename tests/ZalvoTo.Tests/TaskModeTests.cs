using Bunit;
using Microsoft.Extensions.DependencyInjection;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Tests;

public class TaskModeTests
{
    [Fact]
    public async Task Send_in_Task_mode_adds_no_Chat_note_and_in_Chat_mode_adds_one()
    {
        var (ctx, layout) = MainLayoutTests.RenderAt("/mindcanvas", galleryAtStartup: "false");
        await using var _ = ctx;
        var map = ctx.Services.GetRequiredService<MindMapStateService>();

        async Task SendAsync(string mode, string text)
        {
            await layout.FindAll(".canvas-chat-task-mode button").Single(b => b.TextContent.Trim() == mode).ClickAsync(new());
            await layout.Find(".global-ai-input textarea").InputAsync(new() { Value = text });
            await layout.FindAll(".global-ai-input > button").Single(b => b.TextContent.Trim() == "Send").ClickAsync(new()).WaitAsync(TimeSpan.FromSeconds(30));
        }

        // The canvas script runs the Task from the same press; the layout's own Send adds nothing.
        await SendAsync("Task", "Plan a spring menu for a small cafe");
        Assert.Empty(map.AllNodes);

        await SendAsync("Chat", "Why do ferns like morning sunlight?");
        Assert.Equal("Why do ferns like morning sunlight?", Assert.Single(map.AllNodes).Prompt);
    }
}
