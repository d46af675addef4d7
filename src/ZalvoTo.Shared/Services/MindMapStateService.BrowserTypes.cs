/*
 * Declares private nested records for the service. Several bundle a browser request, plan draft or
 * repair preview with the board owner, project and stamp they belong to. The others pair a saved
 * report with its result, name a piece of selected evidence, or pair a due time with a
 * cancellation source. Being positional records, they are immutable and compare by value.
 */
using System;
using System.Buffers.Binary;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Net.Http;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using ZalvoTo.Core.Models;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Kernel.Services;
using Supabase.Gotrue;
using Supabase.Postgrest;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using Supabase.Postgrest.Responses;
using Markdig;

namespace ZalvoTo.Shared.Services
{
    public partial class MindMapStateService : IMindMapService
    {
        /// <summary>
        /// Unlike the plan ticket, this one carries an expiry instant, and as a DateTimeOffset it
        /// compares correctly across time-zone offsets.
        /// </summary>
        private sealed record BrowserCheckTicket(TaskBrowserRequest Request, BoardMutationOwner Board,
            string Project, string Stamp, DateTimeOffset ExpiresAt);
        private sealed record BrowserEvidenceSelection(Guid StepId, string ReportId, string Scope);
        private sealed record VerifiedBrowserEvidence(TaskBrowserSavedReport Saved, TaskBrowserResult Result);
        private sealed record BrowserPlanTicket(TaskBrowserPlanDraft Draft, BoardMutationOwner Board,
            string Project, string Stamp);
        /// <summary>
        /// Report is nullable, so a consent can be built without a saved report.
        /// </summary>
        private sealed record BrowserRepairConsent(TaskBrowserRepairPreview View, BoardMutationOwner Board,
            string Project, string Stamp, TaskBrowserResult Result, TaskBrowserSavedReport? Report);
        /// <summary>
        /// The record does not implement IDisposable, so whoever holds the CancellationTokenSource
        /// must dispose it.
        /// </summary>
        private sealed record TaskBusinessProgramTimerWake(
            DateTimeOffset DueAtUtc,
            CancellationTokenSource Cancellation);
    }
}
