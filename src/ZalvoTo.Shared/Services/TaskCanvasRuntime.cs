/*
 * Renders host-observed route readiness as planning guidance and checks a proposed plan against
 * it, and declares data records for produced files and a batch image job. Rejection receives the
 * plan's step kinds by index and dependency edges between those indices. It returns the first
 * applicable rejection message, or null when the plan passes. The produced-file and image-job
 * types only hold data; nothing here updates them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalvoTo.Shared.Services;

/// <summary>Host-observed routing/readiness projected into planning only.</summary>
internal sealed record TaskPlanningReadiness(
	string TextRoute,
	string CodeRoute,
	string WorkspaceState,
	string WorkspacePath,
	string WebSearchRoute,
	string MediaRoute,
	string ExternalActions,
	bool CodeKnownUnavailable,
	bool CodeRequiresPlanningReview,
	bool WorkspaceResolved,
	bool ImageAvailable,
	bool VideoAvailable,
	bool PublicObservationAvailable = false) {
	/// <summary>
	/// The workspace path is appended after a " · " separator only when it is non-empty. The
	/// observation flag chooses between two fixed sentences, so the text always names that route
	/// either way.
	/// </summary>
	public string Guidance => $"TASK_RUNTIME_READINESS_V1 (host-observed planning context; NOT new authority)\nText reasoning: {TextRoute}\nLocal code execution: {CodeRoute}\nLocal workspace: {WorkspaceState}{(WorkspacePath.Length == 0 ? "" : " · " + WorkspacePath)}\nWeb search: {WebSearchRoute}\nMedia: {MediaRoute}\nExternal/account actions: {ExternalActions}\nPublic HTTPS observation: {(PublicObservationAvailable ? "ready through the existing signed-in Web Capture route" : "not currently ready; do not plan it as verified evidence")}\nThis snapshot performed no model request, target-page observation, file change, command, publish, account action or spend.\nA route being listed is not proof that a later request will succeed. Runtime approval, credentials, workspace and request-budget checks remain authoritative.\nIf the local workspace is missing, keep required execute work in the plan and let the existing folder-review recovery pause it before any code-model request; do not add a redundant generic review only for folder selection.\nIf the selected code worker itself is known unavailable, put an explicit review before execute; do not substitute another provider or permission.\nFor other unavailable routes, plan a bounded preparatory/waiting step or stop for review; never pretend the action completed.";

	/// <summary>Compatibility alias for <see cref="CodeRequiresPlanningReview"/>.</summary>
	public bool CodeNeedsReview => CodeRequiresPlanningReview;

	/// <summary>
	/// Checks run in a fixed order: observation, image, video, then execute gating. The first
	/// failing check wins, so a plan that has both unavailable image and unavailable video steps
	/// reports only the image message.
	/// </summary>
	public string? Rejection(
		IReadOnlyList<string> kinds,
		IReadOnlyList<(int Dependent, int Prerequisite)> edges) {
		// Kinds match by exact ordinal comparison, so a differently cased kind such as "Execute"
		// is not treated as the known kind.
		if (!PublicObservationAvailable && kinds.Contains("external-observe", StringComparer.Ordinal))
			return "Public HTTPS observation is not currently ready. Do not schedule it as verified evidence; use a review/wait/manual-receipt path without claiming observation.";
		if (!ImageAvailable && kinds.Contains("image-generate", StringComparer.Ordinal))
			return "Image generation is unavailable in this release. Do not schedule image generation or claim an asset exists; use a reviewed spec-only path or stop for review.";
		if (!VideoAvailable && kinds.Contains("video-generate", StringComparer.Ordinal))
			return "Video generation is unavailable in this release. Do not schedule video generation or claim a clip exists; use a reviewed spec-only path or stop for review.";
		if (!kinds.Contains("execute", StringComparer.Ordinal)) return null;
		// A missing local workspace is not a worker failure: the executor's own bounded
		// folder-review recovery owns that pause before any model/network request. Only
		// the known, reviewed code-worker readiness negative demands a plan-level gate.
		var missingReviewedReadiness = CodeRequiresPlanningReview
			? "The selected local code worker is not currently ready in the reviewed runtime. Put an explicit human-review gate before each execute branch so the user can restore the reviewed runtime/settings. Do not substitute another code provider or model."
			: null;
		// Edges are inspected only past this point, so when no execute step exists or code review
		// is not required, the dependency list is not examined at all.
		if (missingReviewedReadiness is null) return null;
		// Maps each prerequisite index to the set of its dependents, keyed by index strings
		// because the ancestor walk takes string ids. For example, edge (2, 0) means step 2
		// depends on step 0 and adds "2" to dependents["0"].
		var dependents = Enumerable.Range(0, kinds.Count).ToDictionary(i => i.ToString(), _ => new HashSet<string>(StringComparer.Ordinal));
		foreach (var (dependent, prerequisite) in edges) {
			// An index outside 0..Count-1 on either side rejects the whole plan before any
			// ancestor walk runs.
			if (dependent < 0 || prerequisite < 0 || dependent >= kinds.Count || prerequisite >= kinds.Count)
				return "The plan contains an invalid dependency index.";
			dependents[prerequisite.ToString()].Add(dependent.ToString());
		}
		foreach (var executeIndex in Enumerable.Range(0, kinds.Count).Where(i => kinds[i] == "execute")) {
			HashSet<string> ancestors;
			try {
				// An InvalidOperationException from the walk is reported as a dependency-structure
				// rejection instead of propagating.
				ancestors = CanvasTaskDependencies.Ancestors(executeIndex.ToString(), dependents);
			} catch (InvalidOperationException) {
				return "The plan must have valid acyclic dependencies.";
			}
			// Each execute index must have at least one human-review step among the ids returned
			// for it. The first execute step without one fails the plan with the review message.
			if (!ancestors.Any(id => int.TryParse(id, out var index) && kinds[index] == "human-review"))
				return missingReviewedReadiness;
		}
		return null;
	}
}

/// <summary>
/// Width and Height default to 0 when the caller omits them.
/// </summary>
public sealed record TaskProducedFile(
	string Id,
	Guid RootId,
	Guid StepId,
	Guid NodeId,
	string Kind,
	string Name,
	string Path,
	string Sha256,
	long Bytes,
	int Width = 0,
	int Height = 0);

/// <summary>
/// Status starts as "pending", and the text fields start empty rather than null.
/// </summary>
public sealed class MixedImageItem {
	public CanvasImageBatchItem Spec { get; set; } = new();
	public string Status { get; set; } = "pending";
	public int Attempts { get; set; }
	public Guid AttemptId { get; set; }
	public TaskProducedFile? File { get; set; }
	public string Feedback { get; set; } = "";
	public string Error { get; set; } = "";
}

/// <summary>
/// Version starts at 1. UsedRequests and AuthorizedRequests are plain counters and are not compared
/// anywhere here.
/// </summary>
public sealed class MixedImageJob {
	public int Version { get; set; } = 1;
	public Guid RootId { get; set; }
	public Guid StepId { get; set; }
	public string Workspace { get; set; } = "";
	public string RequestHash { get; set; } = "";
	public string Style { get; set; } = "";
	public int UsedRequests { get; set; }
	public int AuthorizedRequests { get; set; }
	public List<MixedImageItem> Items { get; set; } = new();
}
