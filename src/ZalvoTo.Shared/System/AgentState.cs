/*
 * Declares six agent lifecycle states, from Idle through Completed or Failed.
 */
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.System;

public enum AgentState
{
    Idle,
    Thinking,
    Acting,
    Waiting,
    Completed,
    Failed
}
