/*
 * Declares private immutable records for the service's business automation work: checked graph
 * edges, expiring tickets for runs and allowance reviews, allowance confirmation receipts and
 * continuation requests.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Markdig;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using Supabase;
using Microsoft.JSInterop;
using Microsoft.Extensions.Configuration;
using Microsoft.EntityFrameworkCore;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.ReadingOrderDetector;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    /// <summary>
    /// Holds an edge's endpoints both as indices and as the resolved nodes and pins, so later steps
    /// need no second lookup.
    /// </summary>
    private sealed record ValidatedBusinessAutomationGraphEdge(
        int FromIndex,
        int ToIndex,
        NodeModel Source,
        NodeModel Target,
        BusinessAutomationPin SourcePin,
        BusinessAutomationPin TargetPin,
        string Contract,
        bool IsFlow);

    /// <summary>
    /// Ties a business run to its board owner and a settings string until the expiry time.
    /// </summary>
    private sealed record BusinessTicket(CanvasBusinessRun Run, BoardMutationOwner Owner, string Settings, DateTime Expires);
    private sealed record BusinessAllowanceTicket(CanvasBusinessAllowanceReview View, BoardMutationOwner Board, string Stamp, DateTimeOffset Expires);

    /// <summary>
    /// Keeps the limit both before and after a confirmation.
    /// </summary>
    private sealed record BusinessAllowanceReceipt(Guid Token, Guid RunId, int Used, int PreviousLimit, int NewLimit, DateTimeOffset ConfirmedAt);
    private sealed record CanvasBusinessContinuationRequest(CanvasBusinessContinuationLink Link, CanvasWorkspaceSource[] Sources, string PreviousWork);


}
