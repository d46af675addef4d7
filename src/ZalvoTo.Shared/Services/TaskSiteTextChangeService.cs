/*
 * Two immutable records: one holds a proposed text edit to a block with file snapshots, the other
 * pairs such a change with a token, applied flag and expiry.
 */
using System;
using System.Collections.Generic;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Record equality compares list members by reference, so two changes with equal list contents but
/// different list instances are not equal.
/// </summary>
public sealed record TaskSiteTextChange(
    Guid Id,
    Guid RootId,
    Guid WriterId,
    string ScopeHash,
    string Feedback,
    TaskSiteTextBlock Block,
    string ProposedText,
    TaskProducedFile Before,
    TaskProducedFile After,
    IReadOnlyList<TaskProducedFile> SiteBefore,
    IReadOnlyList<TaskProducedFile> Preserved,
    IReadOnlyList<Guid> Affected,
    DateTimeOffset CreatedAt);

public sealed record TaskSiteTextRecovery(
    string Token,
    TaskSiteTextChange Change,
    bool FileAlreadyApplied,
    IReadOnlyList<TaskOutputRevisionStep> Checks,
    DateTimeOffset ExpiresAt);
