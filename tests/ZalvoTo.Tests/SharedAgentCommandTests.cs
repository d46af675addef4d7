/*
 * Tests for the shared agent-command layer. AgentCommandService stores commands as nodes in a
 * CodeMasterStateService, AgentOrchestrator runs workers over an AgentSystem, and the planner is
 * checked to keep the mode and role of a plain objective. NoJs answers every JS interop call with
 * the default value, so the state service can be built without a browser. Each agent test installs
 * a custom prompt handler that either delays or throws, and that handler decides how the worker
 * ends.
 */
using Microsoft.JSInterop;
using ZalvoTo.Shared.Services;
using ZalvoTo.Shared.Services.AgentCommands;
using ZalvoTo.Shared.Services.CodeNotes;
using ZalvoTo.Shared.System;

namespace ZalvoTo.Tests;

public class SharedAgentCommandTests
{
    /// <summary>
    /// Both InvokeAsync overloads complete at once with default(TValue), so any interop result the
    /// state service reads is null or zero.
    /// </summary>
    private sealed class NoJs : IJSRuntime
    {
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args) => ValueTask.FromResult(default(TValue)!);
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args) => ValueTask.FromResult(default(TValue)!);
    }

    [Fact]
    public void AgentCommandServiceAddsACommandNodeAndReadsItBack()
    {
        var codeMaster = new CodeMasterStateService(new HttpClient(), new NoJs());
        var commands = new AgentCommandService(codeMaster);
        // The draft's second argument is what GetObjective later returns, and the mode and role
        // given here are read back unchanged.
        var id = commands.AddAgentCommand(new AgentCommandDraft("Fix login", "Repair the login form", "no schema change", AgentCommandMode.Coding, AgentRole.Programmer));

        // Assert.Single also proves a fresh service starts with no commands.
        var node = Assert.Single(commands.GetAgentCommands());
        Assert.Equal(id, node.Id);
        Assert.Equal("Repair the login form", commands.GetObjective(node));
        Assert.Equal(AgentCommandMode.Coding, commands.GetMode(node));
        Assert.Equal(AgentRole.Programmer, commands.GetRequestedRole(node));

        // A patch carries only the fields it sets; this one sets status and planner summary, and
        // the update reports true.
        Assert.True(commands.UpdateAgentCommand(id, new AgentCommandPatch(Status: AgentCommandStatus.Planned, PlannerSummary: "three steps")));
        var updated = commands.GetAgentCommands()[0];
        Assert.Equal(AgentCommandStatus.Planned, commands.GetStatus(updated));
        Assert.Equal("three steps", commands.GetPlannerSummary(updated));
        // Repeating the status the node already holds makes UpdateAgentCommand return false.
        Assert.False(commands.UpdateAgentCommand(id, new AgentCommandPatch(Status: AgentCommandStatus.Planned)));
    }

    [Fact]
    public async Task CancellingAnOrchestratedWorkerStopsItsAgent()
    {
        var agentSystem = new AgentSystem(new HttpClient(), new ToolSystem(Path.GetTempPath()), "http://127.0.0.1:9/unused", "");
        agentSystem.SetCustomLlmPromptHandler(async (_, ct) =>
        {
            // The delay honours ct, so cancellation ends the wait long before three seconds and
            // the FinalAnswer reply is never returned.
            await Task.Delay(TimeSpan.FromSeconds(3), ct);
            return """{"thought":"done","tool":"FinalAnswer","arguments":{"answer":"ok"}}""";
        });
        // The 100 ms deadline is far shorter than the handler's delay, so cancellation always wins
        // the race.
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(100));

        // StartWorkerAsync returns a worker after the cancellation instead of throwing.
        var worker = await new AgentOrchestrator().StartWorkerAsync("Write the weekly summary", agentSystem, cts.Token);

        // The worker's own agent, not only the worker record, ends in the Failed state.
        Assert.Equal(AgentState.Failed, worker.Agent!.State);
    }

    [Fact]
    public async Task AnOrchestratedWorkerWhoseAgentFailsIsMarkedFailed()
    {
        var agentSystem = new AgentSystem(new HttpClient(), new ToolSystem(Path.GetTempPath()), "http://127.0.0.1:9/unused", "");
        // Every prompt fails with HttpRequestException, which the orchestrator absorbs into
        // WorkerStatus.Failed rather than rethrowing.
        agentSystem.SetCustomLlmPromptHandler((_, _) => Task.FromException<string>(new HttpRequestException("offline")));

        var worker = await new AgentOrchestrator().StartWorkerAsync("Write the weekly summary", agentSystem);

        Assert.Equal(WorkerStatus.Failed, worker.Status);
    }

    [Theory]
    [InlineData("Write a short prefix for the newsletter subject")]
    [InlineData("Decide the price of the spring offer")]
    public async Task PlannerKeepsAPlainObjectiveOutOfCodingAndOps(string objective)
    {
        var codeMaster = new CodeMasterStateService(new HttpClient(), new NoJs());
        var commands = new AgentCommandService(codeMaster);
        var codeNotes = new CodeNoteService(codeMaster);
        var planner = new AgentCommandPlannerService(codeMaster, commands, new CodeNotePlannerService(codeMaster, codeNotes), codeNotes);
        // Both objectives are non-technical, and the inputs are Idle mode and the Ceo role.
        var id = commands.AddAgentCommand(new AgentCommandDraft("Newsletter", objective, null, AgentCommandMode.Idle, AgentRole.Ceo));

        var plan = await planner.PlanAsync(id);

        // The plan keeps Idle and Ceo instead of moving the command into coding or ops work.
        Assert.Equal(AgentCommandMode.Idle, plan!.Mode);
        Assert.Equal(AgentRole.Ceo, plan.RequestedRole);
    }
}
