// Stand-in for the Edgar layout library: a point on the integer grid.
namespace Edgar.Geometry;

public readonly record struct Vector2Int(int X, int Y);
