/*
 * Holds a layout template's id, arrangement, and English and Korean text.
 */
namespace ZalvoTo.Shared.Services.Layout;

public sealed record CanvasLayoutTemplate(string Id, string Title, string KoreanTitle, string Description, string KoreanDescription, string Arrangement);
