/*
 * Declares private data-only types nested in the partial MindMapStateService, with no behaviour of
 * their own. They group related values: canvas layout boxes, a per-board snapshot of nodes, camera
 * and cursor, flattened node fields, a thumbnail save result, AI connection settings and a
 * view-state save request.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;
using Markdig;
using Microsoft.AspNetCore.Components.Authorization;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    private sealed partial record MindCanvasAgentPlanNoteLayout(
        double X,
        double Y,
        double Z,
        int Width,
        int Height);

    /// <summary>
    /// Has the same shape as the plan-note layout: double X, Y and Z coordinates with whole-number
    /// width and height.
    /// </summary>
    private sealed record MindCanvasAgentExecutionReportLayout(
        double X,
        double Y,
        double Z,
        int Width,
        int Height);

    // Multi-Board / Canvas State Isolation
    private class BoardSnapshot
    {
        /// <summary>
        /// Title, thumbnail and bookmarks are nullable, so a snapshot may lack any of them.
        /// </summary>
        public string? Title { get; set; }
        public string? ThumbnailUrl { get; set; }
        public string? CameraBookmarks { get; set; }
        /// <summary>
        /// Starts as an empty list, so a new snapshot never has null Nodes.
        /// </summary>
        public List<NodeModel> Nodes { get; set; } = new();
        /// <summary>
        /// These are public fields, not properties, and each defaults to zero on a new snapshot.
        /// </summary>
        public double CamX;
        public double CamY;
        public double CamZ;
        public double CurX;
        public double CurY;
    }

    /// <summary>
    /// Holds a node's values as plain strings and numbers in an immutable record.
    /// </summary>
    private sealed record MindCanvasSearchWorkerNodeSnapshot(
        string Id,
        string ContentType,
        string Prompt,
        string Response,
        string MetadataText,
        string SourcePath,
        double PositionX,
        double PositionY,
        int Width,
        int Height);

    /// <summary>
    /// Pairs the thumbnail URL with a signature string and a Refreshed flag.
    /// </summary>
    private sealed record ProjectThumbnailSaveState(
        string? ThumbnailUrl,
        string Signature,
        bool Refreshed);
    /// <summary>
    /// Holds the provider, endpoint, key, model and reasoning effort together in one immutable
    /// record.
    /// </summary>
    private sealed record MindMapResolvedAiConfig(
        AiProvider Provider,
        string ApiUrl,
        string ApiKey,
        string Model,
        string ReasoningEffort);
    private sealed partial record ViewStatePersistRequest(
        Guid BoardId,
        double CameraX,
        double CameraY,
        double CameraZ,
        double CursorX,
        double CursorY);
}
