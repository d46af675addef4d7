/*
 * Declares the state enumerations for fleet agents, missions and work items; declaration order
 * sets each member's integer, so inserting a member shifts the values of every member after it.
 */
using System.Text.Json;

namespace ZalvoTo.Shared.Services;

public enum AgentFleetState
{
    Idle,
    Queued,
    Planning,
    Running,
    WaitingTool,
    Paused,
    Completed,
    Failed,
    Stopped,
    Deciding,
    Acting,
    AwaitingApproval,
    Learning,
    Executing,
    Error,
    RunningTool,
    Waiting,
    Scheduled
}

public enum AgentFleetMissionState
{
    Pending,
    Routed,
    Running,
    Completed,
    Failed,
    Archived
}

public enum AgentFleetWorkItemState
{
    Pending,
    Queued,
    Assigned,
    Running,
    Paused,
    Completed,
    Failed,
    Stopped,
    Archived,
    WaitingApproval,
    Blocked
}
