/*
 * Builds the list of AI models the bridge reports and routes each Task text request to the model
 * and reasoning effort set for its role. GetTaskModelCatalogAsync feeds
 * ValidateTaskRunModelsAsync, which checks the run's configured models against the catalog before
 * keeping it on the run. WithTaskTextRoleAsync sets _taskTextRole for the duration of an action.
 * ApplyTaskModelRoute reads that role, or derives one from the node kind, to set the request's
 * model.
 */
using System.Text.Json;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService
{
    public async Task<ZalvoTo.Shared.Models.TaskAiModelCatalog> GetTaskModelCatalogAsync(CancellationToken ct = default)
    {
        // Without a bridge, the catalog is empty and marked unusable.
        if (_bridgeService is null)
            return new(Array.Empty<TaskAiModelChoice>(), false);
        try
        {
            var status = await _bridgeService.GetRuntimeStatusAsync(ct);
            ct.ThrowIfCancellationRequested();
            // Ids are filtered by TaskAiRouting.IsModel and de-duplicated ignoring case, keeping
            // the first. The list is capped at 128 before projection. A blank display name falls
            // back to the id, and reasoning levels lose blanks and case-insensitive duplicates.
            var models = (status?.AvailableModels ?? [])
                .Where(m => TaskAiRouting.IsModel(m.Id)).DistinctBy(m => m.Id, StringComparer.OrdinalIgnoreCase)
                .Take(128)
                .Select(m => new TaskAiModelChoice(m.Id, string.IsNullOrWhiteSpace(m.DisplayName) ? m.Id : m.DisplayName,
                    (m.SupportedReasoningLevels ?? []).Where(s => !string.IsNullOrWhiteSpace(s))
                        .Distinct(StringComparer.OrdinalIgnoreCase).ToArray())).ToArray();
            // The catalog counts as usable only with at least one model and no reported catalog
            // error.
            return new(models, models.Length > 0 && string.IsNullOrWhiteSpace(status?.ModelCatalogError));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return new(Array.Empty<TaskAiModelChoice>(), false); }
    }

    public async Task<IReadOnlyList<string>> GetTaskModelChoicesAsync(CancellationToken ct = default)
        => (await GetTaskModelCatalogAsync(ct)).Models.Select(m => m.Id).ToArray();

    private async Task ValidateTaskRunModelsAsync(CanvasTaskRunOwner run, CancellationToken ct)
    {
        // Only OpenAiCodex runs are checked, and other providers leave ModelCatalog unset.
        if (run.Provider != AiProvider.OpenAiCodex) return;
        var catalog = await GetTaskModelCatalogAsync(ct); EnsureCanvasTaskRunCurrent(ct);
        ZalvoTo.Shared.Models.TaskAiRouting.ValidateCatalog(run.TextModels, catalog);
        // The catalog is stored only after ValidateCatalog returns without throwing.
        run.ModelCatalog = catalog;
    }

    private async Task<T> WithTaskTextRoleAsync<T>(string role, Func<Task<T>> action)
    {
        // The previous role is restored in finally, even on exceptions, so nested calls unwind
        // back to the outer role.
        var previous = _taskTextRole.Value; _taskTextRole.Value = role;
        try { return await action(); } finally { _taskTextRole.Value = previous; }
    }

    private void ApplyTaskModelRoute(NodeModel node, BridgeCodexRunRequest request)
    {
        var owner = _canvasTaskRunOwner.Value;
        if (owner?.Provider != AiProvider.OpenAiCodex) return;
        // An explicitly scoped role takes precedence over the one derived from the node kind.
        var role = _taskTextRole.Value ?? ZalvoTo.Shared.Models.TaskAiRouting.Role(request.NodeKind, false);
        var choice = ZalvoTo.Shared.Models.TaskAiRouting.Resolve(owner.TextModels, role);
        // A thread id belongs to one model, so switching models (compared ignoring case) drops the
        // thread, while the same model keeps it.
        if (!string.Equals(choice.Model, request.Model, StringComparison.OrdinalIgnoreCase)) request.ThreadId = null;
        request.Model = choice.Model; request.ReasoningEffort = choice.Effort;
        // The planner guidance is appended only when the prompt lacks the exact text, so routing
        // the same request twice does not add it twice.
        if (role == "planner" && !request.Prompt.Contains("Write each agent instruction as a self-contained assignment: exact objective; named supplied inputs; concrete output/file and format; acceptance checks; explicit boundaries. Name required preceding results and connect only true prerequisites. Start independent branches as soon as inputs exist, and combine only verified actual outputs. Do not grant tools, change permissions or claim actions from planning text. Ask the owner only for missing decisions or required approvals. Preserve any supplied exact file contracts and counts.", StringComparison.Ordinal))
            request.Prompt += "\n\nWrite each agent instruction as a self-contained assignment: exact objective; named supplied inputs; concrete output/file and format; acceptance checks; explicit boundaries. Name required preceding results and connect only true prerequisites. Start independent branches as soon as inputs exist, and combine only verified actual outputs. Do not grant tools, change permissions or claim actions from planning text. Ask the owner only for missing decisions or required approvals. Preserve any supplied exact file contracts and counts.";
    }
}
