/*
 * Names the string keys for a business automation node's fields: its semantic type, kind and role,
 * human review and external wait data, external actions and observations, graph pins and edges,
 * run results, tool and Codex run details, and director layout metadata. The class holds constants
 * only, and apart from SemanticType and TaskRequest every key carries an Automation or
 * CanvasDirector prefix.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ZalvoTo.Shared.Services;

public static class BusinessAutomationNodeKeys
{
    /// <summary>
    /// SemanticType matches the key text in the agent command, code note and remote fleet key
    /// classes; SemanticTypeValue is what that key holds for these nodes.
    /// </summary>
    public const string SemanticType = "SemanticType";
    public const string SemanticTypeValue = "BusinessAutomationNode";
    public const string NodeKind = "AutomationNodeKind";
    public const string NodeRole = "AutomationNodeRole";
    public const string ParentTaskNodeId = "AutomationParentTaskNodeId";
    /// <summary>
    /// TaskRequest breaks the Automation prefix pattern with "CanvasTaskUserRequest", so a search
    /// for Automation keys will miss it.
    /// </summary>
    public const string TaskRequest = "CanvasTaskUserRequest";
    /// <summary>
    /// Human review keys pair a question and a waiting body with the answer and the time it was
    /// answered, in UTC.
    /// </summary>
    public const string HumanReviewQuestion = "AutomationHumanReviewQuestion";
    public const string HumanReviewWaitingBody = "AutomationHumanReviewWaitingBody";
    public const string HumanReviewAnswer = "AutomationHumanReviewAnswer";
    public const string HumanReviewAnsweredAtUtc = "AutomationHumanReviewAnsweredAtUtc";
    /// <summary>
    /// External wait keys store a condition and the observation made against it, each with a
    /// companion hash key, plus the observation source and time.
    /// </summary>
    public const string ExternalWaitCondition = "AutomationExternalWaitCondition";
    public const string ExternalWaitConditionHash = "AutomationExternalWaitConditionHash";
    public const string ExternalWaitWaitingBody = "AutomationExternalWaitWaitingBody";
    public const string ExternalWaitObservation = "AutomationExternalWaitObservation";
    public const string ExternalWaitObservationHash = "AutomationExternalWaitObservationHash";
    public const string ExternalWaitObservationSource = "AutomationExternalWaitObservationSource";
    public const string ExternalWaitObservedAtUtc = "AutomationExternalWaitObservedAtUtc";
    public const string BusinessOutcomeKind = "AutomationBusinessOutcomeKind";
    public const string BusinessOutcomeValue = "AutomationBusinessOutcomeValue";
    /// <summary>
    /// External action keys cover what to act on (target, verb, payload, amount, evidence), a scope
    /// hash, and the receipt with its own hash, source, recording time and outcome.
    /// </summary>
    public const string ExternalActionTarget = "AutomationExternalActionTarget";
    public const string ExternalActionVerb = "AutomationExternalActionVerb";
    public const string ExternalActionPayload = "AutomationExternalActionPayload";
    public const string ExternalActionAmount = "AutomationExternalActionAmount";
    public const string ExternalActionEvidence = "AutomationExternalActionEvidence";
    public const string ExternalActionScopeHash = "AutomationExternalActionScopeHash";
    public const string ExternalActionReceipt = "AutomationExternalActionReceipt";
    public const string ExternalActionReceiptHash = "AutomationExternalActionReceiptHash";
    public const string ExternalActionReceiptSource = "AutomationExternalActionReceiptSource";
    public const string ExternalActionRecordedAtUtc = "AutomationExternalActionRecordedAtUtc";
    public const string ExternalActionOutcome = "AutomationExternalActionOutcome";
    /// <summary>
    /// Observe keys hold a URL and title and description match text, along with a scope hash and a
    /// receipt path with its hash and source.
    /// </summary>
    public const string ExternalObserveUrl = "AutomationExternalObserveUrl";
    public const string ExternalObserveTitleContains = "AutomationExternalObserveTitleContains";
    public const string ExternalObserveDescriptionContains = "AutomationExternalObserveDescriptionContains";
    public const string ExternalObserveScopeHash = "AutomationExternalObserveScopeHash";
    public const string ExternalObserveReceiptPath = "AutomationExternalObserveReceiptPath";
    public const string ExternalObserveReceiptHash = "AutomationExternalObserveReceiptHash";
    public const string ExternalObserveSource = "AutomationExternalObserveSource";
    /// <summary>
    /// Several constants below end in Json but their key text does not, e.g. InputPinsJson is
    /// "AutomationInputPins".
    /// </summary>
    public const string DisplayLabel = "AutomationNodeLabel";
    public const string Description = "AutomationNodeDescription";
    public const string GraphSchemaVersion = "AutomationGraphSchemaVersion";
    public const string InputPinsJson = "AutomationInputPins";
    public const string OutputPinsJson = "AutomationOutputPins";
    public const string ResultPinsJson = "AutomationResultPins";
    public const string OutgoingEdgesJson = "AutomationOutgoingEdges";
    public const string RunHistoryJson = "AutomationRunHistory";
    public const string ResultPolicy = "AutomationResultPolicy";
    /// <summary>
    /// Keys from LastRunAtUtc to LastRunContextTruncated describe the most recent run, beside
    /// RunHistoryJson and RunCount for runs overall.
    /// </summary>
    public const string RunState = "AutomationRunState";
    public const string LastRunAtUtc = "AutomationLastRunAtUtc";
    public const string LastRunSummary = "AutomationLastRunSummary";
    public const string Instruction = "AutomationInstruction";
    public const string LastOutput = "AutomationLastOutput";
    public const string LastRunError = "AutomationLastRunError";
    public const string LastRunStatus = "AutomationLastRunStatus";
    public const string LastRunStatusLabel = "AutomationLastRunStatusLabel";
    public const string LastRunSourceMode = "AutomationLastRunSourceMode";
    public const string LastRunEvidenceCount = "AutomationLastRunEvidenceCount";
    public const string LastRunIsFallback = "AutomationLastRunIsFallback";
    public const string LastRunIsPartial = "AutomationLastRunIsPartial";
    public const string LastRunContextSourceCount = "AutomationLastRunContextSourceCount";
    public const string LastRunContextSourceTitles = "AutomationLastRunContextSourceTitles";
    public const string LastRunContextSnapshotHash = "AutomationLastRunContextSnapshotHash";
    public const string LastRunContextTruncated = "AutomationLastRunContextTruncated";
    public const string RunCount = "AutomationRunCount";
    public const string GeneratedGraphObjective = "AutomationGeneratedGraphObjective";
    public const string TemplateKey = "AutomationTemplateKey";
    /// <summary>
    /// Inferred kind and role keys are separate from NodeKind and NodeRole above, so an inferred
    /// value and a set value can be kept side by side.
    /// </summary>
    public const string InferredKind = "AutomationInferredKind";
    public const string InferredRole = "AutomationInferredRole";
    public const string ToolPolicy = "AutomationToolPolicy";
    public const string ToolHints = "AutomationToolHints";
    public const string OutputType = "AutomationOutputType";
    public const string ApprovalPolicy = "AutomationApprovalPolicy";
    public const string RequiredEvidence = "AutomationRequiredEvidence";
    public const string ExternalActionPolicy = "AutomationExternalActionPolicy";
    public const string LastRunToolsUsed = "AutomationLastRunToolsUsed";
    public const string LastRunToolWarnings = "AutomationLastRunToolWarnings";
    /// <summary>
    /// Codex keys record the last Codex run's provider, thread, owner node, turn and sandbox;
    /// LastCodexChangedFilesJson is one of three keys here whose text keeps the Json suffix.
    /// </summary>
    public const string LastCodexProvider = "AutomationLastCodexProvider";
    public const string LastCodexThreadId = "AutomationLastCodexThreadId";
    public const string LastCodexOwnerNodeId = "AutomationLastCodexOwnerNodeId";
    public const string LastCodexTurnId = "AutomationLastCodexTurnId";
    public const string LastCodexSandbox = "AutomationLastCodexSandbox";
    public const string LastCodexChangedFilesJson = "AutomationLastCodexChangedFilesJson";
    public const string LastCodexCommandLogSummary = "AutomationLastCodexCommandLogSummary";
    public const string LastCodexApprovalSummary = "AutomationLastCodexApprovalSummary";
    public const string LastCodexToolSummary = "AutomationLastCodexToolSummary";
    /// <summary>
    /// Director keys use a CanvasDirector prefix instead of Automation; they tie a node to a
    /// director run and operation, a base revision, a status, and a layout mode, seed, version and
    /// lock, with start and completion times in UTC.
    /// </summary>
    public const string DirectorRunId = "CanvasDirectorRunId";
    public const string DirectorOperationId = "CanvasDirectorOperationId";
    public const string DirectorBaseRevision = "CanvasDirectorBaseRevision";
    public const string DirectorCreatedBy = "CanvasDirectorCreatedBy";
    public const string DirectorStatus = "CanvasDirectorStatus";
    public const string DirectorSourceNodeIdsJson = "CanvasDirectorSourceNodeIdsJson";
    public const string DirectorLayoutHintJson = "CanvasDirectorLayoutHintJson";
    public const string DirectorLayoutMode = "CanvasDirectorLayoutMode";
    public const string DirectorLayoutSeed = "CanvasDirectorLayoutSeed";
    public const string DirectorLayoutVersion = "CanvasDirectorLayoutVersion";
    public const string DirectorLayoutLocked = "CanvasDirectorLayoutLocked";
    public const string DirectorStartedAtUtc = "CanvasDirectorStartedAtUtc";
    public const string DirectorCompletedAtUtc = "CanvasDirectorCompletedAtUtc";
}
