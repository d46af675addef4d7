/*
 * Declares immutable positional records that only carry values: auto-repair and recheck outcomes,
 * browser inputs and observations, retry actions, and schedule clock settings. No method here
 * reads or changes them.
 */
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services;

public sealed record TaskPrototypeAutoRepairResult(
    Guid SourceRootId,
    Guid RepairRootId,
    string RepairStatus,
    string RecheckStatus,
    string RecheckReportId,
    string Notice);

/// <summary>
/// Record equality compares the Entries and Files arrays by reference, so two instances holding
/// identical contents in separate arrays are unequal.
/// </summary>
public sealed record TaskPrototypeBrowserInputs(
    Guid RootId,
    Guid CandidateId,
    Guid StepId,
    string Directory,
    string Entry,
    string[] Entries,
    string[] Files,
    string Intent,
    string Stamp);

public sealed record TaskBusinessBrowserObservation(
    Guid RootId,
    Guid StepId,
    string ReportId,
    string ReportHash,
    string SourceHash,
    string Status,
    string Findings);

/// <summary>
/// StepId is the empty string when a caller omits it.
/// </summary>
public sealed record TaskRetryAction(string Label, string Message, string Destination, string StepId = "");

public sealed record ScheduleClockEnvironment(
    bool Supported,
    string Zone,
    string Local);
