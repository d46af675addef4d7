/*
 * Holds board-load state that System.Text.Json reads and writes under camelCase names.
 */
using System.Text.Json.Serialization;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService
{
    public sealed class NewsletterScene
    {
        /// <summary>
        /// The JSON name and the property name differ, so rename them together.
        /// </summary>
        [JsonPropertyName("activeBoardId")] public string? BoardId { get; set; }
        [JsonPropertyName("boardLoadComplete")] public bool Ready { get; set; }
        [JsonPropertyName("isLoading")] public bool Loading { get; set; }
        [JsonPropertyName("nodeCount")] public int Count { get; set; }
        [JsonPropertyName("boardLoadCompletedAt")] public double Stamp { get; set; }
    }
}
