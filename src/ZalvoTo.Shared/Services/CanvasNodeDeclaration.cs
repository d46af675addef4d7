/*
 * Immutable positional record holding a key, kind, title, source array and area.
 */
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;

public sealed record CanvasNodeDeclaration(string Key, string Kind, string Title, string[] Sources, string Area);
