/*
 * Builds the JSON string that every workspace tool returns. Success and Failure only choose which
 * fields apply and pass them to Serialize. Serialize cleans the inputs into a private Envelope and
 * writes it with camel-case names, no indentation and null fields left out. The lists are always
 * written, as [] when empty.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalvoTo.Shared.System;

/// <summary>
/// The JSON reply of the workspace tools: whether the call worked, a one-line summary, the
/// tool's data, the paths it changed, refs it created, error codes, a hint for the next step and
/// the cost and confidence estimates.
/// </summary>
internal static class ToolEnvelopeJson
{
    /// <summary>
    /// Nulls are omitted, so a missing data object or next step does not appear in the JSON at all.
    /// The lists are never null, so they always appear.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false
    };

    public static string Success(
        string summary,
        object? data = null,
        IEnumerable<string>? changedPaths = null,
        IEnumerable<string>? createdRefs = null,
        double costUsd = 0d,
        double confidence = 0d)
    {
        // A success never carries error codes or a next step.
        return Serialize(true, summary, data, changedPaths, createdRefs, null, null, costUsd, confidence);
    }

    public static string Failure(
        string summary,
        object? data = null,
        IEnumerable<string>? changedPaths = null,
        IEnumerable<string>? errorCodes = null,
        string? nextSuggestedStep = null,
        double confidence = 0d)
    {
        // A failure always reports a cost of 0 and no created refs, whatever the caller tracked.
        return Serialize(false, summary, data, changedPaths, null, errorCodes, nextSuggestedStep, 0d, confidence);
    }

    private static string Serialize(
        bool ok,
        string summary,
        object? data,
        IEnumerable<string>? changedPaths,
        IEnumerable<string>? createdRefs,
        IEnumerable<string>? errorCodes,
        string? nextSuggestedStep,
        double costUsd,
        double confidence)
    {
        // Blank entries are dropped. Duplicate paths are removed ignoring case, keeping the first
        // spelling, while refs and error codes keep their duplicates. A negative cost becomes 0,
        // and confidence is clamped, so 1.4 is written as 1 and -0.2 as 0.
        var envelope = new Envelope
        {
            Ok = ok,
            Summary = summary ?? string.Empty,
            Data = data,
            ChangedPaths = (changedPaths ?? []).Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            CreatedRefs = (createdRefs ?? []).Where(item => !string.IsNullOrWhiteSpace(item)).ToList(),
            ErrorCodes = (errorCodes ?? []).Where(item => !string.IsNullOrWhiteSpace(item)).ToList(),
            NextSuggestedStep = string.IsNullOrWhiteSpace(nextSuggestedStep) ? null : nextSuggestedStep,
            CostUsd = Math.Max(0d, costUsd),
            Confidence = Math.Clamp(confidence, 0d, 1d)
        };

        return JsonSerializer.Serialize(envelope, Options);
    }

    private sealed class Envelope
    {
        public bool Ok { get; init; }
        public string Summary { get; init; } = string.Empty;
        /// <summary>
        /// Typed as object, so the serializer writes the public properties of whatever runtime type
        /// the caller passed.
        /// </summary>
        public object? Data { get; init; }
        public List<string> ChangedPaths { get; init; } = [];
        public List<string> CreatedRefs { get; init; } = [];
        public List<string> ErrorCodes { get; init; } = [];
        public string? NextSuggestedStep { get; init; }
        public double CostUsd { get; init; }
        public double Confidence { get; init; }
    }
}
