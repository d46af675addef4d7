/*
 * Builds the closing reviewer instruction that is appended after a deliverable. It embeds the
 * original request and a nonce, and asks for a single marker line with JSON carrying the nonce, a
 * status of passed, missing or unverified, a summary, a verbatim evidence excerpt and a list of
 * unmet requirements.
 */
using System.Text.Json;

namespace ZalvoTo.Shared.Services;

/// <summary>Final check of a deliverable against the user's original request: the prompt asks the
/// reviewer to end the deliverable with a single marker line carrying the review result.</summary>
public static class TaskGoalReview
{
    /// <summary>
    /// This is the literal prefix of the final line that the prompt asks the reviewer to emit.
    /// </summary>
    public const string Marker = "<!-- VelleLinGoalReviewV1:";
    /// <summary>
    /// The $$ raw string keeps the single braces of the JSON example literal, while {{...}}
    /// interpolates goal, nonce and the flag-dependent text. When the flag is set, the reviewer may
    /// weigh a host-observed workflow for process constraints, but evidence must still come from
    /// the deliverable.
    /// </summary>
    public static string Prompt(string goal, string nonce, bool hasHostWorkflowObservation = false) =>
$$"""

Original user request (fixed before the plan was generated):
{{goal}}

As the final reviewer, compare the actual deliverable you wrote above with EVERY requirement in this original request,
including requirements that the generated plan omitted. Do not claim a requirement is complete just because a plan step finished.
After the deliverable, add exactly one final line in this form:
<!-- VelleLinGoalReviewV1:{"nonce":"{{nonce}}","status":"passed|missing|unverified","summary":"brief reason","evidence":"exact short excerpt from the deliverable","missing":["specific unmet requirement"]} -->
Replace the status example with exactly one of passed, missing, or unverified.
{{(hasHostWorkflowObservation ? "For requested process constraints (step count, order or prerequisite review), compare the separate host-observed workflow against the original request. That observation is evidence of application state, not a model plan. Do not require customer-facing copy to narrate internal steps. Use passed only when the actual deliverable supports every content requirement and the supplied observation supports every requested process constraint. A matching step count alone does not prove content correctness, saved files, publication or business results. The evidence field must still be copied verbatim from the deliverable; never substitute an internal ID, invented result or workflow excerpt. If the observation is absent, truncated, inconsistent or inconclusive for a required process constraint, return unverified or missing, not passed."
: "Use passed only when the deliverable itself supports every requested result. The evidence must be copied verbatim from the deliverable.")}}
Use missing with a concrete list when a requested result is absent. Use unverified when the available result cannot prove completion.
Never invent evidence, silently drop a requirement, or place the marker inside a code block.
""";
}
