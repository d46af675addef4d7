/*
 * Records for a browser check of a task's website: the request naming its directory, entry, files
 * and steps, each file's size and hash, and each observation's criterion, result and evidence.
 */
namespace ZalvoTo.Shared.Services;

public sealed record TaskBrowserRequest(
    string Id,
    string RootId,
    string StepId,
    string GoalHash,
    string Directory,
    string Entry,
    string[] Files,
    global::System.Text.Json.JsonElement[] Steps,
    string ExpectedSourceHash = "",
    TaskBrowserAutoRepairNativeScope? AutoRepair = null,
    string RecheckConsentToken = "");
public sealed record TaskBrowserFile(string Path, long Bytes, string Sha256);
public sealed record TaskBrowserObservation(
    string Id, string Kind, string Criterion, bool Passed, string Evidence);
