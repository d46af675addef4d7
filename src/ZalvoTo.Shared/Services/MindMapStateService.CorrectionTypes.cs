/*
 * Private nested data types for the partial MindMapStateService, holding correction, decision,
 * failure-notice and plan-amendment values with no logic of their own.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services
{
    public partial class MindMapStateService : ZalvoTo.Core.Interfaces.IMindMapService
    {
        /// <summary>
        /// Records compare by value, but OutputAfter is an array, so it compares by reference, not
        /// by its contents.
        /// </summary>
        private sealed record CodeCorrection(
            Guid Root,
            Guid Source,
            Guid Failed,
            Guid Output,
            Guid Revise,
            Guid Recheck,
            string Project,
            string Directory,
            string GoalHash,
            string SourceHash,
            string FailureHash,
            string CheckInstruction,
            Guid[] OutputAfter,
            string Status);

        private sealed record ConfirmedTaskDecision(Guid NodeId, string Question, string Answer, string AnsweredAtUtc);

        /// <summary>
        /// A mutable class, so every holder of one instance sees changes to Reported.
        /// </summary>
        private sealed class FailureNoticeMarker { public int Reported; }

        private sealed record TaskPlanAmendmentState(Guid RootId, string GoalHash, string MissingHash, string Status, int Revision, IReadOnlyList<Guid> AddedNodeIds);

        private sealed record TaskPlanAdditionalWork(string Kind, string Title, string Instruction);

    }
}
