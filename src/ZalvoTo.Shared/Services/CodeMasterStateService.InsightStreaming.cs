/*
 * Streams AI-generated project insights into the shared annotation snapshot. Insight cards come
 * from several bundle requests that run at the same time. Each bundle is normalized and merged
 * into the snapshot as soon as it finishes, so results appear one by one. A separate single
 * request produces a long narrative, which is published the same way. Both publish paths change
 * the snapshot only under _projectLock, and only when the analysis version and context hash still
 * match and the snapshot is not heuristic. They then cache the new snapshot, raise a delta event
 * and notify listeners. Timeouts, failed requests and bad JSON become empty results, and these are
 * logged or skipped rather than thrown.
 */
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Models;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace ZalvoTo.Shared.Services;

public partial class CodeMasterStateService
{
    /// <summary>
    /// Starts one AI request per bundle spec at the same time, then handles each bundle in the
    /// order it finishes. Non-empty results are normalized and published with a running "n of
    /// total" progress count. Any exception is logged and swallowed, so the caller's task completes
    /// normally.
    /// </summary>
    private async Task StreamBundledInsightCardsAsync(
        ResolvedAiConfig aiConfig,
        ProjectGraphSnapshot graphSnapshot,
        string level,
        string contextHash,
        long analysisVersion,
        Task<string> extendedContextJsonTask)
    {
        try
        {
            var normalizedLevel = NormalizeAiLevel(level);
            var runtimeOptions = await ResolveInsightBundleRuntimeOptionsAsync();
            // The enabled check and the logged timeout and retry values both use the options after
            // the provider-specific adjustment, not the raw settings.
            runtimeOptions = AdjustInsightBundleRuntimeOptions(runtimeOptions, aiConfig.Provider);
            if (!runtimeOptions.Enabled)
            {
                await LogToConsole("[CodeMaster AI] Insight bundles disabled in AI settings.");
                return;
            }
            await LogToConsole($"[CodeMaster AI] Insight bundles runtime: timeoutMs={runtimeOptions.TimeoutMs}, retryStd={runtimeOptions.RetryCountDefault}, retryDeep={runtimeOptions.RetryCountDeep}");
            var specs = BuildInsightBundleSpecs(normalizedLevel);
            if (specs.Count == 0)
            {
                return;
            }

            // The context task is awaited only after the enabled and spec checks, so returning
            // early for those reasons never waits on it.
            var contextJson = await extendedContextJsonTask;
            // Ordinal set of non-blank graph node ids, passed to card normalization; a null
            // snapshot or node list gives an empty set.
            var validNodeIds = new HashSet<string>((graphSnapshot?.Nodes ?? new List<ProjectGraphNode>())
                .Where(node => !string.IsNullOrWhiteSpace(node?.Id))
                .Select(node => node!.Id), StringComparer.Ordinal);

            // ToList makes each request task start exactly once, here. If the Select stayed lazy,
            // every enumeration inside the WhenAny loop would create and start a new set of
            // requests.
            var pendingBundles = specs.Select(spec => new
            {
                Spec = spec,
                Task = RequestInsightBundleCardsAsync(
                    aiConfig,
                    spec.BundleKey,
                    spec.BundleLabel,
                    spec.CardTypes,
                    spec.Guidance,
                    normalizedLevel,
                    contextHash,
                    contextJson,
                    runtimeOptions)
            }).ToList();

            var completedBundles = 0;
            while (pendingBundles.Count > 0)
            {
                // WhenAny returns the first finished task, which is then found by reference so its
                // spec and key can be recovered; the negative-index break guards the loop against
                // spinning.
                var completedTask = await Task.WhenAny(pendingBundles.Select(entry => entry.Task));
                var completedIndex = pendingBundles.FindIndex(entry => ReferenceEquals(entry.Task, completedTask));
                if (completedIndex < 0)
                {
                    break;
                }

                var completedBundle = pendingBundles[completedIndex];
                pendingBundles.RemoveAt(completedIndex);
                // Bundles that return nothing are counted too, so progress reflects finished
                // requests, not published ones. With 3 specs, if the first to finish is empty and
                // the second has cards, the status reads "2/3 ready".
                completedBundles++;

                // The task has already finished, so this await only takes its result.
                // RequestInsightBundleCardsAsync catches its own exceptions and returns an empty
                // list instead.
                var bundleCards = await completedBundle.Task;
                if (bundleCards == null || bundleCards.Count == 0)
                {
                    await LogToConsole($"[CodeMaster AI] Insight bundle {completedBundle.Spec.BundleKey} completed with no cards ({completedBundles}/{specs.Count}).");
                    continue;
                }

                var normalizedCards = CodeMasterInsightCardBuilder.NormalizeInsightCards(bundleCards, validNodeIds);
                // All cards from this bundle were dropped by normalization; nothing is published
                // and nothing is logged.
                if (normalizedCards.Count == 0)
                {
                    continue;
                }

                await LogInsightCardQualityAsync("bundle:" + completedBundle.Spec.BundleKey, normalizedCards);
                // Each publish is awaited before the next finished bundle is handled, so snapshot
                // updates happen one at a time and in completion order.
                await PublishBundledInsightCardsAsync(
                    graphSnapshot,
                    normalizedLevel,
                    contextHash,
                    analysisVersion,
                    normalizedCards,
                    completedBundles,
                    specs.Count);
            }
        }
        catch (Exception ex)
        {
            await LogToConsole($"[CodeMaster AI] Insight bundle stream failed: {ex.Message}");
        }
    }

    private async Task StreamExpandedNarrativeAsync(
        ResolvedAiConfig aiConfig,
        ProjectGraphSnapshot graphSnapshot,
        string level,
        string contextHash,
        long analysisVersion,
        Task<string> extendedContextJsonTask)
    {
        try
        {
            var normalizedLevel = NormalizeAiLevel(level);
            var contextJson = await extendedContextJsonTask;
            // Maps the level to a length target that is written into the prompt's output contract;
            // any level other than deep or standard gets the shortest target.
            var lengthTargetText = normalizedLevel switch
            {
                "deep" => "6~8 paragraphs, 22~36 sentences",
                "standard" => "5~7 paragraphs, 16~28 sentences",
                _ => "4~5 paragraphs, 12~20 sentences"
            };
            var preferredLanguageCode = GetPreferredOutputLanguageCode();

            // The contract embeds the current context hash and the length target, so the model is
            // asked to echo the hash and to write a narrative of that size.
            var systemPrompt =
                "You are CodeMap AI narrative generator.\n" +
                "Return ONLY valid JSON. No markdown. No commentary.\n" +
                "Use provided facts/evidence only. Do not invent files, ownership, timelines, or risks.\n" +
                BuildAiLanguageInstruction() + "\n" +
                $"Output language: {preferredLanguageCode}\n" +
                $"Schema version: {CodeMapSchemaVersion}\n" +
                $"Prompt pack version: {CodeMapPromptPackVersion}\n\n" +
                "Output contract:\n" +
                "{\n" +
                $"  \"contextHash\": \"{contextHash}\",\n" +
                $"  \"narrative\": \"{lengthTargetText}, long-form technical project analysis memo\"\n" +
                "}\n\n" +
                "Rules:\n" +
                "- narrative must read like a general project analysis memo for an engineer who is about to modify this codebase.\n" +
                "- this context is source-first. Derive conclusions from raw code excerpts, file paths, ownership, and recent changes rather than AST/symbol summaries.\n" +
                "- use precise technical language; direct file, class, method, and module names are allowed when helpful.\n" +
                "- treat first-party/workspace code as the primary story. Mention external/package-managed/generated code only when it materially affects runtime, build, or debugging behavior.\n" +
                "- cover architecture shape, state ownership, control flow, recent change direction, operational or maintenance risks, performance sensitivities, testing/observability gaps, refactor pressure, and where to read first.\n" +
                "- explain relationships in natural language with concrete technical grounding, not marketing language or identifier dumps.\n" +
                "- prefer explicit cause/effect statements over broad summaries.\n" +
                "- separate paragraphs with blank lines.\n" +
                "- no filler, no praise, no generic conclusions.\n" +
                "- if evidence is weak, explicitly state uncertainty instead of guessing.";

            var userPrompt = $"AI level: {normalizedLevel}\n" +
                             $"ContextHash: {contextHash}\n" +
                             "Task: Write the long-form project narrative only.\n\n" +
                             "Project context JSON:\n" +
                             $"{contextJson}";

            // The timeout depends on both level and provider; local CLI providers ignore it inside
            // the timeout wrapper.
            var requestTimeoutMs = GetNarrativeAiRequestTimeoutMs(normalizedLevel, aiConfig.Provider);
            var content = await RequestAiJsonCompletionWithTimeoutAsync(
                aiConfig,
                systemPrompt,
                userPrompt,
                "ProjectNarrative:" + normalizedLevel,
                requestTimeoutMs);
            // An empty reply means a timeout or an empty completion; the wrapper has already
            // logged a timeout, so this returns without another log line.
            if (string.IsNullOrWhiteSpace(content))
            {
                return;
            }

            var narrative = ParseNarrativeFromText(content);
            if (string.IsNullOrWhiteSpace(narrative))
            {
                await LogToConsole("[CodeMaster AI] Project narrative request returned no usable narrative.");
                return;
            }

            await PublishExpandedNarrativeAsync(graphSnapshot, normalizedLevel, contextHash, analysisVersion, narrative);
        }
        catch (Exception ex)
        {
            await LogToConsole($"[CodeMaster AI] Project narrative stream failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Writes a new narrative into the shared snapshot if the result still belongs to the current
    /// analysis. It then saves the snapshot to cache and raises the delta event outside the lock.
    /// </summary>
    private async Task PublishExpandedNarrativeAsync(
        ProjectGraphSnapshot graphSnapshot,
        string level,
        string contextHash,
        long analysisVersion,
        string narrative)
    {
        if (string.IsNullOrWhiteSpace(narrative))
        {
            return;
        }

        ProjectAiAnnotationDelta? delta;
        ProjectAiAnnotationSnapshot before;
        ProjectAiAnnotationSnapshot after;
        lock (_projectLock)
        {
            // Staleness guard: the result is dropped if the stream version has moved past
            // analysisVersion, if the snapshot's context hash has changed, or if the snapshot is
            // currently heuristic.
            if (_aiInsightStreamVersion != analysisVersion ||
                !string.Equals(_aiAnnotationSnapshot.ContextHash, contextHash, StringComparison.Ordinal) ||
                _aiAnnotationSnapshot.IsHeuristic)
            {
                return;
            }

            // A narrative that matches the stored one after trimming causes no update, event or
            // cache write.
            if (string.Equals(_aiAnnotationSnapshot.Narrative?.Trim(), narrative.Trim(), StringComparison.Ordinal))
            {
                return;
            }

            // The "before" clone is taken before any field is changed, so BuildAiDelta can compare
            // the old state with the new one.
            before = CloneAiSnapshot(_aiAnnotationSnapshot);
            _aiAnnotationSnapshot.Level = NormalizeAiLevel(level);
            _aiAnnotationSnapshot.Narrative = narrative.Trim();
            _aiAnnotationSnapshot.GeneratedAt = DateTime.UtcNow.ToString("O");
            _aiAnnotationSnapshot.Status = "AI project analysis updated.";
            _lastAiAnalysisAtUtc = DateTime.UtcNow;

            after = CloneAiSnapshot(_aiAnnotationSnapshot);
            delta = BuildAiDelta(before, after);
        }

        // Runs after the lock is released, because C# does not allow await inside a lock block. It
        // works on the "after" clone, so later changes to the live snapshot do not affect what is
        // saved here.
        await SaveAiSnapshotToCacheAsync(graphSnapshot, after);
        OnProjectAiAnnotationDelta?.Invoke(delta);

        NotifyStateChanged();
    }

    /// <summary>
    /// Merges one bundle's cards into the snapshot under the same staleness rules as the narrative.
    /// It records progress in Status and then caches the snapshot and raises the delta event
    /// outside the lock.
    /// </summary>
    private async Task PublishBundledInsightCardsAsync(
        ProjectGraphSnapshot graphSnapshot,
        string level,
        string contextHash,
        long analysisVersion,
        List<ProjectAiInsightCard> newCards,
        int completedBundles,
        int totalBundles)
    {
        if (newCards == null || newCards.Count == 0)
        {
            return;
        }

        ProjectAiAnnotationDelta? delta;
        ProjectAiAnnotationSnapshot before;
        ProjectAiAnnotationSnapshot after;
        lock (_projectLock)
        {
            if (_aiInsightStreamVersion != analysisVersion ||
                !string.Equals(_aiAnnotationSnapshot.ContextHash, contextHash, StringComparison.Ordinal) ||
                _aiAnnotationSnapshot.IsHeuristic)
            {
                return;
            }

            // If merging leaves the card list equivalent to the current one, the method returns
            // early, so a duplicate bundle raises no delta event and writes nothing to cache.
            var mergedCards = MergeInsightCards(_aiAnnotationSnapshot.InsightCards, newCards);
            if (AreInsightCardListsEquivalent(_aiAnnotationSnapshot.InsightCards, mergedCards))
            {
                return;
            }

            before = CloneAiSnapshot(_aiAnnotationSnapshot);
            // Every merged card passes through CloneInsightCard before it is stored on the
            // snapshot.
            _aiAnnotationSnapshot.InsightCards = mergedCards.Select(CodeMasterInsightCardBuilder.CloneInsightCard).ToList();
            _aiAnnotationSnapshot.Level = NormalizeAiLevel(level);
            _aiAnnotationSnapshot.GeneratedAt = DateTime.UtcNow.ToString("O");
            // Shows "ready" once completedBundles reaches the total; otherwise it shows progress
            // such as "1/3".
            _aiAnnotationSnapshot.Status = completedBundles >= totalBundles
                ? "AI insight bundles ready."
                : $"AI insight bundles {completedBundles}/{totalBundles} ready.";
            _lastAiAnalysisAtUtc = DateTime.UtcNow;

            after = CloneAiSnapshot(_aiAnnotationSnapshot);
            delta = BuildAiDelta(before, after);
        }

        await SaveAiSnapshotToCacheAsync(graphSnapshot, after);
        OnProjectAiAnnotationDelta?.Invoke(delta);

        NotifyStateChanged();
    }

    /// <summary>
    /// Sends one bundle's prompt and retries with a growing delay until at least one card of an
    /// allowed type comes back or the attempts run out. Every failure path returns an empty list
    /// rather than throwing.
    /// </summary>
    private async Task<List<ProjectAiInsightCard>> RequestInsightBundleCardsAsync(
        ResolvedAiConfig aiConfig,
        string bundleKey,
        string bundleLabel,
        string[] cardTypes,
        string guidance,
        string level,
        string contextHash,
        string contextJson,
        InsightBundleRuntimeOptions runtimeOptions)
    {
        try
        {
            if (cardTypes == null || cardTypes.Length == 0)
            {
                return new List<ProjectAiInsightCard>();
            }

            // The lite level asks for at most 2 cards; other levels ask for one per card type. For
            // example, 3 card types give 2 cards at lite and 3 at any other level. cardTypes is
            // non-empty here, so the outer Max(1, …) never changes the value.
            var targetCount = string.Equals(level, "lite", StringComparison.OrdinalIgnoreCase)
                ? Math.Max(1, Math.Min(2, cardTypes.Length))
                : Math.Max(1, cardTypes.Length);
            // The pipe-joined list is used both as the allowed-values line and as the cardType
            // placeholder in the example schema.
            var allowedTypesCsv = string.Join("|", cardTypes);
            var preferredLanguageCode = GetPreferredOutputLanguageCode();

            var systemPrompt =
                "You are CodeMap AI insight generator.\n" +
                "Return ONLY valid JSON. No markdown. No commentary.\n" +
                BuildAiLanguageInstruction() + "\n" +
                $"Output language: {preferredLanguageCode}\n" +
                $"Schema version: {CodeMapSchemaVersion}\n" +
                $"Prompt pack version: {CodeMapPromptPackVersion}\n\n" +
                $"Bundle: {bundleLabel} ({bundleKey})\n" +
                $"Allowed cardType values: {allowedTypesCsv}\n" +
                $"Target cards: {targetCount}\n\n" +
                "Output contract:\n" +
                "{\n" +
                "  \"insightCards\": [\n" +
                "    {\n" +
                "      \"id\": \"card-001\",\n" +
                $"      \"cardType\": \"{allowedTypesCsv}\",\n" +
                "      \"title\": \"short title\",\n" +
                "      \"severity\": \"info|warning|critical|success\",\n" +
                "      \"priority\": 0,\n" +
                "      \"confidence\": 0.0,\n" +
                "      \"updatedAt\": \"ISO-8601 datetime\",\n" +
                "      \"summary\": \"3~5 sentence technical summary\",\n" +
                "      \"lines\": [\"short bullets\"],\n" +
                "      \"items\": [\n" +
                "        {\n" +
                "          \"id\": \"row-1\",\n" +
                "          \"label\": \"item label\",\n" +
                "          \"value\": \"short value or file/symbol focus\",\n" +
                "          \"note\": \"why this matters for implementation, maintenance, or debugging\",\n" +
                "          \"nodeId\": \"graph-node-id or empty\",\n" +
                "          \"filePath\": \"repo/path.ext or empty\",\n" +
                "          \"startLine\": 1,\n" +
                "          \"endLine\": 20,\n" +
                "          \"score\": 0.0,\n" +
                "          \"kind\": \"metric|risk|change|dependency|glossary|evidence\"\n" +
                "        }\n" +
                "      ],\n" +
                "      \"actions\": [\n" +
                "        {\n" +
                "          \"id\": \"act-1\",\n" +
                "          \"label\": \"action label\",\n" +
                "          \"kind\": \"focusNode|setLens|refreshAi|openEvidence|search\",\n" +
                "          \"nodeId\": \"optional\",\n" +
                "          \"lens\": \"optional\",\n" +
                "          \"filePath\": \"optional\",\n" +
                "          \"startLine\": 1,\n" +
                "          \"endLine\": 20,\n" +
                "          \"query\": \"optional\",\n" +
                "          \"force\": false\n" +
                "        }\n" +
                "      ]\n" +
                "    }\n" +
                "  ]\n" +
                "}\n\n" +
                "Rules:\n" +
                "- Use only allowed cardType values.\n" +
                "- Prefer one card per allowed cardType and maximize cardType diversity in this bundle.\n" +
                "- Do not repeat identical emoji-prefixed title patterns.\n" +
                "- Use provided evidence; avoid invented file paths or node ids.\n" +
                "- Treat first-party/workspace code as the primary subject. Use third-party/package-managed/generated code only when it materially affects this lens.\n" +
                "- Use direct file/class/function names when they improve precision.\n" +
                "- Prefer technical language and concrete engineering consequences over generic commentary.\n" +
                "- If evidence is weak, lower confidence explicitly.\n" +
                "- Each card should contain 3~5 sentence summary, 5~8 lines, and 4~8 items when evidence exists.\n" +
                "- Item note should explain why the signal matters for development, maintenance, testing, performance, or debugging.\n" +
                "- Include actions only when they are directly actionable in the current graph UI.";

            var userPrompt = $"AI level: {level}\n" +
                             $"ContextHash: {contextHash}\n" +
                             $"BundleKey: {bundleKey}\n" +
                             $"BundleGuidance: {guidance}\n" +
                             $"AllowedCardTypes: {string.Join(", ", cardTypes)}\n\n" +
                             "Project context JSON:\n" +
                             $"{contextJson}";

            // Deep requests use RetryCountDeep and all others use RetryCountDefault. The count is
            // raised to at least 1, so a configured zero or negative value still gives one
            // attempt.
            var maxAttempts = string.Equals(level, "deep", StringComparison.OrdinalIgnoreCase)
                ? Math.Max(1, runtimeOptions.RetryCountDeep)
                : Math.Max(1, runtimeOptions.RetryCountDefault);
            for (var attempt = 1; attempt <= maxAttempts; attempt++)
            {
                // The timeout is at least 1000 ms, so a zero or negative setting never reaches the
                // wrapper's no-timeout branch.
                var content = await RequestAiJsonCompletionWithTimeoutAsync(
                    aiConfig,
                    systemPrompt,
                    userPrompt,
                    $"InsightBundle:{bundleKey}:attempt{attempt}",
                    Math.Max(1000, runtimeOptions.TimeoutMs));
                if (string.IsNullOrWhiteSpace(content))
                {
                    if (attempt < maxAttempts)
                    {
                        // Linear backoff: after attempt n the wait is InsightBundleRetryDelayMs ×
                        // n. There is no wait after the last attempt.
                        await Task.Delay(InsightBundleRetryDelayMs * attempt);
                    }
                    continue;
                }

                var parsedCards = ParseInsightCardsFromBundleText(content);
                // Cards with types outside this bundle are dropped. If that removes all of them,
                // the attempt counts as a failure and is retried.
                parsedCards = FilterInsightCardsByAllowedTypes(parsedCards, cardTypes);
                if (parsedCards.Count > 0)
                {
                    await LogToConsole($"[CodeMaster AI] Insight bundle {bundleKey} returned {parsedCards.Count} card(s) on attempt {attempt}/{maxAttempts}.");
                    return parsedCards;
                }

                await LogToConsole($"[CodeMaster AI] Insight bundle {bundleKey} returned no valid cards on attempt {attempt}/{maxAttempts}.");
                if (attempt < maxAttempts)
                {
                    await Task.Delay(InsightBundleRetryDelayMs * attempt);
                }
            }

            await LogToConsole($"[CodeMaster AI] Insight bundle {bundleKey} exhausted retries with no usable cards.");
            return new List<ProjectAiInsightCard>();
        }
        catch (Exception ex)
        {
            // Returning an empty list here means the task in the caller's WhenAny loop never
            // faults.
            await LogToConsole($"[CodeMaster AI] Insight bundle {bundleKey} failed: {ex.Message}");
            return new List<ProjectAiInsightCard>();
        }
    }

    /// <summary>
    /// Races the completion against a timer. On timeout it returns an empty string, and callers
    /// treat that the same as an empty reply.
    /// </summary>
    private async Task<string> RequestAiJsonCompletionWithTimeoutAsync(
        ResolvedAiConfig aiConfig,
        string systemPrompt,
        string userPrompt,
        string requestName,
        int timeoutMs)
    {
        // Local CLI providers are awaited with no time limit, whatever timeoutMs says.
        if (aiConfig.Provider.IsLocalCliProvider())
        {
            await LogToConsole($"[CodeMaster AI] {requestName} using local CLI provider without service timeout.");
            return await RequestAiJsonCompletionAsync(aiConfig, systemPrompt, userPrompt, requestName);
        }

        // A zero or negative timeout means no limit.
        if (timeoutMs <= 0)
        {
            return await RequestAiJsonCompletionAsync(aiConfig, systemPrompt, userPrompt, requestName);
        }

        var completionTask = RequestAiJsonCompletionAsync(aiConfig, systemPrompt, userPrompt, requestName);
        var timeoutTask = Task.Delay(timeoutMs);
        var completedTask = await Task.WhenAny(completionTask, timeoutTask);
        if (completedTask == completionTask)
        {
            return await completionTask;
        }

        // The request is not cancelled on timeout and keeps running. This continuation reads the
        // exception if it later faults, so the fault is observed and does not surface as an
        // unobserved task exception.
        _ = completionTask.ContinueWith(task =>
        {
            _ = task.Exception;
        }, TaskContinuationOptions.OnlyOnFaulted);

        await LogToConsole($"[CodeMaster AI] {requestName} timed out after {timeoutMs}ms.");
        return string.Empty;
    }

    /// <summary>
    /// Keeps only cards whose trimmed type matches an allowed type, ignoring case. If no usable
    /// allowed types are given, the input list itself is returned unfiltered, or a new empty list
    /// if it is null.
    /// </summary>
    private static List<ProjectAiInsightCard> FilterInsightCardsByAllowedTypes(
        List<ProjectAiInsightCard> cards,
        string[] allowedTypes)
    {
        var normalizedAllowed = new HashSet<string>((allowedTypes ?? Array.Empty<string>())
            .Where(type => !string.IsNullOrWhiteSpace(type))
            .Select(type => type.Trim().ToLowerInvariant()), StringComparer.OrdinalIgnoreCase);
        if (normalizedAllowed.Count == 0)
        {
            return cards ?? new List<ProjectAiInsightCard>();
        }

        return (cards ?? new List<ProjectAiInsightCard>())
            .Where(card =>
            {
                // A null card or a blank type becomes an empty string; blank types never enter the
                // allowed set, so such cards are always dropped.
                var cardType = (card?.CardType ?? string.Empty).Trim().ToLowerInvariant();
                return normalizedAllowed.Contains(cardType);
            })
            .ToList();
    }

    /// <summary>
    /// Logs diversity and duplication statistics for a card list. It only writes to the log and
    /// never changes the cards.
    /// </summary>
    private async Task LogInsightCardQualityAsync(string phase, List<ProjectAiInsightCard> cards)
    {
        var safeCards = cards ?? new List<ProjectAiInsightCard>();
        if (safeCards.Count == 0)
        {
            await LogToConsole($"[CodeMaster AI] Insight quality ({phase}): total=0.");
            return;
        }

        var allTypes = safeCards
            .Select(card => (card?.CardType ?? string.Empty).Trim().ToLowerInvariant())
            .Where(type => !string.IsNullOrWhiteSpace(type))
            .ToList();
        var distinctTypes = allTypes
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        var allTitles = safeCards
            .Select(card => (card?.Title ?? string.Empty).Trim().ToLowerInvariant())
            .Where(title => !string.IsNullOrWhiteSpace(title))
            .ToList();
        // Duplicates are counted after trimming and lowercasing. For example, titles "Auth", "auth
        // " and "Cache" give 3 - 2 = 1 duplicate; blank titles are ignored.
        var duplicateTitleCount = Math.Max(0, allTitles.Count - allTitles
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count());
        // The divisor includes cards with blank types. For example, 4 cards with 3 distinct
        // non-blank types give 0.75.
        var diversity = safeCards.Count == 0
            ? 0d
            : (double)distinctTypes / safeCards.Count;
        // Counts a card as risk-like when its type contains "risk", "security" or "attack-surface"
        // as a substring.
        var riskLikeCards = allTypes.Count(type =>
            type.Contains("risk", StringComparison.OrdinalIgnoreCase) ||
            type.Contains("security", StringComparison.OrdinalIgnoreCase) ||
            type.Contains("attack-surface", StringComparison.OrdinalIgnoreCase));
        await LogToConsole($"[CodeMaster AI] Insight quality ({phase}): total={safeCards.Count}, distinctTypes={distinctTypes}, diversity={diversity:F2}, duplicateTitles={duplicateTitleCount}, riskLike={riskLikeCards}.");
        // The warning is logged only for larger sets: at least 12 cards with fewer than 10
        // distinct types.
        if (safeCards.Count >= 12 && distinctTypes < 10)
        {
            await LogToConsole($"[CodeMaster AI] ⚠️ Insight diversity below target (count={safeCards.Count}, distinctTypes={distinctTypes}, target>=10).");
        }
    }

    /// <summary>
    /// Accepts either an object with an "insightCards" array or a bare top-level array, matching
    /// property names without regard to case. Any other shape, or JSON that fails to parse or
    /// deserialize, gives an empty list.
    /// </summary>
    private static List<ProjectAiInsightCard> ParseInsightCardsFromBundleText(string content)
    {
        var json = ExtractJsonObject(content);
        if (string.IsNullOrWhiteSpace(json))
        {
            return new List<ProjectAiInsightCard>();
        }

        // Parse and deserialize errors are swallowed here and end in the empty-list return below.
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("insightCards", out var insightCardsElement) &&
                insightCardsElement.ValueKind == JsonValueKind.Array)
            {
                var raw = insightCardsElement.GetRawText();
                return JsonSerializer.Deserialize<List<ProjectAiInsightCard>>(raw, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                }) ?? new List<ProjectAiInsightCard>();
            }

            if (doc.RootElement.ValueKind == JsonValueKind.Array)
            {
                var raw = doc.RootElement.GetRawText();
                return JsonSerializer.Deserialize<List<ProjectAiInsightCard>>(raw, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                }) ?? new List<ProjectAiInsightCard>();
            }
        }
        catch
        {
        }

        return new List<ProjectAiInsightCard>();
    }

    /// <summary>
    /// Returns the trimmed "narrative" string from a JSON object. It returns an empty string if
    /// that property is missing or not a string, if the root is not an object, or if the text does
    /// not parse.
    /// </summary>
    private static string ParseNarrativeFromText(string content)
    {
        var json = ExtractJsonObject(content);
        if (string.IsNullOrWhiteSpace(json))
        {
            return string.Empty;
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("narrative", out var narrativeElement) &&
                narrativeElement.ValueKind == JsonValueKind.String)
            {
                return narrativeElement.GetString()?.Trim() ?? string.Empty;
            }
        }
        catch
        {
        }

        return string.Empty;
    }
}
