/*
 * Declares private immutable records that bundle a preview view with the hashes, stamps, ids and
 * board owner captured alongside it, plus a mutable holder for a staged node decision.
 * StagedNodeDecision pairs a pending view and board id with a boolean completion source that
 * callers can await until a result is set.
 */
using Microsoft.AspNetCore.Components;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Services;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    private sealed record ScheduledTaskSeed(
        ScheduledTaskState State,
        string WorkspaceToken,
        string ReferenceHash);

    private sealed record ScheduledNowApproval(
        ScheduledStartReview View,
        string SavedHash,
        string Fingerprint);

    private sealed record ScheduleApproval(
        ScheduledTaskPreview View,
        BoardMutationOwner Board,
        Guid[] References,
        string ReferenceHash,
        string ModelsStamp);

    private sealed record RecoveryConsent(
        TaskRecoveryPreview View,
        BoardMutationOwner Board,
        string Stamp,
        AiProvider Provider,
        CodeCorrection? CodeCorrection = null);

    private sealed record PrototypeAutoRepairConsent(
        TaskPrototypeAutoRepairPreview View,
        TaskPrototypeBrowserInputs Inputs,
        string Actions,
        string ActionsStamp,
        string SettingsStamp,
        BoardMutationOwner Board,
        string Project,
        string BrowserRequestId,
        string ExpectedSourceHash);

    /// <summary>
    /// Holds the ids of the correction's nodes with three hashes, a status string and a revision
    /// counter; since the properties are init-only, changes require a with-expression.
    /// </summary>
    private sealed record TaskValidationCorrectionState(
        Guid RootId,
        Guid SourceId,
        Guid FailedCheckId,
        Guid OutputId,
        Guid ReviseId,
        Guid RecheckId,
        string GoalHash,
        string SourceHash,
        string FeedbackHash,
        string Status,
        int Revision);

    /// <summary>
    /// A reviewer-staged cognitive node awaiting the founder's decision.
    /// </summary>
    private sealed class StagedNodeDecision
    {
        /// <summary>
        /// View can be reassigned after construction, while BoardId stays fixed.
        /// </summary>
        internal TaskStagedNodePending View;
        internal readonly Guid BoardId;
        internal TaskCompletionSource<bool> Choice;

        public StagedNodeDecision(TaskStagedNodePending view, Guid boardId)
        {
            View = view;
            BoardId = boardId;
            // RunContinuationsAsynchronously keeps code awaiting Choice from running inline on the
            // thread that sets its result.
            Choice = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }
}
