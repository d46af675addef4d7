/*
 * Declares the queue modes for direct instructions, the kinds of mailbox message and the agent
 * roles as plain enumerations numbered from zero.
 */
namespace ZalvoTo.Shared.Services;

public enum AgentDirectInstructionQueueMode
{
    Append,
    Next,
    ReplacePending
}

public enum AgentMailboxKind
{
    Instruction,
    Result,
    Blocker,
    ReviewRequest,
    ApprovalRequest,
    System,
    Work,
    Recovery
}

public enum AgentRole
{
    Ceo,
    Planner,
    Researcher,
    Programmer,
    Reviewer,
    Marketer,
    Ops,
    Specialist,
    Agent
}
