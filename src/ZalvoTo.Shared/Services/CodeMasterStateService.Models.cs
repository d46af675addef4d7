/*
 * Holds the data shapes used by CodeMasterStateService. Public classes map a chat-completion
 * request and its replies to JSON through JsonPropertyName, with full replies read from
 * choices[].message and streamed chunks from choices[].delta. Private records and classes carry
 * runtime options for insight bundles, a cached AI annotation snapshot, source-file and snippet
 * context, and per-cluster feature aggregates. Only property defaults and set comparers are
 * defined here.
 */
using ZalvoTo.Core.Interfaces;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace ZalvoTo.Shared.Services;

public partial class CodeMasterStateService
{
    /// <summary>
    /// The JSON field names come from the attributes, not the C# property names. Optional settings
    /// are nullable, so callers can leave them unset.
    /// </summary>
    public class OpenRouterRequest
    {
        [JsonPropertyName("model")]
        public string Model { get; set; } = string.Empty;

        [JsonPropertyName("messages")]
        public List<OpenRouterMessage> Messages { get; set; } = new();

        [JsonPropertyName("max_completion_tokens")]
        public int? MaxCompletionTokens { get; set; }

        /// <summary>
        /// A reasoning object appears in the request only when this is assigned. A new config
        /// starts with effort set to medium.
        /// </summary>
        [JsonPropertyName("reasoning")]
        public OpenRouterReasoningConfig? Reasoning { get; set; }

        [JsonPropertyName("stream")]
        public bool? Stream { get; set; }

        [JsonPropertyName("reserve_points")]
        public int? ReservePoints { get; set; }

        [JsonPropertyName("managed_workload")]
        public string? ManagedWorkload { get; set; }

        [JsonPropertyName("managed_model_tier")]
        public string? ManagedModelTier { get; set; }

        [JsonPropertyName("client_estimated_input_tokens")]
        public int? ClientEstimatedInputTokens { get; set; }

        [JsonPropertyName("client_reserved_output_tokens")]
        public int? ClientReservedOutputTokens { get; set; }

        [JsonPropertyName("client_quote_basis")]
        public string? ClientQuoteBasis { get; set; }
    }

    public class OpenRouterReasoningConfig
    {
        [JsonPropertyName("effort")]
        public string Effort { get; set; } = "medium";
    }

    public class OpenRouterMessage
    {
        [JsonPropertyName("role")]
        public string Role { get; set; } = string.Empty;

        [JsonPropertyName("content")]
        public string Content { get; set; } = string.Empty;
    }

    public class OpenRouterResponse
    {
        [JsonPropertyName("choices")]
        public List<Choice> Choices { get; set; } = new();
    }

    public class Choice
    {
        /// <summary>
        /// This property has no initializer, so it stays null when a choice in the JSON has no
        /// message field.
        /// </summary>
        [JsonPropertyName("message")]
        public OpenRouterMessage Message { get; set; }
    }

    public class OpenRouterStreamResponse
    {
        [JsonPropertyName("choices")]
        public List<StreamChoice> Choices { get; set; } = new();
    }

    public class StreamChoice
    {
        /// <summary>
        /// This starts as an empty message, so a chunk with no delta field gives empty role and
        /// content instead of null.
        /// </summary>
        [JsonPropertyName("delta")]
        public OpenRouterMessage Delta { get; set; } = new();
    }

    /// <summary>
    /// One timeout is shared across calls, while two retry counts are kept: one for default runs
    /// and one for deep runs.
    /// </summary>
    private sealed record InsightBundleRuntimeOptions(
        bool Enabled,
        int TimeoutMs,
        int RetryCountDefault,
        int RetryCountDeep);

    /// <summary>
    /// This pairs a snapshot with the fingerprint it was saved under. SavedAtUtc is the creation
    /// time unless the JSON supplies a value.
    /// </summary>
    private sealed class AiSnapshotCacheEnvelope
    {
        public string Fingerprint { get; set; } = "";
        public ProjectAiAnnotationSnapshot Snapshot { get; set; } = new();
        public DateTime SavedAtUtc { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// As a readonly record struct, two instances with equal fields compare equal.
    /// </summary>
    private readonly record struct SourceOwnershipInfo(
        string Ownership,
        string Origin,
        string PackageManager,
        bool IsGenerated,
        bool IsExternal,
        bool IsFirstPartyLike,
        int Priority);

    /// <summary>
    /// StartLine and EndLine mark the excerpt held in Code, and TotalLines counts the lines of the
    /// whole file.
    /// </summary>
    private sealed class AiExpandedSourceFileContext
    {
        public string Path { get; set; } = "";
        public string Language { get; set; } = "";
        public string Ownership { get; set; } = "";
        public string Origin { get; set; } = "";
        public string PackageManager { get; set; } = "";
        public string ManifestPath { get; set; } = "";
        public string ModifiedAt { get; set; } = "";
        public bool IsGitTracked { get; set; }
        public int ChangeCount { get; set; }
        public int TotalLines { get; set; }
        public int StartLine { get; set; }
        public int EndLine { get; set; }
        public string ContentMode { get; set; } = "";
        public List<string> FocusSymbols { get; set; } = new();
        public string Code { get; set; } = "";
    }

    /// <summary>
    /// This pairs a symbol name with a line number.
    /// </summary>
    private readonly record struct SymbolAnchor(string Name, int Line);

    private sealed class AiCodeSnippetContext
    {
        public string Path { get; set; } = "";
        public string Language { get; set; } = "";
        public string FocusSymbol { get; set; } = "";
        public int StartLine { get; set; }
        public int EndLine { get; set; }
        public string Code { get; set; } = "";
    }

    private sealed class ClusterRecentChangeContext
    {
        public string File { get; set; } = "";
        public string ChangeType { get; set; } = "";
        public string Message { get; set; } = "";
        public string Timestamp { get; set; } = "";
    }

    private sealed class ClusterSnippetContext
    {
        public string File { get; set; } = "";
        public int StartLine { get; set; }
        public int EndLine { get; set; }
        public string Snippet { get; set; } = "";
    }

    /// <summary>
    /// Scope defaults to src. The sets drop duplicate entries, while RecentChanges and Snippets
    /// keep every entry in insertion order.
    /// </summary>
    private sealed class FeatureClusterAccumulator
    {
        public string Scope { get; set; } = "src";
        /// <summary>
        /// File paths, keywords and languages are compared ignoring case, so "Src/A.cs" and
        /// "src/a.cs" count once. KeySymbols stays case-sensitive.
        /// </summary>
        public HashSet<string> Files { get; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> KeySymbols { get; } = new(StringComparer.Ordinal);
        public HashSet<string> Keywords { get; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> Languages { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<ClusterRecentChangeContext> RecentChanges { get; } = new();
        public List<ClusterSnippetContext> Snippets { get; } = new();
    }
}
