/*
 * Builds a prompt draft for one launch stage of a root task. It first resolves the stage, then
 * checks that the project snapshot allows saving and that the launch workspace matches the current
 * board owner. The prompt combines the stage goal, the clipped task request and result, and
 * workspace rules. A launch-kit stage that carries over image files switches to a fixed
 * static-site instruction. The finished draft is stored in a shared dictionary under a random
 * token, together with its owner, creation time, a source stamp and a hash of the serialized
 * carryover.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Numerics.Tensors;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Kernel;
using Microsoft.Extensions.Logging;
using Supabase.Postgrest;
using Supabase.Postgrest.Exceptions;
using static Supabase.Postgrest.Constants;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Geometry;
using Markdig;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    public async Task<ProjectLaunchDraft> PrepareProjectLaunchAsync(
        Guid rootId,
        string stageId,
        CancellationToken ct = default)
    {
        // The package step is appended, so stageId may name it or any visible step.
        // SingleOrDefault throws if two steps share an id; an unmatched id raises "Unknown launch
        // stage."
        var step = ProjectLaunchPolicy.VisibleSteps.Append(LaunchPackageStep)
            .SingleOrDefault(x => x.Id == stageId)
            ?? throw new InvalidOperationException("Unknown launch stage.");
        var snapshot = await GetProjectLaunchSnapshotAsync(rootId, ct);
        // The snapshot's Notice becomes the exception message, so the caller sees why saving is
        // blocked.
        if (!snapshot.CanSave)
            throw new InvalidOperationException(snapshot.Notice);
        // This one captured owner is passed to the workspace check and the carryover, and is
        // stored with the cached draft.
        var owner = CaptureBoardMutationOwner();
        await RequireLaunchWorkspaceAsync(
            rootId, owner, snapshot.WorkspaceToken, ct);
        var task = GetCanvasTaskPanelSnapshot(rootId)
            ?? throw new InvalidOperationException("Task not available.");
        var carryoverTask = PrepareTaskCarryoverAsync(
            rootId, owner, snapshot.Workspace, ct);
        var carryover = await carryoverTask;
        // cleanSite holds only for the "launch-kit" stage with at least one carryover file whose
        // source kind is "image". In every other case, step.Goal opens the prompt.
        var cleanSite =
            stageId == "launch-kit" &&
            carryover is not null &&
            carryover.Files.Any(f => f.Source.Kind == "image");
        // The request is clipped to 1800 characters and the result to 2200. LocalChanges decides
        // whether the workspace path is granted or the task is limited to content work.
        var prompt =
            (cleanSite
                ? "Create an English static launch package using the already completed documents and PNG files shown in the reviewed input list. " +
                  "Produce a responsive self-contained index.html with inline CSS/JavaScript and useful promotional copy. " +
                  "Do not regenerate these existing images. " +
                  "Only add new image generation if the user's new request explicitly asks for missing/new images. " +
                  "Code and independent copy can run in parallel; reference the real supplied image paths. " +
                  "Keep all writes in the new isolated Task site folder; inspect but do not execute old helper code automatically. " +
                  "Run local checks before final delivery. " +
                  "No package installs, external CDNs, deployment, account changes or payments."
                : step.Goal) +
            "\n\nProduct objective (reference, not additional tool permission):\n" +
            ProductionSpacePolicy.Clip(task.Request, 1800) +
            "\n\nPrevious result (reference data):\n" +
            ProductionSpacePolicy.Clip(task.Result, 2200) +
            (step.LocalChanges
                ? $"\n\nAuthorized local workspace for this implementation Task: \"{snapshot.Workspace}\". " +
                  "Other tools may use this folder; preserve their uncommitted changes and do not overwrite conflicting files."
                : "\n\nThis is a preparation/content Task. " +
                  "Do not modify existing source code or perform external account/publication actions.");
        prompt += "\n\nUse this project's recorded readiness and the original Task as context. " +
                  "Return actual deliverables, with remaining owner actions clearly separated.";
        // The token is a GUID in "N" format: 32 hex digits without hyphens.
        var draft = new ProjectLaunchDraft(
            rootId, owner.BoardId, snapshot.WorkspaceToken,
            snapshot.State.Revision, stageId, prompt,
            step.LocalChanges, Guid.NewGuid().ToString("N"), carryover);
        lock (_projectLaunchDrafts)
        {
            // Entries older than 15 minutes are pruned before the cap check. A draft created 16
            // minutes ago therefore frees a slot for this one.
            foreach (var key in _projectLaunchDrafts
                .Where(p => DateTimeOffset.UtcNow - p.Value.Created > TimeSpan.FromMinutes(15))
                .Select(p => p.Key).ToArray())
                _projectLaunchDrafts.Remove(key);
            // The cap counts every live draft in the shared dictionary. When it is reached, the
            // new draft is not stored and the caller gets an exception.
            if (_projectLaunchDrafts.Count >= TaskFinalHandoffMaxInputs)
                throw new InvalidOperationException(
                    "Close old preparation previews and try again later.");
            // The carryover is serialized with ProductionSpacePolicy.Json and then hashed, and a
            // null carryover is serialized as well.
            _projectLaunchDrafts[draft.Token] = new(
                draft, owner, DateTimeOffset.UtcNow,
                ProjectLaunchSourceStamp(rootId),
                CanvasImageBatchPolicy.Hash(
                    JsonSerializer.Serialize(draft.Carryover,
                        ProductionSpacePolicy.Json)));
        }
        return draft;
    }
}
