/*
 * Declares a single check, CanReplay, which each implementer answers with a yes-or-no result for a
 * given UndoRedoReplayDirection.
 */
namespace ZalvoTo.Shared.Services.UndoRedo;

public interface IUndoRedoReplayGuard
{
    bool CanReplay(UndoRedoReplayDirection direction);
}
