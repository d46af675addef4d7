/*
 * Immutable positional records that hold canvas source text and a batch of business idea
 * candidates; they carry data only and have no behavior of their own.
 */
using System;

namespace ZalvoTo.Shared.Services;

public sealed record CanvasBusinessSource(string Id, Guid NodeId, string Title, string Text, string Revision);

public sealed record CanvasBusinessIdea(
    string Title, string Buyer, string Problem, string Offer, string Channel, string Fit,
    string PriceHypothesis, string CostQuestions, string[] SourceIds, string[] Assumptions,
    string FirstTest, string Acceptance, string StopWhen);

/// <summary>
/// Record equality compares the Candidates array by reference, so two batches with the same
/// contents in separate arrays are not equal.
/// </summary>
public sealed record CanvasBusinessIdeas(int Schema, string Nonce, CanvasBusinessIdea[] Candidates);
