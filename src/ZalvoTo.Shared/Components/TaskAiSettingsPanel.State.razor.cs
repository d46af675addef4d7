using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Components;

public partial class TaskAiSettingsPanel
{
    /// <summary>
    /// The reasoning levels the catalog lists for the model, or the four supported levels when the
    /// model is not listed or lists none; a saved level outside that list is added at the end so it
    /// stays selectable.
    /// </summary>
    private IEnumerable<string> EffortsFor(string model, string? saved)
    {
        var listed = _catalog.Models.FirstOrDefault(m => m.Id.Equals(model, StringComparison.OrdinalIgnoreCase))?.ReasoningLevels;
        var efforts = listed is { Count: > 0 } ? listed : TaskAiRouting.Efforts;
        return string.IsNullOrWhiteSpace(saved) || efforts.Contains(saved) ? efforts : efforts.Append(saved);
    }
}
