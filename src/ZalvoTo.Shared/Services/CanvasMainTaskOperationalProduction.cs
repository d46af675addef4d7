/*
 * Declares immutable records that describe a production run for a canvas candidate, plus a preview
 * that wraps one run with a token, a title and a model summary, shaped for System.Text.Json
 * serialization.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// MaxRepairRounds is left out of the JSON when it is zero, so a payload without it reads back as
/// zero.
/// </summary>
public sealed record CanvasBusinessProductionRun(
    int Schema, Guid RootId, Guid BoardId, Guid SessionId, Guid CandidateId,
    string CandidateRevision, string OriginRevision, Guid? ResultTaskId, string? ResultRevision,
    string BusinessGoal,
    string Goal, string Acceptance, string Project, string Directory, string SettingsStamp,
    TaskCodeExecutorChoice Executor, string OutputLanguage, string Prompt, string RequestKey,
    int MaxRequests, int Minutes, DateTime CreatedAtUtc,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    int MaxRepairRounds = 0)
{
    /// <summary>
    /// Omitted from the JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TaskPrototypeSeed? Continuation { get; init; }
}

public sealed record CanvasBusinessProductionPreview(
    string Token, string CandidateTitle, CanvasBusinessProductionRun Run, string ModelSummary);
