/*
 * Three records carry an external action's data: a public view holding everything as strings and
 * GUIDs, and internal scope and journal shapes that reuse some of its fields.
 */
using System.Text.Json.Serialization;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Deserializing JSON with a property that matches no member throws rather than ignoring it.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record TaskExternalActionView(Guid RootId, Guid StepId, string Target, string Action, string Payload, string Amount, string Evidence, string ScopeHash, string Receipt, string ReceiptHash, string Source, string RecordedAtUtc, string Outcome, string Status);
internal sealed record TaskExternalActionScope(string Target, string Action, string Payload, string Amount, string Evidence);
internal sealed record TaskExternalActionJournal(int Schema, Guid RootId, Guid StepId, string ScopeHash, string Outcome, string Receipt, string ReceiptHash, string Source);
