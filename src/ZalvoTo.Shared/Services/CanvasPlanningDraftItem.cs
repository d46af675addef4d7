/*
 * Holds one planning draft entry with its key, kind, title, text, sources and area.
 */
namespace ZalvoTo.Shared.Services
{
    public sealed record CanvasPlanningDraftItem(string Key, string Kind, string Title, string Text, string[] Sources, string Area);
}
