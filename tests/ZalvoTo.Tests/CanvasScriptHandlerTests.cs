/*
 * Drives the MindMap component's script-facing handlers on a bUnit page built with the app's
 * local-mode services, then checks the outcome through MindMapStateService. Each test renders the
 * map through Canvas, calls one handler inside the renderer's dispatcher with map.InvokeAsync, and
 * reads nodes back as clones with GetNodeClone. Undo returning true and restoring the earlier
 * state shows how many undo steps each handler recorded. The company test also starts a bridge
 * server on a free local port with its own temporary workspace, and stops and deletes both in a
 * finally block.
 */
using System.Text;
using Bridge;
using Bunit;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Pages;
using ZalvoTo.Shared.Services;
using ZalvoTo.Shared.Services.CompanyCore;

namespace ZalvoTo.Tests;

/// <summary>The MindMap handlers the canvas script calls, on the canvas page as Program's services build it.</summary>
public class CanvasScriptHandlerTests
{
    /// <summary>A file the script hands over as a stream.</summary>
    private sealed class FileStreamRef(string text) : IJSStreamReference
    {
        /// <summary>
        /// The text is encoded as UTF-8 once. Every OpenReadStreamAsync call returns a fresh
        /// MemoryStream over the same bytes, so the file can be read more than once, and
        /// maxAllowedSize is not checked.
        /// </summary>
        private readonly byte[] _bytes = Encoding.UTF8.GetBytes(text);
        public long Length => _bytes.Length;
        public ValueTask<Stream> OpenReadStreamAsync(long maxAllowedSize = 512000, CancellationToken cancellationToken = default) => ValueTask.FromResult<Stream>(new MemoryStream(_bytes));
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
        /// <summary>
        /// The invoke members throw NotSupportedException, so a handler that called them would fail
        /// the test.
        /// </summary>
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args) => throw new NotSupportedException();
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args) => throw new NotSupportedException();
    }

    /// <summary>
    /// Returns the context as well because the caller owns it and disposes it with await using.
    /// With a bridge URL, the page has opted into the local bridge at that address.
    /// </summary>
    private static (BunitContext Ctx, IRenderedComponent<MindMap> Map, MindMapStateService State) Canvas(string? bridgeUrl = null)
    {
        var ctx = CodeMasterPageTests.LocalPage(bridgeUrl);
        return (ctx, ctx.Render<MindMap>(p => p.Add(m => m.IsVisible, true)), ctx.Services.GetRequiredService<MindMapStateService>());
    }

    private static NodeModel Note(string text, double x = 0, double y = 0) =>
        new() { ContentType = "note", Prompt = "Note", Response = text, PositionX = x, PositionY = y, Width = 300, Height = 150 };

    [Fact]
    public async Task A_pasted_url_that_no_factory_embeds_becomes_a_note()
    {
        var (ctx, map, state) = Canvas();
        await using var _ = ctx;

        // The pasted text is an http URL, and the test expects it to be kept as a plain note at
        // the drop point (40, 60).
        await map.InvokeAsync(() => map.Instance.PasteTextFromClipboard("https://example.com/page", 40, 60));

        var note = Assert.Single(state.AllNodes);
        Assert.Equal(("note", "https://example.com/page", 40.0), (note.ContentType, note.Response, note.PositionX));
    }

    [Fact]
    public async Task Two_dropped_text_files_both_get_their_text_and_undo_takes_it_back()
    {
        var (ctx, map, state) = Canvas();
        await using var _ = ctx;

        // AddFileNodesFromJs returns a map from each temporary id to the new node's id as a
        // string, and Text parses it back with Guid.Parse.
        var ids = await map.InvokeAsync(() => map.Instance.AddFileNodesFromJs([
            new FileNodeDto { TempId = "a", FileName = "a.md", ContentType = "text", Width = 400, Height = 300 },
            new FileNodeDto { TempId = "b", FileName = "b.txt", ContentType = "text", Width = 400, Height = 300 }]));
        await map.InvokeAsync(() => map.Instance.IngestMultipleTextFilesDirectly([
            new TextFileStreamDto { NodeId = ids["a"], FileName = "a.md", StreamRef = new FileStreamRef("# Alpha") },
            new TextFileStreamDto { NodeId = ids["b"], FileName = "b.txt", StreamRef = new FileStreamRef("Beta") }]));

        string? Text(string key) => state.GetNodeClone(Guid.Parse(ids[key]))?.Response;
        Assert.Equal(("# Alpha", "Beta"), (Text("a"), Text("b")));
        // Two undo steps are needed. The first clears the ingested text back to empty strings and
        // the second removes both nodes, so adding the nodes and ingesting their text are recorded
        // separately.
        Assert.True(state.Undo());
        Assert.Equal(("", ""), (Text("a"), Text("b")));
        Assert.True(state.Undo());
        Assert.Empty(state.AllNodes);
    }

    [Fact]
    public async Task Tidy_layout_moves_the_selected_notes_as_one_undoable_step()
    {
        var (ctx, map, state) = Canvas();
        await using var _ = ctx;
        // The notes are spread far apart, so a tidy layout has to move at least one of them.
        var notes = new[] { Note("one", 0, 0), Note("two", 900, -700), Note("three", -600, 400) };
        state.AddNodesSyncWithUndo([.. notes], "Paste nodes");
        var before = notes.Select(n => (n.PositionX, n.PositionY)).ToList();

        var moved = await map.InvokeAsync(() => map.Instance.ApplyTidyLayoutFromJs(new ApplyTidyLayoutRequestDto { NodeIds = notes.Select(n => n.Id.ToString()).ToList() }));

        List<(double, double)> Now() => notes.Select(n => state.GetNodeClone(n.Id)!).Select(n => (n.PositionX, n.PositionY)).ToList();
        Assert.NotEmpty(moved);
        // Both lists are sorted before comparing because the returned moves need not come in the
        // order of the notes.
        Assert.Equal(moved.Select(m => (m.X, m.Y)).Order(), Now().Order());
        Assert.NotEqual(before, Now());
        Assert.True(state.Undo());
        Assert.Equal(before, Now());
    }

    [Fact]
    public async Task Images_stacked_into_one_leave_one_node_and_undo_brings_the_other_back()
    {
        var (ctx, map, state) = Canvas();
        await using var _ = ctx;
        var images = new[] { "a.png", "b.png" }.Select(name => new NodeModel { ContentType = "image", Prompt = name, Response = "assets/" + name }).ToList();
        state.AddNodesSyncWithUndo(images, "Add file nodes");

        // The stack must keep the first image's id and hold both images as variants. One undo then
        // brings the removed node back.
        await map.InvokeAsync(() => map.Instance.MergeImageStacksFromJs(new MergeImageStacksRequestDto { NodeIds = images.Select(i => i.Id.ToString()).ToList() }));

        var stack = Assert.Single(state.AllNodes);
        Assert.Equal(images[0].Id, stack.Id);
        Assert.Equal(2, stack.ImageStack?.Variants.Count);
        Assert.True(state.Undo());
        Assert.Equal(2, state.AllNodes.Count());
    }

    [Fact]
    public async Task The_directory_dialog_opens_from_the_node_and_its_saved_filter_is_undoable()
    {
        var (ctx, map, state) = Canvas();
        await using var _ = ctx;
        var folder = new NodeModel { ContentType = "directory", Prompt = "Local directory" };
        folder.Metadata["Include"] = ".cs";
        folder.Metadata["Exclude"] = "bin";
        state.AddNodesSyncWithUndo([folder], "Add directory");

        // Opens the settings dialog for the directory node. The test then edits the include filter
        // input, which it finds by its placeholder text, and clicks Save.
        await map.InvokeAsync(() => map.Instance.OpenDirectorySettingsFromJs(folder.Id.ToString()));
        map.Find("input[placeholder='.cs, .js, .razor, .css']").Change(".md, .txt");
        map.FindAll("button").Single(b => b.TextContent.Trim() == "Save").Click();

        // The dialog must close on Save, and the new filter must replace Include in the node's
        // metadata as one undoable step.
        Assert.Empty(map.FindAll("input[placeholder='.cs, .js, .razor, .css']"));
        Assert.Equal(".md, .txt", state.GetNodeClone(folder.Id)!.Metadata["Include"]);
        Assert.True(state.Undo());
        Assert.Equal(".cs", state.GetNodeClone(folder.Id)!.Metadata["Include"]);
    }

    [Fact]
    public async Task A_note_run_as_a_company_answers_its_company_at_once_and_pause_and_resume_change_its_state()
    {
        var workspace = Directory.CreateTempSubdirectory("canvas-company-").FullName;
        await using var bridge = BridgeServer.Create(["--urls", "http://127.0.0.1:0", "--workspace", workspace]);
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        await bridge.StartAsync(deadline.Token);
        try
        {
            var (ctx, map, state) = Canvas(bridge.Urls.First());
            await using var _ = ctx;
            var note = Note("Launch a newsletter about urban gardening");
            state.AddNodesSyncWithUndo([note], "Paste text");
            var id = note.Id.ToString();

            // WaitAsync bounds each call by the 60-second deadline. The returned object's
            // companyId property is read through reflection and must match the company id stored
            // in the node's binding metadata.
            var answered = await map.InvokeAsync(() => map.Instance.RunNodeAsCompanyFromJs(id)).WaitAsync(deadline.Token);

            var companyId = answered?.GetType().GetProperty("companyId")?.GetValue(answered) as string;
            Assert.False(string.IsNullOrEmpty(companyId));
            Assert.Equal(companyId, CompanyBindingMetadata.Read(state.GetNodeClone(note.Id)).CompanyId);
            // Pause and resume must write Paused and then Running into the node's binding status.
            await map.InvokeAsync(() => map.Instance.PauseCompanyFromJs(id)).WaitAsync(deadline.Token);
            Assert.Equal("Paused", CompanyBindingMetadata.Read(state.GetNodeClone(note.Id)).Status);
            await map.InvokeAsync(() => map.Instance.ResumeCompanyFromJs(id)).WaitAsync(deadline.Token);
            Assert.Equal("Running", CompanyBindingMetadata.Read(state.GetNodeClone(note.Id)).Status);
        }
        finally
        {
            // The server is stopped before its workspace is deleted, and this runs even when an
            // assertion fails.
            await bridge.StopAsync(CancellationToken.None);
            Directory.Delete(workspace, recursive: true);
        }
    }
}
