/*
 * Plain data shapes for a staged node: a packet with the node's code, inputs and outputs, the
 * process outcome, per-file changes grouped under a review token, a mutable result with ids,
 * status and an optional JSON receipt, and a pending entry for changes not yet applied.
 */
using System;
using System.Text.Json;

namespace ZalvoTo.Shared.Services;

public sealed record TaskStagedNodePacket(bool Supported, string Summary, string[] Inputs, string[] Outputs, string Code);
public sealed record TaskStagedNodeProcess(int? ExitCode, bool TimedOut, bool Cancelled, bool IsAppContainer, bool ProcessTreeStopped);
public sealed record TaskStagedNodeChange(string Path, string Operation, string BeforeHash, string AfterHash, int Bytes, string BeforeText, string AfterText);
public sealed record TaskStagedNodeReview(string Token, TaskStagedNodeChange[] Changes);
public sealed class TaskStagedNodeResult
{
    public string Id { get; set; } = "";
    public string CanvasId { get; set; } = "";
    public string RootId { get; set; } = "";
    public string StepId { get; set; } = "";
    public string RunId { get; set; } = "";
    public string WorkspaceToken { get; set; } = "";
    public string Status { get; set; } = "";
    /// <summary>
    /// Process and Review start as null despite their non-nullable types, so they must be assigned
    /// before anything reads them.
    /// </summary>
    public TaskStagedNodeProcess Process { get; set; } = null!;
    public TaskStagedNodeReview Review { get; set; } = null!;
    /// <summary>
    /// Receipt stays a raw JsonElement, so this type fixes no shape for it.
    /// </summary>
    public JsonElement? Receipt { get; set; }
}
public sealed record TaskStagedNodePending(Guid RootId, Guid StepId, string Id, string Token, string Title, TaskStagedNodeChange[] Changes, bool Applying);
