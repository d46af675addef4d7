using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Metadata keys, checkpoint file names and limits that the task, correction, review and layout
/// pieces share. Changing a key string makes values saved under the old one unreachable.
/// </summary>
public partial class MindMapStateService : IMindMapService
{
    // ---- Node metadata keys ----
    private const string TaskValidationCorrectionKey = "TaskValidationCorrectionV1";
    /// <summary>"revise" on the draft step of a correction, "validate" on its recheck.</summary>
    private const string TaskValidationCorrectionStepKey = "TaskValidationCorrectionStepV1";
    private const string TaskValidationCorrectionReviewedHashKey = "TaskValidationCorrectionReviewedHashV1";
    /// <summary>"true" on a step the plan added that may only produce text.</summary>
    private const string TaskPlanAdditionalTextOnlyKey = "TaskPlanAdditionalTextOnlyV1";
    private const string TaskPlanAmendmentKey = "TaskPlanAmendmentV1";
    private const string CodeCorrectionKey = "CodeCorrectionV1";
    private const string CanvasFollowUpStartedKey = "CanvasFollowUpStartedV1";
    private const string CanvasPlanningTimingKey = "CanvasPlanningTimingV1";
    private const string BrowserEvidenceKey = "TaskBrowserEvidenceV1";
    private const string BusinessAllowanceReviewsKey = "CanvasBusinessAllowanceReviewsV1";
    private const string CanvasBusinessAttachmentKey = "CanvasBusinessAttachmentV1";
    private const string CanvasContinuationMembersKey = "CanvasBusinessContinuationMembersV1";
    private const string MindCanvasAgentCustomColorMetadataKey = "MindCanvasAgentCustomColor";
    private const string RequestedMediaOperationMetadataKey = "RequestedMediaOperation";
    private const string ValidationSignatureMetadataKey = "TaskValidationSignatureV1";
    private const string StepStatusKey = "TaskStepStatus";

    // ---- Checkpoint files in the Task workspace ----
    private const string TaskValidationCorrectionFile = "validation-correction.json";
    private const string TaskPlanAmendmentFile = "plan-amendment.json";
    private const string CodeCorrectionFile = "code-correction.json";

    // ---- Limits and sizes ----
    /// <summary>Minutes a review ticket stays valid; also the report's height margin in pixels.</summary>
    private const int MindCanvasAgentReportHeightSafety = 30;
    private const int MindCanvasAgentExecutionReportWidth = 1_200;
    private const int MindCanvasAgentConsoleLogLimit = 200;
    private const int ChatNoteEstimatedLineHeight = 22;
    private const int SearchWorkerSyncDebounceMs = 250;
    private const int AutoSaveMovementDebounceMs = 500;
    private static readonly TimeSpan AutoSaveIdleGraceWindow = TimeSpan.FromSeconds(2);
    /// <summary>Minutes an automatic repair run may take.</summary>
    private const int PrototypeAutoRepairMinutes = 20;
    /// <summary>Largest reviewed request text and largest saved correction record, in characters.</summary>
    private const int ImagePromptContextMaxTotalChars = 48_000;
    private const int DocumentEditMaxOutputTokens = 16_000;
    private const int PlannerMaximumTokens = 8_000;
    private const int ProjectThumbnailWidth = 320;
    private const int PangDefaultNodeWidth = 400;
    private const int PangDefaultNodeHeight = 300;
    private const string DefaultGeneratedImageRequestSize = "1024x1024";
}
