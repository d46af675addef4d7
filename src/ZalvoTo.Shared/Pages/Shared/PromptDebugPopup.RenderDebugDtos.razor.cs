/*
 * Holds the static data and JSON-bound types behind the render-debug panel of the prompt debug
 * popup. Frame profile sections are identified by camelCase string keys. Three key arrays group
 * them, FormatFrameSectionLabel turns each key into a readable label, and GetFrameSectionBarClass
 * picks a colour class from a section's millisecond cost. The DTO classes give every property an
 * explicit JsonPropertyName, so System.Text.Json fills them by those exact camelCase keys whatever
 * naming policy the serializer options use. The toggle list holds each debug flag's key, label,
 * description and current boolean value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ZalvoTo.Shared.Models;
using ZalvoTo.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace ZalvoTo.Shared.Pages.Shared;

public partial class PromptDebugPopup
{
    /// <summary>
    /// Maps a frame-profile section key to the label shown for it. Matching is exact and
    /// case-sensitive, so "Camera" does not hit the "camera" case and comes back unchanged. The
    /// discard arm returns the key itself, so an unknown key shows up raw instead of throwing; a
    /// null key also falls to the discard and returns null.
    /// </summary>
    private static string FormatFrameSectionLabel(string key)
    {
        // Each of the 36 keys in FrameProfileSectionKeys has its own arm here, so adding a key
        // there without adding an arm only shows it under its raw name. Some labels differ from
        // the key's wording: "lod" maps to "View State Sync" and the "lod*" sub-keys map to
        // "Resident ..." labels.
        return key switch
        {
            "camera" => "Camera Interpolation",
            "state" => "Motion State",
            "pipeline" => "Pipeline Planning",
            "pipelineViewport" => "Viewport Sync Poll",
            "pipelineScheduling" => "Update Scheduling",
            "pipelineOverlayPlan" => "Overlay Planning",
            "pipelineMotionPolicy" => "Motion Policy",
            "pipelineVisibilityPlan" => "Visibility Planning",
            "pipelinePixelRatio" => "Pixel Ratio Policy",
            "visibility" => "Visibility Culling",
            "lod" => "View State Sync",
            "fullResSetup" => "Full-res Setup",
            "fullResImages" => "Full-res Images",
            "fullResCssQueue" => "CSS3D Reveal Queue",
            "fullResHandoff" => "Full-res Handoff",
            "fullResOther" => "Full-res Other",
            "lodCleanup" => "Resident Cleanup",
            "lodNodeScan" => "Resident Node Scan",
            "lodResidentApply" => "Resident Apply",
            "lodLinePatch" => "Resident Line Patch",
            "lodImageInstances" => "Image Instance Apply",
            "lodPositionPatch" => "Resident Position Patch",
            "lodFallbacks" => "Resident Fallback Sync",
            "lodOther" => "Resident Other",
            "textLod" => "Text LOD Prep",
            "css3dSync" => "CSS3D Transform Sync",
            "webglRender" => "WebGL Render",
            "css3dRender" => "CSS3D Render",
            "css3dCamera" => "CSS3D Camera Fast Path",
            "textOverlayV2" => "Text Overlay V2",
            "textOverlaySync" => "Text Overlay Sync",
            "editOverlaySync" => "Editing Overlay",
            "overlayUi" => "Overlay UI Prep",
            "menu" => "Menu Overlay",
            "multiSelect" => "Multi-select Overlay",
            "nodeFrameDebug" => "Node Frame Debug",
            _ => key
        };
    }

    /// <summary>
    /// These injected services are declared nullable, so any code that uses them has to handle a
    /// null reference.
    /// </summary>
    [Inject] private IJSRuntime? JS { get; set; }
    [Inject] private PointSimulationService? PointSimulationService { get; set; }
    [Inject] private MindMapStateService? StateService { get; set; }
    /// <summary>
    /// The default is an inline CSS string that pins the panel near the top-right corner.
    /// "isolation: isolate" gives the panel its own stacking context, so z-index values inside it
    /// do not mix with those of the page around it.
    /// </summary>
    [Parameter] public string PanelStyle { get; set; } = "top: 40px; right: 16px; isolation: isolate;";
    /// <summary>
    /// Defaults to an empty array rather than null, so code that enumerates the list works even
    /// when the parent never sets this parameter.
    /// </summary>
    [Parameter] public IReadOnlyList<CanvasSidebarItemManifest> DeveloperTools { get; set; } = Array.Empty<CanvasSidebarItemManifest>();

    private string _systemPrompt = "";
    private string _userPrompt = "";
    /// <summary>
    /// Starts as "-", the same placeholder that FormatTextOrDash returns for missing text, so the
    /// panel shows a dash until a real update time is known.
    /// </summary>
    private string _lastUpdated = "-";
    private bool _shouldRender = true;
    /// <summary>
    /// Both snapshot objects are created once and held in readonly fields. The references never
    /// change, but their properties stay settable, so new data has to be copied into these
    /// instances rather than assigned as new objects.
    /// </summary>
    private readonly RenderDebugMetricsDto _renderDebugMetrics = new();
    private readonly OverlayDebugSnapshotDto _overlayDebugSnapshot = new();
    /// <summary>
    /// The panel opens on the "render" tab.
    /// </summary>
    private string _selectedTab = "render";
    /// <summary>
    /// Point simulation state starts from the model's own default factory, and the policy draft
    /// starts as a fresh, separately editable instance.
    /// </summary>
    private PointSimulationState _pointState = PointSimulationState.CreateDefault();
    private PointPricingSimulationPolicy _pointPolicyDraft = new();
    private string _pointEstimatePrompt = string.Empty;

    /// <summary>
    /// Holds 20 debug toggles, each with a camelCase flag key, a display label, a description and a
    /// starting value. Six pass false as the fourth argument: the frame perf probe, the two
    /// freeze-on-move flags and the three NEAR video diagnostics. The other 14 rely on the
    /// constructor default and start as true. The list field is readonly, but each item's Value can
    /// be changed in place.
    /// </summary>
    private readonly List<RenderDebugToggleItem> _renderDebugItems =
    [
        new("enableFramePerfProbe", "Frame Perf Probe", "프레임 루프 섹션별 수행 시간을 수집합니다. 디버그 탭을 볼 때만 켜서 오버헤드를 통제합니다.", false),
        new("enableCss3d", "CSS3D Renderer", "CSS3D renderer draw 자체를 켜고 끕니다."),
        new("enableCss3dTransformSync", "CSS3D Transform Sync", "노드별 CSS3D transform 동기화를 끄고 wheel/pan 비용을 비교합니다."),
        new("enableDomOverlay", "DOM Overlay V2", "텍스트 DOM overlay 경로 전체를 켜고 끕니다."),
        new("enablePassiveOverlayForVisibleNodes", "Passive Overlay for Visible Nodes", "끄면 visible text-like 노드 전체가 아니라 selected/editing 노드만 overlay 대상으로 남깁니다."),
        new("enableOverlayCssZoom", "Overlay CSS Zoom", "끄면 shell.style.zoom 브랜치를 막고 transform scale만 사용합니다."),
        new("enableSharedNodeViewOverlay", "Shared NodeView Overlay", "CSS3D와 passive overlay read-only 카드가 같은 NodeView builder를 쓰게 합니다. 끄면 기존 clone fallback을 사용합니다."),
        new("preferOverlayNodeViewHost", "Overlay Primary NodeView Host", "Shared NodeView를 CSS3D source clone이 아니라 overlay host에서 우선 렌더링하게 합니다."),
        new("enableVisibilityCulling", "Visibility Culling", "spatial grid + frustum 가시성 판정을 끄고 패닝 비용을 분리해서 봅니다."),
        new("enableLodUpdate", "View State Sync", "resident LOD, near/normal full-res handoff, CSS3D sync 경로 전체를 끄고 비용을 비교합니다."),
        new("enableWebglRender", "WebGL Renderer", "메인 WebGL scene render 자체를 끄고 CPU 측 업데이트만 비교합니다."),
        new("freezeVisibilityDuringMotion", "Freeze Visibility on Move", "패닝/줌 중 가시성 판정을 멈추고 입력이 끝난 뒤 한 번만 갱신합니다.", false),
        new("freezeLodDuringMotion", "Freeze LOD on Move", "패닝/줌 중 near/mid/far 상태를 유지하고 입력 종료 후 다시 계산합니다.", false),
        new("enableCss3dWillChange", "CSS3D will-change", "줌 시작/종료 시 will-change style write를 막습니다."),
        new("enableMenuOverlayUi", "Menu Overlay UI", "선택 메뉴 오버레이 update를 끕니다."),
        new("enableMultiSelectOverlayUi", "Multi-select Overlay UI", "멀티셀렉트 오버레이 update를 끕니다."),
        new("hideVideoSurfaceInNear", "Hide Video Surface in NEAR", "가까운 거리에서 <video> 표면만 숨기고 host 프레임은 남겨, 브라우저 video compositor가 원인인지 확인합니다.", false),
        new("tintVideoLayoutInNear", "Tint Video Host/Gutter", "비디오 host, 실제 draw 영역, gutter를 강한 색으로 칠해 어떤 사각형이 겹치는지 바로 보이게 합니다.", false),
        new("disableNearVideoGlow", "Disable Video Glow in NEAR", "가까운 거리에서 비디오 노드의 WebGL glow만 꺼서 하이브리드 합성 영향 여부를 분리합니다.", false),
        new("enableNodeFrameDebug", "Node Frame Debug", "Draw model, GL, CSS3D, media, and overlay bounds on top of the canvas.")
    ];

    /// <summary>
    /// Lists the six "pipeline*" sub-section keys in the same order as in FrameProfileSectionKeys,
    /// where they follow the "pipeline" entry.
    /// </summary>
    private static readonly string[] PipelineSectionKeys =
    [
        "pipelineViewport",
        "pipelineScheduling",
        "pipelineOverlayPlan",
        "pipelineMotionPolicy",
        "pipelineVisibilityPlan",
        "pipelinePixelRatio"
    ];

    /// <summary>
    /// Lists the 13 sub-section keys that follow "lod" (labelled "View State Sync") in
    /// FrameProfileSectionKeys: five "fullRes*" keys, then eight "lod*" keys, in the same order as
    /// in the full list.
    /// </summary>
    private static readonly string[] ViewSyncSectionKeys =
    [
        "fullResSetup",
        "fullResImages",
        "fullResCssQueue",
        "fullResHandoff",
        "fullResOther",
        "lodCleanup",
        "lodNodeScan",
        "lodResidentApply",
        "lodLinePatch",
        "lodImageInstances",
        "lodPositionPatch",
        "lodFallbacks",
        "lodOther"
    ];

    /// <summary>
    /// Gives the order of all 36 frame-profile sections. Top-level sections and their sub-sections
    /// are interleaved, with each sub-section group placed right after its parent key. Both group
    /// arrays above are ordered subsets of this list.
    /// </summary>
    private static readonly string[] FrameProfileSectionKeys =
    [
        "camera",
        "state",
        "pipeline",
        "pipelineViewport",
        "pipelineScheduling",
        "pipelineOverlayPlan",
        "pipelineMotionPolicy",
        "pipelineVisibilityPlan",
        "pipelinePixelRatio",
        "visibility",
        "lod",
        "fullResSetup",
        "fullResImages",
        "fullResCssQueue",
        "fullResHandoff",
        "fullResOther",
        "lodCleanup",
        "lodNodeScan",
        "lodResidentApply",
        "lodLinePatch",
        "lodImageInstances",
        "lodPositionPatch",
        "lodFallbacks",
        "lodOther",
        "textLod",
        "css3dSync",
        "webglRender",
        "css3dRender",
        "css3dCamera",
        "textOverlayV2",
        "textOverlaySync",
        "editOverlaySync",
        "overlayUi",
        "menu",
        "multiSelect",
        "nodeFrameDebug"
    ];

    /// <summary>
    /// Holds one debug flag. Key, Label and Description are fixed at construction. Only Value is
    /// settable, so it is the one field that changes when the flag is switched.
    /// </summary>
    private sealed class RenderDebugToggleItem
    {
        /// <summary>
        /// When defaultValue is omitted the flag starts as true, so only items that should start
        /// off need to pass false.
        /// </summary>
        public RenderDebugToggleItem(string key, string label, string description, bool defaultValue = true)
        {
            Key = key;
            Label = label;
            Description = description;
            Value = defaultValue;
        }

        public string Key { get; }
        public string Label { get; }
        public string Description { get; }
        public bool Value { get; set; }
    }

    /// <summary>
    /// Holds one read-only row of the frame profile view. It pairs a section's current and peak
    /// milliseconds with ready-made CSS width strings and a colour class, so the row can be drawn
    /// without further calculation. The constructor stores its values as given and checks none of
    /// them.
    /// </summary>
    private sealed class FrameProfileSectionView
    {
        public FrameProfileSectionView(string key, string label, double ms, double peakMs, string widthStyle, string peakWidthStyle, string barClass)
        {
            Key = key;
            Label = label;
            Ms = ms;
            PeakMs = peakMs;
            WidthStyle = widthStyle;
            PeakWidthStyle = peakWidthStyle;
            BarClass = barClass;
        }

        public string Key { get; }
        public string Label { get; }
        public double Ms { get; }
        public double PeakMs { get; }
        public string WidthStyle { get; }
        public string PeakWidthStyle { get; }
        public string BarClass { get; }
    }

    /// <summary>
    /// Receives the renderer's metrics snapshot. A key missing from the JSON leaves its property at
    /// its initial value: zero, false, an empty string, or null for the nested objects. An explicit
    /// JSON null sent for a string property replaces the "" default with null, so text fields are
    /// best read through FormatTextOrDash.
    /// </summary>
    private sealed class RenderDebugMetricsDto
    {
        [JsonPropertyName("fps")]
        public double Fps { get; set; }

        [JsonPropertyName("avgFrameMs")]
        public double AvgFrameMs { get; set; }

        [JsonPropertyName("lastFrameDeltaMs")]
        public double LastFrameDeltaMs { get; set; }

        [JsonPropertyName("lastFrameDurationMs")]
        public double LastFrameDurationMs { get; set; }

        [JsonPropertyName("updatedAt")]
        public double UpdatedAt { get; set; }

        [JsonPropertyName("visibleNodes")]
        public int VisibleNodes { get; set; }

        [JsonPropertyName("currentLodBand")]
        public string CurrentLodBand { get; set; } = "";

        [JsonPropertyName("isZooming")]
        public bool IsZooming { get; set; }

        [JsonPropertyName("isPanning")]
        public bool IsPanning { get; set; }

        [JsonPropertyName("isInLodMode")]
        public bool IsInLodMode { get; set; }

        /// <summary>
        /// Holds the latest frame's section timings and the peak timings as two separate profiles.
        /// Either can be null when the JSON omits it, so readers must check before use.
        /// </summary>
        [JsonPropertyName("lastFramePerfProfile")]
        public FramePerfProfileDto? LastFramePerfProfile { get; set; }

        [JsonPropertyName("lastFramePerfPeakProfile")]
        public FramePerfProfileDto? LastFramePerfPeakProfile { get; set; }

        /// <summary>
        /// These nested statistics objects are nullable like the profiles above. They stay null
        /// until the JSON includes them.
        /// </summary>
        [JsonPropertyName("framePathStats")]
        public FramePathStatsDto? FramePathStats { get; set; }

        /// <summary>
        /// The overlay counters that follow are separate integers taken as sent. Nothing in this
        /// type ties them to each other or to OverlayCardCount.
        /// </summary>
        [JsonPropertyName("overlayCardCount")]
        public int OverlayCardCount { get; set; }

        [JsonPropertyName("overlayVisibleCardCount")]
        public int OverlayVisibleCardCount { get; set; }

        [JsonPropertyName("overlaySelectionVisibleCardCount")]
        public int OverlaySelectionVisibleCardCount { get; set; }

        [JsonPropertyName("overlayEditingVisibleCardCount")]
        public int OverlayEditingVisibleCardCount { get; set; }

        [JsonPropertyName("overlayPassiveVisibleCandidateCount")]
        public int OverlayPassiveVisibleCandidateCount { get; set; }

        [JsonPropertyName("overlayKeepCardCount")]
        public int OverlayKeepCardCount { get; set; }

        [JsonPropertyName("overlayPlacementZoomCount")]
        public int OverlayPlacementZoomCount { get; set; }

        [JsonPropertyName("overlayPlacementTransformCount")]
        public int OverlayPlacementTransformCount { get; set; }

        [JsonPropertyName("overlayCandidateMode")]
        public string OverlayCandidateMode { get; set; } = "";

        [JsonPropertyName("overlayFastPathUsed")]
        public bool OverlayFastPathUsed { get; set; }

        [JsonPropertyName("overlayMotionHintActive")]
        public bool OverlayMotionHintActive { get; set; }

        [JsonPropertyName("overlaySuppressed")]
        public bool OverlaySuppressed { get; set; }

        [JsonPropertyName("overlayRefreshIntervalMs")]
        public double OverlayRefreshIntervalMs { get; set; }

        [JsonPropertyName("overlayRefreshAgeMs")]
        public double OverlayRefreshAgeMs { get; set; }

        [JsonPropertyName("overlayRefreshDeferred")]
        public bool OverlayRefreshDeferred { get; set; }

        [JsonPropertyName("overlayLayoutChanged")]
        public bool OverlayLayoutChanged { get; set; }

        [JsonPropertyName("overlayContentChanged")]
        public bool OverlayContentChanged { get; set; }

        [JsonPropertyName("overlayForceRefresh")]
        public bool OverlayForceRefresh { get; set; }

        [JsonPropertyName("overlayScaleMode")]
        public string OverlayScaleMode { get; set; } = "";

        /// <summary>
        /// Stays null unless the snapshot carries a fast-path status object, which has its own
        /// count, status and reason.
        /// </summary>
        [JsonPropertyName("cameraMotionFastPathStatus")]
        public CameraMotionFastPathStatusDto? CameraMotionFastPathStatus { get; set; }

        /// <summary>
        /// These four values describe how the metrics snapshot itself was produced: its cost,
        /// whether it was cached, its age, and its peak cost. They sit apart from the per-frame
        /// timings.
        /// </summary>
        [JsonPropertyName("metricsSnapshotMs")]
        public double MetricsSnapshotMs { get; set; }

        [JsonPropertyName("metricsSnapshotCached")]
        public bool MetricsSnapshotCached { get; set; }

        [JsonPropertyName("metricsSnapshotAgeMs")]
        public double MetricsSnapshotAgeMs { get; set; }

        [JsonPropertyName("metricsSnapshotPeakMs")]
        public double MetricsSnapshotPeakMs { get; set; }

        [JsonPropertyName("visibilityCullingProfile")]
        public VisibilityCullingProfileDto? VisibilityCullingProfile { get; set; }

        [JsonPropertyName("renderPlanDiagnostics")]
        public RenderPlanDiagnosticsDto? RenderPlanDiagnostics { get; set; }
    }

    /// <summary>
    /// Holds render-plan counters, percentile timings and resident-build state. The P50 and P95
    /// values arrive already computed, and nothing here recalculates them from SampleCount. The
    /// string fields default to "" for the same missing-key reason as in RenderDebugMetricsDto.
    /// </summary>
    private sealed class RenderPlanDiagnosticsDto
    {
        [JsonPropertyName("stableFullResSkipCount")]
        public int StableFullResSkipCount { get; set; }

        [JsonPropertyName("fullResCssStableReuseCount")]
        public int FullResCssStableReuseCount { get; set; }

        [JsonPropertyName("cssMediaFrameDomReuseCount")]
        public int CssMediaFrameDomReuseCount { get; set; }

        [JsonPropertyName("cssMediaFrameDomApplyCount")]
        public int CssMediaFrameDomApplyCount { get; set; }

        [JsonPropertyName("skippedLastPlan")]
        public bool SkippedLastPlan { get; set; }

        [JsonPropertyName("sampleCount")]
        public int SampleCount { get; set; }

        [JsonPropertyName("stableFullResSampleCount")]
        public int StableFullResSampleCount { get; set; }

        [JsonPropertyName("frameP50Ms")]
        public double FrameP50Ms { get; set; }

        [JsonPropertyName("frameP95Ms")]
        public double FrameP95Ms { get; set; }

        [JsonPropertyName("visibilityP95Ms")]
        public double VisibilityP95Ms { get; set; }

        [JsonPropertyName("viewSyncP95Ms")]
        public double ViewSyncP95Ms { get; set; }

        [JsonPropertyName("css3dRenderP95Ms")]
        public double Css3dRenderP95Ms { get; set; }

        [JsonPropertyName("residentLinePrewarmCount")]
        public int ResidentLinePrewarmCount { get; set; }

        [JsonPropertyName("residentLineBufferPrewarmCount")]
        public int ResidentLineBufferPrewarmCount { get; set; }

        [JsonPropertyName("residentImagePrewarmCount")]
        public int ResidentImagePrewarmCount { get; set; }

        [JsonPropertyName("residentImagePrewarmCandidateCount")]
        public int ResidentImagePrewarmCandidateCount { get; set; }

        [JsonPropertyName("residentImageBufferReuseCount")]
        public int ResidentImageBufferReuseCount { get; set; }

        [JsonPropertyName("residentImageInstanceCount")]
        public int ResidentImageInstanceCount { get; set; }

        [JsonPropertyName("residentImageMeshVisible")]
        public bool ResidentImageMeshVisible { get; set; }

        [JsonPropertyName("residentImageAtlasReadyCount")]
        public int ResidentImageAtlasReadyCount { get; set; }

        [JsonPropertyName("residentFullBuildCount")]
        public int ResidentFullBuildCount { get; set; }

        /// <summary>
        /// Stored as an int, so a JSON number with a fraction or beyond Int32 range makes
        /// deserialization fail instead of being rounded.
        /// </summary>
        [JsonPropertyName("residentInstancesDirtySerial")]
        public int ResidentInstancesDirtySerial { get; set; }

        [JsonPropertyName("residentLastFullBuildReason")]
        public string ResidentLastFullBuildReason { get; set; } = "";

        [JsonPropertyName("residentInstancesDirtyReason")]
        public string ResidentInstancesDirtyReason { get; set; } = "";

        [JsonPropertyName("residentLastNodeCount")]
        public int ResidentLastNodeCount { get; set; }

        [JsonPropertyName("residentEligibleTextLikeCount")]
        public int ResidentEligibleTextLikeCount { get; set; }

        [JsonPropertyName("residentBufferNodeCount")]
        public int ResidentBufferNodeCount { get; set; }

        [JsonPropertyName("residentCssParkCount")]
        public int ResidentCssParkCount { get; set; }

        [JsonPropertyName("residentCssRestoreCount")]
        public int ResidentCssRestoreCount { get; set; }

        [JsonPropertyName("residentCssRestoreMissCount")]
        public int ResidentCssRestoreMissCount { get; set; }

        [JsonPropertyName("residentCssLayoutWarmCount")]
        public int ResidentCssLayoutWarmCount { get; set; }

        [JsonPropertyName("fullResCssFringePrewarmCount")]
        public int FullResCssFringePrewarmCount { get; set; }

        [JsonPropertyName("fullResCssFringePrewarmCandidateCount")]
        public int FullResCssFringePrewarmCandidateCount { get; set; }

        [JsonPropertyName("fullResCssFringeLayoutWarmCount")]
        public int FullResCssFringeLayoutWarmCount { get; set; }

        [JsonPropertyName("residentStableLineReuseCount")]
        public int ResidentStableLineReuseCount { get; set; }

        [JsonPropertyName("lineTextureRows")]
        public int LineTextureRows { get; set; }

        [JsonPropertyName("residentGpuWarmComplete")]
        public bool ResidentGpuWarmComplete { get; set; }

        [JsonPropertyName("residentGpuBufferWarmComplete")]
        public bool ResidentGpuBufferWarmComplete { get; set; }

        [JsonPropertyName("residentIdleBuildCount")]
        public int ResidentIdleBuildCount { get; set; }

        [JsonPropertyName("residentAtlasWarmComplete")]
        public bool ResidentAtlasWarmComplete { get; set; }

        /// <summary>
        /// These two fields hold free-form text as sent, not values checked against any fixed list.
        /// </summary>
        [JsonPropertyName("residentImageAtlasProbe")]
        public string ResidentImageAtlasProbe { get; set; } = "";

        [JsonPropertyName("residentBuildPhase")]
        public string ResidentBuildPhase { get; set; } = "";
    }

    /// <summary>
    /// Carries a count and two free-text fields for the camera motion fast path. Status and Reason
    /// are empty strings unless the JSON supplies them.
    /// </summary>
    private sealed class CameraMotionFastPathStatusDto
    {
        [JsonPropertyName("count")]
        public int Count { get; set; }

        [JsonPropertyName("status")]
        public string Status { get; set; } = "";

        [JsonPropertyName("reason")]
        public string Reason { get; set; } = "";
    }

    /// <summary>
    /// Holds frame counts for each frame path and each stage, plus the last mode and skip reasons
    /// that were seen.
    /// </summary>
    private sealed class FramePathStatsDto
    {
        [JsonPropertyName("total")]
        public int Total { get; set; }

        [JsonPropertyName("visualOnly")]
        public int VisualOnly { get; set; }

        [JsonPropertyName("stationaryVisual")]
        public int StationaryVisual { get; set; }

        [JsonPropertyName("residentVisual")]
        public int ResidentVisual { get; set; }

        [JsonPropertyName("earlyCameraOnly")]
        public int EarlyCameraOnly { get; set; }

        [JsonPropertyName("css3dCameraFast")]
        public int Css3dCameraFast { get; set; }

        [JsonPropertyName("normal")]
        public int Normal { get; set; }

        [JsonPropertyName("visibilityCulling")]
        public int VisibilityCulling { get; set; }

        [JsonPropertyName("lodUpdateCalled")]
        public int LodUpdateCalled { get; set; }

        [JsonPropertyName("css3dTransformSync")]
        public int Css3dTransformSync { get; set; }

        [JsonPropertyName("css3dRender")]
        public int Css3dRender { get; set; }

        [JsonPropertyName("textOverlaySync")]
        public int TextOverlaySync { get; set; }

        [JsonPropertyName("hiddenWork")]
        public int HiddenWork { get; set; }

        /// <summary>
        /// The percentages are taken from the JSON as they are, not derived here from Total. If the
        /// sender's rounding differs, they may not match a ratio computed from the counts.
        /// </summary>
        [JsonPropertyName("visualOnlyPercent")]
        public double VisualOnlyPercent { get; set; }

        [JsonPropertyName("cameraFastPercent")]
        public double CameraFastPercent { get; set; }

        [JsonPropertyName("normalPercent")]
        public double NormalPercent { get; set; }

        [JsonPropertyName("hiddenWorkPercent")]
        public double HiddenWorkPercent { get; set; }

        [JsonPropertyName("lastMode")]
        public string LastMode { get; set; } = "";

        [JsonPropertyName("lastReason")]
        public string LastReason { get; set; } = "";

        [JsonPropertyName("lastViewSyncMode")]
        public string LastViewSyncMode { get; set; } = "";

        [JsonPropertyName("lastLodSkipReason")]
        public string LastLodSkipReason { get; set; } = "";

        [JsonPropertyName("lastVisibilitySkipReason")]
        public string LastVisibilitySkipReason { get; set; } = "";

        /// <summary>
        /// StartedAt and UpdatedAt are plain doubles, and nothing in this type gives them a unit or
        /// an epoch.
        /// </summary>
        [JsonPropertyName("startedAt")]
        public double StartedAt { get; set; }

        [JsonPropertyName("updatedAt")]
        public double UpdatedAt { get; set; }
    }

    private sealed partial class FramePerfProfileDto
    {
        /// <summary>
        /// Holds one frame's total duration, whether an update ran, the camera Z position, and the
        /// zoom and pan flags at that time.
        /// </summary>
        [JsonPropertyName("durationMs")]
        public double DurationMs { get; set; }

        [JsonPropertyName("update")]
        public bool Update { get; set; }

        [JsonPropertyName("cameraZ")]
        public double CameraZ { get; set; }

        [JsonPropertyName("isZooming")]
        public bool IsZooming { get; set; }

        [JsonPropertyName("isPanning")]
        public bool IsPanning { get; set; }
    }

    /// <summary>
    /// Chooses a bar colour class from a section's milliseconds. Zero or less gives gray, 8 or more
    /// gives rose, at least 4 but under 8 gives amber, and anything else gives emerald. For
    /// example, 0 gives gray, 3.9 gives emerald, 5.2 gives amber and exactly 8 gives rose. NaN
    /// fails every comparison and therefore ends up emerald.
    /// </summary>
    private static string GetFrameSectionBarClass(double ms)
    {
        // The checks must run in this order. If the 4 ms check came before the 8 ms check, every
        // value of 8 or more would be coloured amber.
        if (ms <= 0) return "bg-gray-200";
        if (ms >= 8) return "bg-rose-500";
        if (ms >= 4) return "bg-amber-500";
        return "bg-emerald-500";
    }

    private static string FormatTextOrDash(string? value)
    {
        // Null, empty and whitespace-only strings all become "-". Any other value comes back
        // exactly as given, without trimming, and the "!" only silences the compiler's null
        // warning.
        return string.IsNullOrWhiteSpace(value) ? "-" : value!;
    }
}
