/*
 * Records for a versioned copied-workflow draft, and a preview pairing that draft with a node id,
 * title and fingerprint.
 */
using System;
using System.Text.Json.Serialization;
using ZalvoTo.Kernel;

namespace ZalvoTo.Shared.Services;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record CanvasCopiedWorkflowDraft(int Version, TaskBusinessProgram Program, string[] ReviewNotes);

public sealed record CanvasCopiedWorkflowPreview(
    Guid? BoardId, Guid NodeId, string Title, string Fingerprint, CanvasCopiedWorkflowDraft Draft);
