/*
 * Places 5 to 20 nodes into a compact, non-overlapping layout using a beam search over the node
 * order of a spanning structure built from the edges. Generate validates the input, filters the
 * edges, and builds the topology and structure. It then extends each beam state one node at a time
 * with candidate frames, keeps the lowest-scoring distinct states, and adds compact room-seed
 * layouts before refinement. The first refined layout whose flow exits can be built is anchored
 * and shifted as a whole clear of obstacles. A failure at any stage returns a fallback result with
 * a reason string instead of throwing.
 */
namespace ZalvoTo.Shared.Services.Layout;

/// <summary>
/// Generates a deterministic, L-system-inspired organic layout for compact
/// five-twenty node studies. The transient result is consumed by the app and
/// never modifies the backup/database schema.
/// </summary>
public sealed partial class CompactOrganicLayoutService
{
    public const int MinimumNodeCount = 5;
    public const int MaximumNodeCount = 20;
    public const int MaximumBeamStates = 32;
    public const int MaximumCandidatesPerNode = 32;
    public const int RefinementPasses = 2;
    /// <summary>
    /// Caps the refined layouts that are scored and checked. Half of it, 4 for 8, is also the
    /// number of states handed to refinement.
    /// </summary>
    public const int MaximumExactGeometryLayouts = 8;
    public const double DefaultPadding = 32.0;
    public const double DefaultGridSize = 28.0;
    public const string LayoutMode = "compact-organic";
    public const string LayoutVersion = "compact-organic-v3";

    /// <summary>
    /// Also used as the per-node candidate limit for more than 12 nodes, giving 18.
    /// </summary>
    private const int MaximumObstacleSearchRings = 18;

    private const int MaximumRouteEndpointCandidates = 12;

    private const int MaximumRouteLaneCandidates = 16;

    public CompactOrganicLayoutResult Generate(
        IReadOnlyList<CompactOrganicLayoutItem> items,
        IReadOnlyList<CompactOrganicLayoutEdge> edges,
        IReadOnlyList<CompactOrganicLayoutObstacle> obstacles,
        double anchorX,
        double anchorY,
        uint seed,
        double padding = DefaultPadding,
        double gridSize = DefaultGridSize,
        IReadOnlyCollection<int>? entryIndices = null)
    {
        // Null inputs become empty. Grid size is kept at least 1 and padding at least 0, so sizes
        // below stay positive.
        items ??= Array.Empty<CompactOrganicLayoutItem>();
        edges ??= Array.Empty<CompactOrganicLayoutEdge>();
        obstacles ??= Array.Empty<CompactOrganicLayoutObstacle>();
        padding = Math.Max(0.0, padding);
        gridSize = Math.Max(1.0, gridSize);

        // Counts such as 4 or 21 stop here, before any edge or structure work.
        if (items.Count is < MinimumNodeCount or > MaximumNodeCount)
        {
            return Fallback(seed, padding, gridSize, "node-count-outside-5-to-20");
        }

        // Duplicate source indices are stale or corrupt. Never skip this guard:
        // it is the layout acceptance gate, and later code uses dictionaries.
        var orderedItems = items.GroupBy(item => item.Index).Select(group => group.First()).OrderBy(item => item.Index).ToArray();
        // Grouping keeps one item per index, so a shorter array means some index appeared twice.
        if (orderedItems.Length != items.Count)
        {
            return Fallback(seed, padding, gridSize, "duplicate-node-index");
        }

        // Virtual sizes add padding on both sides and are quantized to the grid, while visible
        // sizes stay raw. A width of 100 with padding 32 gives 164 before quantizing. Widths below
        // 1 become 1.
        var virtualWidths = orderedItems.ToDictionary(item => item.Index, item => Quantize(Math.Max(1, NumberOrZero(item.Width)) + padding * 2, gridSize));
        var virtualHeights = orderedItems.ToDictionary(item => item.Index, item => Quantize(Math.Max(1, NumberOrZero(item.Height)) + padding * 2, gridSize));
        var visibleWidths = orderedItems.ToDictionary(item => item.Index, item => Math.Max(1, NumberOrZero(item.Width)));
        var visibleHeights = orderedItems.ToDictionary(item => item.Index, item => Math.Max(1, NumberOrZero(item.Height)));

        var validEdges = BuildValidEdges(orderedItems, edges, seed);
        var topology = BuildDirectedTopology(orderedItems, validEdges);
        var normalizedEntryIndices = ResolveLayoutEntryIndices(orderedItems, entryIndices, topology.EntryIndices);
        var structure = BuildLayoutStructure(orderedItems, validEdges, topology, seed);
        // The structure must visit every node and have exactly n-1 structural edges, so a spanning
        // tree of 10 nodes needs 9.
        if (structure.Order.Count != orderedItems.Length || structure.StructuralEdges.Count != orderedItems.Length - 1)
        {
            return BuildSafeFlowFallback(orderedItems, obstacles, anchorX, anchorY, seed, padding, gridSize, "layout-structure-incomplete");
        }

        var (branchesPerNode, candidateLimit, refinementPasses) = ResolveSearchLimits(orderedItems.Length);
        // The root sits at the origin with padding offsets. All other frames stay relative to it
        // until anchoring.
        var root = new VirtualFrame(
            structure.RootIndex,
            0.0,
            0.0,
            virtualWidths[structure.RootIndex],
            virtualHeights[structure.RootIndex],
            visibleWidths[structure.RootIndex],
            visibleHeights[structure.RootIndex],
            padding,
            padding);
        var initialFrames = new Dictionary<int, VirtualFrame> { [structure.RootIndex] = root };
        var states = new List<LayoutState>
        {
            new(initialFrames, ScoreLayout(initialFrames, validEdges, structure, normalizedEntryIndices, gridSize, false), BuildSignature(initialFrames))
        };

        // The first entry of the order is the root, which is already placed.
        foreach (var childIndex in structure.Order.Skip(1))
        {
            var expanded = new List<LayoutState>(branchesPerNode * candidateLimit);
            foreach (var state in states)
            {
                foreach (var candidate in BuildCandidateFrames(childIndex, virtualWidths[childIndex], virtualHeights[childIndex], visibleWidths[childIndex], visibleHeights[childIndex], padding, state.Frames, validEdges, structure, gridSize, seed, candidateLimit))
                {
                    // A candidate that overlaps any frame already placed in this state is dropped.
                    if (state.Frames.Values.Any(frame => Overlaps(candidate, frame)))
                    {
                        continue;
                    }

                    // Each expansion gets its own copy, so sibling states never share a frame
                    // dictionary.
                    var nextFrames = state.Frames.ToDictionary(pair => pair.Key, pair => pair.Value);
                    nextFrames[childIndex] = candidate;
                    expanded.Add(new LayoutState(nextFrames, ScoreLayout(nextFrames, validEdges, structure, normalizedEntryIndices, gridSize), BuildSignature(nextFrames)));
                }
            }

            // Keeps the best state per signature, breaks score ties by ordinal signature so the
            // result does not depend on enumeration order, then keeps the top branchesPerNode.
            states = expanded
                .GroupBy(state => state.Signature, StringComparer.Ordinal)
                .Select(group => group.OrderBy(state => state.Score).ThenBy(state => state.Signature, StringComparer.Ordinal).First())
                .OrderBy(state => state.Score)
                .ThenBy(state => state.Signature, StringComparer.Ordinal)
                .Take(branchesPerNode)
                .ToList();

            // Happens when every candidate for this node overlapped in every surviving state.
            if (states.Count == 0)
            {
                return BuildSafeFlowFallback(orderedItems, obstacles, anchorX, anchorY, seed, padding, gridSize, "no-complete-organic-placement");
            }
        }

        // Room seeds are built apart from the beam. Only the best two by score join the refinement
        // set.
        var roomSeedStates = BuildCompactRoomSeeds(structure, validEdges, virtualWidths, virtualHeights, visibleWidths, visibleHeights, padding, gridSize, seed)
            .Select(frames => new LayoutState(frames, ScoreLayout(frames, validEdges, structure, normalizedEntryIndices, gridSize), BuildSignature(frames)))
            .OrderBy(state => state.Score)
            .ThenBy(state => state.Signature, StringComparer.Ordinal)
            .Take(2)
            .ToArray();
        var searchStateBudget = Math.Max(1, MaximumExactGeometryLayouts / 2);
        // With a budget of 4 and two room seeds, 2 beam states go on. With no seeds, 4 go on.
        var beamStateCount = Math.Max(1, searchStateBudget - roomSeedStates.Length);

        // Refinement can return several layouts per state. These are deduplicated by signature,
        // rescored, and cut to the best 8.
        var geometryCandidates = states
            .OrderBy(state => state.Score)
            .ThenBy(state => state.Signature, StringComparer.Ordinal)
            .Take(beamStateCount)
            .Concat(roomSeedStates)
            .ToArray()
            .SelectMany(state => RefineLayout(state.Frames, validEdges, structure, normalizedEntryIndices, gridSize, padding, seed, candidateLimit, refinementPasses))
            .GroupBy(frames => BuildSignature(frames), StringComparer.Ordinal)
            .Select(group => group.First())
            .Select(frames => new LayoutState(frames, ScoreLayout(frames, validEdges, structure, normalizedEntryIndices, gridSize), BuildSignature(frames)))
            .OrderBy(state => state.Score)
            .ThenBy(state => state.Signature, StringComparer.Ordinal)
            .Take(MaximumExactGeometryLayouts)
            .ToArray();
        // Candidates are tried in score order. A layout is accepted only if building its flow
        // exits yields frames, and only its own frames are kept.
        var finalState = geometryCandidates.FirstOrDefault(state => BuildLayoutWithFlowExits(state.Frames, validEdges, normalizedEntryIndices, gridSize, padding).Frames is not null);
        IReadOnlyDictionary<int, VirtualFrame> finalFrames = finalState?.Frames ?? new Dictionary<int, VirtualFrame>();

        // An empty dictionary from no accepted candidate also fails this check.
        if (finalFrames.Count != orderedItems.Length)
        {
            return BuildSafeFlowFallback(orderedItems, obstacles, anchorX, anchorY, seed, padding, gridSize, "no-obstacle-safe-compact-route");
        }

        // Anchoring uses the frame of the smallest item index. With root X 0, anchorX 100 and
        // padding 32, every frame shifts so that it lands at X 68, while Y lands at anchorY plus
        // 32.
        var rootFrame = finalFrames[orderedItems.Min(item => item.Index)];
        var anchorTranslateX = NumberOrZero(anchorX) - padding - rootFrame.X;
        var anchorTranslateY = NumberOrZero(anchorY) + padding - rootFrame.Y;
        var virtualFrames = finalFrames.Values.Select(frame => frame with { X = frame.X + anchorTranslateX, Y = frame.Y + anchorTranslateY }).OrderBy(frame => frame.Index).ToArray();
        var bounds = GetBounds(virtualFrames);
        // One translation moves the whole group, so relative positions from the search are kept.
        // No translation means fallback.
        var obstacleTranslation = FindObstacleFreeTranslation(virtualFrames, obstacles, bounds.Width, bounds.Height, gridSize, padding);
        if (!obstacleTranslation.HasValue)
        {
            return BuildSafeFlowFallback(orderedItems, obstacles, anchorX, anchorY, seed, padding, gridSize, "no-obstacle-free-position");
        }

        // Reported positions are the visible top-left corners after the obstacle shift, as in the
        // flow fallback.
        var positions = virtualFrames.ToDictionary(frame => frame.Index, frame =>
            new CompactOrganicLayoutPosition(
                frame.VisibleLeft + obstacleTranslation.Value.Dx,
                frame.VisibleTop + obstacleTranslation.Value.Dy));

        return new CompactOrganicLayoutResult(true, LayoutMode, LayoutVersion, seed, 0, structure.StructuralEdges.Count, padding, gridSize, positions);
    }

    /// <summary>
    /// Drops self-loops and edges that name unknown nodes, and keeps the first of repeated directed
    /// pairs, so A to B and B to A both survive. Ordering by a seeded mix with index tie-breaks
    /// makes edge order depend on the seed yet repeat for equal input.
    /// </summary>
    private static IReadOnlyList<CompactOrganicLayoutEdge> BuildValidEdges(
        IReadOnlyList<CompactOrganicLayoutItem> items,
        IReadOnlyList<CompactOrganicLayoutEdge> edges,
        uint seed)
    {
        var indices = items.Select(item => item.Index).ToHashSet();
        return edges
            .Where(edge => edge.FromIndex != edge.ToIndex && indices.Contains(edge.FromIndex) && indices.Contains(edge.ToIndex))
            .GroupBy(edge => (edge.FromIndex, edge.ToIndex))
            .Select(group => group.First())
            .OrderBy(edge => Mix(edge.FromIndex, edge.ToIndex, seed))
            .ThenBy(edge => edge.FromIndex)
            .ThenBy(edge => edge.ToIndex)
            .ToArray();
    }

    /// <summary>
    /// Up to 7 nodes gives 28 states, 32 candidates and 2 passes. From 8 to 12 gives 22, 26 and 2.
    /// From 13 to 20 gives 14, 18 and 1, which narrows the search as layouts grow.
    /// </summary>
    private static (int BranchesPerNode, int CandidateLimit, int RefinementPasses) ResolveSearchLimits(int nodeCount)
    {
        return nodeCount switch
        {
            <= 7 => (28, MaximumCandidatesPerNode, RefinementPasses),
            <= 12 => (22, 26, RefinementPasses),
            _ => (14, MaximumObstacleSearchRings, 1)
        };
    }

    /// <summary>
    /// Requested entries are filtered to known item indices. With items 0 to 9, a request of {3,
    /// 99} becomes {3}, while {99} alone leaves nothing and falls back to the entries inferred from
    /// the topology.
    /// </summary>
    private static IReadOnlySet<int> ResolveLayoutEntryIndices(
        IReadOnlyList<CompactOrganicLayoutItem> items,
        IReadOnlyCollection<int>? requestedEntryIndices,
        IReadOnlySet<int> inferredEntryIndices)
    {
        var itemIndices = items.Select(item => item.Index).ToHashSet();
        var explicitEntryIndices = (requestedEntryIndices ?? Array.Empty<int>())
            .Where(itemIndices.Contains)
            .Distinct()
            .OrderBy(index => index)
            .ToHashSet();

        return explicitEntryIndices.Count > 0 ? explicitEntryIndices : inferredEntryIndices;
    }
}
