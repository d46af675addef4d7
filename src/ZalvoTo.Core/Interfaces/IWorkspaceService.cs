/*
 * Takes a root path through Initialize and resolves asset, database, per-board and AI paths from
 * it.
 */
namespace ZalvoTo.Core.Interfaces
{
    public interface IWorkspaceService
    {
        string RootPath { get; }
        bool IsInitialized { get; }

        void Initialize(string rootPath);

        string GetAssetPath(string filename);

        string GetDbPath();

        string GetBoardPath(Guid boardId);

        string GetAiPath();
    }
}
