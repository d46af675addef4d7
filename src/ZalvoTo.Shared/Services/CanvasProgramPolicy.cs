/*
 * Immutable records carry a program revision plan, meaning a summary, goal and per-block title and
 * instruction changes, plus source metadata with an editable flag.
 */
using System;

namespace ZalvoTo.Shared.Services;

public sealed record CanvasProgramBlockChange(
    Guid BlockId, string Title, string Instruction);

public sealed record CanvasProgramRevisionPlan(
    string Summary, string Goal, CanvasProgramBlockChange[] BlockChanges);

public sealed record CanvasProgramRevisionSource(
    Guid RootId,
    string Title,
    string Definition,
    string Fingerprint,
    string Ownership,
    bool Editable);
