/*
 * Builds the context object sent for AI code analysis. It picks and ranks project files by an
 * ownership class and attaches recent change counts, code snippets, feature clusters and filtered
 * change-feed entries. Every cap depends on the level string: "deep", "standard", or anything else
 * for the smallest tier. Ownership is decided from explicit metadata first and then from whole
 * path segments, giving priorities from 0 (first-party) to 5 (generated). The extended payload
 * nests the base payload and adds an expanded source pack; its JSON builder falls back to the base
 * payload alone if building the extension throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.JSInterop;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.Services
{
    public partial class CodeMasterStateService
    {
        /// <summary>
        /// Level matching is exact and case-sensitive, so "Deep" or an empty level falls into the
        /// smallest tier alongside any unknown value.
        /// </summary>
        private async Task<object> BuildAiContextPayloadAsync(ProjectGraphSnapshot graphSnapshot, string level)
        {
            var files = ProjectFiles;
            var aiFiles = GetPreferredAiFiles(files);
            // For example, level "standard" sends at most 140 file entries, and "quick" or ""
            // sends at most 90.
            var maxFilesForAi = level == "deep" ? 220 : level == "standard" ? 140 : 90;
            // Counts changes to files of every ownership class (firstPartyOnly is false), looking
            // only at feed items from the last 12 hours and at most 240 of them.
            var fileChangeCounts = BuildRecentFileChangeCountMap(TimeSpan.FromHours(12), 240, false);
            // aiFiles is already ranked, so the cap drops the lowest-priority, least recently
            // changed files first.
            var filePayload = aiFiles.Take(maxFilesForAi).Select(file =>
            {
                // Ownership is computed once per file here and reused for the ownership, origin
                // and packageManager fields.
                var ownership = GetSourceOwnershipInfo(file);
                return new
                {
                    fileId = BuildFileId(file.Path),
                    path = file.Path,
                    language = file.Language,
                    modifiedAt = file.ModifiedAt,
                    ownership = ownership.Ownership,
                    origin = ownership.Origin,
                    packageManager = ownership.PackageManager,
                    manifestPath = file.ManifestPath,
                    isGenerated = file.IsGenerated,
                    isExternal = file.IsExternal,
                    isGitTracked = file.IsGitTracked,
                    recentChangeCount = GetRecentChangeCountForPath(fileChangeCounts, file.Path)
                };
            }).ToList();
            var maxAiNodeSnippets = level == "deep" ? 36 : level == "standard" ? 26 : 14;
            // Snippets are chosen from the whole ranked list, not just the capped file entries;
            // their count is bounded by maxAiNodeSnippets.
            var aiCodeSnippets = await BuildAiCodeSnippetsAsync(aiFiles, level, maxAiNodeSnippets);
            // Clusters are built from the snippets, so the snippets must exist before this call.
            var featureClusters = BuildFeatureClusterPayload(graphSnapshot, aiFiles, aiCodeSnippets, level);
            // Uses the path-only ownership overload, because feed items carry no ownership
            // metadata. GraphDelta entries are skipped and the first 60 first-party-like entries
            // are kept in feed order.
            var recentChanges = ChangeFeed
                .Where(item => !string.Equals(item.Type, "GraphDelta", StringComparison.OrdinalIgnoreCase))
                .Where(item => GetSourceOwnershipInfo(item.Path).IsFirstPartyLike)
                .Take(60)
                .Select(item => new
                {
                    item.Type,
                    item.Path,
                    item.ChangeType,
                    item.Message,
                    item.Timestamp
                })
                .ToList();

            // Most limits have three tiers, but maxClusters has only two: 12 for "deep" and 9 for
            // everything else.
            return new
            {
                schemaVersion = CodeMapSchemaVersion,
                promptPackVersion = CodeMapPromptPackVersion,
                viewId = DefaultViewId,
                level,
                scope = "source-only",
                project = new
                {
                    name = Path.GetFileName(ProjectRootPath?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) ?? "project",
                    rootPath = ProjectRootPath ?? "",
                    language = GetPreferredOutputLanguageCode(),
                    generatedAt = DateTime.UtcNow.ToString("O")
                },
                sourceOwnership = BuildSourceOwnershipSummary(files),
                limits = new
                {
                    maxClusters = level == "deep" ? 12 : 9,
                    maxExpectedContracts = level == "deep" ? 8 : level == "standard" ? 6 : 3,
                    maxRiskAreas = level == "deep" ? 14 : level == "standard" ? 12 : 7,
                    maxEdgesPerCluster = level == "deep" ? 8 : level == "standard" ? 6 : 3,
                    maxEvidenceFilesPerClaim = level == "deep" ? 14 : level == "standard" ? 12 : 7,
                    maxSnippetsPerCall = level == "deep" ? 150 : level == "standard" ? 100 : 70,
                    strictModelOutputRequired = true,
                    evidenceRule = "server infers nodeIds from evidence file paths",
                    outputRule = "raw-source-only"
                },
                stats = new
                {
                    projectFileCount = ProjectFileCount,
                    aiSelectedFileCount = aiFiles.Count,
                    codeSnippetCount = aiCodeSnippets.Count,
                    changeFeedCount = recentChanges.Count
                },
                files = filePayload,
                featureClusters,
                snippets = aiCodeSnippets.Select(MapAiCodeSnippetContextForPayload).ToList(),
                recentChanges
            };
        }

        /// <summary>
        /// Returns the files in the order they should be offered to the AI, after narrowing the set
        /// to the best available ownership tier.
        /// </summary>
        private List<ProjectFileSymbolInfo> GetPreferredAiFiles(List<ProjectFileSymbolInfo> files)
        {
            // A null list, null entries and entries with blank paths are dropped, so later steps
            // can rely on a non-blank path.
            var candidates = (files ?? new List<ProjectFileSymbolInfo>())
                .Where(file => file != null && !string.IsNullOrWhiteSpace(file.Path))
                .ToList();
            if (candidates.Count == 0)
            {
                return candidates;
            }

            // Falls back in tiers: first-party-like files (first-party and tooling), otherwise
            // non-generated files, otherwise every candidate. Vendored or package files appear
            // only when nothing better exists.
            var firstPartyLike = candidates
                .Where(file => GetSourceOwnershipInfo(file).IsFirstPartyLike)
                .ToList();
            if (firstPartyLike.Count > 0)
            {
                candidates = firstPartyLike;
            }
            else
            {
                var nonGenerated = candidates.Where(file => !GetSourceOwnershipInfo(file).IsGenerated).ToList();
                if (nonGenerated.Count > 0)
                {
                    candidates = nonGenerated;
                }
            }

            // This map is built independently of any map the caller holds, with the same 12-hour
            // window and 240-item cap.
            var changeCounts = BuildRecentFileChangeCountMap(TimeSpan.FromHours(12), 240, false);
            // Sorts by ascending priority (first-party 0 before tooling 1), then git-tracked files
            // first (true sorts before false when descending), then more recent changes, then path
            // without regard to case as a stable tie-break.
            return candidates
                .OrderBy(file => GetSourceOwnershipInfo(file).Priority)
                .ThenByDescending(file => file.IsGitTracked)
                .ThenByDescending(file => GetRecentChangeCountForPath(changeCounts, file.Path))
                .ThenBy(file => file.Path, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Counts are taken over all project files, not only those selected for the AI, so the
        /// model can see how much was left out.
        /// </summary>
        private object BuildSourceOwnershipSummary(List<ProjectFileSymbolInfo> files)
        {
            var normalizedFiles = (files ?? new List<ProjectFileSymbolInfo>())
                .Where(file => file != null && !string.IsNullOrWhiteSpace(file.Path))
                .ToList();
            // Groups files into buckets by ownership label, largest bucket first, each with up to
            // four example paths.
            var ownershipItems = normalizedFiles
                .GroupBy(file => GetSourceOwnershipInfo(file).Ownership, StringComparer.OrdinalIgnoreCase)
                .Select(group => new
                {
                    ownership = group.Key,
                    count = group.Count(),
                    examples = group.Select(file => file.Path)
                        .Where(path => !string.IsNullOrWhiteSpace(path))
                        .Take(4)
                        .ToList()
                })
                .OrderByDescending(group => group.count)
                .ThenBy(group => group.ownership, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The generated and external counts use the classified flags, not the raw file flags.
            // A path under "node_modules" is counted as external even when file.IsExternal is
            // false.
            return new
            {
                fileCount = normalizedFiles.Count,
                firstPartyCount = normalizedFiles.Count(file => GetSourceOwnershipInfo(file).IsFirstPartyLike),
                generatedCount = normalizedFiles.Count(file => GetSourceOwnershipInfo(file).IsGenerated),
                externalCount = normalizedFiles.Count(file => GetSourceOwnershipInfo(file).IsExternal),
                gitTrackedCount = normalizedFiles.Count(file => file.IsGitTracked),
                manifestLinkedCount = normalizedFiles.Count(file => !string.IsNullOrWhiteSpace(file.ManifestPath)),
                packageManagers = normalizedFiles
                    .Select(file => file.PackageManager?.Trim())
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .GroupBy(value => value!, StringComparer.OrdinalIgnoreCase)
                    .Select(group => new
                    {
                        ecosystem = group.Key,
                        count = group.Count()
                    })
                    .OrderByDescending(group => group.count)
                    .ThenBy(group => group.ecosystem, StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                buckets = ownershipItems
            };
        }

        /// <summary>
        /// Maps each path candidate to the number of qualifying feed items that touched it. Keys
        /// are compared without regard to case.
        /// </summary>
        private Dictionary<string, int> BuildRecentFileChangeCountMap(TimeSpan window, int maxFeedItems, bool firstPartyOnly)
        {
            var projectRootPath = ProjectRootPath ?? "";
            // Items with a blank path, a blank timestamp or a timestamp that does not parse are
            // excluded before the window test.
            return ChangeFeed
                .Where(item =>
                    !string.IsNullOrWhiteSpace(item?.Path)
                    && !string.IsNullOrWhiteSpace(item.Timestamp)
                    && TryParseBridgeTimestampUtc(item.Timestamp, out var timestampUtc)
                    && timestampUtc >= DateTime.UtcNow - window
                    && (!firstPartyOnly || GetSourceOwnershipInfo(item.Path).IsFirstPartyLike))
                .Take(Math.Max(1, maxFeedItems))
                .SelectMany(item => ExpandChangePathCandidates(item.Path ?? "", projectRootPath))
                .GroupBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Expands the query path the same way the map keys were expanded and takes the largest
        /// count found. If one change was recorded under two candidate keys, each holding 1, the
        /// result is 1 rather than 2.
        /// </summary>
        private int GetRecentChangeCountForPath(Dictionary<string, int> changeCounts, string rawPath)
        {
            // An empty map, a null map or a blank path yields 0, which sorts these files as
            // unchanged.
            if (changeCounts == null || changeCounts.Count == 0 || string.IsNullOrWhiteSpace(rawPath))
            {
                return 0;
            }

            var maxChangeCount = 0;
            foreach (var candidate in ExpandChangePathCandidates(rawPath, ProjectRootPath ?? ""))
            {
                if (changeCounts.TryGetValue(candidate, out var count))
                {
                    maxChangeCount = Math.Max(maxChangeCount, count);
                }
            }

            return maxChangeCount;
        }

        /// <summary>
        /// A null file becomes a null path with both flags false, which classifies as first-party
        /// with priority 0.
        /// </summary>
        private static SourceOwnershipInfo GetSourceOwnershipInfo(ProjectFileSymbolInfo? file)
        {
            return GetSourceOwnershipInfo(
                file?.Path,
                file?.Ownership,
                file?.Origin,
                file?.PackageManager,
                file?.IsGenerated ?? false,
                file?.IsExternal ?? false);
        }

        /// <summary>
        /// Checks run in a fixed order: generated, package-managed, third-party-source, tooling,
        /// then first-party. For example, "src/vendor/api.g.cs" is classified as generated because
        /// that test comes first.
        /// </summary>
        private static SourceOwnershipInfo GetSourceOwnershipInfo(
            string? rawPath,
            string? explicitOwnership = null,
            string? explicitOrigin = null,
            string? explicitPackageManager = null,
            bool isGenerated = false,
            bool isExternal = false)
        {
            var normalizedPath = NormalizeGraphPath(rawPath).Trim('/');
            // Explicit ownership is trimmed and lower-cased, so " Generated " matches the
            // "generated" check.
            var normalizedOwnership = string.IsNullOrWhiteSpace(explicitOwnership)
                ? string.Empty
                : explicitOwnership.Trim().ToLowerInvariant();
            var normalizedOrigin = string.IsNullOrWhiteSpace(explicitOrigin)
                ? string.Empty
                : explicitOrigin.Trim().ToLowerInvariant();
            // The package manager is only trimmed; its case is kept in the output.
            var normalizedPackageManager = explicitPackageManager?.Trim() ?? "";

            // The isExternal argument is passed through only here and for first-party.
            // Package-managed and third-party results are always external regardless of the flag.
            if (normalizedOwnership == "generated" || isGenerated || IsGeneratedSourcePath(normalizedPath))
            {
                return new SourceOwnershipInfo(
                    "generated",
                    string.IsNullOrWhiteSpace(normalizedOrigin) ? "generated" : normalizedOrigin,
                    normalizedPackageManager,
                    IsGenerated: true,
                    IsExternal: isExternal,
                    IsFirstPartyLike: false,
                    Priority: 5);
            }

            if (normalizedOwnership == "package-managed" || IsPackageManagedSourcePath(normalizedPath))
            {
                return new SourceOwnershipInfo(
                    "package-managed",
                    string.IsNullOrWhiteSpace(normalizedOrigin) ? "package-manager" : normalizedOrigin,
                    normalizedPackageManager,
                    IsGenerated: false,
                    IsExternal: true,
                    IsFirstPartyLike: false,
                    Priority: 4);
            }

            if (normalizedOwnership == "third-party-source" || IsThirdPartySourcePath(normalizedPath))
            {
                return new SourceOwnershipInfo(
                    "third-party-source",
                    string.IsNullOrWhiteSpace(normalizedOrigin) ? "vendored" : normalizedOrigin,
                    normalizedPackageManager,
                    IsGenerated: false,
                    IsExternal: true,
                    IsFirstPartyLike: false,
                    Priority: 3);
            }

            // Tooling counts as first-party-like but has priority 1, so it ranks after ordinary
            // first-party files. For example, "tools/build.ps1" is tooling.
            if (normalizedOwnership == "tooling" || IsToolingSourcePath(normalizedPath))
            {
                return new SourceOwnershipInfo(
                    "tooling",
                    string.IsNullOrWhiteSpace(normalizedOrigin) ? "workspace" : normalizedOrigin,
                    normalizedPackageManager,
                    IsGenerated: false,
                    IsExternal: false,
                    IsFirstPartyLike: true,
                    Priority: 1);
            }

            return new SourceOwnershipInfo(
                "first-party",
                string.IsNullOrWhiteSpace(normalizedOrigin) ? "workspace" : normalizedOrigin,
                normalizedPackageManager,
                IsGenerated: false,
                IsExternal: isExternal,
                IsFirstPartyLike: true,
                Priority: 0);
        }

        /// <summary>
        /// Matching is by whole path segment without regard to case: "lib/Packages/x.js" matches
        /// "packages", but "mypackages/x.js" does not.
        /// </summary>
        private static bool IsPackageManagedSourcePath(string normalizedPath)
        {
            return PathContainsAnySegment(normalizedPath, "node_modules", "vcpkg_installed", ".nuget", "packages", ".venv", "venv", "site-packages", "pods", "carthage");
        }

        private static bool IsThirdPartySourcePath(string normalizedPath)
        {
            return PathContainsAnySegment(normalizedPath, "vendor", "vendors", "third_party", "third-party", "external", "externals", "deps", "dependencies", "submodules");
        }

        private static bool IsToolingSourcePath(string normalizedPath)
        {
            return PathContainsAnySegment(normalizedPath, "tool", "tools", "script", "scripts", "eng", "ci", "infra", "build-scripts");
        }

        /// <summary>
        /// A blank path is never generated. Otherwise the file name or any directory segment
        /// decides.
        /// </summary>
        private static bool IsGeneratedSourcePath(string normalizedPath)
        {
            if (string.IsNullOrWhiteSpace(normalizedPath))
            {
                return false;
            }

            // For example, "Form1.Designer.cs", "api.generated.ts" and "out/gen/a.cs" are all
            // treated as generated.
            var fileName = Path.GetFileName(normalizedPath);
            return fileName.EndsWith(".g.cs", StringComparison.OrdinalIgnoreCase)
                || fileName.EndsWith(".designer.cs", StringComparison.OrdinalIgnoreCase)
                || fileName.Contains(".generated.", StringComparison.OrdinalIgnoreCase)
                || fileName.Contains(".gen.", StringComparison.OrdinalIgnoreCase)
                || PathContainsAnySegment(normalizedPath, "generated", "__generated__", "gen");
        }

        private static bool PathContainsAnySegment(string normalizedPath, params string[] segments)
        {
            if (string.IsNullOrWhiteSpace(normalizedPath) || segments == null || segments.Length == 0)
            {
                return false;
            }

            // Empty parts from doubled or edge slashes are removed and each part is trimmed, so "
            // src /vendor/ a.cs" yields "src", "vendor" and "a.cs".
            var parts = normalizedPath.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length == 0)
            {
                return false;
            }

            // The file name itself is also a part, so a file literally named "tools" or "vendor"
            // matches its segment.
            return parts.Any(part => segments.Any(segment => string.Equals(part, segment, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Null properties are omitted from the JSON. If building the extension throws, the message
        /// is logged and the base payload alone is serialized, so the caller still receives usable
        /// context.
        /// </summary>
        private async Task<string> BuildExtendedAiAnalysisContextJsonAsync(ProjectGraphSnapshot graphSnapshot, string level, object basePayload)
        {
            try
            {
                var combinedPayload = await BuildExtendedAiAnalysisContextPayloadAsync(graphSnapshot, level, basePayload);
                return JsonSerializer.Serialize(combinedPayload, new JsonSerializerOptions
                {
                    DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                });
            }
            catch (Exception ex)
            {
                await LogToConsole($"[CodeMaster AI] Extended context build failed: {ex.Message}");
                return JsonSerializer.Serialize(basePayload, new JsonSerializerOptions
                {
                    DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                });
            }
        }

        /// <summary>
        /// Recomputes the ranked file list rather than reusing the caller's, so both payloads rank
        /// files the same way only while ProjectFiles and ChangeFeed stay unchanged between calls.
        /// </summary>
        private async Task<object> BuildExtendedAiAnalysisContextPayloadAsync(ProjectGraphSnapshot graphSnapshot, string level, object basePayload)
        {
            var files = ProjectFiles;
            var aiFiles = GetPreferredAiFiles(files);
            // Unlike the base payload, change counts here consider only first-party-like paths, so
            // changes in vendored or generated files do not affect expansion choices.
            var fileChangeCounts = BuildRecentFileChangeCountMap(TimeSpan.FromHours(12), 240, firstPartyOnly: true);
            // Returns two lists, the regular source files and the extra expansion evidence; both
            // are mapped with the same file mapper below.
            var (normalSourceFiles, sourceExpansionFiles) = await BuildExpandedSourcePackAsync(aiFiles, level, fileChangeCounts);
            // Same filtering as the base payload, but with up to 120 entries instead of 60.
            var recentChanges = ChangeFeed
                .Where(item => !string.Equals(item.Type, "GraphDelta", StringComparison.OrdinalIgnoreCase))
                .Where(item => GetSourceOwnershipInfo(item.Path).IsFirstPartyLike)
                .Take(120)
                .Select(item => new
                {
                    item.Type,
                    item.Path,
                    item.ChangeType,
                    item.Message,
                    item.Timestamp
                })
                .ToList();

            // The base payload is nested under a "basePayload" property. Because it is typed as
            // object, System.Text.Json writes it using its runtime shape.
            return new
            {
                basePayload,
                extension = new
                {
                    promptFamily = "technical-architecture-memo",
                    audiences = new[] { "architecture", "risk", "performance", "testing", "refactor" },
                    sourceOwnership = BuildSourceOwnershipSummary(ProjectFiles),
                    scope = "source-only",
                    normalSourceFiles = normalSourceFiles.Select(MapAiSourceFileContextForPayload).ToList(),
                    sourceExpansionEvidence = sourceExpansionFiles.Select(MapAiSourceFileContextForPayload).ToList(),
                    recentChanges
                }
            };
        }
    }
}
