using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using System.Text.Json;
using Microsoft.JSInterop;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Core.Services;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    private IReadOnlyList<Guid> ResolveCanvasTaskReferenceNodeIds(
        NodeModel node,
        IReadOnlyList<BusinessAutomationContextSource> contextSources)
    {
        var ids = new List<Guid>();
        ids.AddRange(contextSources
            .Select(source => Guid.TryParse(source.NodeId, out var id) ? id : Guid.Empty)
            .Where(id => id != Guid.Empty));
        var metadataJson = TryGetNodeMetadata(node, "CanvasDirectorSourceNodeIdsJson");
        if (!string.IsNullOrWhiteSpace(metadataJson))
        {
            try
            {
                var metadataIds = global::System.Text.Json.JsonSerializer.Deserialize<string[]>(metadataJson)
                    ?? Array.Empty<string>();
                ids.AddRange(metadataIds
                    .Select(value => Guid.TryParse(value, out var id) ? id : Guid.Empty)
                    .Where(id => id != Guid.Empty));
            }
            catch (global::System.Text.Json.JsonException)
            {
            }
        }

        return ids.Where(id => id != node.Id).Distinct().ToArray();
    }

    private void ArrangeCanvasTaskGeneratedImage(
        NodeModel taskNode,
        NodeModel imageNode,
        int order)
    {
        var columns = 4;
        var row = order / columns;
        var column = order % columns;
        var imageWidth = Math.Max(180D, imageNode.Width);
        var imageHeight = Math.Max(180D, imageNode.Height);
        var newX = NumberOrZero(taskNode.PositionX)
            + column * (imageWidth + 28D);
        var newY = NumberOrZero(taskNode.PositionY)
            + Math.Max(220D, taskNode.Height)
            + 72D
            + row * (imageHeight + 28D);
        UpdateNodePosition(imageNode.Id, newX, newY);
        OnNodeStatesSyncRequested?.Invoke(new[] { imageNode.Id });
    }

    private BusinessAutomationGraphPlan? TryBuildCanvasTaskGeneralProductionFallbackPlan(string objective)
    {
        if (string.IsNullOrWhiteSpace(objective) ||
            LooksLikeResearch(objective) ||
            LooksLikeBusinessAutomationWebSearchTask(objective))
        {
            return null;
        }

        List<BusinessAutomationGraphNodePlan> nodes;
        if (string.Equals(
                ResolveBusinessAutomationGraphFallbackLanguageCode(objective),
                "ko",
                StringComparison.OrdinalIgnoreCase))
        {
            nodes = new List<BusinessAutomationGraphNodePlan>
            {
                new(
                    "analyze",
                    "핵심 방향 결정",
                    objective + "에서 실제 결과를 만들기 전에 반드시 결정해야 할 핵심 방향, 제약, 구성 요소만 추려서 다음 단계에 넘기세요. 요청을 다시 풀어쓰거나 일반론을 늘리지 마세요."),
                new(
                    "create",
                    "첫 완성본 만들기",
                    "앞 단계의 핵심 결정을 사용해 " + objective + "의 실제 산출물을 처음부터 끝까지 작성하세요. 계획이나 설명이 아니라 사용 가능한 내용 자체를 만드세요."),
                new(
                    "revise",
                    "약한 부분 고쳐 완성",
                    "앞 단계 산출물을 직접 검토하고 중복, 빈틈, 모순, 약한 부분만 고쳐 더 강한 완성본으로 만드세요. 별도 검토 보고서를 쓰지 말고 개선된 산출물 자체를 반환하세요."),
                new(
                    "output",
                    "최종 결과",
                    "앞 단계의 개선된 산출물을 사용자가 바로 쓸 수 있는 최종본으로 전달하세요. 작업 과정 설명이나 반복 요약을 덧붙이지 마세요.")
            };
        }
        else
        {
            nodes = new List<BusinessAutomationGraphNodePlan>
            {
                new(
                    "analyze",
                    "Choose the core direction",
                    "Extract only the decisions, constraints, and essential components that must shape the actual result for: " + objective + ". Do not restate the request or pad with general advice."),
                new(
                    "create",
                    "Build the first complete result",
                    "Use the previous decisions to produce the actual end-to-end deliverable for: " + objective + ". Return usable content, not a plan or commentary."),
                new(
                    "revise",
                    "Strengthen the weak parts",
                    "Inspect the produced artifact directly and fix duplication, gaps, contradictions, or weak parts. Return the improved artifact itself rather than a review report."),
                new(
                    "output",
                    "Final result",
                    "Deliver the improved artifact as the final result for: " + objective + ". Do not add workflow commentary or repetitive summaries.")
            };
        }

        return new BusinessAutomationGraphPlan(
            nodes,
            BuildDefaultBusinessAutomationEdges(nodes).ToList());
    }

    private BusinessAutomationGraphPlan? TryBuildCanvasTaskWorkspaceFallbackPlan(string objective)
    {
        if (string.IsNullOrWhiteSpace(objective) || !LooksLikeCoding(objective))
        {
            return null;
        }

        List<BusinessAutomationGraphNodePlan> nodes;
        if (string.Equals(
                ResolveBusinessAutomationGraphFallbackLanguageCode(objective),
                "ko",
                StringComparison.OrdinalIgnoreCase))
        {
            nodes = new List<BusinessAutomationGraphNodePlan>
            {
                new(
                    "analyze",
                    "요구사항과 범위 파악",
                    "선택된 프로젝트/파일 맥락과 요청을 읽고 실제로 바꿔야 할 범위와 유지할 동작을 정리하세요: " + objective),
                new(
                    "create",
                    "구현 순서 설계",
                    objective + "를 실제로 완료하기 위한 최소 구현 순서와 검증 기준을 정리하세요. 계획은 뒤 Execute가 바로 실행할 수 있을 만큼 구체적이어야 합니다."),
                new(
                    "execute",
                    "로컬 프로젝트 실제 수정",
                    "선택된 로컬 작업공간에서 " + objective + "를 실제로 구현하세요. 필요한 파일을 수정하고 관련 명령을 실행하되 배포나 push는 하지 마세요."),
                new(
                    "validate",
                    "빌드와 동작 검증",
                    "방금 구현한 " + objective + "를 실제 작업공간에서 검사하세요. 관련 빌드/테스트/정적 검사를 실행하고 실패 원인을 구체적으로 남기세요."),
                new(
                    "revise",
                    "검증 결과 반영",
                    "검증 결과에서 발견된 문제를 선택된 로컬 작업공간에 실제로 수정하세요. 문제가 없다면 불필요한 변경을 만들지 말고 현재 결과를 유지하세요: " + objective),
                new(
                    "validate",
                    "최종 재검증",
                    "수정 후 " + objective + "가 완료됐는지 다시 빌드/테스트/검사하고 남은 문제를 확인하세요. 소스 파일은 수정하지 마세요."),
                new(
                    "output",
                    "완료 결과 보고",
                    objective + "의 실제 완료 결과를 정리하세요. 변경 파일, 실행한 검증, 성공/실패, 남은 위험과 다음 행동을 포함하세요.")
            };
        }
        else
        {
            nodes = new List<BusinessAutomationGraphNodePlan>
            {
                new(
                    "analyze",
                    "Understand scope",
                    "Read the selected project/file context and identify the exact change scope and behavior to preserve for: " + objective),
                new(
                    "create",
                    "Design the implementation",
                    "Create the smallest concrete implementation sequence and acceptance criteria for: " + objective + ". Make it directly executable by the next step."),
                new(
                    "execute",
                    "Implement in the workspace",
                    "Actually implement " + objective + " in the selected local workspace. Modify files and run required local commands, but do not deploy or push."),
                new(
                    "validate",
                    "Build and verify",
                    "Validate the implementation for " + objective + " in the local workspace. Run relevant builds/tests/checks and report concrete failures."),
                new(
                    "revise",
                    "Fix validation issues",
                    "Apply the validation findings to the selected local workspace for " + objective + ". If validation found no issue, avoid unnecessary edits."),
                new(
                    "validate",
                    "Re-check the result",
                    "Re-run the relevant build/tests/checks for " + objective + " after revisions. Do not edit source files during this validation step."),
                new(
                    "output",
                    "Report completed work",
                    "Report the actual completion state of " + objective + ": changed files, verification performed, failures, remaining risks, and next actions.")
            };
        }

        return new BusinessAutomationGraphPlan(
            nodes,
            BuildDefaultBusinessAutomationEdges(nodes).ToList());
    }

    private BusinessAutomationGraphPlan? TryBuildCanvasTaskMediaFallbackPlan(string objective)
    {
        if (string.IsNullOrWhiteSpace(objective) || !LooksLikeCanvasTaskImageGenerationObjective(objective))
        {
            return null;
        }

        List<BusinessAutomationGraphNodePlan> nodes;
        if (string.Equals(
                ResolveBusinessAutomationGraphFallbackLanguageCode(objective),
                "ko",
                StringComparison.OrdinalIgnoreCase))
        {
            nodes = new List<BusinessAutomationGraphNodePlan>
            {
                new(
                    "analyze",
                    "레퍼런스 특징 파악",
                    "선택된 레퍼런스와 요청을 보고 유지해야 할 아이템 정체성, 형태, 재질, 색감, 스타일을 정리하세요: " + objective),
                new(
                    "create",
                    "변형 방향 설계",
                    "같은 아이템 계열로 보이면서 서로 쓸모 있게 구분되는 변형 방향을 정리하세요. 사용자가 요구한 수량은 그대로 유지하세요: " + objective),
                new(
                    "image-generate",
                    "이미지 실제 생성",
                    "선택된 이미지 노드를 실제 시각 레퍼런스로 사용해 이미지를 생성하세요. 요청한 수량만큼 각각 별도 이미지 노드로 실제 생성해야 합니다: " + objective),
                new(
                    "analyze",
                    "생성 결과 정리",
                    "생성 도구가 반환한 이미지 노드와 성공/실패 수를 정리하고 누락이 있는지 확인하세요."),
                new(
                    "output",
                    "작업 결과 보고",
                    objective + " 작업 결과를 간단히 정리하세요. 실제 생성된 이미지 수와 이미지 노드 결과를 중심으로 보고하세요.")
            };
        }
        else
        {
            nodes = new List<BusinessAutomationGraphNodePlan>
            {
                new(
                    "analyze",
                    "Read the reference",
                    "Identify the item identity, form, material, color, and style that must be preserved from the selected references for: " + objective),
                new(
                    "create",
                    "Design useful variations",
                    "Plan distinct but consistent variations and preserve the exact quantity requested by the user: " + objective),
                new(
                    "image-generate",
                    "Generate the images",
                    "Use the selected image node as a real visual reference and actually generate the requested quantity as separate image nodes: " + objective),
                new(
                    "analyze",
                    "Check generated results",
                    "Summarize the generated image node IDs, successes, failures, and any missing results."),
                new(
                    "output",
                    "Report the completed work",
                    "Report the actual generated results for: " + objective + ". Focus on created image count and image-node outputs.")
            };
        }

        return new BusinessAutomationGraphPlan(
            nodes,
            BuildDefaultBusinessAutomationEdges(nodes).ToList());
    }

    private static bool LooksLikeCanvasTaskImageGenerationObjective(string objective)
    {
        var normalized = objective.ToLowerInvariant();
        var mentionsImage = normalized.Contains("이미지", StringComparison.Ordinal) ||
                            normalized.Contains("그림", StringComparison.Ordinal) ||
                            normalized.Contains("image", StringComparison.Ordinal) ||
                            normalized.Contains("picture", StringComparison.Ordinal) ||
                            normalized.Contains("sprite", StringComparison.Ordinal) ||
                            normalized.Contains("아이템", StringComparison.Ordinal);
        var asksToCreate = normalized.Contains("만들", StringComparison.Ordinal) ||
                           normalized.Contains("생성", StringComparison.Ordinal) ||
                           normalized.Contains("그려", StringComparison.Ordinal) ||
                           normalized.Contains("generate", StringComparison.Ordinal) ||
                           normalized.Contains("create", StringComparison.Ordinal) ||
                           normalized.Contains("make", StringComparison.Ordinal);
        return mentionsImage && asksToCreate;
    }

    public async Task<IReadOnlyList<NodeModel>> GenerateAndRunBusinessAutomationGraphFromNodeAsync(
        Guid sourceNodeId,
        double startX,
        double startY,
        CancellationToken ct = default)
    {
        return await RunOwnedCanvasTaskAsync(
            sourceNodeId,
            ct,
            async token =>
            {
                if (CanvasImageBatchPolicy.IsBatch(GetNodeClone(sourceNodeId)))
                {
                    ReviewCanvasImageBatchOnResume(sourceNodeId);
                    return new[] { GetNodeClone(sourceNodeId)! };
                }

                var generated = await GenerateBusinessAutomationGraphFromNodeAsync(
                    sourceNodeId,
                    startX,
                    startY,
                    token);
                EnsureCanvasTaskRunCurrent(token);
                if (generated.Count == 0)
                {
                    SetCanvasTaskRootStatus(sourceNodeId, MediaGenerationStatusFailed);
                    return generated;
                }

                SetCanvasTaskRootStatus(sourceNodeId, "running");
                var launchResult = await RunGeneratedBusinessAutomationGraphParallelAsync(
                    sourceNodeId,
                    generated,
                    token);
                EnsureCanvasTaskRunCurrent(token);
                FinalizeCanvasTaskRootResult(
                    sourceNodeId,
                    ResolveCanvasTaskRootStatus(launchResult),
                    generated);
                return generated;
            },
            Array.Empty<NodeModel>(),
            true);
    }

    public event Action? CanvasTaskRunsChanged;

    private static string? ResolveNodeOwnedCodexThreadId(NodeModel? node)
    {
        if (node == null ||
            TryGetNodeMetadata(node, "AutomationLastCodexProvider") != "TypeScriptSdk" ||
            TryGetNodeMetadata(node, "AutomationLastCodexOwnerNodeId") != node.Id.ToString("D"))
        {
            return null;
        }

        return TryGetNodeMetadata(node, "AutomationLastCodexThreadId");
    }

    public IReadOnlyList<NodeModel> ActiveCanvasTasks
    {
        get
        {
            lock (_lock)
            {
                return _canvasTaskRuns.Keys
                    .Select(GetNodeLocked)
                    .Where(node =>
                        node != null
                        && !TaskBusinessProgramRuntimePolicy.IsOccurrenceRoot(node)
                        && !node.Metadata.ContainsKey("CanvasWorkspaceProposalV1"))
                    .Select(node => node!.Clone())
                    .ToArray();
            }
        }
    }

    public bool IsCanvasTaskBusy(Guid rootId)
    {
        lock (_lock)
        {
            return _canvasTaskRuns.ContainsKey(rootId);
        }
    }

    public static bool IsCanvasTaskPanelOnlyNode(NodeModel? node)
    {
        return node != null &&
            (Guid.TryParse(TryGetNodeMetadata(node, "AutomationParentTaskNodeId"), out _)
             || TaskBusinessProgramRuntimePolicy.IsOccurrenceRoot(node));
    }

    public Guid ResolveCanvasTaskRoot(
        IEnumerable<Guid>? selectedIds,
        bool includeCurrentSelection = true)
    {
        var candidates = selectedIds ?? Array.Empty<Guid>();
        if (includeCurrentSelection)
        {
            candidates = candidates.Append(SelectedNode?.Id ?? Guid.Empty);
        }

        foreach (var candidate in candidates)
        {
            if (candidate == Guid.Empty) continue;
            var node = GetNodeClone(candidate);
            if (node == null) continue;
            if (IsBusinessAutomationRootAiTaskNode(node)) return node.Id;

            if (Guid.TryParse(TryGetNodeMetadata(node, "AutomationParentTaskNodeId"), out var parentId) &&
                IsBusinessAutomationRootAiTaskNode(GetNodeClone(parentId)))
            {
                return parentId;
            }

            if (Guid.TryParse(
                    node.Metadata?.GetValueOrDefault("CanvasImageBatchRoot"),
                    out var imageBatchRoot) &&
                IsBusinessAutomationRootAiTaskNode(GetNodeClone(imageBatchRoot)))
            {
                return imageBatchRoot;
            }
        }
        return Guid.Empty;
    }

    public bool ShouldShowCanvasTaskPanel(Guid rootId) =>
        rootId != Guid.Empty
        && IsBusinessAutomationRootAiTaskNode(GetNodeClone(rootId));

    public bool IsCanvasTaskTerminal(Guid rootId)
    {
        if (rootId == Guid.Empty || IsCanvasTaskBusy(rootId)) return false;

        var root = GetNodeClone(rootId);
        if (!IsBusinessAutomationRootAiTaskNode(root)) return true;
        var imageBatch = CanvasImageBatchPolicy.Read(root!);
        if (imageBatch?.Version == 2)
        {
            return imageBatch.Stage == "flow-completed";
        }
        if (imageBatch?.Version == 1)
        {
            return imageBatch.Stage == "exported";
        }

        return CanvasTaskOutcomePolicy.State(root!) == MediaGenerationStatusCompleted;
    }
}
