/*
 * Defines private row types that carry JSON results of database RPC calls into shared DTOs, plus a
 * per-user total of board and node counts. The rows bind to snake_case JSON names, and ToDto swaps
 * blank or null text for fixed defaults.
 */
using ZalvoTo.Shared.Models;
using ZalvoTo.Shared.Models.Supabase;
using Microsoft.JSInterop;
using Supabase;
using Supabase.Interfaces;
using ZalvoTo.Core.Models;
using System.Text.Json.Serialization;
namespace ZalvoTo.Web.Services
{
    public partial class CloudDatabaseService : Core.Interfaces.IDatabaseService
    {
        private sealed partial class AdminUserBoardSummaryRpcRow
        {
            [JsonPropertyName("image_nodes")]
            public int ImageNodes { get; set; }
            [JsonPropertyName("ai_result_nodes")]
            public int AiResultNodes { get; set; }
            [JsonPropertyName("updated_at")]
            public DateTime UpdatedAt { get; set; }

            /// <summary>
            /// A null, empty or whitespace-only title becomes "Untitled Board"; counts and the
            /// timestamp pass through unchanged.
            /// </summary>
            public UserBoardSummaryDto ToDto()
            {
                return new UserBoardSummaryDto(
                    BoardId,
                    string.IsNullOrWhiteSpace(Title) ? "Untitled Board" : Title,
                    TotalNodes,
                    TextNodes,
                    ImageNodes,
                    AiResultNodes,
                    UpdatedAt);
            }
        }

        private sealed class AdminAnomalyAlertRpcRow
        {
            [JsonPropertyName("alert_type")]
            public string? AlertType { get; set; }
            [JsonPropertyName("message")]
            public string? Message { get; set; }
            [JsonPropertyName("severity")]
            public string? Severity { get; set; }

            /// <summary>
            /// Null fields become "UNKNOWN", an empty message and "WARNING", so none of the three
            /// DTO arguments is null.
            /// </summary>
            public AnomalyAlertDto ToDto()
            {
                return new AnomalyAlertDto(
                    AlertType ?? "UNKNOWN",
                    Message ?? string.Empty,
                    Severity ?? "WARNING");
            }
        }

        /// <summary>
        /// Running totals for one user: UserId is fixed once the object is created, while the
        /// counts can be added to in place.
        /// </summary>
        private sealed class UserBoardAggregate
        {
            public Guid UserId { get; init; }
            public int BoardsCount { get; set; }
            public int TotalNodes { get; set; }
            public int TextNodes { get; set; }
            public int ImageNodes { get; set; }
            public int AiResultNodes { get; set; }
            public int ClipboardPastes { get; set; }
            public DateTime LastBoardUpdatedAt { get; set; }

            /// <summary>
            /// Counts start at zero; LastBoardUpdatedAt starts at DateTime.MinValue, which no real
            /// timestamp precedes.
            /// </summary>
            public static UserBoardAggregate Empty(Guid userId) => new()
            {
                UserId = userId,
                LastBoardUpdatedAt = DateTime.MinValue
            };
        }
    }
}
