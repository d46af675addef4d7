/*
 * Runs ToolSystem against a temporary folder used as its workspace and calls tools by name through
 * ExecuteAsync with a dictionary of arguments. Some results are JSON with an "ok" flag and a
 * "data" object, some are plain text, and refusals start with "Error:". Each test deletes its
 * folder in a finally block, so a failed assertion leaves nothing behind.
 */
using System.Text.Json;
using ZalvoTo.Shared.System;

namespace ZalvoTo.Tests;

public class SharedToolSystemTests
{
    [Fact]
    public async Task RecordArtifactKeepsBothOfTwoRecordsWithOneTitle()
    {
        var root = Directory.CreateTempSubdirectory("zalvoto-tools-").FullName;
        try
        {
            var tools = new ToolSystem(root);
            // Both calls use one title, so the second record must not replace the first; the check
            // below expects two files.
            foreach (var content in new[] { "First draft", "Second draft" })
                Assert.True(JsonDocument.Parse(await tools.ExecuteAsync("RecordArtifact", new() { ["content"] = content, ["title"] = "Launch brief" })).RootElement.GetProperty("ok").GetBoolean());

            var records = Directory.GetFiles(Path.Combine(root, "artifacts", "records")).Select(File.ReadAllText).ToArray();
            Assert.Equal(2, records.Length);
            Assert.Contains(records, r => r.Contains("First draft"));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public async Task ToolSystemReadsAndListsAWorkspaceFolderAndRefusesADangerousCommand()
    {
        var root = Directory.CreateTempSubdirectory("zalvoto-tools-").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "src"));
            await File.WriteAllTextAsync(Path.Combine(root, "src", "a.txt"), "one\ntwo\nthree\nfour");
            var tools = new ToolSystem(root);

            var range = JsonDocument.Parse(await tools.ExecuteAsync("ReadFileRange", new() { ["path"] = "src/a.txt", ["startLine"] = 2L, ["endLine"] = 3L }));
            Assert.True(range.RootElement.GetProperty("ok").GetBoolean());
            Assert.Equal("two\nthree", range.RootElement.GetProperty("data").GetProperty("text").GetString());
            // With no path, ListDirectory lists the workspace root, which holds only the src
            // folder made above.
            Assert.Equal("[DIR] src", await tools.ExecuteAsync("ListDirectory", new()));
            Assert.StartsWith("Error: Path must be within workspace", await tools.ExecuteAsync("ReadFile", new() { ["path"] = "../outside.txt" }));
            Assert.StartsWith("Error: Dangerous command pattern detected", await tools.ExecuteAsync("ExecuteShell", new() { ["command"] = "rm -rf src" }));
            // The refused command must not have run, so the file it would have removed is still
            // there.
            Assert.True(File.Exists(Path.Combine(root, "src", "a.txt")));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }
}
