/*
 * Marks a replayed step as a first execution, an undo or a redo.
 */
namespace ZalvoTo.Shared.Services.UndoRedo;

public enum UndoRedoReplayDirection
{
    Execute,
    Undo,
    Redo
}
