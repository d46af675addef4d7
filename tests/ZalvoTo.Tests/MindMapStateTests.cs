/*
 * Drives MindMapStateService through the local-mode services: undo and redo, search over a long
 * prompt, saving and switching boards over a bridge server, reopening tabs across page loads, and
 * the scheduled-task policy. The board-ownership guards are private, so Guard reaches them by
 * reflection. OptedInPage acts as an in-process WebAssembly runtime whose localStorage is a
 * dictionary that successive service providers can share.
 */
using System.Reflection;
using Bridge;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Tests;

public class MindMapStateTests
{
    [Fact]
    public async Task Adding_moving_and_deleting_a_node_are_each_undone_and_redone()
    {
        await using var provider = Services(bridgeUrl: null).BuildServiceProvider();
        await using var scope = provider.CreateAsyncScope();
        var map = scope.ServiceProvider.GetRequiredService<MindMapStateService>();
        // The node starts at (10, 20); At, declared next, returns its current position, or null
        // once the node is off the board.
        var node = new NodeModel { Prompt = "Idea", PositionX = 10, PositionY = 20, Width = 200, Height = 100 };
        (double, double)? At() => map.GetNodeClone(node.Id) is { } n ? (n.PositionX, n.PositionY) : null;

        // As the canvas page does: add (paste), move (drag), delete (Delete key).
        map.AddNodesSyncWithUndo([node], "Paste nodes");
        Assert.Equal((10.0, 20.0), At());
        map.ApplyNodeLayoutUpdates([new(node.Id, 300, 400, 0, 0)], "Arrange nodes");
        Assert.Equal((300.0, 400.0), At());
        map.DeleteNode(node.Id);
        Assert.Null(At());

        (double, double)?[] states = [(300.0, 400.0), (10.0, 20.0), null];
        // Undo walks back newest first: undoing the delete brings the node back at (300, 400),
        // undoing the move gives (10, 20), and undoing the add removes it; a fourth Undo finds
        // nothing and returns false.
        foreach (var state in states) { Assert.True(map.Undo()); Assert.Equal(state, At()); }
        Assert.False(map.Undo());
        // Redo replays in the original order: the add at (10, 20), the move to (300, 400), then
        // the delete, after which the redo stack is empty.
        foreach (var state in new (double, double)?[] { (10.0, 20.0), (300.0, 400.0), null }) { Assert.True(map.Redo()); Assert.Equal(state, At()); }
        Assert.False(map.Redo());
    }

    [Fact]
    public async Task A_node_whose_long_prompt_is_cut_inside_an_emoji_is_still_found_by_search()
    {
        await using var provider = Services(bridgeUrl: null).BuildServiceProvider();
        await using var scope = provider.CreateAsyncScope();
        var map = scope.ServiceProvider.GetRequiredService<MindMapStateService>();
        // Search keeps the first 2048 characters of a prompt; the emoji's two halves sit at 2047 and 2048.
        var node = new NodeModel { Prompt = "Garden plan " + new string('x', 2035) + "\U0001F331 and more" };
        map.AddNodesSyncWithUndo([node], "Paste nodes");

        // Lower-case "garden" must match "Garden", with room for five results, and exactly one
        // comes back.
        Assert.Equal(node.Id, Assert.Single(map.SearchNodeSnapshots("garden", 5)).Id);
    }

    [Fact]
    public async Task A_saved_board_reloads_from_storage_after_a_switch_and_a_stale_owner_is_refused()
    {
        var workspace = Directory.CreateTempSubdirectory("mindmap-boards-").FullName;
        // Port 0 lets the OS choose a port; the services are pointed at the bound URL.
        await using var bridge = BridgeServer.Create(["--urls", "http://127.0.0.1:0", "--workspace", workspace]);
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        await bridge.StartAsync(deadline.Token);
        try
        {
            await using var provider = Services(bridge.Urls.First()).BuildServiceProvider();
            await using var scope = provider.CreateAsyncScope();
            var map = scope.ServiceProvider.GetRequiredService<MindMapStateService>();
            var node = new NodeModel { Prompt = "Keep me", Response = "Saved text", PositionX = 40, PositionY = 50 };
            map.AddNodesSyncWithUndo([node], "Paste nodes");
            // The save is forced immediate and awaited, so SyncStatus already reads "Saved" on the
            // next line.
            await map.SaveBoardAsync("Board A", forceImmediate: true).WaitAsync(deadline.Token);
            Assert.Equal("Saved", map.SyncStatus);
            var boardA = map.CurrentBoardId!.Value;
            // This owner is captured while Board A is open, to show below that it goes stale once
            // another board is current.
            var ownerOnA = Guard<object>(map, "CaptureBoardMutationOwner");

            // As the board list's New Canvas does: the open board is saved, a new one is made and opened.
            var created = await map.CreateCanvasAsync(ProjectStorageMode.Local, () => true).WaitAsync(deadline.Token);
            Assert.True(created.Opened, created.Message);
            var boardB = map.CurrentBoardId!.Value;
            Assert.NotEqual(boardA, boardB);
            Assert.Empty(map.AllNodes);
            var ran = false;
            // With Board B open, the old owner is refused: the guarded action does not run and the
            // owner no longer counts as current.
            Assert.False(Guard<bool>(map, "TryExecuteBoardOwnerMutation", ownerOnA, (Action)(() => ran = true)));
            Assert.False(ran);
            Assert.False(Guard<bool>(map, "IsBoardMutationOwnerCurrent", ownerOnA));

            // Switching back reloads Board A, so the node must return with its id, texts and
            // position unchanged.
            await map.SwitchToTab(boardA).WaitAsync(deadline.Token);
            Assert.Equal("Board A", map.CurrentBoardTitle);
            var back = Assert.Single(map.AllNodes);
            Assert.Equal((node.Id, "Keep me", "Saved text", 40.0, 50.0), (back.Id, back.Prompt, back.Response, back.PositionX, back.PositionY));
            // Both boards stay open as tabs; their order is ignored.
            Assert.Equal(new[] { boardA, boardB }.Order(), map.OpenTabs.Select(t => t.BoardId).Order());
            // An owner captured anew on the reopened board is accepted and runs its action.
            Assert.True(Guard<bool>(map, "TryExecuteBoardOwnerMutation", Guard<object>(map, "CaptureBoardMutationOwner"), (Action)(() => ran = true)));
            Assert.True(ran);
        }
        finally
        {
            await bridge.StopAsync(CancellationToken.None);
            Directory.Delete(workspace, recursive: true);
        }
    }

    [Fact]
    public async Task Boards_open_in_tabs_come_back_at_the_next_start_and_a_closed_tab_stays_closed()
    {
        var workspace = Directory.CreateTempSubdirectory("mindmap-tabs-").FullName;
        await using var bridge = BridgeServer.Create(["--urls", "http://127.0.0.1:0", "--workspace", workspace]);
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        await bridge.StartAsync(deadline.Token);
        // The same dictionary serves as localStorage for every session, so what one provider
        // writes the next one reads.
        var storage = new Dictionary<string, string?>();
        // One page load on the same browser storage: its startup as MainLayout's (the last active board, then the saved tabs), then the job.
        async Task SessionAsync(Func<MindMapStateService, Task> job)
        {
            await using var provider = Services(bridge.Urls.First(), storage).BuildServiceProvider();
            await using var scope = provider.CreateAsyncScope();
            var map = scope.ServiceProvider.GetRequiredService<MindMapStateService>();
            var selection = scope.ServiceProvider.GetRequiredService<IProjectStorageSelectionService>();
            // If storage names a last active board it is loaded; the first session finds none and
            // starts an empty "Untitled" board.
            if (await scope.ServiceProvider.GetRequiredService<SessionStatePersistenceService>().LoadLastActiveBoardIdAsync() is Guid last)
                await map.LoadBoardAsync(last).WaitAsync(deadline.Token);
            else
                await map.CreateEmptyBoardAsync("Untitled").WaitAsync(deadline.Token);
            // Tabs are restored from the boards listed for the current storage mode, without
            // loading working files.
            await map.RestoreOpenTabs(await selection.GetBoardsAsync(await selection.GetCurrentModeAsync()), loadWorkingFiles: false);
            await job(map);
        }
        try
        {
            Guid[] boards = [];
            await SessionAsync(async map =>
            {
                // New Mind Canvas twice, then back to the second board's tab.
                Assert.True((await map.CreateCanvasAsync(ProjectStorageMode.Local, () => true).WaitAsync(deadline.Token)).Opened);
                Assert.True((await map.CreateCanvasAsync(ProjectStorageMode.Local, () => true).WaitAsync(deadline.Token)).Opened);
                // The first session holds three tabs in order: its startup board and the two new
                // canvases.
                boards = map.OpenTabs.Select(t => t.BoardId).ToArray();
                await map.SwitchToTab(boards[1]).WaitAsync(deadline.Token);
            });
            Assert.Equal(3, boards.Length);
            await SessionAsync(async map =>
            {
                // The second session restores the same three tabs in order and reopens boards[1],
                // the last active board.
                Assert.Equal(boards, map.OpenTabs.Select(t => t.BoardId));
                Assert.Equal(boards[1], map.CurrentBoardId);
                // As a tab's close button does for a tab that is not open.
                map.DiscardUnopenedTab(boards[2]);
                // Persisting after the discard writes the shorter tab list for the third session
                // to read.
                await map.PersistOpenTabs();
            });
            // boards[..2] are the first two ids; the discarded third tab does not come back.
            await SessionAsync(map => { Assert.Equal(boards[..2], map.OpenTabs.Select(t => t.BoardId)); return Task.CompletedTask; });
        }
        finally
        {
            await bridge.StopAsync(CancellationToken.None);
            Directory.Delete(workspace, recursive: true);
        }
    }

    [Fact]
    public void A_schedule_is_kept_only_within_its_window_and_with_its_start_by_time()
    {
        var now = new DateTimeOffset(2026, 12, 13, 9, 0, 0, TimeSpan.Zero);
        // A due time two hours ahead passes, while five seconds and eight days ahead both throw,
        // so the accepted window lies between those values.
        ScheduledTaskPolicy.ValidateDue(now, now.AddHours(2), "Europe/Berlin");
        Assert.Throws<InvalidOperationException>(() => ScheduledTaskPolicy.ValidateDue(now, now.AddSeconds(5), "Europe/Berlin"));
        Assert.Throws<InvalidOperationException>(() => ScheduledTaskPolicy.ValidateDue(now, now.AddDays(8), "Europe/Berlin"));

        // As a confirmed schedule is built: it must start by its due time plus the queue window.
        var due = now.AddHours(2);
        var grant = new ScheduledTaskGrant(Guid.NewGuid(), now, due, due + ScheduledTaskPolicy.QueueWindow, "Europe/Berlin");
        ScheduledTaskPolicy.Validate(new ScheduledTaskState(grant, "scheduled", Guid.Empty, null, ""));
        // Moving StartBy to one hour past the due time is rejected.
        Assert.Throws<InvalidOperationException>(() => ScheduledTaskPolicy.Validate(
            new ScheduledTaskState(grant with { StartBy = due.AddHours(1) }, "scheduled", Guid.Empty, null, "")));
        // Only a claimed start carries a claim.
        Assert.Throws<InvalidOperationException>(() => ScheduledTaskPolicy.Validate(new ScheduledTaskState(grant, "claimed", Guid.Empty, null, "")));
        // A claimed state passes once it has a non-empty claim id and a time, here the due time.
        ScheduledTaskPolicy.Validate(new ScheduledTaskState(grant, "claimed", Guid.NewGuid(), due, ""));
    }

    /// <summary>Calls one of the service's board-ownership guards.</summary>
    private static T Guard<T>(MindMapStateService map, string name, params object[] args) =>
        (T)typeof(MindMapStateService).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(map, args)!;

    /// <summary>The services as Program registers them in local mode; the page opts into the bridge at bridgeUrl.</summary>
    private static ServiceCollection Services(string? bridgeUrl, Dictionary<string, string?>? storage = null)
    {
        var services = new ServiceCollection();
        // A null URL leaves Bridge:Url without a value.
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Bridge:Url"] = bridgeUrl }).Build();
        services.AddSingleton<IConfiguration>(config);
        // Without shared storage each provider starts with an empty localStorage of its own.
        services.AddSingleton<IJSRuntime>(new OptedInPage(storage ?? []));
        services.AddSingleton<NavigationManager, TestNavigation>();
        services.AddLogging();
        WebAppServices.Add(services, config, "http://127.0.0.1:5116/");
        return services;
    }

    /// <summary>A WebAssembly page (in-process) on which hosted local bridge access is on, with its localStorage; other calls answer nothing.</summary>
    private sealed class OptedInPage(Dictionary<string, string?> storage) : IJSInProcessRuntime
    {
        /// <summary>
        /// Synchronous calls answer the default of the requested type.
        /// </summary>
        public TResult Invoke<TResult>(string identifier, params object?[]? args) => default!;

        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args) =>
            InvokeAsync<TValue>(identifier, CancellationToken.None, args);

        /// <summary>
        /// getItem answers null for a key never stored; removeItem keeps the key with a null value,
        /// which getItem also reads back as null.
        /// </summary>
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args) =>
            ValueTask.FromResult(identifier switch
            {
                "VelleLinLocalBridge.isHostedAccessEnabled" => (TValue)(object)true,
                "localStorage.getItem" => (TValue)(object?)storage.GetValueOrDefault((string)args![0]!)!,
                "localStorage.setItem" => Store<TValue>((string)args![0]!, (string?)args[1]),
                "localStorage.removeItem" => Store<TValue>((string)args![0]!, null),
                _ => default!
            });

        /// <summary>
        /// Writes into the shared dictionary and answers the default, as setItem and removeItem
        /// need.
        /// </summary>
        private TValue Store<TValue>(string key, string? value) { storage[key] = value; return default!; }
    }

    private sealed class TestNavigation : NavigationManager
    {
        /// <summary>
        /// NavigationManager must be initialized before use.
        /// </summary>
        public TestNavigation() => Initialize("http://127.0.0.1:5116/", "http://127.0.0.1:5116/");
    }
}
