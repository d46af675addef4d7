/*
 * Declares immutable records: a launch step whose LocalChanges defaults to false, and a snapshot
 * of one production scene whose SceneMode defaults to "task".
 */
using System.Text.Json;
using ZalvoTo.Core.Services;

namespace ZalvoTo.Shared.Services;

public sealed record ProjectLaunchStep(string Id, string Title, string Goal, string GuideId, bool LocalChanges = false);

public sealed record ProductionSnapshot(Guid RootId, Guid? BoardId, string Title, string Request, string Status, bool Busy, bool ImageBatch, IReadOnlyList<ProductionObject> Objects, IReadOnlyList<ProductionArtifact> Artifacts, IReadOnlyList<ProductionTaskChoice> Tasks, string Layout, string OutputFolder, string SaveNotice, string SceneMode = "task");
