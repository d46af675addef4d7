/*
 * Lets the user start a roughly ten-second frame-timing capture in the page's JavaScript, and then
 * view the result when the panel is reopened. On first render it asks JavaScript for the last
 * capture result and keeps three things: the report, an indented camelCase JSON copy of it, and a
 * status message. It then re-renders. Starting a capture calls JavaScript, and if the reply says
 * the capture is running, the component raises OnClose so the panel gets out of the way. The
 * result is shown as a metadata line, a table with one row per mode, an optional warning about an
 * unmeasured tail, and a details section with a copy button. Each state update that follows an
 * await is skipped once the component is disposed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace ZalvoTo.Shared.Pages.Shared;

public class CanvasPerformanceCapture : ComponentBase, IDisposable
{
	[Inject] private IJSRuntime JS { get; set; } = default!;
	/// <summary>
	/// Raised only after JavaScript confirms a capture is running. The panel text tells the user
	/// that reopening early interrupts the capture.
	/// </summary>
	[Parameter] public EventCallback OnClose { get; set; }

	/// <summary>
	/// Stays null until the first-render read succeeds. The whole results section renders only when
	/// this report carries metadata.
	/// </summary>
	private CaptureReport? _report;
	/// <summary>
	/// Holds the same text that the read-only textarea shows and that CopyAsync sends to the
	/// clipboard. It stays empty until a report has been read.
	/// </summary>
	private string _json = "";
	private string _message = "";
	/// <summary>
	/// True while StartAsync awaits JavaScript. It disables the start button and makes repeated
	/// clicks return early.
	/// </summary>
	private bool _busy;
	private bool _disposed;

	/// <summary>
	/// Every sequence number is a fixed literal tied to its source position, so the conditional
	/// blocks diff correctly. New elements need their own unique numbers, not reused ones.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "section");
		builder.AddAttribute(1, "class", "app-floating-glass-panel__surface p-[12px] rounded-[8px] text-[12px] font-sans space-y-[8px]");

		builder.OpenElement(2, "div");
		builder.AddAttribute(3, "class", "flex flex-wrap items-center justify-between gap-[8px]");
		builder.AddMarkupContent(4, "<strong>직접 조작하며 성능 기록</strong> ");
		builder.OpenElement(5, "button");
		builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartAsync));
		builder.AddAttribute(7, "disabled", _busy);
		builder.AddAttribute(8, "class", "px-[12px] py-[8px] rounded-[6px] bg-indigo-600 text-white hover:bg-indigo-700 disabled:opacity-50");
		builder.AddMarkupContent(9, "10초 조작 기록");
		builder.CloseElement();
		builder.CloseElement();

		builder.AddMarkupContent(10, "<p class=\"text-gray-600 leading-[18px]\">시작하면 이 창이 닫힙니다. 화면 이동이나 휠 확대·축소를 한 뒤, 11초 후 이 탭을 다시 열어 주세요. 일찍 열면 기록이 중단됩니다. 자동 조작이나 화면 녹화는 하지 않습니다.</p>");

		if (!string.IsNullOrEmpty(_message))
		{
			builder.OpenElement(11, "p");
			builder.AddAttribute(12, "role", "status");
			builder.AddAttribute(13, "class", "text-indigo-700");
			builder.AddContent(14, _message);
			builder.CloseElement();
		}

		var metadata = _report?.Metadata;
		if (metadata != null)
		{
			builder.OpenElement(15, "p");
			builder.AddAttribute(16, "class", "text-gray-600");
			builder.AddContent(17, metadata.Runtime);
			builder.AddMarkupContent(18, " · 노드 ");
			builder.AddContent(19, metadata.NodeCount);
			builder.AddMarkupContent(20, "개 · ");
			builder.AddContent(21, metadata.Theme);
			builder.AddMarkupContent(22, " · ");
			builder.AddContent(23, metadata.ViewportWidth);
			builder.AddMarkupContent(24, "×");
			builder.AddContent(25, metadata.ViewportHeight);
			builder.AddMarkupContent(26, " · DPR ");
			builder.AddContent(27, Number(metadata.DevicePixelRatio));
			builder.CloseElement();

			// The null-forgiving operator holds here because metadata was read from _report and is
			// non-null.
			if (_report!.Rows.Count > 0)
			{
				builder.OpenElement(28, "div");
				builder.AddAttribute(29, "class", "overflow-x-auto");
				builder.OpenElement(30, "table");
				builder.AddAttribute(31, "class", "w-full text-right text-[11px]");
				// The header's six columns match, in order, the six cells written per row below:
				// mode label, Frames, Fps, GapP95Ms, GapMaxMs and WorkMeanMs.
				builder.AddMarkupContent(32, "<thead class=\"text-gray-500\"><tr><th class=\"text-left py-[6px]\">동작</th><th>표본</th><th>FPS</th><th>간격 95%</th><th>최대 간격</th><th>JS 평균</th></tr></thead>");
				builder.OpenElement(33, "tbody");
				foreach (var row in _report.Rows)
				{
					builder.OpenElement(34, "tr");
					builder.AddAttribute(35, "class", "border-t border-gray-100");

					builder.OpenElement(36, "td");
					builder.AddAttribute(37, "class", "text-left py-[6px]");
					builder.AddContent(38, ModeLabel(row.Mode));
					builder.CloseElement();

					builder.OpenElement(39, "td");
					builder.AddContent(40, row.Frames);
					builder.CloseElement();

					builder.OpenElement(41, "td");
					builder.AddContent(42, Number(row.Fps));
					builder.CloseElement();

					builder.OpenElement(43, "td");
					builder.AddContent(44, Number(row.GapP95Ms));
					builder.AddContent(45, " ms");
					builder.CloseElement();

					builder.OpenElement(46, "td");
					builder.AddContent(47, Number(row.GapMaxMs));
					builder.AddContent(48, " ms");
					builder.CloseElement();

					builder.OpenElement(49, "td");
					builder.AddContent(50, Number(row.WorkMeanMs));
					builder.AddContent(51, " ms");
					builder.CloseElement();

					builder.CloseElement();
				}
				builder.CloseElement();
				builder.CloseElement();
				builder.CloseElement();
			}

			builder.AddMarkupContent(52, "<p class=\"text-gray-500 leading-[18px]\">간격은 앱의 그리기 루프 사이 시간, JS는 그 루프 안의 처리 시간입니다. 실제 모니터 표시 시간과는 다릅니다. 60fps 참고 기준: 평균 58 이상, 간격의 95%가 20ms 이하, 최대 50ms 이하. 대기 중에는 절전을 위해 FPS가 낮아질 수 있습니다. 짧은 조작 기록만으로 전체 성능을 확정하지 않습니다.</p>");

			// A warning appears only when the unmeasured tail exceeds 50 ms. For example, 80.0
			// shows the note, while 50.0 does not.
			if (_report.UnobservedTailMs > 50)
			{
				builder.OpenElement(53, "p");
				builder.AddAttribute(54, "class", "text-amber-700");
				builder.AddMarkupContent(55, "끝부분 ");
				builder.AddContent(56, Number(_report.UnobservedTailMs));
				builder.AddMarkupContent(57, " ms는 프레임이 없어 측정하지 못했습니다.");
				builder.CloseElement();
			}

			builder.OpenElement(58, "details");
			builder.AddMarkupContent(59, "<summary class=\"cursor-pointer text-indigo-700\">기록 상세 / 복사</summary>");

			builder.OpenElement(60, "p");
			builder.AddAttribute(61, "class", "mt-[8px] break-all text-gray-500");
			builder.AddContent(62, "GPU: ");
			builder.AddContent(63, metadata.Gpu);
			builder.AddMarkupContent(64, " · 보드: ");
			builder.AddContent(65, metadata.BoardId);
			builder.CloseElement();

			builder.OpenElement(66, "button");
			builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyAsync));
			builder.AddAttribute(68, "class", "my-[8px] px-[10px] py-[6px] rounded-[4px] bg-gray-100 hover:bg-gray-200");
			builder.AddMarkupContent(69, "결과 복사");
			builder.CloseElement();

			builder.OpenElement(70, "textarea");
			builder.AddAttribute(71, "readonly");
			builder.AddAttribute(72, "aria-label", "성능 기록 JSON");
			builder.AddAttribute(73, "class", "w-full h-[140px] text-[11px] font-mono bg-white p-[8px] border rounded-[4px]");
			builder.AddContent(74, _json);
			builder.CloseElement();

			builder.CloseElement();
		}

		builder.CloseElement();
	}

	/// <summary>
	/// The read happens only on the first render, so each time the panel opens it shows whatever
	/// result JavaScript holds at that moment. A status of "complete" or "interrupted" sets a
	/// message, and any other status leaves it empty.
	/// </summary>
	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		if (!firstRender) return;
		try
		{
			var result = await JS.InvokeAsync<CaptureReport>("mindMap.getFrameCaptureResult");
			// The component may have been disposed while the interop call was pending, in which
			// case the result is discarded.
			if (_disposed) return;
			_report = result;
			// A new options instance is built on each call, and its output is used only for
			// display and copying.
			_json = JsonSerializer.Serialize(result, new JsonSerializerOptions
			{
				WriteIndented = true,
				PropertyNamingPolicy = JsonNamingPolicy.CamelCase
			});
			_message = result.Status switch
			{
				"complete" => "기록이 끝났습니다. 아래 결과를 확인해 주세요.",
				"interrupted" => "기록 중단: " + ReasonLabel(result.Reason),
				_ => ""
			};
		}
		catch (JSException ex)
		{
			if (!_disposed) _message = "기록을 읽지 못했습니다: " + ex.Message;
		}
		// OnAfterRenderAsync does not trigger a render by itself, so this call is what makes the
		// loaded report or error message appear.
		if (!_disposed) StateHasChanged();
	}

	/// <summary>
	/// Bound to the start button through EventCallback, so Blazor re-renders after this task
	/// finishes and the button's disabled state and message get refreshed.
	/// </summary>
	private async Task StartAsync()
	{
		if (_busy || _disposed) return;
		_busy = true;
		try
		{
			var result = await JS.InvokeAsync<CaptureReport>("mindMap.startFrameCapture");
			if (_disposed) return;
			// Only "running" counts as success. Any other status is explained through ReasonLabel
			// and the panel stays open.
			if (result.Status == "running")
			{
				await OnClose.InvokeAsync();
				return;
			}
			_message = ReasonLabel(result.Reason);
		}
		catch (JSException ex)
		{
			if (!_disposed) _message = "기록을 시작하지 못했습니다: " + ex.Message;
		}
		finally
		{
			// Runs on every path, including the early return after disposal and the error path, so
			// the button never stays disabled.
			_busy = false;
		}
	}

	private async Task CopyAsync()
	{
		try
		{
			// Calls the browser clipboard API directly with the full JSON. A rejection from the
			// browser arrives here as a JSException.
			await JS.InvokeVoidAsync("navigator.clipboard.writeText", _json);
			if (!_disposed) _message = "결과를 복사했습니다.";
		}
		catch (JSException)
		{
			if (!_disposed) _message = "복사 권한이 없습니다. 아래 기록을 직접 선택해서 복사해 주세요.";
		}
	}

	/// <summary>
	/// Formats to one decimal place with a dot separator whatever the user's culture. For example,
	/// 59.94 becomes "59.9" and 16.66 becomes "16.7".
	/// </summary>
	private static string Number(double value) => value.ToString("0.0", CultureInfo.InvariantCulture);

	/// <summary>
	/// An unrecognised mode is shown as its raw code rather than dropped.
	/// </summary>
	private static string ModeLabel(string mode) => mode switch
	{
		"all" => "전체",
		"idle" => "대기",
		"pan" => "화면 이동",
		"wheel" => "확대·축소",
		"node" => "노드 조작",
		"transition" => "동작 전환",
		_ => mode
	};

	/// <summary>
	/// Several reason codes share one label. An unknown code, including an empty one, is returned
	/// as it stands.
	/// </summary>
	private static string ReasonLabel(string reason) => reason switch
	{
		"board-not-ready" => "보드를 모두 연 뒤 다시 시작해 주세요.",
		"window-hidden" => "앱 창이 숨겨졌습니다.",
		"profiler-enabled" => "아래 Profiler를 OFF로 바꾼 뒤 시작해 주세요.",
		"panel-opened" => "10초가 지나기 전에 성능 창을 열었습니다.",
		"canvas-replaced" or "board-changed" => "다른 보드로 전환되었습니다.",
		"canvas-disposed" or "canvas-paused" => "캔버스가 닫히거나 멈췄습니다.",
		"node-count-changed" => "기록 도중 노드 수가 달라졌습니다.",
		"theme-changed" => "기록 도중 테마가 달라졌습니다.",
		"viewport-changed" => "기록 도중 창 크기가 달라졌습니다.",
		"sample-limit" => "기록할 수 있는 최대 표본 수에 도달했습니다.",
		"invalid-sample" => "시간 측정값이 올바르지 않습니다.",
		"cancelled" => "기록이 취소되었습니다.",
		_ => reason
	};

	/// <summary>
	/// Sets only a flag. Pending interop calls still complete, but the methods above then ignore
	/// their results.
	/// </summary>
	public void Dispose()
	{
		_disposed = true;
	}

	/// <summary>
	/// Receives the object returned by the JavaScript capture functions. Fields that the panel
	/// never displays, such as the camera and pixel-ratio ranges, still reach the user through the
	/// JSON copy.
	/// </summary>
	public sealed class CaptureReport
	{
		public int SchemaVersion { get; set; }
		public string Status { get; set; } = "";
		public string Reason { get; set; } = "";
		public CaptureMetadata? Metadata { get; set; }
		public double RequestedDurationMs { get; set; }
		public double SettleMs { get; set; }
		public double UnobservedTailMs { get; set; }
		public double CameraZMin { get; set; }
		public double CameraZMax { get; set; }
		public double RenderPixelRatioMin { get; set; }
		public double RenderPixelRatioMax { get; set; }
		public List<CaptureRow> Rows { get; set; } = new();
	}

	public sealed class CaptureMetadata
	{
		public string RecordedAt { get; set; } = "";
		public string CoreBuild { get; set; } = "";
		public string BoardId { get; set; } = "";
		public int NodeCount { get; set; }
		public string Theme { get; set; } = "";
		public string Runtime { get; set; } = "";
		public string UserAgent { get; set; } = "";
		public int ViewportWidth { get; set; }
		public int ViewportHeight { get; set; }
		public double DevicePixelRatio { get; set; }
		public double RenderPixelRatio { get; set; }
		public double CameraZ { get; set; }
		public string Gpu { get; set; } = "";
		/// <summary>
		/// Kept as raw JSON, so whatever flag structure JavaScript sends passes through to the
		/// serialized copy without a matching C# type.
		/// </summary>
		public JsonElement RenderFlags { get; set; }
	}

	/// <summary>
	/// One summary per mode. The table shows only some of these fields, while the work percentiles
	/// and SampledMs appear only in the JSON copy.
	/// </summary>
	public sealed class CaptureRow
	{
		public string Mode { get; set; } = "";
		public int Frames { get; set; }
		public double SampledMs { get; set; }
		public double Fps { get; set; }
		public double GapP95Ms { get; set; }
		public double GapMaxMs { get; set; }
		public double WorkMeanMs { get; set; }
		public double WorkP95Ms { get; set; }
		public double WorkMaxMs { get; set; }
	}
}
