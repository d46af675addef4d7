using System.IO;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// The state objects that the reviewed code correction save and the program reservation release
/// (MindMapStateService.ProgramSaving.cs) hand to their board mutation and lookups.
/// </summary>
public partial class MindMapStateService : IMindMapService
{
    /// <summary>A reviewed code correction being saved: once its file is verified, PutOnTaskRoot puts it on the Task root.</summary>
    private sealed class CodeCorrectionSave
    {
        public MindMapStateService service = null!;
        public CodeCorrection state = null!;
        public CancellationToken ct;
        public string previous = null!;
        public string json = "";

        /// <summary>
        /// Runs as the board owner's mutation: the stored correction must still be the one the save
        /// started from, so two writers cannot both replace it.
        /// </summary>
        internal void PutOnTaskRoot()
        {
            var target = service.GetNodeClone(state.Root) ?? throw new OperationCanceledException(ct);
            if (target.Metadata.GetValueOrDefault(CodeCorrectionKey) != previous)
                throw new IOException("The saved correction changed. No new request was sent.");
            target.Metadata[CodeCorrectionKey] = json;
            service.ReplaceNodeSnapshotWithoutUndo(target, false, true, true);
        }
    }

    /// <summary>Finds the run and block whose reservation is released.</summary>
    private sealed class RunBlockMatch
    {
        public Guid runId;
        public Guid blockId;
        internal bool IsRun(TaskBusinessProgramRun run) => run.Id == runId;
        internal bool IsBlock(TaskBusinessProgramRunBlockState block) => block.BlockId == blockId;
    }
}
