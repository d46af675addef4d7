/*
 * Private data shapes nested in the MainLayout component: labelled role options, canvas launcher
 * buttons, skill input field descriptors, a general-settings object with defaults, and a record
 * bundling a pricing quote with its provider and model. They only hold values, and nothing in this
 * file builds or reads them.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.JSInterop;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Layout;

public partial class MainLayout : LayoutComponentBase, IDisposable
{
	private sealed record TemplateStudioRoleOption(string StudioNodeType, string Label, string ShortLabel);
	/// <summary>
	/// OptionId defaults to null, so a button can be created without naming an option.
	/// </summary>
	private sealed record CanvasLauncherButton(
		CanvasLauncherManifest Launcher,
		string Label,
		string Description,
		string IconClass,
		string? OptionId = null);
	/// <summary>
	/// Multiline defaults to false, so a field is single-line unless set.
	/// </summary>
	private sealed record MindCanvasSkillInputField(
		string Key,
		string LabelKey,
		string PlaceholderKey,
		bool Required,
		bool Multiline = false);

	/// <summary>
	/// Unlike the records, a mutable class; each new instance starts with the values below, and
	/// SwapWheelZoomControls starts false.
	/// </summary>
	private class GeneralSettingsDto
	{
		public bool MinimapEnabled { get; set; } = false;
		public string GridType { get; set; } = "dot";
		public bool GridSnapEnabled { get; set; } = true;
		public string CursorMode { get; set; } = "center";
		public string CursorDirection { get; set; } = "horizontal";
		public string CameraTraceMode { get; set; } = "cursor";
		public bool SwapWheelZoomControls { get; set; }
		public string ImageLoadSize { get; set; } = "default";
		public int AiNodeDefaultWidth { get; set; } = 400;
		public int AiNodeDefaultHeight { get; set; } = 200;
	}
	private sealed record PointQuoteContext(
		AiProvider Provider,
		string ModelId,
		string ReasoningEffort,
		ModelPointInfo Quote,
		VendorPricingSnapshot VendorPricing);

}
