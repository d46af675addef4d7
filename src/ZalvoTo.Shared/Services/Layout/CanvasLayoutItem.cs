using System.Text.Json;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services.Layout;

/// <summary>Small node facts needed to choose a placement.</summary>
/// <param name="Id">Canvas identifier.</param>
/// <param name="Title">Visible title.</param>
/// <param name="Kind">Stored node kind.</param>
/// <param name="Width">Screen width.</param>
/// <param name="Height">Screen height.</param>
/// <param name="Area">Stable business area identifier, if any.</param>
/// <param name="Subgroup">Stable business subgroup identifier, if any.</param>
public sealed record CanvasLayoutItem(
    Guid Id,
    string Title,
    string Kind,
    int Width,
    int Height,
    string Area = "",
    string Subgroup = "");

/// <summary>A simple left-to-right dependency.</summary>
public sealed record CanvasLayoutLink(Guid From, Guid To);
