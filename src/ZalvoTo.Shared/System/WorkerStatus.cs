/*
 * Lifecycle states a background worker can report, from Pending to an end state.
 */
namespace ZalvoTo.Shared.System;

public enum WorkerStatus
{
    Pending,
    Running,
    Completed,
    Failed,
    Cancelled
}
