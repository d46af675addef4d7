/*
 * Sends a business-automation prompt to the _calsaVex client in text mode and returns the reply
 * text it extracts. It picks a target node, builds the system instructions and keeps a pending
 * request id in that node's metadata, which a later call passes back to ExecuteAsync. The captured
 * board owner gates every metadata write, and client failures are rethrown as
 * BusinessAutomationAiExecutionException.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Markdig;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.EntityFrameworkCore;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using Supabase.Gotrue;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    private async Task<BusinessAutomationLlmResult> ExecuteCalsaVexBusinessAutomationAsync(NodeModel node, string system, string schema, string prompt, CancellationToken ct)
    {
        RequireUsageProvider();
        if (_calsaVex == null)
            throw new BusinessAutomationAiExecutionException("VelleLin AI is being prepared. Choose Codex to continue.", null, false);
        // Captured before any await, so the callbacks and later steps can tell whether the board
        // changed while the request ran.
        var owner = CaptureBoardMutationOwner();
        var target = node;
        if (target == null)
        {
            var canvas = _canvasTaskRunOwner.Value;
            // With no node given, the target is a clone of the active canvas root; with no canvas
            // it stays null and no metadata is written.
            target = canvas != null ? GetNodeClone(canvas.RootId) : null;
        }
        var instructions = ApplyAiLanguageInstruction(system ?? "Deliver the requested result using only the supplied material. Do not claim to browse, inspect project files, generate media, or run tools without completed tool evidence.");
        if (!string.IsNullOrWhiteSpace(schema))
            instructions = instructions + "\nReturn JSON only, matching this schema:\n" + schema;
        try
        {
            var request = new
            {
                mode = "text",
                model = "vellelin/text",
                messages = new[]
                {
                    new { role = "system", content = instructions },
                    new { role = "user", content = prompt }
                }
            };
            // A stored id is reused only when the pending flag is exactly "true" and the id parses
            // as a Guid; otherwise this is null.
            Guid? pendingRequestId = target?.Metadata.GetValueOrDefault("CalsaVexRequestPending") == "true"
                && Guid.TryParse(target.Metadata.GetValueOrDefault("CalsaVexRequestId"), out var requestId)
                    ? requestId
                    : null;
            var response = await _calsaVex.ExecuteAsync(
                request,
                ManagedScope(target?.Id),
                "text",
                ct,
                pendingRequestId,
                id =>
                {
                    // Skips the write when the call is cancelled, there is no target, or another
                    // board now owns mutations.
                    if (ct.IsCancellationRequested || target == null || !IsBoardMutationOwnerCurrent(owner)) return;
                    target.Metadata["CalsaVexRequestId"] = id.ToString();
                    target.Metadata["CalsaVexRequestPending"] = "true";
                },
                () =>
                {
                    // Clears only the pending flag and leaves the request id in place.
                    if (target != null && IsBoardMutationOwnerCurrent(owner)) target.Metadata.Remove("CalsaVexRequestPending");
                });
            ct.ThrowIfCancellationRequested();
            // A board switch during the await is treated as cancellation.
            if (!IsBoardMutationOwnerCurrent(owner))
                throw new OperationCanceledException("The original canvas is no longer active.", ct);
            TryExecuteBoardOwnerMutation(owner, () =>
            {
                if (target == null) return;
                target.Metadata.Remove("CalsaVexRequestPending");
                target.Metadata.Remove("CalsaVexRequestId");
            });
            var text = ExtractBusinessAutomationAiResponseText(response.GetRawText());
            // An empty reply becomes a CalsaVexException, so the catch below turns it into the
            // same user-facing failure.
            if (string.IsNullOrWhiteSpace(text))
                throw new CalsaVexException("empty_result", null);
            return new BusinessAutomationLlmResult(text, null);
        }
        catch (CalsaVexException exception)
        {
            // Only CalsaVexException is mapped here; OperationCanceledException passes through
            // unchanged.
            throw new BusinessAutomationAiExecutionException(ManagedFailureMessage(exception), null, false);
        }
    }
}
