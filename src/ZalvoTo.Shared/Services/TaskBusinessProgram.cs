/*
 * Defines the serializable shape of a business program: a versioned, revisioned graph of blocks
 * under a root, joined by typed edges. A block may carry decision, repeat or event settings, and
 * each of these is null when the block does not use it. Every type here rejects JSON members it
 * does not declare, so a misspelled or extra field fails deserialization instead of being dropped.
 */
using System.Text.Json.Serialization;
using ZalvoTo.Core;

namespace ZalvoTo.Shared.Services
{
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    public sealed class TaskBusinessProgram
    {
        public int Version { get; set; } = 1;
        public Guid RootId { get; set; }
        public Guid ProgramId { get; set; }
        public int Revision { get; set; } = 1;
        public string Goal { get; set; } = "";
        public DateTimeOffset CreatedAt { get; set; }
        public DateTimeOffset UpdatedAt { get; set; }
        /// <summary>
        /// These lists start empty, so a new program or JSON that omits them yields empty lists
        /// rather than null.
        /// </summary>
        public List<TaskBusinessProgramBlock> Blocks { get; set; } = new();
        public List<TaskBusinessProgramEdge> Edges { get; set; } = new();
    }

    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    public sealed class TaskBusinessProgramBlock
    {
        public Guid Id { get; set; }
        public Guid ParentId { get; set; }
        /// <summary>
        /// A block with no kind set is treated as "work".
        /// </summary>
        public string Kind { get; set; } = "work";
        public string Title { get; set; } = "";
        public string Instruction { get; set; } = "";
        /// <summary>
        /// These sections are nullable. A block may set none, one or several of them.
        /// </summary>
        public TaskBusinessProgramDecision? Decision { get; set; }
        public TaskBusinessProgramRepeat? Repeat { get; set; }
        public TaskBusinessProgramEvent? Event { get; set; }
    }

    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    public sealed class TaskBusinessProgramDecision
    {
        public List<TaskBusinessProgramChoice> Choices { get; set; } = new();
        /// <summary>
        /// The defaults are a human-review fallback, manual mode, provider "codex" and a 0.8
        /// confidence threshold.
        /// </summary>
        public string Fallback { get; set; } = "human-review";
        public string Mode { get; set; } = "manual";
        public string Provider { get; set; } = "codex";
        public double MinConfidence { get; set; } = .8;
        public string Question { get; set; } = "Choose the best reviewed path from the recorded business evidence.";
    }

    /// <summary>
    /// Positional records like this one are built through their constructor, so JSON properties
    /// bind to the parameter names.
    /// </summary>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    public sealed record TaskBusinessProgramChoice(
        string Id,
        string Label,
        string Description);

    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    public sealed record TaskBusinessProgramRepeat(
        int MaxOccurrences,
        string ContinueCondition,
        string StopCondition,
        string NextInput)
    {
        /// <summary>
        /// These init defaults apply when the JSON does not set them and match the decision
        /// defaults.
        /// </summary>
        public string Mode { get; init; } = "manual";
        public string Provider { get; init; } = "codex";
        public double MinConfidence { get; init; } = .8;
    }

    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    public sealed record TaskBusinessProgramEvent(
        string Source,
        string Condition,
        string Correlation,
        int ExpiresAfterHours)
    {
        /// <summary>
        /// This is null when no due time is set. A missed event defaults to "run-once".
        /// </summary>
        public DateTimeOffset? DueAtUtc { get; init; }
        public string MissedPolicy { get; init; } = "run-once";
    }

    /// <summary>
    /// CaseId defaults to empty when code builds an edge without naming a case.
    /// </summary>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    public sealed record TaskBusinessProgramEdge(
        Guid FromId,
        Guid ToId,
        string Kind,
        string CaseId = "");
}
