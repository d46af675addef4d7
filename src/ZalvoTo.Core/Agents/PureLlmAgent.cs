/*
 * Forwards each input unchanged to the chat client with one fixed system prompt and returns the
 * model's reply text, keeping no history between calls.
 */
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Services.OpenAiCompat;

namespace ZalvoTo.Core.Agents;

// Simple conversational agent backed by OpenAiCompatClient.
public sealed class PureLlmAgent : IAgent
{
    private const string DefaultSystemPrompt = "You are a helpful AI assistant.";
    private readonly OpenAiCompatClient _client;
    private readonly string _system;

    public PureLlmAgent(OpenAiCompatClient client, string? systemPrompt = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        // A null, empty or whitespace-only prompt falls back to the default.
        _system = string.IsNullOrWhiteSpace(systemPrompt) ? DefaultSystemPrompt : systemPrompt!;
    }

    public Task<string> ExecuteAsync(string input)
    {
        if (input is null) input = string.Empty;
        return _client.ChatAsync(_system, input);
    }
}
