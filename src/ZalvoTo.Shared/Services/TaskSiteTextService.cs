/*
 * Immutable records describing text blocks located by start offset and length, a snapshot grouping
 * them with a root id, source hash and preview, and an expiring proposed edit to one block.
 */
using System.Security.Cryptography;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Start and Length are stored as given; nothing here checks that they are non-negative or in
/// range.
/// </summary>
public sealed record TaskSiteTextBlock(
    string Key,
    string Tag,
    string Text,
    int Start,
    int Length);

public sealed record TaskSiteTextSnapshot(
    Guid RootId,
    string SourceHash,
    IReadOnlyList<TaskSiteTextBlock> Blocks,
    TaskSitePreview Preview);

/// <summary>
/// ExpiresAt is only stored; no expiry is enforced in these records.
/// </summary>
public sealed record TaskSiteTextDraft(
    string Token,
    Guid RootId,
    string SourceHash,
    TaskSiteTextBlock Block,
    string Feedback,
    string ProposedText,
    string ProposedHtml,
    IReadOnlyList<TaskOutputRevisionStep> Checks,
    string EntryPath,
    DateTimeOffset ExpiresAt);
