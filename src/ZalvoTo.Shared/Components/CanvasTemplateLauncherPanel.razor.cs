/*
 * Code-behind for a canvas template launcher panel that shows a prompt, options and input fields
 * while holding no input state of its own. The parent supplies current values through
 * GetInputValue and receives option picks and edits through the OnOptionSelected and
 * OnInputChanged delegates. Close and create go out through event callbacks.
 */
using System.Collections.Generic;
using ZalvoTo.Shared.Models;
using ZalvoTo.Shared.Services;
using Microsoft.AspNetCore.Components;

namespace ZalvoTo.Shared.Components
{
    public partial class CanvasTemplateLauncherPanel
    {
        [Parameter] public CanvasLauncherManifest? Launcher { get; set; }
        [Parameter] public IReadOnlyList<CanvasTemplateInputManifest> Inputs { get; set; } = Array.Empty<CanvasTemplateInputManifest>();
        [Parameter] public string? SelectedOptionId { get; set; }
        [Parameter] public string? ValidationMessage { get; set; }
        [Parameter] public bool CanCreate { get; set; }
        [Parameter] public string PanelStyle { get; set; } = string.Empty;
        [Parameter] public Func<string, string>? GetInputValue { get; set; }
        [Parameter] public Action<string>? OnOptionSelected { get; set; }
        [Parameter] public Action<string, string>? OnInputChanged { get; set; }
        [Parameter] public EventCallback OnClose { get; set; }
        [Parameter] public EventCallback OnCreate { get; set; }

        [Inject] private AppLanguageService LanguageService { get; set; } = default!;

        private string T(string key) => LanguageService.T(key);

        private string GetPrompt(CanvasLauncherManifest launcher)
        {
            // A missing or whitespace-only prompt falls back to the localized default text, so the
            // panel never shows a blank prompt.
            return string.IsNullOrWhiteSpace(launcher.Prompt)
                ? T("templateLauncher.defaultPrompt")
                : launcher.Prompt;
        }

        private string ResolveInputValue(string key)
        {
            // Returns an empty string when no lookup delegate is set or when it returns null, so
            // fields always get a non-null value.
            return GetInputValue?.Invoke(key) ?? string.Empty;
        }

        private void HandleOptionSelected(string optionId)
        {
            // Does nothing when the parent supplies no handler.
            OnOptionSelected?.Invoke(optionId);
        }

        private void HandleInputChanged(string key, string? value)
        {
            OnInputChanged?.Invoke(key, value);
        }
    }
}
