/*
 * Records for a node's readiness status and a node request whose identifiers are all carried as
 * strings.
 */
namespace ZalvoTo.Shared.Services;

public sealed record TaskStagedNodeStatus(bool Ready,string Message);
public sealed record TaskStagedNodeRequest(int Schema,string Id,string CanvasId,string RootId,string StepId,string RunId,string WorkspaceToken,string Title,string[]Inputs,string[]Outputs,string Code);
