/*
 * Positional record holding an area id, a title, a Korean title and its terms.
 */
using System.Text.Json;

namespace ZalvoTo.Shared.Services.Layout;

public sealed record BusinessArea(
    string Id,
    string Title,
    string KoreanTitle,
    string[] Terms);
