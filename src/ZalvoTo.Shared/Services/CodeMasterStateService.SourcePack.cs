/*
 * Gathers source-code context for AI prompts. It picks project files, reads them through the
 * bridge service, and cuts excerpts around symbol anchors, sized by a level string: "deep",
 * "standard", or the smallest settings for anything else. BuildExpandedSourcePackAsync ranks files
 * by recent change count, then git tracking, then path. It fills hotspot slots with whole files or
 * wide excerpts and supporting slots with narrower excerpts, both through
 * BuildExpandedSourceFileContextAsync and BuildMergedSourceExcerpt. BuildAiCodeSnippetsAsync makes
 * short fixed-length snippets per anchor, and BuildFeatureClusterPayload groups files, snippets
 * and change-feed entries into scored clusters by derived scope. Files that cannot be read or give
 * empty text are skipped rather than failing the build.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Markdig;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Microsoft.Extensions.Configuration;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.Services;

public partial class CodeMasterStateService
{
    /// <summary>
    /// Returns hotspot and supporting file contexts. The shared usedPaths set keeps any normalized
    /// path from appearing in both lists or twice in one.
    /// </summary>
    private async Task<(List<AiExpandedSourceFileContext> Hotspots, List<AiExpandedSourceFileContext> Supporting)> BuildExpandedSourcePackAsync(
        List<ProjectFileSymbolInfo> files,
        string level,
        Dictionary<string, int> changeCounts)
    {
        // First pass keeps only non-null entries with a path whose ownership info reports them as
        // first-party-like.
        var eligibleFiles = (files ?? new List<ProjectFileSymbolInfo>())
            .Where(g => g != null && !string.IsNullOrWhiteSpace(g.Path))
            .Where(h => GetSourceOwnershipInfo(h).IsFirstPartyLike)
            .ToList();
        // If nothing is first-party-like, the fallback widens the pool to every non-generated
        // file, so a project with no recognized ownership still yields context.
        if (eligibleFiles.Count == 0)
        {
            eligibleFiles = (files ?? new List<ProjectFileSymbolInfo>())
                .Where(j => j != null && !string.IsNullOrWhiteSpace(j.Path))
                .Where(k => !GetSourceOwnershipInfo(k).IsGenerated)
                .ToList();
        }
        // Slot targets are hotspots/supporting 6/12 for "deep", 4/8 for "standard", and 3/5 for
        // any other level.
        var hotspotTarget = level == "deep" ? 6 : level == "standard" ? 4 : 3;
        var supportingTarget = level == "deep" ? 12 : level == "standard" ? 8 : 5;
        // Hotspot candidates are capped at three times the target, so unreadable files can be
        // skipped without walking the whole list. For example, "standard" tries at most 12 files
        // to fill 4 slots.
        var hotspotCandidates = eligibleFiles
            .OrderByDescending(l => GetRecentChangeCountForPath(changeCounts, l.Path))
            .ThenByDescending(m => m.IsGitTracked)
            .ThenBy(n => n.Path, StringComparer.OrdinalIgnoreCase)
            .Take(Math.Max(hotspotTarget * 3, hotspotTarget))
            .ToList();
        // Supporting candidates use the same ordering but have no cap, so the loop below walks the
        // full list until supportingTarget is met.
        var supportingCandidates = eligibleFiles
            .OrderByDescending(p => GetRecentChangeCountForPath(changeCounts, p.Path))
            .ThenByDescending(r => r.IsGitTracked)
            .ThenBy(s => s.Path, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Paths are compared after NormalizeGraphPath and ignoring case, so two spellings of one
        // file count as one.
        var usedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var hotspotFiles = new List<AiExpandedSourceFileContext>();
        foreach (var file in hotspotCandidates)
        {
            var context = await BuildExpandedSourceFileContextAsync(
                file,
                level,
                preferFullFile: true,
                changeCounts: changeCounts);
            // A null context means the file was unreadable, empty or produced no excerpt. Skipping
            // it does not use up a slot.
            if (context == null)
            {
                continue;
            }

            hotspotFiles.Add(context);
            usedPaths.Add(NormalizeGraphPath(file.Path));
            if (hotspotFiles.Count >= hotspotTarget)
            {
                break;
            }
        }

        var supportingFiles = new List<AiExpandedSourceFileContext>();
        foreach (var file in supportingCandidates)
        {
            // Files already taken as hotspots are not repeated as supporting context.
            if (usedPaths.Contains(NormalizeGraphPath(file.Path)))
            {
                continue;
            }

            var context = await BuildExpandedSourceFileContextAsync(
                file,
                level,
                preferFullFile: false,
                changeCounts: changeCounts);
            if (context == null)
            {
                continue;
            }

            supportingFiles.Add(context);
            usedPaths.Add(NormalizeGraphPath(file.Path));
            if (supportingFiles.Count >= supportingTarget)
            {
                break;
            }
        }

        return (hotspotFiles, supportingFiles);
    }

    /// <summary>
    /// Reads one file and packages it either as the whole text or as a merged excerpt around its
    /// symbol anchors. It returns null when there is no bridge service, no path, no readable
    /// content or an empty excerpt.
    /// </summary>
    private async Task<AiExpandedSourceFileContext> BuildExpandedSourceFileContextAsync(
        ProjectFileSymbolInfo file,
        string level,
        bool preferFullFile,
        Dictionary<string, int> changeCounts)
    {
        if (_bridgeService == null || file == null || string.IsNullOrWhiteSpace(file.Path))
        {
            return null;
        }

        string content;
        // Any read exception is treated like empty content, so one failing file makes the method
        // return null instead of aborting the pack.
        try
        {
            content = await _bridgeService.ReadFileAsync(file.Path);
        }
        catch
        {
            content = null;
        }
        if (string.IsNullOrWhiteSpace(content))
        {
            return null;
        }

        // CRLF is folded to LF so that line counts, anchor line numbers and excerpt boundaries
        // agree regardless of the file's line endings.
        var lines = content.Replace("\r\n", "\n").Split('\n');
        if (lines.Length == 0)
        {
            return null;
        }

        var changeCount = GetRecentChangeCountForPath(changeCounts, file.Path);
        var ownership = GetSourceOwnershipInfo(file);
        // Anchor limits are 5/4/3 for hotspots and 4/3/2 for supporting files, for
        // deep/standard/other.
        var anchorLimit = preferFullFile
            ? level == "deep" ? 5 : level == "standard" ? 4 : 3
            : level == "deep" ? 4 : level == "standard" ? 3 : 2;
        var anchors = BuildCodeAnchors(lines, anchorLimit);
        if (anchors.Count == 0)
        {
            anchors.Add(new SymbolAnchor("(top)", 1));
        }
        // A hotspot is sent whole only if it is within both limits. For example, at "standard" a
        // 500-line, 20,000-char file goes in full, while a 600-line file or a 30,000-char file
        // falls back to an excerpt.
        var fullFileThreshold = level == "deep" ? 720 : level == "standard" ? 560 : 340;
        var fullFileMaxChars = level == "deep" ? 32000 : level == "standard" ? 24000 : 14000;
        var windowLines = preferFullFile
            ? level == "deep" ? 150 : level == "standard" ? 120 : 84
            : level == "deep" ? 110 : level == "standard" ? 84 : 60;
        var maxChars = preferFullFile
            ? level == "deep" ? 26000 : level == "standard" ? 18000 : 11000
            : level == "deep" ? 16000 : level == "standard" ? 12000 : 8000;

        string excerpt;
        int startLine;
        int endLine;
        string contentMode;
        // Supporting files never take the full-file branch, because preferFullFile is false for
        // them.
        if (preferFullFile && lines.Length <= fullFileThreshold && content.Length <= fullFileMaxChars)
        {
            excerpt = content.Trim();
            startLine = 1;
            endLine = lines.Length;
            contentMode = "full-file";
        }
        else
        {
            var merged = BuildMergedSourceExcerpt(lines, anchors, windowLines, maxChars);
            excerpt = merged.Excerpt;
            startLine = merged.StartLine;
            endLine = merged.EndLine;
            // contentMode records which branch produced the code, so consumers can tell a whole
            // file from an excerpt.
            contentMode = preferFullFile ? "hotspot-expanded-excerpt" : "context-excerpt";
        }
        if (string.IsNullOrWhiteSpace(excerpt))
        {
            return null;
        }

        // StartLine is clamped to at least 1 and EndLine to at least StartLine. FocusSymbols lists
        // up to six anchors as "Name @Lline".
        return new AiExpandedSourceFileContext
        {
            Path = file.Path,
            Language = file.Language ?? "",
            Ownership = ownership.Ownership,
            Origin = ownership.Origin,
            PackageManager = ownership.PackageManager,
            ManifestPath = file.ManifestPath ?? "",
            IsGitTracked = file.IsGitTracked,
            ModifiedAt = file.ModifiedAt ?? file.UpdatedAt ?? "",
            ContentMode = contentMode,
            ChangeCount = changeCount,
            TotalLines = lines.Length,
            StartLine = Math.Max(1, startLine),
            EndLine = Math.Max(Math.Max(1, startLine), endLine),
            FocusSymbols = anchors.Select(anchor => $"{anchor.Name} @L{anchor.Line}").Take(6).ToList(),
            Code = excerpt
        };
    }

    /// <summary>
    /// Builds one window per anchor, from 10 lines above it to max(20, windowLines) lines starting
    /// at it, clamped to the file. It sorts the windows, merges those separated by 12 lines or
    /// fewer, and concatenates them with an omission marker until maxChars is reached.
    /// </summary>
    private static (string Excerpt, int StartLine, int EndLine) BuildMergedSourceExcerpt(
        string[] lines,
        List<SymbolAnchor> anchors,
        int windowLines,
        int maxChars)
    {
        if (lines == null || lines.Length == 0)
        {
            return (string.Empty, 1, 1);
        }

        // A null or empty anchor list is replaced by a single line-1 anchor, so there is always at
        // least one range.
        var effectiveAnchors = anchors?.Count > 0
            ? anchors
            : new List<SymbolAnchor> { new SymbolAnchor("(top)", 1) };
        var ranges = effectiveAnchors
            .Select(anchor => (
                start: Math.Max(1, anchor.Line - 10),
                end: Math.Min(lines.Length, anchor.Line + Math.Max(20, windowLines) - 1)))
            .OrderBy(range => range.start)
            .ToList();

        var merged = new List<(int start, int end)>();
        foreach (var range in ranges)
        {
            // Windows merge when the next start is at most 12 lines past the current end. With
            // windowLines 60, anchors at 30 and 100 give 20–89 and 90–159, which merge into
            // 20–159. An anchor at 200 gives 190–259, and 190 > 171 starts a new range.
            if (merged.Count == 0 || range.start > merged[^1].end + 12)
            {
                merged.Add(range);
                continue;
            }

            merged[^1] = (merged[^1].start, Math.Max(merged[^1].end, range.end));
        }

        var builder = new StringBuilder();
        // The reported start and end come from the merged ranges, so they describe the planned
        // span even when maxChars stops the text earlier.
        var excerptStartLine = merged.Count > 0 ? merged[0].start : 1;
        var excerptEndLine = merged.Count > 0 ? merged[^1].end : Math.Min(lines.Length, Math.Max(1, windowLines));
        for (var i = 0; i < merged.Count; i++)
        {
            var range = merged[i];
            if (i > 0)
            {
                // The omission marker is only written if it fits. Otherwise the loop stops before
                // starting the next range.
                if (builder.Length + "\n// ... omitted ...\n".Length > maxChars)
                {
                    break;
                }

                builder.Append("\n// ... omitted ...\n");
            }

            for (var line = range.start; line <= range.end; line++)
            {
                var segment = lines[line - 1].TrimEnd('\r') + "\n";
                // Truncation happens at whole-line boundaries: the first line that would exceed
                // maxChars ends the excerpt immediately.
                if (builder.Length + segment.Length > maxChars)
                {
                    return (builder.ToString().Trim(), excerptStartLine, excerptEndLine);
                }

                builder.Append(segment);
            }
        }

        return (builder.ToString().Trim(), excerptStartLine, excerptEndLine);
    }

    /// <summary>
    /// Produces up to maxSnippets short excerpts, one per anchor, favoring recently changed files.
    /// Unlike the expanded pack, it needs ProjectRootPath to be set and does no first-party
    /// filtering.
    /// </summary>
    private async Task<List<AiCodeSnippetContext>> BuildAiCodeSnippetsAsync(
        List<ProjectFileSymbolInfo> files,
        string level,
        int maxSnippets)
    {
        var snippets = new List<AiCodeSnippetContext>();
        if (_bridgeService == null || files == null || files.Count == 0 || maxSnippets <= 0)
        {
            return snippets;
        }
        if (string.IsNullOrWhiteSpace(ProjectRootPath))
        {
            return snippets;
        }

        // Files among the top 40 changed in the last eight hours sort first. The lookup uses
        // normalized, case-insensitive paths.
        var changedLookup = new HashSet<string>(
            GetTopChangedFiles(TimeSpan.FromHours(8), 40).Select(file => NormalizeGraphPath(file.Path)),
            StringComparer.OrdinalIgnoreCase);

        // At most max(maxSnippets × 4, 28) files are considered. For example, 5 snippets allows 28
        // files and 10 snippets allows 40.
        var prioritized = files
            .OrderByDescending(file => changedLookup.Contains(NormalizeGraphPath(file.Path)))
            .ThenByDescending(file => file.IsGitTracked)
            .ThenBy(file => file.Path, StringComparer.OrdinalIgnoreCase)
            .Take(Math.Max(maxSnippets * 4, 28))
            .ToList();

        // Snippet length is 56, 40 or 28 lines for deep, standard or other levels.
        var snippetLines = level == "deep" ? 56 : level == "standard" ? 40 : 28;
        foreach (var file in prioritized)
        {
            if (snippets.Count >= maxSnippets)
            {
                break;
            }
            if (string.IsNullOrWhiteSpace(file.Path))
            {
                continue;
            }

            string content = null;
            // The candidate list holds only file.Path here. The loop tries each distinct path in
            // order and stops at the first that returns non-empty text.
            var hosCandidatePaths = new List<string>();
            if (!string.IsNullOrWhiteSpace(file.Path))
            {
                hosCandidatePaths.Add(file.Path);
            }
            foreach (var hosCandidatePath in hosCandidatePaths
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    content = await _bridgeService.ReadFileAsync(hosCandidatePath);
                }
                catch
                {
                    content = null;
                }
                if (!string.IsNullOrWhiteSpace(content))
                {
                    break;
                }
            }
            if (string.IsNullOrWhiteSpace(content))
            {
                continue;
            }

            // The split is on '\n' only, so lines from CRLF files keep a trailing '\r' inside the
            // snippet.
            var lines = content.Split('\n');
            if (lines.Length == 0)
            {
                continue;
            }

            var anchors = BuildCodeAnchors(lines, level == "deep" ? 4 : level == "standard" ? 3 : 2);
            if (anchors.Count == 0)
            {
                anchors.Add(new SymbolAnchor("(top)", 1));
            }

            foreach (var anchor in anchors)
            {
                if (snippets.Count >= maxSnippets)
                {
                    break;
                }

                var startLine = Math.Max(1, anchor.Line - 6);
                var endLine = Math.Min(lines.Length, startLine + snippetLines - 1);
                var excerpt = string.Join('\n', lines.Skip(startLine - 1).Take(endLine - startLine + 1)).Trim();
                if (string.IsNullOrWhiteSpace(excerpt))
                {
                    continue;
                }

                // Code is capped at 3,200 characters, while EndLine still reports the computed
                // line span.
                if (excerpt.Length > 3200)
                {
                    excerpt = excerpt.Substring(0, 3200);
                }

                snippets.Add(new AiCodeSnippetContext
                {
                    Path = file.Path,
                    Language = file.Language,
                    FocusSymbol = anchor.Name,
                    StartLine = startLine,
                    EndLine = endLine,
                    Code = excerpt
                });
            }
        }

        return snippets;
    }

    /// <summary>
    /// Groups files, snippets and recent non-graph changes by the scope that DeriveClusterScope
    /// gives each path. It scores each cluster and returns the top 12, 9 or 6 as anonymous objects
    /// with camel-case property names.
    /// </summary>
    private List<object> BuildFeatureClusterPayload(
        ProjectGraphSnapshot graphSnapshot,
        List<ProjectFileSymbolInfo> files,
        List<AiCodeSnippetContext> codeSnippets,
        string level)
    {
        var clusterLimit = level == "deep" ? 12 : level == "standard" ? 9 : 6;
        var clusters = new Dictionary<string, FeatureClusterAccumulator>(StringComparer.OrdinalIgnoreCase);

        // Normalizes the scope and strips slashes, mapping an empty result to "src". The
        // case-insensitive dictionary lets scopes differing only in case share one accumulator.
        FeatureClusterAccumulator GetOrCreate(string scope)
        {
            var normalized = NormalizeGraphPath(scope).Trim('/');
            if (string.IsNullOrWhiteSpace(normalized))
            {
                normalized = "src";
            }
            if (!clusters.TryGetValue(normalized, out var accumulator))
            {
                accumulator = new FeatureClusterAccumulator { Scope = normalized };
                clusters[normalized] = accumulator;
            }
            return accumulator;
        }

        foreach (var file in files ?? new List<ProjectFileSymbolInfo>())
        {
            if (string.IsNullOrWhiteSpace(file?.Path))
            {
                continue;
            }

            var cluster = GetOrCreate(DeriveClusterScope(file.Path));
            cluster.Files.Add(file.Path);
            if (!string.IsNullOrWhiteSpace(file.Language))
            {
                cluster.Languages.Add(file.Language);
            }
        }

        foreach (var snippet in codeSnippets ?? new List<AiCodeSnippetContext>())
        {
            if (string.IsNullOrWhiteSpace(snippet?.Path))
            {
                continue;
            }

            var cluster = GetOrCreate(DeriveClusterScope(snippet.Path));
            cluster.Files.Add(snippet.Path);
            if (!string.IsNullOrWhiteSpace(snippet.FocusSymbol))
            {
                cluster.KeySymbols.Add(snippet.FocusSymbol);
            }
            foreach (var keyword in ExtractCodeKeywords(snippet.Code, 8))
            {
                cluster.Keywords.Add(keyword);
            }
            // Only six snippets are stored per cluster, but symbols and keywords keep accumulating
            // from every snippet.
            if (cluster.Snippets.Count < 6)
            {
                cluster.Snippets.Add(new ClusterSnippetContext
                {
                    File = snippet.Path,
                    StartLine = Math.Max(1, snippet.StartLine),
                    EndLine = Math.Max(Math.Max(1, snippet.StartLine), snippet.EndLine),
                    Snippet = snippet.Code
                });
            }
        }

        // Only the first 80 change-feed entries that are not "GraphDelta" are read, and each
        // cluster keeps at most six of them as recent changes.
        foreach (var activity in ChangeFeed.Where(item => !string.Equals(item.Type, "GraphDelta", StringComparison.OrdinalIgnoreCase)).Take(80))
        {
            if (string.IsNullOrWhiteSpace(activity.Path))
            {
                continue;
            }

            var cluster = GetOrCreate(DeriveClusterScope(activity.Path));
            cluster.Files.Add(activity.Path);
            if (cluster.RecentChanges.Count < 6)
            {
                cluster.RecentChanges.Add(new ClusterRecentChangeContext
                {
                    File = activity.Path,
                    ChangeType = activity.ChangeType ?? "",
                    Message = activity.Message ?? "",
                    Timestamp = activity.Timestamp ?? ""
                });
            }
        }

        // Recent changes count double in the score. For example, 5 files, 3 symbols, 2 snippets
        // and 1 change score 5+3+2+2 = 12. Ties are broken by ordinal cluster id, so the order is
        // stable.
        return clusters.Values
            .Select(item => new
            {
                clusterId = item.Scope,
                score = item.Files.Count + item.KeySymbols.Count + item.Snippets.Count + item.RecentChanges.Count * 2,
                files = item.Files.Take(20).ToList(),
                keySymbols = item.KeySymbols.Take(12).ToList(),
                keywords = item.Keywords.Take(12).ToList(),
                languages = item.Languages.ToList(),
                recentChanges = item.RecentChanges,
                snippets = item.Snippets
            })
            .OrderByDescending(item => item.score)
            .ThenBy(item => item.clusterId, StringComparer.Ordinal)
            .Take(clusterLimit)
            .Cast<object>()
            .ToList();
    }
}
