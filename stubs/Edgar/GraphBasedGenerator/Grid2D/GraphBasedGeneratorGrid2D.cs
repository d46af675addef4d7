// Stand-in for the Edgar layout library: places every room of a level on the integer grid so that
// no two rooms overlap and every pair of connected rooms touches along a side with room for a door.
// Rooms are placed one by one; each takes a position, drawn with the injected random generator,
// that touches all its placed neighbours, and the search backs up when a room has none left. The
// same seed gives the same layout.
using System.Diagnostics;
using Edgar.GraphBasedGenerator.Common;

namespace Edgar.GraphBasedGenerator.Grid2D;

public sealed class GraphBasedGeneratorGrid2D<TRoom>
    where TRoom : notnull
{
    private readonly LevelDescriptionGrid2D<TRoom> _levelDescription;
    private readonly GraphBasedGeneratorConfiguration<TRoom> _configuration;
    private Random _random = new();

    public GraphBasedGeneratorGrid2D(
        LevelDescriptionGrid2D<TRoom> levelDescription,
        GraphBasedGeneratorConfiguration<TRoom> configuration
    )
    {
        _levelDescription = levelDescription;
        _configuration = configuration;
    }

    public void InjectRandomGenerator(Random random)
    {
        _random = random;
    }

    /// <summary>
    /// Returns null when no layout exists or the configured iteration or time limit is reached first.
    /// </summary>
    public LayoutGrid2D<TRoom>? GenerateLayout()
    {
        var neighbours = _levelDescription.Rooms.ToDictionary(room => room, _ => new List<TRoom>());
        foreach (var (first, second) in _levelDescription.Connections)
        {
            neighbours[first].Add(second);
            neighbours[second].Add(first);
        }

        var search = new Search(this, neighbours, BreadthFirstOrder(neighbours));
        if (!search.Run())
        {
            return null;
        }

        return new LayoutGrid2D<TRoom>(_levelDescription.Rooms
            .Select(room => new LayoutRoomGrid2D<TRoom>(room, new(search.Placed[room].X, search.Placed[room].Y)))
            .ToList());
    }

    private List<TRoom> BreadthFirstOrder(Dictionary<TRoom, List<TRoom>> neighbours)
    {
        // Each part of the graph is walked from its first added room; a part with no room placed
        // yet starts from the first room of this order that is still unplaced.
        var order = new List<TRoom>();
        var seen = new HashSet<TRoom>();
        foreach (var start in _levelDescription.Rooms)
        {
            if (!seen.Add(start))
            {
                continue;
            }

            var queue = new Queue<TRoom>();
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                var room = queue.Dequeue();
                order.Add(room);
                foreach (var next in neighbours[room].Where(seen.Add))
                {
                    queue.Enqueue(next);
                }
            }
        }

        return order;
    }

    private readonly record struct Box(int X, int Y, int Width, int Height, SimpleDoorModeGrid2D Doors)
    {
        public bool Overlaps(Box other) =>
            X < other.X + other.Width && other.X < X + Width &&
            Y < other.Y + other.Height && other.Y < Y + Height;

        // Two rooms can share a door when they touch along a side and the stretch they share,
        // less each room's corner distance at both ends, is at least as long as both doors.
        public bool SharesDoorWith(Box other)
        {
            var doorLength = Math.Max(Doors.DoorLength, other.Doors.DoorLength);
            if (X + Width == other.X || other.X + other.Width == X)
            {
                return SharedLength(Y, Height, Doors, other.Y, other.Height, other.Doors) >= doorLength;
            }

            if (Y + Height == other.Y || other.Y + other.Height == Y)
            {
                return SharedLength(X, Width, Doors, other.X, other.Width, other.Doors) >= doorLength;
            }

            return false;
        }

        public int ContactLength(Box other)
        {
            if (X + Width == other.X || other.X + other.Width == X)
            {
                return Math.Max(0, Math.Min(Y + Height, other.Y + other.Height) - Math.Max(Y, other.Y));
            }

            if (Y + Height == other.Y || other.Y + other.Height == Y)
            {
                return Math.Max(0, Math.Min(X + Width, other.X + other.Width) - Math.Max(X, other.X));
            }

            return 0;
        }

        private static int SharedLength(
            int start, int length, SimpleDoorModeGrid2D doors,
            int otherStart, int otherLength, SimpleDoorModeGrid2D otherDoors
        ) =>
            Math.Min(start + length - doors.CornerDistance, otherStart + otherLength - otherDoors.CornerDistance) -
            Math.Max(start + doors.CornerDistance, otherStart + otherDoors.CornerDistance);
    }

    private sealed class Search(
        GraphBasedGeneratorGrid2D<TRoom> generator,
        Dictionary<TRoom, List<TRoom>> neighbours,
        List<TRoom> order
    )
    {
        private const int RestartAfter = 20;

        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        private int _iterations;
        private int _attemptIterations;
        private bool _stopped;
        private bool _abandoned;

        public Dictionary<TRoom, Box> Placed { get; } = new();

        // A search that has spent its share of tries is started again from nothing with other
        // random choices, as long as the configured limits allow; one that tried everything
        // without being cut short proves that no layout exists.
        public bool Run()
        {
            while (true)
            {
                Placed.Clear();
                _attemptIterations = 0;
                _abandoned = false;
                if (Place())
                {
                    return true;
                }

                if (_stopped || !_abandoned)
                {
                    return false;
                }
            }
        }

        public bool Place()
        {
            if (Placed.Count == order.Count)
            {
                return true;
            }

            // The room with the most placed neighbours goes next (breadth-first order breaks ties),
            // so a room closing a cycle is placed as soon as its position is pinned down.
            var room = order
                .Where(next => !Placed.ContainsKey(next))
                .OrderByDescending(next => neighbours[next].Count(Placed.ContainsKey))
                .First();
            var templates = generator._levelDescription.DescriptionOf(room).RoomTemplates.ToList();
            Shuffle(templates);
            foreach (var template in templates)
            {
                var candidates = Candidates(room, template);
                Shuffle(candidates);
                // Positions that touch placed rooms along more of their sides come first, which
                // keeps the layout compact and leaves room around a room for its later neighbours.
                foreach (var candidate in candidates.OrderByDescending(candidate => Placed.Values.Sum(candidate.ContactLength)))
                {
                    if (LimitReached())
                    {
                        return false;
                    }

                    if (Placed.Values.Any(candidate.Overlaps))
                    {
                        continue;
                    }

                    Placed[room] = candidate;
                    if (EveryWaitingRoomFits() && Place())
                    {
                        return true;
                    }

                    Placed.Remove(room);
                }
            }

            return false;
        }

        // A placement is given up at once when it leaves an unplaced neighbour of a placed room
        // with no free position.
        private bool EveryWaitingRoomFits() =>
            order
                .Where(room => !Placed.ContainsKey(room) && neighbours[room].Any(Placed.ContainsKey))
                .All(room => generator._levelDescription.DescriptionOf(room).RoomTemplates
                    .Any(template => Candidates(room, template)
                        .Any(candidate => !Placed.Values.Any(candidate.Overlaps))));

        private bool LimitReached()
        {
            var configuration = generator._configuration;
            _stopped = ++_iterations > (configuration.EarlyStopIfIterationsExceeded ?? int.MaxValue) ||
                (configuration.EarlyStopIfTimeExceeded is { } limit && _stopwatch.Elapsed > limit);
            _abandoned = ++_attemptIterations > RestartAfter * order.Count;
            return _stopped || _abandoned;
        }

        private List<Box> Candidates(TRoom room, RoomTemplateGrid2D template)
        {
            var width = template.Outline.Width;
            var height = template.Outline.Height;
            var placedNeighbours = neighbours[room].Where(Placed.ContainsKey).Select(next => Placed[next]).ToList();
            if (placedNeighbours.Count == 0)
            {
                // The first room sits at the origin; a room with no placed neighbour sits one cell
                // right of everything placed so far.
                var x = Placed.Count == 0 ? 0 : Placed.Values.Max(box => box.X + box.Width) + 1;
                var y = Placed.Count == 0 ? 0 : Placed.Values.Min(box => box.Y);
                return [new Box(x, y, width, height, template.Doors)];
            }

            // Every position along the four sides of one placed neighbour, kept when it shares a
            // door with each placed neighbour.
            var anchor = placedNeighbours[0];
            var positions = new List<Box>();
            for (var offset = anchor.Y - height; offset <= anchor.Y + anchor.Height; offset++)
            {
                positions.Add(new Box(anchor.X - width, offset, width, height, template.Doors));
                positions.Add(new Box(anchor.X + anchor.Width, offset, width, height, template.Doors));
            }

            for (var offset = anchor.X - width; offset <= anchor.X + anchor.Width; offset++)
            {
                positions.Add(new Box(offset, anchor.Y - height, width, height, template.Doors));
                positions.Add(new Box(offset, anchor.Y + anchor.Height, width, height, template.Doors));
            }

            return positions
                .Where(position => placedNeighbours.All(position.SharesDoorWith))
                .Distinct()
                .ToList();
        }

        private void Shuffle<T>(List<T> items)
        {
            for (var index = items.Count - 1; index > 0; index--)
            {
                var other = generator._random.Next(index + 1);
                (items[index], items[other]) = (items[other], items[index]);
            }
        }
    }
}
