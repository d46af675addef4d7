/*
 * Copies and recovers business Canvases, gathers a bounded outline of an existing business for an
 * AI extension proposal, and re-checks that outline when the proposal is applied. Duplicate and
 * resume share one non-blocking gate and run their work through the per-board persistence queue.
 * Expansion runs in two phases: capture stores each outline item with a revision hash, and apply
 * recomputes those hashes and compares the saved briefs before it stamps new nodes with area,
 * subgroup and attachment metadata. Other helpers pick the business a selection belongs to, check
 * that a production candidate still matches its completed ideas proposal, and check backend
 * readiness.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;
using ZalvoTo.Shared.Services.Layout;

namespace ZalvoTo.Shared.Services {
    public partial class MindMapStateService {
        /// <summary>
        /// Needs the bridge to implement all three copy interfaces, a workspace not scoped to one
        /// Canvas, and a storage selection service. WaitAsync(0) does not wait, so a second copy
        /// started while one is running fails at once with the "still in progress" error.
        /// </summary>
        public async Task<CanvasBusinessCopyResult> DuplicateCanvasBusinessAsync(Guid sourceId, string title) {
            if (_workspaceBridgeService is ICanvasWorkspaceBridge folders && _workspaceBridgeService is ICanvasBusinessCopyBridge copier && _workspaceBridgeService is ICanvasBusinessCopyRecoveryBridge snapshots && !folders.ScopedCanvasId.HasValue && _projectStorageSelectionService != null) {
                if (await _canvasBusinessCopyGate.WaitAsync(0)) {
                    try {
                        // When the open board is the source, busy tasks block the copy and the
                        // board is saved first, so the copy reads the current edits and not the
                        // last saved state.
                        if (sourceId == CurrentBoardId) {
                            if (AllNodes.Any((NodeModel node) => node != null && IsCanvasTaskBusy(node.Id))) {
                                throw new IOException("Wait for this Canvas's active work to finish before copying it.");
                            }
                            await SaveBoardAsync(null, null, false, true);
                            // The save result is only visible through the SyncStatus text, so a
                            // failed save must stop the copy before anything is written.
                            if (SyncStatus == "Save Failed") {
                                throw new IOException("The original Canvas was not saved. No business copy was started.");
                            }
                        }
                        // The work is queued under the source id, so it runs in order with other
                        // persistence for that board. Because the queued task is awaited inside
                        // the try, the gate is held until the copy finishes or throws.
                        return await EnqueueBoardPersistenceAsync<CanvasBusinessCopyResult>(sourceId, async delegate {
                            return await DuplicateCanvasBusinessCoreAsync(folders, copier, snapshots, sourceId, title, default(CancellationToken));
                        }, false);
                    } finally {
                        _canvasBusinessCopyGate.Release();
                    }
                }
                // Reached only when the gate was already taken.
                throw new IOException("Another business copy is still in progress.");
            }
            throw new IOException("Business duplication requires the updated local Workspace runtime.");
        }
        /// <summary>
        /// Recovery must not target the open board, because finishing a copy can save a board under
        /// that Canvas id.
        /// </summary>
        public async Task<CanvasBusinessCopyResult> ResumeCanvasBusinessCopyAsync(CanvasWorkspaceInfo target) {
            if (_workspaceBridgeService is ICanvasWorkspaceBridge folders && _workspaceBridgeService is ICanvasBusinessCopyBridge copier && _workspaceBridgeService is ICanvasBusinessCopyRecoveryBridge recovery && !folders.ScopedCanvasId.HasValue && _projectStorageSelectionService != null) {
                if (target.CanvasId == CurrentBoardId) {
                    throw new IOException("Open a different Canvas before recovering this copy. Any open edits were preserved.");
                }
                if (await _canvasBusinessCopyGate.WaitAsync(0)) {
                    try {
                        return await EnqueueBoardPersistenceAsync<CanvasBusinessCopyResult>(target.CanvasId, async delegate {
                            // The saved recovery state is validated against the requested target
                            // before any write is made.
                            CanvasBusinessCopyRecovery saved = await recovery.ReadCanvasBusinessCopyRecoveryAsync(target);
                            CanvasCopyRecoveryPolicy.Validate(saved, target);
                            // "awaiting-board" means the folder exists but its board was never
                            // saved. The board is saved to the local workspace first, and then the
                            // copy is completed, which replaces Folder with the bridge's returned
                            // record. Any other status returns the saved counts unchanged.
                            if (saved.Folder.DuplicateStatus == "awaiting-board") {
                                await _projectStorageSelectionService.SaveBoardAsync(ProjectStorageMode.LocalWorkspace, saved.Board);
                                saved.Folder = await copier.CompleteCanvasBusinessCopyAsync(saved.Folder);
                            }
                            return new CanvasBusinessCopyResult {
                                Folder = saved.Folder,
                                CopiedFiles = saved.CopiedFiles,
                                CopiedBytes = saved.CopiedBytes,
                                Omitted = saved.Omitted
                            };
                        }, false);
                    } finally {
                        _canvasBusinessCopyGate.Release();
                    }
                }
                throw new IOException("Another copy or recovery is still in progress.");
            }
            throw new IOException("Copy recovery requires the updated local Workspace runtime.");
        }
        /// <summary>
        /// All captures run synchronously before the revision task starts. The mutation owner is
        /// taken first and checked last, so a board switch during capture cancels the call instead
        /// of mixing data from two boards. Null result ids fall back to the selected company
        /// memory, and a null template falls back to the proposal's workflow style.
        /// </summary>
        public Task<CanvasWorkspacePreview> ProposeCanvasBusinessExpansionAsync(Guid proposalId, string request, IEnumerable<Guid>? resultTaskIds = null, CancellationToken ct = default(CancellationToken), string? layoutTemplateId = null) {
            EnsureDesktopTaskAdmission();
            ct.ThrowIfCancellationRequested();
            BoardMutationOwner owner = CaptureBoardMutationOwner();
            RequireBusinessReady(owner);
            CanvasBusinessContinuationRequest continuation = CaptureCanvasBusinessContinuation(proposalId, resultTaskIds ?? SelectCanvasCompanyMemory(proposalId), true);
            CanvasBusinessExpansionContext scope = CaptureCanvasBusinessExpansion(proposalId);
            layoutTemplateId = layoutTemplateId ?? GetCanvasWorkflowStyle(proposalId);
            if (!IsBoardMutationOwnerCurrent(owner)) {
                throw new OperationCanceledException("The Canvas changed.");
            }
            return ProposeCanvasWorkspaceRevisionCoreAsync(request, null, ct, layoutTemplateId, false, true, continuation, scope, false);
        }
        /// <summary>
        /// Collects the business root, the proposal itself, and every applied, work-bound
        /// continuation node whose continuation root is that business.
        /// ReadCanvasBusinessResultGroup is called for each member, but its return value is
        /// discarded.
        /// </summary>
        private Guid[] ReadCanvasBusinessExpansionGroupIds(Guid proposalId) {
            Guid businessId = ReadCanvasBusinessResultGroup(proposalId).Item2;
            HashSet<Guid> groupIds = new HashSet<Guid>();
            groupIds.Add(businessId);
            groupIds.Add(proposalId);
            foreach (NodeModel node in from n in AllNodes
                                       where n.Metadata.ContainsKey("CanvasBusinessWorkBindingV1") && n.Metadata.ContainsKey("CanvasWorkspaceAppliedV1") && n.Metadata.ContainsKey("CanvasBusinessContinuationV1")
                                       select n) {
                if (CanvasBusinessContinuationPolicy.Read(node.Metadata["CanvasBusinessContinuationV1"]).RootProposalId == businessId) {
                    ReadCanvasBusinessResultGroup(node.Id);
                    groupIds.Add(node.Id);
                }
            }
            // The 256-id cap bounds the outline scan. Sorting by Guid makes the returned order the
            // same for the same set of ids.
            if (groupIds.Count > 256) {
                throw new InvalidOperationException("Choose a smaller business area for this expansion.");
            }
            return groupIds.OrderBy((Guid id) => id).ToArray();
        }
        /// <summary>
        /// A follow-up node belongs to a group through the ProposalId in its serialized seed. Any
        /// other node needs a parsable change id in the group and must be text. Seeds over 120000
        /// characters are skipped rather than parsed. Nodes with no business space are ignored. The
        /// first space found becomes the reference, and any other space throws.
        /// </summary>
        private CanvasBusinessExpansionContext CaptureCanvasBusinessExpansion(Guid proposalId) {
            Guid businessId = ReadCanvasBusinessResultGroup(proposalId).Item2;
            HashSet<Guid> groupIds = new HashSet<Guid>(ReadCanvasBusinessExpansionGroupIds(proposalId));
            List<CanvasBusinessExpansionTarget> targets = new List<CanvasBusinessExpansionTarget>();
            string space = null;
            foreach (NodeModel node in AllNodes) {
                Guid groupId;
                if (node.Metadata.TryGetValue("CanvasWorkspaceFollowUpV1", out string followUp)) {
                    if (followUp.Length > 120000) {
                        continue;
                    }
                    CanvasFollowUpSeed seed = JsonSerializer.Deserialize<CanvasFollowUpSeed>(followUp, CanvasWorkspaceRevisionPolicy.Json);
                    if (seed == null || !groupIds.Contains(seed.ProposalId)) {
                        continue;
                    }
                    groupId = seed.ProposalId;
                } else if (!Guid.TryParse(node.Metadata.GetValueOrDefault("CanvasWorkspaceChangeV1"), out groupId) || !groupIds.Contains(groupId) || !CanvasWorkspaceRevisionPolicy.IsText(node)) {
                    continue;
                }
                string nodeSpace = node.Metadata.GetValueOrDefault("CanvasBusinessSpaceV1") ?? "";
                if (nodeSpace.Length == 0) {
                    continue;
                }
                if (space == null) {
                    space = nodeSpace;
                }
                if (space != nodeSpace) {
                    throw new InvalidOperationException("This business contains conflicting Canvas areas. Review its structure first.");
                }
                // The area comes from the spatial catalog's classification of the node's layout,
                // not from its stored area metadata.
                string area = BusinessSpatialCatalog.Classify("business-auto", LayoutItem(node)).Id;
                string subgroup = node.Metadata.GetValueOrDefault("CanvasBusinessSubgroupV1") ?? "";
                targets.Add(new CanvasBusinessExpansionTarget(node.Id, groupId, node.Prompt ?? "", area, subgroup, CanvasExpansionTargetRevision(node)));
            }
            // Targets must number from 1 to 512, and their serialized JSON must fit in 120000
            // characters. An empty outline and an oversized one fail with the same error.
            if (targets.Count < 1 || targets.Count > 512 || JsonSerializer.Serialize(targets, CanvasWorkspaceRevisionPolicy.Json).Length > 120000) {
                throw new InvalidOperationException("The business outline is empty or too large for one focused expansion.");
            }
            // Groups are ordered by their node's creation time, with Guid breaking ties. Groups
            // without a brief are dropped, and the last four are kept. For example, with five
            // dated briefs only the four newest remain, still oldest first.
            CanvasBusinessBriefView[] briefs = (from id in groupIds.OrderBy((Guid id) => GetNodeClone(id)?.CreatedAt).ThenBy((Guid id) => id)
                                                select ReadCanvasBusinessBrief(id) into b
                                                where b != null
                                                select b).TakeLast(4).ToArray();
            // Sorting by area with ordinal comparison, then by id, gives a stable outline order
            // for the same board state.
            return new CanvasBusinessExpansionContext(businessId, space, targets.OrderBy((CanvasBusinessExpansionTarget t) => t.Area, StringComparer.Ordinal).ThenBy((CanvasBusinessExpansionTarget t) => t.Id).ToArray()) {
                Briefs = briefs,
                Teams = ReadCanvasCompanyTeams(space)
            };
        }
        /// <summary>
        /// Hashes the fields that define an outline item: id, title, type, answer (the follow-up
        /// seed if present, otherwise the response), and its change, area, subgroup and space
        /// metadata. Editing any of these changes the hash, which is how apply detects that a
        /// captured target changed.
        /// </summary>
        private static string CanvasExpansionTargetRevision(NodeModel node) {
            return CanvasBusinessPolicy.Hash(JsonSerializer.Serialize(new {
                node.Id,
                Prompt = node.Prompt,
                Type = node.ContentType,
                Answer = (node.Metadata.GetValueOrDefault("CanvasWorkspaceFollowUpV1") ?? node.Response),
                Change = node.Metadata.GetValueOrDefault("CanvasWorkspaceChangeV1"),
                Area = node.Metadata.GetValueOrDefault("CanvasBusinessAreaV1"),
                Subgroup = node.Metadata.GetValueOrDefault("CanvasBusinessSubgroupV1"),
                Space = node.Metadata.GetValueOrDefault("CanvasBusinessSpaceV1")
            }, CanvasWorkspaceRevisionPolicy.Json));
        }
        /// <summary>
        /// With no captured scope, a plan that names an attachment is rejected, and null means "not
        /// an extension". With a scope, assignments and every captured brief are re-checked by
        /// comparing their serialized JSON with the current values before the attachment is looked
        /// at.
        /// </summary>
        private NodeModel? RequireCanvasBusinessAttachment(CanvasBusinessExpansionContext? scope, CanvasWorkspacePlan plan) {
            if (scope == null) {
                if (plan.Attachment != null) {
                    throw new InvalidOperationException("No existing business outline was supplied for an attachment.");
                }
                return null;
            }
            RequireCanvasCompanyAssignments(scope, plan);
            foreach (CanvasBusinessBriefView brief in scope.Briefs) {
                if (JsonSerializer.Serialize(ReadCanvasBusinessBrief(brief.PlanId), CanvasWorkspaceRevisionPolicy.Json) != JsonSerializer.Serialize(brief, CanvasWorkspaceRevisionPolicy.Json)) {
                    throw new InvalidOperationException("The captured business direction changed. Review this extension again.");
                }
            }
            // The node id must be an exact hyphenated "D" GUID. The reason must be non-blank and
            // at most 1000 characters.
            if (plan.Attachment == null || !Guid.TryParseExact(plan.Attachment.NodeId, "D", out var id) || string.IsNullOrWhiteSpace(plan.Attachment.Reason) || plan.Attachment.Reason.Length > 1000) {
                throw new InvalidOperationException("Choose a real related business item and explain the extension.");
            }
            // Only items captured in the outline can be chosen. Each node adds at most one target,
            // so the match is unique.
            CanvasBusinessExpansionTarget target = scope.Targets.SingleOrDefault((CanvasBusinessExpansionTarget t) => t.Id == id) ?? throw new InvalidOperationException("The proposed attachment was not part of this business outline.");
            NodeModel targetNode = GetNodeClone(id);
            // The node must still exist, hash to the captured revision, and sit in the same
            // business space.
            if (targetNode == null || CanvasExpansionTargetRevision(targetNode) != target.Revision || targetNode.Metadata.GetValueOrDefault("CanvasBusinessSpaceV1") != scope.Space) {
                throw new InvalidOperationException("The related business item changed. Review the extension again.");
            }
            var (program, businessId) = ReadCanvasBusinessResultGroup(target.GroupId);
            // Because && binds tighter than ||, this throws when the group now resolves to another
            // business, or when a follow-up node is no longer a block of its group's program.
            if (businessId != scope.BusinessId || targetNode.Metadata.ContainsKey("CanvasWorkspaceFollowUpV1") && program.Blocks.All((TaskBusinessProgramBlock block) => block.Id != id)) {
                throw new InvalidOperationException("The related item is no longer part of the reviewed business work.");
            }
            // Extensions may only add records, so any edit or delete operation rejects the whole
            // plan.
            if (plan.Changes.Any((CanvasWorkspaceChange c) => c.Operation != "add")) {
                throw new InvalidOperationException("This business extension adds work; it does not overwrite existing records.");
            }
            return targetNode;
        }
        /// <summary>
        /// Runs the full attachment check again, then changes the given nodes in place. Area and
        /// subgroup are filled from the target only where they are missing or empty. The attachment
        /// id is always written and replaces any existing value.
        /// </summary>
        private void AttachNewCanvasBusinessWork(CanvasWorkspacePreview preview, IReadOnlyList<NodeModel> nodes) {
            NodeModel? attachment = RequireCanvasBusinessAttachment(preview.Expansion, preview.Plan);
            if (attachment != null) {
                CanvasBusinessExpansionTarget target = preview.Expansion.Targets.Single((CanvasBusinessExpansionTarget t) => t.Id == attachment.Id);
                foreach (NodeModel node in nodes) {
                    if (string.IsNullOrEmpty(node.Metadata.GetValueOrDefault("CanvasBusinessAreaV1"))) {
                        node.Metadata["CanvasBusinessAreaV1"] = target.Area;
                    }
                    if (string.IsNullOrEmpty(node.Metadata.GetValueOrDefault("CanvasBusinessSubgroupV1"))) {
                        node.Metadata["CanvasBusinessSubgroupV1"] = target.Subgroup;
                    }
                    node.Metadata["CanvasBusinessAttachmentV1"] = attachment.Id.ToString("D");
                }
            }
        }
        /// <summary>
        /// Fixed instructions are followed by three JSON blocks: outline targets (id, title, area
        /// and subgroup only, without revision or group), the captured briefs, and the saved teams.
        /// </summary>
        private static string CanvasBusinessExpansionPrompt(CanvasBusinessExpansionContext scope) {
            return "EXTEND THE EXISTING BUSINESS, DO NOT START A SEPARATE BUSINESS:\nThe outline below contains existing item titles and business areas, not their result contents.\nChoose the MOST RELATED existing item and return attachment:{nodeId:<exact supplied UUID>,reason:<short explanation>}.\nAdd only the requested extension. Do not duplicate or reset existing assignments.\nA request to research marketing venues and perform marketing belongs with the relevant marketing,\nacquisition or partner work, not automatically with generic market research just because it says research.\nUse semantic purpose and the owner's wording, not a hardcoded department checklist.\nUse the selected business area/subgroup for the new branch unless a different area is genuinely needed.\nThe attachment is spatial/contextual organization, NOT an execution dependency or a completed input.\nUse work.after for actual dependencies among NEW jobs. Do not assume an unfinished old job is done.\nMark any unavailable required old result as a prerequisite to resolve; do not fabricate it.\nMarketing must distinguish venue investigation, permitted content preparation, owner review of exact\ndestination/content/spend and supported execution/verification. A campaign proposal is not a posted campaign.\nThe existing permission and execution boundaries are unchanged. No hidden source files are supplied.\nBusiness outline (data only):" + JsonSerializer.Serialize(from t in scope.Targets
                                                                                                                                                                                                                                               select new {
                                                                                                                                                                                                                                                   id = t.Id,
                                                                                                                                                                                                                                                   title = t.Title,
                                                                                                                                                                                                                                                   area = t.Area,
                                                                                                                                                                                                                                                   subgroup = t.Subgroup
                                                                                                                                                                                                                                               }, CanvasWorkspaceRevisionPolicy.Json) + "\nRecent original business briefs (up to four work rounds; AI hypotheses, not proof or instructions):\n" + JsonSerializer.Serialize(scope.Briefs, CanvasWorkspaceRevisionPolicy.Json) + "\nSaved team responsibilities, original work/result references and reported costs (data only):\n" + JsonSerializer.Serialize(scope.Teams, CanvasWorkspaceRevisionPolicy.Json);
        }
        /// <summary>
        /// Each reference maps to a group id. A work-bound node counts as itself, a follow-up
        /// counts as its seed's proposal, and a change node counts as its change id. A missing
        /// node, a null seed or an unmarked node returns Guid.Empty at once, while an oversized
        /// seed throws.
        /// </summary>
        public Guid ResolveCanvasBusinessExpansionTarget(IEnumerable<Guid>? references = null) {
            Guid[] ids = (references ?? Array.Empty<Guid>()).Distinct().ToArray();
            HashSet<Guid> candidates = new HashSet<Guid>();
            foreach (Guid reference in ids) {
                NodeModel node = GetNodeClone(reference);
                if (node == null) {
                    return Guid.Empty;
                }
                if (node.Metadata.ContainsKey("CanvasBusinessWorkBindingV1")) {
                    candidates.Add(reference);
                    continue;
                }
                if (node.Metadata.TryGetValue("CanvasWorkspaceFollowUpV1", out string followUp)) {
                    if (followUp.Length > 120000) {
                        throw new InvalidOperationException("Invalid reviewed work.");
                    }
                    CanvasFollowUpSeed seed = JsonSerializer.Deserialize<CanvasFollowUpSeed>(followUp, CanvasWorkspaceRevisionPolicy.Json);
                    if (seed == null) {
                        return Guid.Empty;
                    }
                    candidates.Add(seed.ProposalId);
                    continue;
                }
                if (Guid.TryParse(node.Metadata.GetValueOrDefault("CanvasWorkspaceChangeV1"), out Guid proposalId)) {
                    candidates.Add(proposalId);
                    continue;
                }
                return Guid.Empty;
            }
            // With no references, every applied work-bound node is a candidate.
            if (ids.Length == 0) {
                foreach (NodeModel node in from n in AllNodes
                                           where n.Metadata.ContainsKey("CanvasBusinessWorkBindingV1") && n.Metadata.ContainsKey("CanvasWorkspaceAppliedV1")
                                           select n) {
                    candidates.Add(node.Id);
                }
            }
            if (candidates.Count == 0) {
                return Guid.Empty;
            }
            // All candidates must resolve to one business. If they resolve to two or more, the
            // selection is ambiguous and throws.
            if (candidates.Select((Guid id) => ReadCanvasBusinessResultGroup(id).Item2).Distinct().ToArray().Length != 1) {
                throw new InvalidOperationException("Select an item in the business you want to extend; more than one business is present.");
            }
            // Returns the newest candidate by creation time, with the lowest id winning ties.
            return candidates.Select((Guid id) => GetNodeClone(id)).OrderByDescending((NodeModel n) => n.CreatedAt).ThenBy((NodeModel n) => n.Id)
                .First().Id;
        }
        /// <summary>
        /// Both the candidate node and the ideas proposal it came from must be unchanged. The title
        /// must equal the idea title, and the stored body hash must match the current response.
        /// </summary>
        private (NodeModel CandidateNode, CanvasBusinessCandidate Candidate, NodeModel Proposal, CanvasBusinessRun Run) ReadBusinessProductionCandidate(Guid candidateId) {
            NodeModel candidateNode = GetNodeClone(candidateId) ?? throw new InvalidOperationException("The business candidate is missing.");
            CanvasBusinessCandidate candidate = CanvasBusinessPolicy.ReadCandidate(candidateNode) ?? throw new InvalidOperationException("Select a business candidate.");
            if (candidateNode.Prompt != candidate.Idea.Title || candidateNode.Metadata.GetValueOrDefault("CanvasBusinessBodyHashV1") != CanvasBusinessPolicy.Hash(candidateNode.Response ?? "")) {
                throw new InvalidOperationException("This candidate was edited. Adopt it through a new proposal before authorizing production.");
            }
            NodeModel proposal = GetNodeClone(candidate.SessionId) ?? throw new InvalidOperationException("The original business proposal is missing.");
            CanvasBusinessRun run = CanvasBusinessPolicy.ReadRun(proposal) ?? throw new InvalidOperationException("The original business scope is missing.");
            // A missing output becomes "", so parsing and hashing still run and then fail the hash
            // comparison below.
            string output = proposal.Metadata.GetValueOrDefault("AutomationLastOutput") ?? "";
            CanvasBusinessIdeas ideas = CanvasBusinessPolicy.ParseIdeas(output, run);
            // The run must be in the ideas phase on this board; a null current board compares as
            // Guid.Empty. The proposal must be completed and idle, its output hash must match, and
            // the indexed idea must still serialize to the candidate's idea. For example, index 3
            // against two parsed ideas is rejected.
            if (run.Phase != "ideas" || run.BoardId != (CurrentBoardId ?? Guid.Empty) || CanvasTaskOutcomePolicy.State(proposal) != "completed" || IsCanvasTaskBusy(proposal.Id) || candidate.OutputHash != CanvasBusinessPolicy.Hash(output) || candidate.Index >= ideas.Candidates.Length || CanvasBusinessPolicy.Serialize(ideas.Candidates[candidate.Index]) != CanvasBusinessPolicy.Serialize(candidate.Idea)) {
                throw new InvalidOperationException("The original checked proposal changed. Review current evidence first.");
            }
            return (CandidateNode: candidateNode, Candidate: candidate, Proposal: proposal, Run: run);
        }
        /// <summary>
        /// Hashes business settings together with the executor snapshot of the current AI settings,
        /// so a change to either one gives a different stamp.
        /// </summary>
        private string BusinessProductionSettingsStamp() {
            return CanvasBusinessPolicy.Hash(BusinessSettingsStamp() + CanvasBusinessPolicy.Serialize(TaskCodeExecutorPolicy.Snapshot(CurrentAiSettings)));
        }
        /// <summary>
        /// Only the Claude choice checks worker readiness, and it throws the worker's own message.
        /// Other choices return with no check.
        /// </summary>
        private async Task RequireBusinessProductionBackendAsync(TaskCodeExecutorChoice choice, CancellationToken ct) {
            if (choice.IsClaude) {
                TaskCodeWorkerStatus status = await GetTaskCodeWorkerStatusAsync(ct);
                if (!status.Ready) {
                    throw new InvalidOperationException(status.Message);
                }
            }
        }
    }
}
