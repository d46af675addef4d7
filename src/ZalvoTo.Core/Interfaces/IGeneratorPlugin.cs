/*
 * Plugin contract: display metadata, an async knowledge-base string, and prompt execution against
 * an untyped state object.
 */
namespace ZalvoTo.Core.Interfaces
{
    public interface IGeneratorPlugin
    {
        string Name { get; }
        string IconClass { get; }
        string Description { get; }

        Task<string> GetKnowledgeBaseAsync();
        Task ExecuteAsync(string userPrompt, object stateService);
    }
}
