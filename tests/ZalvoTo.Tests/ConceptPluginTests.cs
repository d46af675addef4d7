/*
 * Checks the ConceptAgentPlugin tools. Concept.Execute runs a JSON IR program through the kernel,
 * and Concept.DefineComposite keeps a concept's stored embedding when it is redefined in a SQLite
 * store. The last test checks that an agent run lists the Concept tools in the prompt it sends to
 * the model.
 */
using ZalvoTo.Core.Services.ConceptRuntime;
using ZalvoTo.Kernel.Registry;
using ZalvoTo.Kernel.Store;
using ZalvoTo.Plugins.Concept;
using ZalvoTo.Shared.System;

namespace ZalvoTo.Tests;

public class ConceptPluginTests
{
    [Fact]
    public async Task The_plugin_s_execute_tool_runs_an_IR_program_through_the_kernel()
    {
        // The kernel registry is filled before any tool runs, so the CALL instruction can find its
        // target.
        KernelRegistry.RegisterAll(ConceptKernel.Registry);
        var tools = new ConceptAgentPlugin().GetTools().ToDictionary(t => t.Name);
        var slot = ConceptId.ToHex64(9);
        // The program holds the literals 40 and 2, calls the kernel's Int64 Add on them with the
        // watched slot as the destination, then returns. The tool's output must therefore list the
        // slot as 42.
        var ir = $$"""
        {"literals":[{"id":"{{ConceptId.ToHex64(1)}}","type":"int","value":40},{"id":"{{ConceptId.ToHex64(2)}}","type":"int","value":2}],
         "instructions":[{"op":"CALL","target":"$ZalvoTo.Kernel.Add(System.Int64,System.Int64)","args":["{{ConceptId.ToHex64(1)}}","{{ConceptId.ToHex64(2)}}"],"dstSlot":"{{slot}}"},{"op":"RETURN"}]}
        """;

        var result = await tools["Concept.Execute"].ExecuteAsync(new() { ["ir"] = ir, ["watch"] = slot });

        Assert.Contains($"- {slot} = 42", result);
        Assert.Equal(ConceptId.ToHex64(ConceptKernel.Hash64("x")), await tools["Concept.Hash64"].ExecuteAsync(new() { ["signature"] = "x" }));
    }

    [Fact]
    public async Task Redefining_an_embedded_concept_keeps_its_stored_embedding()
    {
        var dbPath = Path.Combine(Path.GetTempPath(), $"concepts-{Guid.NewGuid():N}.db");
        const string signature = "Demo.Twice()";
        var id = ConceptKernel.Hash64(signature);
        var store = new SQLiteConceptStore(dbPath);
        await store.InitializeAsync();
        // The row is keyed by the SQL form of the signature's hash and already carries an
        // embedding and a model name before the redefinition.
        await store.UpsertAsync(new ConceptConcept { Id = ConceptIdSql.ToSqlKey(id), Signature = signature, Embedding = new byte[] { 1, 2 }, EmbeddingModel = "m" });
        var tools = new ConceptAgentPlugin().GetTools().ToDictionary(t => t.Name);

        var result = await tools["Concept.DefineComposite"].ExecuteAsync(new() { ["id"] = ConceptId.ToHex64(id), ["ir"] = """{"instructions":[{"op":"RETURN"}]}""", ["signature"] = signature, ["dbPath"] = dbPath });

        Assert.Contains("OK: persisted to SQLite", result);
        Assert.True(store.TryGet(ConceptIdSql.ToSqlKey(id), out var row));
        Assert.Equal(new byte[] { 1, 2 }, row.Embedding);
        Assert.Equal("m", row.EmbeddingModel);
    }

    [Fact]
    public async Task An_agent_run_hands_the_Concept_tools_to_the_model()
    {
        var tools = new ToolSystem(Path.GetTempPath());
        var agent = new AgentSystem(new HttpClient(), tools, "http://127.0.0.1:9/unused", "");
        var plugin = new ConceptAgentPlugin();
        tools.RegisterPlugin(plugin);
        agent.RegisterPlugin(plugin);
        string? prompt = null;
        // The handler keeps only the first prompt it receives and always answers with FinalAnswer,
        // so the run ends without calling any tool.
        agent.SetCustomLlmPromptHandler((p, _) =>
        {
            prompt ??= p;
            return Task.FromResult("""{"thought":"done","tool":"FinalAnswer","arguments":{"answer":"ok"}}""");
        });

        await agent.StartAgentAsync("Add 40 and 2 with the kernel", 1);

        Assert.Contains("- Concept.KernelHelp:", prompt);
        Assert.Contains("- Concept.Execute:", prompt);
    }
}
