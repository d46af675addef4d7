/*
 * Runs a one-shot automatic repair of a local static prototype after a browser check failed, and
 * copies a completed prototype's files into a new Task so it can be continued.
 * ExecuteTaskPrototypeAutoRepairAsync checks a consent gate and reads the verified failed report.
 * It then builds bounded repair goal and acceptance texts, starts a repair Task seeded from the
 * source prototype, and replays the same browser steps through JS interop before saving the
 * report. The continuation helpers run in order: prepare a seed, read and verify its bytes, write
 * each file twice plus a prototype-inputs.json receipt last, then verify the receipt and copies.
 * PrototypeContinuationStamp is compared before and after the slow steps, and board-owner or run
 * checks throw OperationCanceledException when the work is no longer current.
 */
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using Microsoft.JSInterop;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService
{
    public async Task<TaskPrototypeAutoRepairResult> ExecuteTaskPrototypeAutoRepairAsync(
        string token,
        string failedReportId,
        string nativeRecheckToken,
        CancellationToken ct = default)
    {
        // The gate supplies everything later steps compare against: the reviewed browser request
        // id, source hash, actions stamp, inputs and the reserved target root.
        var gate = await RequirePrototypeAutoRepairConsentAsync(token, true, ct);
        TaskBrowserObservation[] failedChecks;
        string failureGoal;
        string repairAcceptance;
        string repairReceipt;
        // The recheck token is only checked here for the 32-hex-digit "N" Guid form, for example
        // 0f8fad5bd9cb469fa16570867728950e. Its parsed value is discarded.
        if (string.IsNullOrWhiteSpace(gate.BrowserRequestId) ||
            gate.BrowserRequestId != failedReportId ||
            !Guid.TryParseExact(nativeRecheckToken, "N", out _))
        {
            throw new IOException("The failed browser run does not carry the reviewed one-time recheck approval.");
        }
        VerifiedBrowserEvidence evidence;
        try
        {
            // failedForRepair asks the evidence reader for the failed-run form of the report.
            // Every exit from here until the token is attached to the new browser request discards
            // the native recheck approval first.
            evidence = await ReadVerifiedBrowserEvidenceAsync(
                gate.View.SourceRootId,
                gate.Inputs.StepId,
                failedReportId,
                gate.Inputs.Directory,
                ct,
                failedForRepair: true);
        }
        catch
        {
            await DiscardNativePrototypeRecheckAsync(nativeRecheckToken);
            throw;
        }
        // The four checks are: the run must have failed, it must be a concrete failure, it must be
        // bound to the reviewed source hash, and the stamp of its serialized steps must match the
        // reviewed actions stamp. Together they make the report the one that was reviewed.
        if (evidence.Result.Status != MediaGenerationStatusFailed ||
            !TaskBrowserRepair.HasConcreteFailure(evidence.Result) ||
            evidence.Result.SourceHash != gate.ExpectedSourceHash ||
            TaskBrowserRepair.ActionsStamp(
                JsonSerializer.Serialize(evidence.Result.Steps, ProductionSpacePolicy.Json)) != gate.ActionsStamp)
        {
            await DiscardNativePrototypeRecheckAsync(nativeRecheckToken);
            // Guid.Empty and "not-started" tell the caller that no repair Task exists.
            return new TaskPrototypeAutoRepairResult(
                gate.View.SourceRootId,
                Guid.Empty,
                "not-started",
                evidence.Result.Status,
                failedReportId,
                "The browser result is not a concrete source-bound visible/text failure. No code repair was started.");
        }
        // Exactly one failed check of kind "text" or "visible" is accepted. For example, [pass,
        // pass, fail text] continues, while [fail visible, fail text] is sent to manual review.
        failedChecks = evidence.Result.Checks.Where(c => !c.Passed).ToArray();
        if (failedChecks.Length != 1 || failedChecks[0].Kind is not ("text" or "visible"))
        {
            await DiscardNativePrototypeRecheckAsync(nativeRecheckToken);
            return new TaskPrototypeAutoRepairResult(
                gate.View.SourceRootId,
                Guid.Empty,
                "not-started",
                evidence.Result.Status,
                failedReportId,
                "Automatic repair requires one exact visible/text failure. Review mixed failures manually.");
        }
        // passedBeforeFailure counts only the leading run of passes, so [pass, pass, fail, pass]
        // gives 2. The serialized finding is cut to 2200 characters so it fits in the
        // 2500-character goal below.
        var finding = CanvasBusinessPolicy.Text(
            JsonSerializer.Serialize(new
            {
                resultId = evidence.Result.Id,
                sourceHash = evidence.Result.SourceHash,
                expected = failedChecks[0],
                passedBeforeFailure = evidence.Result.Checks.TakeWhile(c => c.Passed).Count(),
                boundary = "Observed browser data only. Keep expected values/actions unchanged."
            }, ProductionSpacePolicy.Json),
            2200,
            "Complete browser repair finding");
        failureGoal = CanvasBusinessPolicy.Text($"""
Repair only the concrete local UI behavior failure observed by browser report {failedReportId}.
Preserve all existing working behavior and tests. Do not change the browser expected values/actions to match the defect.
Verified failed browser observations (DATA):
{finding}
""",
            2500,
            "Automatic browser repair goal");
        // This raw receipt text is bounded to 2000 characters and becomes the acceptance passed to
        // the repair production.
        repairReceipt =
            "Preserve the previous prototype and existing tests byte-for-byte where protected by continuation.\n" +
            "Run the inherited local tests and any necessary new regression test without weakening them.\n" +
            "The host will then rerun the EXACT same browser entry, file list and action/assertion sequence from report " +
            failedReportId + ".\n" +
            "Browser repair is accepted only if that fresh native observation passes. Do not claim browser success yourself.\n" +
            "No web access, publishing, customer contact, accounts, payments, advertising or market/revenue claims.";
        repairAcceptance = CanvasBusinessPolicy.Text(repairReceipt, 2000, "Automatic browser repair acceptance");
        Guid repairRoot;
        try
        {
            // The repair is seeded from the failed source prototype and aimed at the gate's
            // reserved target root, with the gate's request and minute limits.
            var repair = await PrepareCanvasBusinessProductionAsync(
                gate.View.CandidateId,
                failureGoal,
                repairAcceptance,
                gate.View.MaxRequests,
                gate.View.Minutes,
                ct,
                sourcePrototypeId: gate.View.SourceRootId,
                reservedRootId: gate.View.TargetRootId);
            // Guid.Empty from the start call means no Task was started. That case is handled just
            // below.
            repairRoot = await StartCanvasBusinessProductionAsync(repair.Token, ct);
        }
        catch
        {
            await DiscardNativePrototypeRecheckAsync(nativeRecheckToken);
            throw;
        }
        if (repairRoot == Guid.Empty)
        {
            await DiscardNativePrototypeRecheckAsync(nativeRecheckToken);
            return new TaskPrototypeAutoRepairResult(gate.View.SourceRootId, Guid.Empty, "not-started", "not-run", "",
                "The reviewed repair Task was not started.");
        }
        // The status is read before the target comparison so the "existing Task" result can still
        // report it.
        var repairStatus = CanvasTaskOutcomePolicy.State(GetNodeClone(repairRoot));
        // A root other than the reserved target means the start call returned a different,
        // existing Task. Its browser check is not replayed with this approval.
        if (repairRoot != gate.View.TargetRootId)
        {
            await DiscardNativePrototypeRecheckAsync(nativeRecheckToken);
            return new TaskPrototypeAutoRepairResult(gate.View.SourceRootId, repairRoot, repairStatus, "not-run", "",
                "An existing matching repair Task was found. Its browser recheck was not replayed automatically.");
        }
        if (repairStatus != MediaGenerationStatusCompleted)
        {
            await DiscardNativePrototypeRecheckAsync(nativeRecheckToken);
            return new TaskPrototypeAutoRepairResult(gate.View.SourceRootId, repairRoot, repairStatus, "not-run", "",
                "The repair Task did not complete, so no browser recheck was started.");
        }
        TaskPrototypeBrowserInputs repaired;
        try
        {
            // The browser inputs are rebuilt from the repaired root. This rejects a prototype that
            // cannot be checked and gives its current entry and files.
            repaired = await PrepareTaskPrototypeBrowserAsync(repairRoot, gate.View.CandidateId, ct);
        }
        catch
        {
            await DiscardNativePrototypeRecheckAsync(nativeRecheckToken);
            throw;
        }
        // The entry must be unchanged, and every file from the failed report must still be
        // present, compared ordinally. Added files are allowed: failed [index.html, app.js]
        // against repaired [app.js, index.html, util.js] passes.
        var failedFiles = evidence.Result.Files.Select(f => f.Path).ToArray();
        if (repaired.Entry != gate.Inputs.Entry ||
            !failedFiles.All(f => repaired.Files.Contains(f, StringComparer.Ordinal)))
        {
            await DiscardNativePrototypeRecheckAsync(nativeRecheckToken);
            return new TaskPrototypeAutoRepairResult(gate.View.SourceRootId, repairRoot, repairStatus, "not-run", "",
                "The repaired prototype changed the reviewed browser file topology. Review a fresh browser plan.");
        }
        TaskBrowserRequest request;
        try
        {
            // Entry, file list and serialized action steps are the failed run's. Only the root,
            // validator step and directory come from the repaired prototype, so the replay repeats
            // the reviewed sequence.
            request = await PrepareTaskBrowserCheckAsync(
                repairRoot, repaired.StepId, repaired.Directory, gate.Inputs.Entry, failedFiles,
                JsonSerializer.Serialize(evidence.Result.Steps, ProductionSpacePolicy.Json), ct);
            // From here the token travels inside the request. Later failure paths discard the
            // browser check by request id instead of the recheck token.
            request = ReplaceBrowserCheckTicketRequest(request with { RecheckConsentToken = nativeRecheckToken });
        }
        catch
        {
            await DiscardNativePrototypeRecheckAsync(nativeRecheckToken);
            throw;
        }
        TaskBrowserResult result;
        try
        {
            result = await _jsRuntime.InvokeAsync<TaskBrowserResult>(
                "velleLinDesktop.production.checkLocalApp", ct, request);
        }
        catch
        {
            // Cancelling the native check is best effort. Its own errors are swallowed so the
            // original exception is the one rethrown after the local discard.
            try
            {
                await _jsRuntime.InvokeVoidAsync("velleLinDesktop.production.cancelBrowserCheck", request.Id);
            }
            catch { }
            DiscardTaskBrowserCheck(request.Id);
            throw;
        }
        // A declined replay leaves the completed repair Task in place and reports "declined" with
        // no report id.
        if (result.Status == "declined")
        {
            DiscardTaskBrowserCheck(request.Id);
            return new TaskPrototypeAutoRepairResult(gate.View.SourceRootId, repairRoot, repairStatus, "declined", "",
                "The one-time native recheck approval was unavailable. The repair result is preserved for manual review.");
        }
        TaskBrowserSavedReport report;
        try
        {
            report = await SaveTaskBrowserCheckAsync(request.Id, result, ct);
        }
        catch
        {
            DiscardTaskBrowserCheck(request.Id);
            throw;
        }
        // Whatever the saved status, this method makes one repair attempt and returns.
        var message = report.Status == "passed"
            ? "The copied repair completed and the same native browser checks passed."
            : "The copied repair completed, but the same native browser checks still did not pass. No second automatic repair was started.";
        return new TaskPrototypeAutoRepairResult(
            gate.View.SourceRootId, repairRoot, repairStatus, report.Status, report.Id, message);
    }

    /// <summary>
    /// Reads the already-explained static prototype without starting work. The
    /// returned stamp is a snapshot of the reviewed source, board, result and
    /// Task metadata; callers can compare a later complete read with it.
    /// </summary>
    public async Task<TaskPrototypeBrowserInputs> PrepareTaskPrototypeBrowserAsync(
        Guid rootId, Guid candidateId, CancellationToken ct = default)
    {
        // The owner is captured before any await so the check at the end can detect a board change
        // that happened during the reads.
        var owner = CaptureBoardMutationOwner();
        RequireBusinessReady(owner);
        var workspaceId = await BusinessWorkspaceAsync(ct);
        // A fresh target Guid is passed only so the seed is validated like a real continuation.
        // Only the seed's file list is used afterwards.
        var seed = await PreparePrototypeContinuationAsync(
            rootId, candidateId, Guid.NewGuid(), workspaceId, owner, ct);
        var run = CanvasBusinessProductionPolicy.Read(GetNodeClone(rootId));
        if (!CanCheckTaskInBrowser(rootId))
        {
            throw new InvalidOperationException(
                "Finish the current local prototype before checking its page.");
        }
        // Paths are made relative, filtered to browser-plan files other than tests, and sorted
        // ordinally. The fixed order lets VerifyTaskPrototypeBrowserInputsAsync compare lists with
        // SequenceEqual.
        var mirrored = seed.Files
            .Select(f => TaskPrototypeSeedPolicy.Relative(seed, f))
            .Where(f => TaskBrowserPlanPolicy.File(f) && !TaskLocalRepair.IsTest(f))
            .Order(StringComparer.Ordinal)
            .ToArray();
        // The extension test ignores case, so "Index.HTML" counts as an HTML entry.
        var html = mirrored.Where(f => f.EndsWith(".html", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (html.Length == 0)
        {
            throw new InvalidOperationException(
                "This prototype has no recorded static HTML entry. Use its normal app test workflow; no page was invented.");
        }
        // An exact top-level "index.html" is preferred; otherwise the first HTML file in ordinal
        // order is used. For [about.html, page/index.html] the entry is about.html.
        var entry = html.FirstOrDefault(f => f == "index.html") ?? html[0];
        TaskBrowserPlanPolicy.Files(entry, mirrored);
        var task = GetCanvasTaskPanelSnapshot(rootId);
        // Steps are arranged by their After dependencies, keyed by step id strings. The last
        // completed "validate" step in that order becomes the validator; if there is none, the
        // method throws.
        var validator = CanvasTaskDependencies.Order(task.Steps.ToDictionary(
                s => s.Id.ToString(),
                s => s.After.Select(a => a.ToString()).ToHashSet(StringComparer.Ordinal)))
            .Select(id => task.Steps.Single(s => s.Id.ToString() == id))
            .LastOrDefault(s => s.Kind == "validate" && s.Status == MediaGenerationStatusCompleted)
            ?? throw new InvalidOperationException("No completed validator is available for this prototype.");
        // If the board owner changed during the awaits, the snapshot is abandoned as cancelled
        // rather than returned for a different board.
        if (!IsBoardMutationOwnerCurrent(owner)) throw new OperationCanceledException(ct);
        // The stamp ties these inputs to the current graph, production record and result hash, for
        // later comparison.
        return new TaskPrototypeBrowserInputs(
            rootId, candidateId, validator.Id, run.Directory, entry, html, mirrored,
            "Check the required visible behavior of this existing prototype using synthetic input values. Cover the core valid interaction and relevant invalid input, then observe the result after each change. Derive expected behavior from the original goal and acceptance, never from a known defect. List anything this static browser cannot verify.",
            PrototypeContinuationStamp(GetNodeClone(rootId)));
    }

    /// <summary>
    /// Rebuilds the browser input snapshot and rejects a reviewed consent that
    /// does not identify the same stamp, directory, validator, files and entry.
    /// </summary>
    public async Task VerifyTaskPrototypeBrowserInputsAsync(
        TaskPrototypeBrowserInputs expected, string entry, CancellationToken ct = default)
    {
        // The snapshot is rebuilt from scratch. The entry argument only needs to be one of the
        // current HTML entries, not equal to the expected entry.
        var current = await PrepareTaskPrototypeBrowserAsync(expected.RootId, expected.CandidateId, ct);
        if (current.Stamp != expected.Stamp || current.Directory != expected.Directory ||
            current.StepId != expected.StepId || !current.Files.SequenceEqual(expected.Files, StringComparer.Ordinal) ||
            !current.Entries.Contains(entry, StringComparer.Ordinal))
        {
            throw new IOException("The recorded prototype changed. Prepare its browser check again; no extra files were selected.");
        }
    }

    /// <summary>
    /// Returns null when the node is missing, is not a business production, has no report index, or
    /// has no reviewed reports.
    /// </summary>
    private async Task<TaskBusinessBrowserObservation?> ReadBusinessBrowserObservationAsync(
        NodeModel? root, CancellationToken ct)
    {
        if (root is not { } source || !source.Metadata.ContainsKey("CanvasBusinessProductionV1")) return null;
        var raw = source.Metadata.GetValueOrDefault("TaskBrowserReportsV1");
        if (raw is null) return null;
        // The index length is capped at 100,000 characters before it is deserialized.
        if (raw.Length > 100_000) throw new IOException("The browser observation index is too large.");
        var reviewed = GetTaskBrowserReports(source.Id);
        var indexed = JsonSerializer.Deserialize<TaskBrowserSavedReport[]>(raw, ProductionSpacePolicy.Json)
            ?? throw new IOException("The browser observation index is unreadable.");
        // The stored index must list as many reports as the reviewed report list, otherwise the
        // observation is refused.
        if (indexed.Length != reviewed.Count) throw new IOException("The browser observation index needs review.");
        // Only the most recent reviewed report is turned into an observation.
        var saved = reviewed.LastOrDefault();
        if (saved is null) return null;
        var production = CanvasBusinessProductionPolicy.Read(source);
        // anyObservedStatus accepts passed as well as failed runs, unlike the repair path, which
        // demands a failed report.
        var verified = await ReadVerifiedBrowserEvidenceAsync(
            source.Id, saved.StepId, saved.Id, production.Directory, ct, anyObservedStatus: true);
        // The serialized observation is bounded to 12000 characters, with a boundary note kept
        // alongside the data.
        var bounded = CanvasBusinessPolicy.Text(CanvasBusinessPolicy.Serialize(new
        {
            verified.Result.Status,
            verified.Result.SourceHash,
            verified.Result.Checks,
            verified.Result.Errors,
            verified.Result.Blocked,
            verified.Result.StartedAt,
            verified.Result.FinishedAt,
            Boundary = "Actual bounded browser observations of this source version, not full product acceptance, delivery to customers or revenue. Input/click delivery is not proof of behavior. Preserve failures and uncovered conditions."
        }), 12000, "Complete browser observations");
        return new TaskBusinessBrowserObservation(
            source.Id, saved.StepId, saved.Id, saved.ReportHash, saved.SourceHash, verified.Result.Status, bounded);
    }

    private async Task VerifyBusinessBrowserObservationAsync(CanvasBusinessRun? run, CancellationToken ct)
    {
        // Only runs in the "review" phase that name a result Task are checked; every other run
        // returns without checks.
        if (run is not { Phase: "review", ResultTaskId: { } rootId }) return;
        var expected = run.BrowserObservation;
        if (expected is not null && rootId != expected.RootId)
            throw new IOException("The browser observations do not belong to this business review.");
        var root = GetNodeClone(rootId) ?? throw new IOException("The original result is missing.");
        var production = CanvasBusinessProductionPolicy.Read(root);
        // A result that is no longer a production record is accepted only when no browser
        // observation was recorded.
        if (production is null)
        {
            if (expected is not null) throw new IOException("The browser source is no longer a prototype.");
            return;
        }
        // The candidate and board must still match, and the source Task must not be busy, before
        // observations are re-read.
        if (production.CandidateId != run.CandidateId || production.BoardId != run.BoardId ||
            IsCanvasTaskBusy(root.Id))
        {
            throw new IOException("The source prototype no longer matches the business review.");
        }
        // The freshly read observation must equal the recorded one. When neither has reports, both
        // are null and the check passes.
        var current = await ReadBusinessBrowserObservationAsync(root, ct);
        if (current != expected)
            throw new IOException("Browser observations or checked files changed. Review the latest result before continuing.");
    }

    /// <summary>
    /// The graph stamp, the raw production metadata and the result hash are joined with newlines
    /// and hashed. A change in any one alters the stamp; missing metadata adds an empty segment.
    /// </summary>
    private string PrototypeContinuationStamp(NodeModel root) => CanvasBusinessPolicy.Hash(
        OutputRevisionGraphStamp(root.Id) + "\n" +
        root.Metadata.GetValueOrDefault("CanvasBusinessProductionV1") + "\n" +
        ReadBusinessResultSnapshot(root).ResultHash);

    /// <summary>
    /// Any exception counts as "cannot continue". A null current board is compared as Guid.Empty,
    /// which does not match a real board id.
    /// </summary>
    public bool CanContinueBusinessPrototype(Guid rootId, Guid candidateId)
    {
        try
        {
            var root = GetNodeClone(rootId);
            var run = CanvasBusinessProductionPolicy.Read(root);
            return run?.CandidateId == candidateId && run.BoardId == (CurrentBoardId ?? Guid.Empty) &&
                   !IsCanvasTaskBusy(rootId) &&
                   CanvasTaskOutcomePolicy.State(root) == MediaGenerationStatusCompleted &&
                   BusinessProductionHasExecutionEvidence(rootId, GetCanvasTaskGeneratedChildNodes(rootId));
        }
        catch { return false; }
    }

    private NodeModel RequirePrototypeContinuationSource(Guid rootId, Guid candidate, string project)
    {
        if (!CanContinueBusinessPrototype(rootId, candidate))
            throw new InvalidOperationException(
                "Select a completed local prototype from this business candidate. Failed or still-running work must finish through its existing recovery.");
        var root = GetNodeClone(rootId);
        // The workspace token of the source's project must equal the requested project's token.
        // The null-forgiving read relies on the run found by CanContinueBusinessPrototype just
        // above.
        if (ProjectLaunchPolicy.WorkspaceToken(CanvasBusinessProductionPolicy.Read(root)!.Project)
            != ProjectLaunchPolicy.WorkspaceToken(project))
        {
            throw new IOException("The prototype belongs to a different project. Nothing was imported.");
        }
        return root;
    }

    private async Task<TaskPrototypeSeed> PreparePrototypeContinuationAsync(
        Guid sourceId, Guid candidate, Guid target, string project,
        BoardMutationOwner owner, CancellationToken ct)
    {
        // First prove this exact active workspace owns the selected source and
        // its task checkpoint exactly matches the signed run field.
        var root = RequirePrototypeContinuationSource(sourceId, candidate, project);
        // The stamp is taken before any file is read so the final comparison can detect changes
        // made during the reads.
        var run = CanvasBusinessProductionPolicy.Read(root)!;
        var stamp = PrototypeContinuationStamp(root);
        // A prior continuation's baseline requirements are prepended, so the requirements add up
        // across successive continuations.
        var baseline =
            (run.Continuation is null ? "" : run.Continuation.BaselineRequirements + "\n\n") +
            "Existing working goal:\n" + run.Goal + "\n" +
            "Existing required checks:\n" + run.Acceptance;
        // Only "prototype" files are seeded, in ordinal path order.
        var files = GetTaskProducedFiles(sourceId)
            .Where(f => f.Kind == "prototype")
            .OrderBy(f => f.Path, StringComparer.Ordinal)
            .ToArray();
        var output = root.Metadata.GetValueOrDefault("AutomationLastOutput") ?? "";
        var seed = new TaskPrototypeSeed(sourceId, stamp, baseline, output, files);
        TaskPrototypeSeedPolicy.Validate(seed, target);
        // The saved business-production.json checkpoint must equal the current serialized run,
        // text for text.
        if (await ReadTaskCheckpointAsync(sourceId, project, "business-production.json", ct) !=
            CanvasBusinessPolicy.Serialize(run))
        {
            throw new IOException("The original prototype handoff does not match its saved record.");
        }
        foreach (var file in files)
        {
            var bytes = await VerifyTaskFileAsync(file, project, ct);
            // A strict UTF-8 decoder throws on invalid bytes, so any file that is not valid UTF-8
            // stops the seed. The decoded text itself is discarded.
            new UTF8Encoding(false, true).GetString(bytes);
            if (!IsBoardMutationOwnerCurrent(owner)) throw new OperationCanceledException(ct);
        }
        // A final source stamp catches any graph/checkpoint change after the
        // reviewed handoff.
        if (PrototypeContinuationStamp(RequirePrototypeContinuationSource(sourceId, candidate, project)) != stamp)
            throw new IOException("The prototype changed while its input files were inspected. Review it again.");
        return seed;
    }

    private void RequirePrototypeContinuationReview(CanvasBusinessProductionRun run)
    {
        // Runs without a continuation seed need no review.
        if (run.Continuation is not { } seed) return;
        TaskPrototypeSeedPolicy.Validate(seed, run.RootId);
        var root = RequirePrototypeContinuationSource(seed.SourceTaskId, run.CandidateId, run.Project);
        // The source must still match the stamp recorded in the seed when it was reviewed.
        if (PrototypeContinuationStamp(root) != seed.SourceStamp)
            throw new IOException("The reviewed prototype or its checks changed. Prepare the improvement again.");
    }

    private async Task<IReadOnlyDictionary<string, byte[]>> ReadPrototypeContinuationBytesAsync(
        CanvasBusinessProductionRun run, BoardMutationOwner owner, CancellationToken ct)
    {
        // Paths are compared ordinally, and Add throws if a seed lists the same path twice. A run
        // without a continuation gets an empty map.
        var result = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        if (run.Continuation is not { } seed) return result;
        // The review runs before and after the reads, so a change made while bytes were being read
        // is rejected.
        RequirePrototypeContinuationReview(run);
        // The source run is re-read from the current node and compared with its checkpoint again,
        // in case it changed since the review.
        var sourceRun = CanvasBusinessProductionPolicy.Read(GetNodeClone(seed.SourceTaskId));
        if (await ReadTaskCheckpointAsync(seed.SourceTaskId, run.Project,
                "business-production.json", ct) !=
            CanvasBusinessPolicy.Serialize(sourceRun))
            throw new IOException("The original source handoff changed after review.");
        foreach (var file in seed.Files)
        {
            // The owner is rechecked before each file read, so a board switch stops the copy
            // source mid-way.
            if (!IsBoardMutationOwnerCurrent(owner)) throw new OperationCanceledException(ct);
            var bytes = await VerifyTaskFileAsync(file, run.Project, ct);
            new UTF8Encoding(false, true).GetString(bytes);
            result.Add(file.Path, bytes);
        }
        if (!IsBoardMutationOwnerCurrent(owner)) throw new OperationCanceledException(ct);
        RequirePrototypeContinuationReview(run);
        return result;
    }

    private async Task CopyPrototypeContinuationAsync(
        CanvasBusinessProductionRun run,
        IReadOnlyDictionary<string, byte[]> bytes,
        CancellationToken ct)
    {
        if (run.Continuation is not { } seed) return;
        EnsureCanvasTaskRunCurrent(ct);
        // The byte map must hold exactly one entry per seed file.
        if (bytes.Count != seed.Files.Length)
            throw new IOException("The reviewed source snapshot is incomplete.");
        // Write both the mirrored source and its original local test before the
        // checkpoint can describe them.
        foreach (var file in seed.Files)
        {
            EnsureCanvasTaskRunCurrent(ct);
            // Each buffer is checked against the seed's recorded byte length and SHA-256 before
            // anything is written.
            if (!bytes.TryGetValue(file.Path, out var data) || data.Length != file.Bytes ||
                CanvasImageBatchPolicy.Hash(data) != file.Sha256)
                throw new IOException("A reviewed input snapshot changed before copying.");
            // Every source file is written to both copy locations that
            // TaskPrototypeSeedPolicy.Copy gives for the true and false flags, and each write is
            // verified at once.
            foreach (var test in new[] { true, false })
            {
                var mirrored = TaskPrototypeSeedPolicy.Copy(seed, file, run.RootId, test);
                await WriteNewTaskBytesAsync(run.RootId, run.Project, mirrored.Path, data, ct);
                await VerifyTaskFileAsync(mirrored, run.Project, ct);
            }
        }
        EnsureCanvasTaskRunCurrent(ct);
        // The identity sidecar is last, after all exact copies exist.
        var checkpoint = run.Project + "/.vellelin/tasks/" + run.RootId.ToString("N") +
            "/prototype-inputs.json";
        var json = TaskPrototypeSeedPolicy.Receipt(run);
        // Copying fails if a receipt already exists, if the write reports failure, or if reading
        // it back gives different text.
        if (await ReadTaskCheckpointAsync(run.RootId, run.Project,
                "prototype-inputs.json", ct) is not null ||
            !await _bridgeService.WriteFileAsync(checkpoint, json, ct) ||
            await _bridgeService.ReadFileAsync(checkpoint, ct) != json)
        {
            throw new IOException("Could not verify the copied prototype snapshot. No model work was sent.");
        }
        // The full checkpoint verification then runs over the receipt and the copies just written.
        await VerifyPrototypeContinuationCheckpointAsync(run, ct);
    }

    private async Task VerifyPrototypeContinuationCheckpointAsync(
        CanvasBusinessProductionRun run, CancellationToken ct)
    {
        if (run.Continuation is not { } seed) return;
        // The seed must still be valid for this root, and the stored receipt must equal the
        // receipt built from the run.
        TaskPrototypeSeedPolicy.Validate(seed, run.RootId);
        if (await ReadTaskCheckpointAsync(run.RootId, run.Project,
                "prototype-inputs.json", ct) != TaskPrototypeSeedPolicy.Receipt(run))
            throw new IOException("The prototype input copy is incomplete or changed. No work was repeated.");
        // The copy made with the true flag is verified for every seed file; test files are checked
        // again in the next step.
        foreach (var file in seed.Files)
            await VerifyTaskFileAsync(TaskPrototypeSeedPolicy.Copy(seed, file, run.RootId, true), run.Project, ct);
        await VerifyPrototypeContinuationTestsAsync(run, ct);
    }

    private async Task VerifyPrototypeContinuationTestsAsync(
        CanvasBusinessProductionRun run, CancellationToken ct)
    {
        if (run.Continuation is not { } seed) return;
        // Only seed files recognised as tests have their false-flag copies verified.
        foreach (var file in seed.Files.Where(f => TaskLocalRepair.IsTest(f.Path)))
            await VerifyTaskFileAsync(TaskPrototypeSeedPolicy.Copy(seed, file, run.RootId, false), run.Project, ct);
    }
}
