// Stand-in for the Edgar layout library: limits of one generator run. A null limit means none.
namespace Edgar.GraphBasedGenerator.Common;

public sealed class GraphBasedGeneratorConfiguration<TRoom>
{
    public int? EarlyStopIfIterationsExceeded { get; init; }

    public TimeSpan? EarlyStopIfTimeExceeded { get; init; }
}
