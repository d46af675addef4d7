/*
 * Enumerations that select a tidy layout's arrangement, item ordering, sizing rule and anchor
 * point for placing the result.
 */
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services.Layout;

public enum TidyMode
{
    Grid,
    Masonry,
    StripHorizontal,
    StripVertical
}

public enum TidyOrderMode
{
    SpatialReading,
    SelectionOrder
}

public enum TidySizeMode
{
    Preserve,
    FitCellDownOnly,
    UniformWidth,
    UniformHeight
}

public enum TidyAnchorMode
{
    SelectionBoundsTopLeft,
    SelectionBoundsCenter,
    ViewportTopLeft
}
