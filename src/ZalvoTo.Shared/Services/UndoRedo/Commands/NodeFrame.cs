namespace ZalvoTo.Shared.Services.UndoRedo.Commands;

/// <summary>Position and size of one node in an arrange snapshot.</summary>
public readonly record struct NodeFrame(double X, double Y, int Width, int Height);
