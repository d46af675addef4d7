/*
 * Contract for a named tool that runs on a string-keyed argument map and can demand approval.
 */
namespace ZalvoTo.Core.Interfaces;

public interface IAgentTool
{
    string Name { get; }
    string Description { get; }
    bool RequiresApproval { get; }

    Task<string> ExecuteAsync(Dictionary<string, object> arguments, CancellationToken cancellationToken = default);
}
