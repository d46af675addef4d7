/*
 * Holds records for teams and for reassigning a node to a team with a reason, plus a per-team view
 * of task, record, result and project ids with agent, run, failure and cost figures.
 */
using System;
namespace ZalvoTo.Shared.Services;
public sealed record CanvasCompanyTeam(string Key, string Title, string Purpose);
public sealed record CanvasCompanyReassignment(string NodeId, string Team, string Reason);
public sealed record CanvasCompanyTeamView(string Key, string Title, string Purpose,
    Guid[] Tasks, Guid[] Records, Guid[] CompletedResults, string[] CodeProjects,
    int ActiveAgents, int Running, int Failed, decimal? CostUsd, decimal KnownCostUsd,
    Guid AnchorId)
{
    public string Error { get; init; } = "";
}
