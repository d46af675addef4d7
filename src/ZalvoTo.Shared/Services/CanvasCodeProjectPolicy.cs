/*
 * Checks the code-project declarations in a proposed workspace plan and turns them into bindings,
 * each tying a program identity to a business and a folder under "code". Resolve runs Validate
 * first. It then reuses a supplied binding by exact id, only from the same business, or mints a
 * new id and folder. Read and Serialize wrap JSON round-tripping of one binding, and both pass
 * through ValidateBinding, so a stored folder must equal the one recomputed from key and id.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace ZalvoTo.Shared.Services;

/// <remarks>Immutable program identity and exact-match reuse rules.</remarks>
public static class CanvasCodeProjectPolicy
{
    public const string ProjectsKey = "CanvasCodeProjectsV1";
    public const string TaskKey = "CanvasCodeProjectV1";
    public const string RootFolder = "code";
    public static readonly string[] Kinds = ["app", "infographic", "marketing", "tool", "library", "other"];
    /// <summary>
    /// The key, kind and existingId rules stated here are the ones Validate and ValidSlug enforce.
    /// </summary>
    public const string Guidance =
        """
        CODE PROJECT ORGANIZATION:
        Return codeProjects: [] when no program is needed. Otherwise define only necessary programs as
        {key,title,purpose,kind,existingId}. kind is app, infographic, marketing, tool, library or other.
        A key is a short lowercase ASCII slug (letters, digits, hyphens), not a path or command.
        Programs include the product app, infographic renderer, marketing software and small reusable
        tools created for repetitive work. Do not create one project per Task or per retry.
        Each work item has codeProject: a declared project key, or an empty string for ordinary work.
        Related implementation/checking jobs use the same project key. Existing programs may be reused
        ONLY using an exact existingId supplied by the host; otherwise use an empty existingId.
        The host assigns a stable code/<name>--<identity>/ folder within this business's own root.
        Never put business source in .canvas, move existing src, use a sibling Canvas, or grant execution
        authority by proposing a folder. Folder preparation is not code execution, a tested product,
        permission to install dependencies, publish, send messages, or spend money.
        """;

    public static void Validate(CanvasWorkspacePlan plan)
    {
        // A null array fails and more than 12 projects fail, but an empty array passes.
        if (plan.CodeProjects == null || plan.CodeProjects.Length > 12)
            throw new InvalidOperationException("Too many or invalid code projects in one proposal.");
        var keys = new global::System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        var ids = new global::System.Collections.Generic.HashSet<Guid>();
        foreach (var project in plan.CodeProjects)
        {
            // An empty ExistingId means a new program. A non-empty one must parse as a hyphenated
            // "D"-format GUID, must not be Guid.Empty and must not repeat across projects. Keys
            // are also unique by ordinal comparison.
            if (project is null || !ValidSlug(project.Key) || !keys.Add(project.Key) ||
                string.IsNullOrWhiteSpace(project.Title) || project.Title.Length > 160 ||
                string.IsNullOrWhiteSpace(project.Purpose) || project.Purpose.Length > 1000 ||
                !Kinds.Contains(project.Kind) || project.ExistingId == null ||
                project.ExistingId.Length > 0 && (!Guid.TryParseExact(project.ExistingId, "D", out var id) ||
                    id == Guid.Empty || !ids.Add(id)))
                throw new InvalidOperationException("Invalid, duplicate or unsafe code project definition.");
        }
        // A null CodeProject fails, while an empty one marks ordinary work and skips the key
        // lookup.
        foreach (var work in plan.Work)
            if (work.CodeProject == null || work.CodeProject.Length > 0 && !keys.Contains(work.CodeProject))
                throw new InvalidOperationException("A Task refers to an undeclared code project.");
        // Every declared project needs at least one work item that names its key.
        if (plan.CodeProjects.Any(p => !plan.Work.Any(w => w.CodeProject == p.Key)))
            throw new InvalidOperationException("A proposed code project has no assigned work.");
    }

    public static CanvasCodeProjectSelection[] Resolve(
        CanvasWorkspacePlan plan, Guid proposalId, Guid businessId,
        global::System.Collections.Generic.IReadOnlyList<CanvasCodeProjectBinding> available)
    {
        // Because Validate runs first, every non-empty ExistingId is known to parse, so Guid.Parse
        // below cannot throw.
        Validate(plan);
        if (proposalId == Guid.Empty || businessId == Guid.Empty)
            throw new InvalidOperationException("Code projects require their original business identity.");
        return [.. plan.CodeProjects.Select(spec =>
        {
            CanvasCodeProjectBinding project;
            if (spec.ExistingId.Length > 0)
            {
                var id = Guid.Parse(spec.ExistingId);
                // SingleOrDefault throws if two available bindings share the id, and a missing id
                // raises the "not supplied" error. A reused binding keeps its stored fields, while
                // the selection carries the spec's key.
                project = available.SingleOrDefault(p => p.Id == id) ??
                    throw new InvalidOperationException("The requested existing program was not supplied for this business.");
                ValidateBinding(project);
                if (project.BusinessId != businessId)
                    throw new InvalidOperationException("A code project from another business cannot be reused.");
            }
            else
            {
                // A fresh id keeps folders distinct even when keys repeat. For example, key "tool"
                // gives "code/tool--" followed by the id's 32 hex digits.
                var id = Guid.NewGuid();
                project = new(id, businessId, proposalId, spec.Key, spec.Title, spec.Purpose, spec.Kind,
                    Folder(spec.Key, id));
            }
            return new CanvasCodeProjectSelection(spec.Key, project);
        })];
    }

    public static CanvasCodeProjectBinding Read(string json)
    {
        if (string.IsNullOrWhiteSpace(json) || json.Length > 12000)
            throw new InvalidOperationException("The saved code project is missing or too large.");
        var value = JsonSerializer.Deserialize<CanvasCodeProjectBinding>(
            json, CanvasWorkspaceRevisionPolicy.Json) ??
            throw new InvalidOperationException("The saved code project is unreadable.");
        // A stored RelativePath that no longer matches the key and id is rejected here.
        ValidateBinding(value);
        return value;
    }

    public static void ValidateBinding(CanvasCodeProjectBinding project)
    {
        if (project is null || project.Id == Guid.Empty || project.BusinessId == Guid.Empty ||
            project.OwnerProposalId == Guid.Empty || !ValidSlug(project.Key) ||
            string.IsNullOrWhiteSpace(project.Title) || project.Title.Length > 160 ||
            string.IsNullOrWhiteSpace(project.Purpose) || project.Purpose.Length > 1000 ||
            !Kinds.Contains(project.Kind) || project.RelativePath != Folder(project.Key, project.Id))
            throw new InvalidOperationException("The saved code project identity or folder changed.");
    }

    public static string Serialize(CanvasCodeProjectBinding project)
    {
        // Validation happens before writing, so an invalid binding is never serialized.
        ValidateBinding(project);
        return JsonSerializer.Serialize(project, CanvasWorkspaceRevisionPolicy.Json);
    }

    /// <summary>
    /// The "N" format writes the GUID as 32 hex digits with no hyphens.
    /// </summary>
    public static string Folder(string key, Guid id) => $"{RootFolder}/{key}--{id:N}";

    /// <summary>
    /// A valid slug has 1–48 characters from a–z, 0–9 and '-', starts with a letter and does not
    /// end with '-'. So "csv-tool2" passes, while "2tool" and "tool-" fail.
    /// </summary>
    private static bool ValidSlug(string key) =>
        key is { Length: > 0 and <= 48 } && key[0] is >= 'a' and <= 'z' &&
        key[^1] != '-' && key.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-');
}
