/*
 * Immutable records describe local repair state: a versioned state holds a root id, a packet hash
 * and an array of rounds, and an observation pairs an output hash with criterion checks.
 */
using ZalvoTo.Core;
using Microsoft.Extensions.Configuration;
using System.Text.Json;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// ExitCode is nullable, so a check can lack an exit code; CommandId defaults to empty when
/// omitted.
/// </summary>
internal sealed record LocalRepairCheck(
    string Criterion,
    bool Passed,
    string Evidence,
    string Command,
    int? ExitCode,
    bool Observed,
    string CommandId = "");

internal sealed record LocalRepairObservation(
    string OutputHash,
    LocalRepairCheck[] Checks);

internal sealed record LocalRepairRound(
    Guid Id,
    Guid FailedId,
    Guid SourceId,
    Guid OutputId,
    Guid ReviseId,
    Guid RecheckId,
    string Instruction,
    string Feedback,
    string FeedbackHash,
    string FailureKey,
    string SourceHash,
    TaskProducedFile[] Sources,
    TaskProducedFile[] Backups,
    string[] RequiredCommands,
    Guid[] OutputParents,
    string Stage);

internal sealed record LocalRepairState(
    int Version,
    Guid RootId,
    string PacketHash,
    LocalRepairRound[] Rounds);
