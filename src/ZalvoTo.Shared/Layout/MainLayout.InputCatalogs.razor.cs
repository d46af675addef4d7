/*
 * Loads the text, image and video model catalogs that the layout's input composer offers, and
 * skips the work when the needed lists are filled and the catalog signature is unchanged. A
 * semaphore gate stops loads from overlapping: an unforced call gives up when a load is running,
 * while a forced call waits for it. After loading, the saved Codex model and reasoning effort are
 * checked against the fresh text catalog and saved only if they change.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Layout;

public partial class MainLayout : LayoutComponentBase, IDisposable
{
    private async Task EnsureInputCatalogsLoadedAsync(bool force = false, bool refreshCodexRuntime = false)
    {
        var inputCatalogSignature = GetInputCatalogSignature();
        // The image list counts only when image generation is on and Codex is not forced, and the
        // video list only when video is on.
        if (!force
            && _textModelOptions.Count > 0
            && (VelleLinReleasePolicy.ForceCodexProvider
                || !VelleLinReleasePolicy.ImageGenerationEnabled
                || _imageModelOptions.Count > 0)
            && (!VelleLinReleasePolicy.VideoGenerationEnabled || _videoModelOptions.Count > 0)
            && string.Equals(_lastInputCatalogSignature, inputCatalogSignature, StringComparison.Ordinal))
        {
            return;
        }

        // WaitAsync(0) returns false at once if another load holds the gate, so this call leaves
        // without entering the try block and never releases.
        if (!force && !await _inputCatalogLoadGate.WaitAsync(0))
        {
            return;
        }

        if (force)
        {
            await _inputCatalogLoadGate.WaitAsync();
        }

        try
        {
            var settings = MapStateService.CurrentAiSettings ?? new AiSettings();
            // The image and video requests start before the text catalog is awaited, so they run
            // at the same time.
            var imageTask = ModelCatalogService.GetImageModelsAsync();
            var videoTask = ModelCatalogService.GetVideoModelsAsync();

            var textOptions = await ResolveTextCatalogOptionsAsync(settings, refreshCodexRuntime);
            _textModelOptions = textOptions.ToList();
            _imageModelOptions = (await ResolveCatalogTaskAsync(imageTask, _imageModelOptions)).ToList();
            _videoModelOptions = (await ResolveCatalogTaskAsync(videoTask, _videoModelOptions)).ToList();
            // The signature is stored only after all three lists are set, so a failed load is
            // retried on the next call.
            _lastInputCatalogSignature = inputCatalogSignature;

            if (ResolveActiveTextProvider(settings) == AiProvider.OpenAiCodex
                && _textModelOptions.Count > 0)
            {
                var normalizedCodexModel = AiSettings.NormalizeCodexTextModel(settings.CodexTextModel, "gpt-5.6-sol");
                if (!AiSettings.IsManagedOpenRouterTextModel(normalizedCodexModel))
                {
                    var hasCodexModel = _textModelOptions.Any(option =>
                        string.Equals(option.Id, normalizedCodexModel, StringComparison.OrdinalIgnoreCase));
                    var hasDefaultCodexModel = _textModelOptions.Any(option =>
                        string.Equals(option.Id, "gpt-5.6-sol", StringComparison.OrdinalIgnoreCase));
                    // A legacy default becomes the current default if the catalog has it, a listed
                    // model is kept, and an unlisted one falls back to the first option, which
                    // exists because Count > 0 was checked.
                    var resolvedModel = AiSettings.IsLegacyDefaultCodexTextModel(normalizedCodexModel) && hasDefaultCodexModel
                        ? "gpt-5.6-sol"
                        : hasCodexModel
                        ? normalizedCodexModel
                        : _textModelOptions[0].Id;
                    var resolvedReasoning = AiReasoningEffort.NormalizeCodexCli(settings.CodexReasoningEffort, "medium");
                    var changed = !string.Equals(settings.CodexTextModel, resolvedModel, StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(settings.CodexReasoningEffort, resolvedReasoning, StringComparison.OrdinalIgnoreCase);
                    if (changed)
                    {
                        await PersistInputAiSettingsAsync(updated =>
                        {
                            updated.CodexTextModel = resolvedModel;
                            updated.CodexReasoningEffort = resolvedReasoning;
                        });
                    }
                }
            }
        }
        catch
        {
            // Keep composer responsive even when catalog APIs are temporarily unavailable.
        }
        finally
        {
            // The release sits in finally, so a failed catalog call cannot leave the gate held.
            _inputCatalogLoadGate.Release();
        }

        // This re-render also runs after a failed load.
        await InvokeAsync(StateHasChanged);
    }
}
