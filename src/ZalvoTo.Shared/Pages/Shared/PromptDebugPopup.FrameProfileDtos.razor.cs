/*
 * Declares, nested in PromptDebugPopup, the JSON shapes for a per-frame render profile with a
 * nested WebGL counter object, a visibility-culling profile, and a snapshot comparing an overlay
 * with its source. Each property carries a JsonPropertyName, so System.Text.Json reads the
 * camelCase key named there whatever naming policy the serializer options set. The classes hold no
 * logic and share no state: deserialization fills them, and a key absent from the JSON leaves its
 * property at the initializer or the type default.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using ZalvoTo.Shared.Services;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Timers;
using Timer = System.Timers.Timer;

namespace ZalvoTo.Shared.Pages.Shared
{
    public partial class PromptDebugPopup : IDisposable
    {
        private sealed partial class FramePerfProfileDto
        {
            /// <summary>
            /// Values describe one frame. A missing bool reads as false and a missing int as 0, so
            /// a zero here can mean either a real zero or an absent key.
            /// </summary>
            [JsonPropertyName("isCameraMoving")]
            public bool IsCameraMoving { get; set; }

            [JsonPropertyName("isInLodMode")]
            public bool IsInLodMode { get; set; }

            /// <summary>
            /// Unlike the other string properties, LodBand has no initializer, so an absent key
            /// leaves it null; callers should null-check it before string operations.
            /// </summary>
            [JsonPropertyName("lodBand")]
            public string LodBand { get; set; }

            [JsonPropertyName("visibleNodes")]
            public int VisibleNodes { get; set; }
            [JsonPropertyName("freezeVisibility")]
            public bool FreezeVisibility { get; set; }

            [JsonPropertyName("freezeLod")]
            public bool FreezeLod { get; set; }

            [JsonPropertyName("lodUpdateCalled")]
            public bool LodUpdateCalled { get; set; }

            [JsonPropertyName("lodUpdateSkipped")]
            public bool LodUpdateSkipped { get; set; }

            /// <summary>
            /// Strings start empty so an absent key gives "" rather than null. Under default
            /// options an explicit JSON null still replaces the default with null, because the
            /// deserializer assigns the token's value.
            /// </summary>
            [JsonPropertyName("lodSkipReason")]
            public string LodSkipReason { get; set; } = "";

            [JsonPropertyName("lodDirtyReason")]
            public string LodDirtyReason { get; set; } = "";

            [JsonPropertyName("shouldRunVisibilityCulling")]
            public bool ShouldRunVisibilityCulling { get; set; }

            [JsonPropertyName("incrementalPanVisibility")]
            public bool IncrementalPanVisibility { get; set; }
            [JsonPropertyName("shouldSyncCss3dTransforms")]
            public bool ShouldSyncCss3dTransforms { get; set; }

            [JsonPropertyName("shouldRenderCss3d")]
            public bool ShouldRenderCss3d { get; set; }

            [JsonPropertyName("viewSyncMode")]
            public string ViewSyncMode { get; set; } = "";

            [JsonPropertyName("usedCss3dCameraFastPath")]
            public bool UsedCss3dCameraFastPath { get; set; }

            /// <summary>
            /// Starts as an empty list, so an absent key gives zero blockers instead of null. The
            /// JSON value must be an array of strings to bind.
            /// </summary>
            [JsonPropertyName("css3dCameraFastPathBlockers")]
            public List<string> Css3dCameraFastPathBlockers { get; set; } = new();

            [JsonPropertyName("shouldSyncTextOverlays")]
            public bool ShouldSyncTextOverlays { get; set; }

            [JsonPropertyName("usedPassiveOverlayCameraFastPath")]
            public bool UsedPassiveOverlayCameraFastPath { get; set; }

            [JsonPropertyName("passiveOverlaySuppressed")]
            public bool PassiveOverlaySuppressed { get; set; }

            /// <summary>
            /// Nullable: it stays null when the key is absent or null, so callers must check it
            /// before reading the counters.
            /// </summary>
            [JsonPropertyName("webgl")]
            public WebglRenderInfoDto? Webgl { get; set; }

            [JsonPropertyName("webglRenderReason")]
            public string WebglRenderReason { get; set; } = "";

            /// <summary>
            /// Whole-number frame counts; an absent key reads as 0.
            /// </summary>
            [JsonPropertyName("cameraNavigationForceFrames")]
            public int CameraNavigationForceFrames { get; set; }

            [JsonPropertyName("panLiveRefreshForceFrames")]
            public int PanLiveRefreshForceFrames { get; set; }
            /// <summary>
            /// Maps each section name to a number read as a double. It starts empty, so an absent
            /// key gives no sections rather than a null dictionary.
            /// </summary>
            [JsonPropertyName("sections")]
            public Dictionary<string, double> Sections { get; set; } = new();
        }

        /// <summary>
        /// Four WebGL counters nested under the frame profile's webgl key. Each defaults to 0 when
        /// its key is absent, which cannot be told apart from a reported zero.
        /// </summary>
        private sealed class WebglRenderInfoDto
        {
            [JsonPropertyName("calls")]
            public int Calls { get; set; }

            [JsonPropertyName("triangles")]
            public int Triangles { get; set; }

            [JsonPropertyName("points")]
            public int Points { get; set; }

            [JsonPropertyName("lines")]
            public int Lines { get; set; }
        }

        /// <summary>
        /// Describes one visibility-culling pass: timing, camera and grid figures, plus candidate
        /// and visible counts. Every member is a value type, so an absent key reads as 0 or false
        /// and no property can be null.
        /// </summary>
        private sealed class VisibilityCullingProfileDto
        {
            /// <summary>
            /// DurationMs, CameraZ and MarginWorld are doubles and accept fractional JSON numbers.
            /// Under default options the int counts below take only whole numbers.
            /// </summary>
            [JsonPropertyName("durationMs")]
            public double DurationMs { get; set; }

            [JsonPropertyName("cameraZ")]
            public double CameraZ { get; set; }

            [JsonPropertyName("useCoarseVisibility")]
            public bool UseCoarseVisibility { get; set; }

            [JsonPropertyName("marginWorld")]
            public double MarginWorld { get; set; }

            [JsonPropertyName("gridSpanX")]
            public int GridSpanX { get; set; }

            [JsonPropertyName("gridSpanY")]
            public int GridSpanY { get; set; }

            [JsonPropertyName("directGridLookups")]
            public int DirectGridLookups { get; set; }

            [JsonPropertyName("usedPopulatedCellScan")]
            public bool UsedPopulatedCellScan { get; set; }

            [JsonPropertyName("incrementalPanMode")]
            public bool IncrementalPanMode { get; set; }

            [JsonPropertyName("incrementalPanBandCount")]
            public int IncrementalPanBandCount { get; set; }

            [JsonPropertyName("incrementalPanCellLookups")]
            public int IncrementalPanCellLookups { get; set; }

            [JsonPropertyName("omittedFullVisibleIds")]
            public bool OmittedFullVisibleIds { get; set; }

            [JsonPropertyName("candidateCount")]
            public int CandidateCount { get; set; }

            [JsonPropertyName("processedCount")]
            public int ProcessedCount { get; set; }

            /// <summary>
            /// VisibilityChanged is read from its own key, not derived from these two counts. So it
            /// can be true even when, say, both counts are 120.
            /// </summary>
            [JsonPropertyName("prevVisibleCount")]
            public int PrevVisibleCount { get; set; }

            [JsonPropertyName("nextVisibleCount")]
            public int NextVisibleCount { get; set; }

            [JsonPropertyName("visibilityChanged")]
            public bool VisibilityChanged { get; set; }
        }

        /// <summary>
        /// Compares an overlay element with its source. It holds flags for existence, suspension,
        /// suppression and HTML or text equality, source/overlay metric pairs, identifying keys,
        /// and snippets. Every string starts empty, so an absent key reads as "" rather than null.
        /// </summary>
        private sealed class OverlayDebugSnapshotDto
        {
            [JsonPropertyName("available")]
            public bool Available { get; set; }

            [JsonPropertyName("sourceExists")]
            public bool SourceExists { get; set; }

            [JsonPropertyName("overlayExists")]
            public bool OverlayExists { get; set; }

            [JsonPropertyName("sourceSuspended")]
            public bool SourceSuspended { get; set; }

            [JsonPropertyName("overlaySuppressed")]
            public bool OverlaySuppressed { get; set; }

            [JsonPropertyName("htmlMatches")]
            public bool HtmlMatches { get; set; }

            [JsonPropertyName("textMatches")]
            public bool TextMatches { get; set; }

            /// <summary>
            /// Lengths, child counts and pixel heights come in source/overlay pairs so each pair
            /// can be compared side by side. A missing key leaves 0 on that side only.
            /// </summary>
            [JsonPropertyName("sourceHtmlLength")]
            public int SourceHtmlLength { get; set; }

            [JsonPropertyName("overlayHtmlLength")]
            public int OverlayHtmlLength { get; set; }

            [JsonPropertyName("sourceTextLength")]
            public int SourceTextLength { get; set; }

            [JsonPropertyName("overlayTextLength")]
            public int OverlayTextLength { get; set; }

            [JsonPropertyName("sourceChildCount")]
            public int SourceChildCount { get; set; }

            [JsonPropertyName("overlayChildCount")]
            public int OverlayChildCount { get; set; }

            [JsonPropertyName("sourceScrollHeight")]
            public int SourceScrollHeight { get; set; }

            [JsonPropertyName("overlayScrollHeight")]
            public int OverlayScrollHeight { get; set; }

            [JsonPropertyName("sourceClientHeight")]
            public int SourceClientHeight { get; set; }

            [JsonPropertyName("overlayClientHeight")]
            public int OverlayClientHeight { get; set; }

            /// <summary>
            /// Reason and the identifier fields below are plain strings with empty defaults;
            /// nothing here checks that they match each other.
            /// </summary>
            [JsonPropertyName("reason")]
            public string Reason { get; set; } = "";

            [JsonPropertyName("selectedNodeId")]
            public string SelectedNodeId { get; set; } = "";

            [JsonPropertyName("nodeId")]
            public string NodeId { get; set; } = "";

            [JsonPropertyName("contentType")]
            public string ContentType { get; set; } = "";

            [JsonPropertyName("overlayCardKey")]
            public string OverlayCardKey { get; set; } = "";

            [JsonPropertyName("overlayCardKind")]
            public string OverlayCardKind { get; set; } = "";

            [JsonPropertyName("overlayContentKey")]
            public string OverlayContentKey { get; set; } = "";

            /// <summary>
            /// OverlaySourceEpoch is typed as string, so under default options a bare JSON number
            /// in this key fails to bind; the value has to arrive as a JSON string.
            /// </summary>
            [JsonPropertyName("overlaySourceEpoch")]
            public string OverlaySourceEpoch { get; set; } = "";

            [JsonPropertyName("sourceRootClass")]
            public string SourceRootClass { get; set; } = "";

            [JsonPropertyName("overlayRootClass")]
            public string OverlayRootClass { get; set; } = "";

            [JsonPropertyName("sourceResponseClass")]
            public string SourceResponseClass { get; set; } = "";

            [JsonPropertyName("overlayResponseClass")]
            public string OverlayResponseClass { get; set; } = "";

            /// <summary>
            /// Snippets hold text exactly as deserialized; nothing in this class trims them or
            /// limits their length.
            /// </summary>
            [JsonPropertyName("sourceHtmlSnippet")]
            public string SourceHtmlSnippet { get; set; } = "";

            [JsonPropertyName("overlayHtmlSnippet")]
            public string OverlayHtmlSnippet { get; set; } = "";

            [JsonPropertyName("sourceTextSnippet")]
            public string SourceTextSnippet { get; set; } = "";

            [JsonPropertyName("overlayTextSnippet")]
            public string OverlayTextSnippet { get; set; } = "";
        }
    }
}
