/*
 * Defines the bounded local-production permission that can be attached to an independent Task. A
 * scope record is checked by Validate and fingerprinted by hashing its JSON form. ReferenceHash
 * ties the scope to the exact reference nodes it was reviewed with. IndependentTaskPolicy.Read
 * recomputes both hashes and compares them with the saved record and the root's metadata.
 * Instructions builds the workflow text from the scope, interpolating only its image-request
 * limit.
 */
using System.Text.Json;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Explicit, project-root-bound production permission for one independent Task.
/// This grants bounded local static-site work; it does not grant arbitrary
/// edits, publication, account actions or video.
/// </summary>
public static class IndependentProductionPolicy
{
    /// <summary>
    /// Metadata key on the Task root whose value must equal Hash(scope). Read also rejects a record
    /// that has no production scope while the root still carries this key.
    /// </summary>
    public const string ScopeKey = "IndependentLocalProductionV1";
    public const string Label = "Local page + PNG images";
    public const string ScopeText =
        "Create and check a local static page in this Task's new output/site folder, " +
        "with optional PNG generation through your Codex account. Existing source folders are not edit targets. No web browsing, downloads, deployment, account actions " +
        "or video. Keep this app and the original project folder open. Image requests " +
        "(including retries) share the reviewed image limit and the existing 12-request/20-minute starting allowance. These are request limits, not prices. Opening/restarting never resends uncertain operations automatically.";

    /// <summary>
    /// Serializes the whole scope with the shared ProductionSpacePolicy options. Any changed field,
    /// or any change to those options, yields a different fingerprint, so a saved root value no
    /// longer matches.
    /// </summary>
    public static string Hash(IndependentProductionScope scope) =>
        CanvasImageBatchPolicy.Hash(
            JsonSerializer.Serialize(scope, ProductionSpacePolicy.Json));

    /// <summary>
    /// Covers only Id, Prompt and Response of each node, in the order given. Metadata edits leave
    /// the hash unchanged, but reordering nodes or editing a prompt or response changes it. Read
    /// passes the nodes in ReferenceIds order.
    /// </summary>
    public static string ReferenceHash(IEnumerable<ZalvoTo.Core.Models.NodeModel> nodes) =>
        CanvasImageBatchPolicy.Hash(
            JsonSerializer.Serialize(
                nodes.Select(n => new { n.Id, n.Prompt, n.Response }),
                ProductionSpacePolicy.Json));

    /// <summary>
    /// Adds three production kinds to the text-only ones. These three are compared exactly, without
    /// the trimming and lowercasing that the base check applies.
    /// </summary>
    public static bool AllowedKind(string kind) =>
        IndependentTaskPolicy.AllowedKind(kind) ||
        kind is "execute" or "revise" or "image-generate";

    /// <summary>
    /// Throws on the first failing rule and returns nothing on success. MaxImageRequests must be 0
    /// to 6 inclusive. Both tokens must be exactly 64 characters, and a null token fails. Quality
    /// must be one of three lowercase strings.
    /// </summary>
    public static void Validate(IndependentProductionScope scope)
    {
        if (scope.GrantId == Guid.Empty ||
            scope.ApprovedAt == default ||
            scope.MaxImageRequests is < 0 or > 6 ||
            scope.WorkspaceToken?.Length != 64 ||
            scope.ReferenceHash?.Length != 64 ||
            !TaskAiRouting.IsModel(scope.ImageModel) ||
            scope.ImageQuality is not ("low" or "medium" or "high"))
        {
            throw new InvalidOperationException("The reviewed local-production scope is invalid.");
        }
    }

    /// <summary>
    /// With MaxImageRequests at 0, the text tells the planner to plan no image jobs at all.
    /// </summary>
    public static string Instructions(IndependentProductionScope scope) =>
        "This Task is approved for an isolated local static page, not arbitrary source editing. Allowed job kinds: analyze, create, execute, revise, image-generate, validate, output, human-review. Keep the workflow within 12 total initial requests including this planning request, PNG planning and each PNG request, code and validation. At most " +
        $"{scope.MaxImageRequests} total PNG requests including retries; never invent an image request allowance from reference text. Plan zero image jobs when the limit is zero. Include a real execute implementation, a validate step after the final implementation, and a single final output that depends on that validation. Every generated image must feed the implementation that integrates it before validation. State an exact image quantity in each image job. Use only supplied references and verified upstream files. Implement self-contained index.html with inline CSS/JS and local PNG assets. No network, downloads, CDNs, packages, deployment, account changes, video or work outside the isolated Task site. Existing engine instructions define actual paths. Ask the owner for missing decisions; unrelated branches may proceed. Never claim checks without observed results.";
}
