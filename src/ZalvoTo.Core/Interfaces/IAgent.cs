/*
 * Common agent contract: take input text and asynchronously return reply text.
 */
namespace ZalvoTo.Core.Interfaces;

public interface IAgent
{
    Task<string> ExecuteAsync(string input);
}
