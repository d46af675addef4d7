/*
 * Immutable record holding four separate tallies, running, waiting, completed and failed, with
 * value equality.
 */
namespace ZalvoTo.Shared.Services;

public sealed record DesktopTaskCounts(int Running, int Waiting, int Completed, int Failed);
