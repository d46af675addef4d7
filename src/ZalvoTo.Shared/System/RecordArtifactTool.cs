/*
 * Writes one agent artifact as an indented JSON file under artifacts/records in the workspace and
 * returns its generated id and display path. Arguments are read first, then the folder is created,
 * the file name and record are built, and the write comes last, so a failure before it leaves no
 * record file. Any exception becomes a failure envelope rather than propagating.
 */
using System.Text.Json;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.System;

internal sealed class RecordArtifactTool : IAgentTool
{
    private readonly IWorkspaceToolBackend _backend;

    public RecordArtifactTool(IWorkspaceToolBackend backend)
    {
        _backend = backend;
    }

    public string Name => "RecordArtifact";
    public string Description => "Persist a structured artifact inside the agent workspace. Args: content (string, required), title (string, optional), kind (string, optional), summary (string, optional), metadata (object, optional).";
    public bool RequiresApproval => false;

    public async Task<string> ExecuteAsync(Dictionary<string, object> arguments, CancellationToken cancellationToken = default)
    {
        try
        {
            var content = AdvancedToolJsonArgs.RequireString(arguments, "content");
            var title = AdvancedToolJsonArgs.GetString(arguments, "title") ?? "artifact";
            var kind = AdvancedToolJsonArgs.GetString(arguments, "kind") ?? "artifact";
            var summary = AdvancedToolJsonArgs.GetString(arguments, "summary");
            // Metadata is read as a string map through GetStringMap and stored under the record's
            // metadata field as returned.
            var metadata = AdvancedToolJsonArgs.GetStringMap(arguments, "metadata");

            // The id is cut to 40 characters: the 9-character artifact- prefix, a 14-digit UTC
            // timestamp and a hyphen take 24, leaving the first 16 of the GUID's 32 hex digits.
            var artifactId = $"artifact-{DateTime.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid():N}"[..40];
            var folder = _backend.ResolveDirectoryPath("artifacts/records");
            await _backend.CreateDirectoryAsync(folder, cancellationToken);

            // The file name uses a second-resolution UTC timestamp plus the slugified title, with
            // "artifact" as the slug fallback. The last 16 characters of the artifact id (its GUID
            // hex digits) are appended so records written in the same second stay distinct.
            var fileName = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{AdvancedWorkspaceToolHelpers.Slugify(title, "artifact")}-{artifactId[^16..]}.json";
            var resolvedPath = _backend.CombinePath(folder, fileName);
            var displayPath = _backend.ToDisplayPath(resolvedPath);

            var document = new
            {
                artifactId,
                kind,
                title,
                summary = string.IsNullOrWhiteSpace(summary) ? AdvancedWorkspaceToolHelpers.NormalizeMemoryValue(content, 140) : summary,
                content,
                metadata,
                createdAtUtc = DateTime.UtcNow.ToString("O")
            };

            await _backend.WriteTextAsync(resolvedPath, JsonSerializer.Serialize(document, new JsonSerializerOptions { WriteIndented = true }), cancellationToken);

            // The id goes out both in the payload and in createdRefs, and the display path in
            // changedPaths.
            return ToolEnvelopeJson.Success(
                "아티팩트 기록 완료 · " + title,
                new
                {
                    artifactId,
                    kind,
                    title,
                    path = displayPath
                },
                changedPaths: new[] { displayPath },
                createdRefs: new[] { artifactId },
                costUsd: 0.06);
        }
        catch (Exception ex)
        {
            // Error messages reuse the 240 limit applied by the memory tools.
            return ToolEnvelopeJson.Failure(
                "아티팩트 기록 실패 · " + AdvancedWorkspaceToolHelpers.NormalizeMemoryValue(ex.Message, 240),
                nextSuggestedStep: "content와 metadata 형식을 다시 확인하세요.");
        }
    }
}
