/*
 * Immutable record reporting a layout run's outcome: whether it applied, the settings used, and
 * positions keyed by int.
 */
using System.Collections.Generic;

namespace ZalvoTo.Shared.Services.Layout;

public sealed record CompactOrganicLayoutResult(
    bool Applied,
    string Mode,
    string Version,
    uint Seed,
    int Columns,
    int StructuralEdgeCount,
    double Padding,
    double GridSize,
    IReadOnlyDictionary<int, CompactOrganicLayoutPosition> Positions,
    string FallbackReason = "");
