/*
 * Picks the agent for an execution mode: "PureLLM" (case-insensitive, surrounding spaces ignored)
 * yields a PureLlmAgent and requires a client, while any other value, including null or empty,
 * yields a ConceptAgent whose LLM client stays optional.
 */
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Services.ConceptRuntime;
using ZalvoTo.Core.Services.OpenAiCompat;

namespace ZalvoTo.Core.Agents;

public static class AgentFactory
{
    public static IAgent Create(
        string executionMode,
        IConceptRegistry conceptRegistry,
        OpenAiCompatClient? llmClient = null)
    {
        if (conceptRegistry is null) throw new ArgumentNullException(nameof(conceptRegistry));

        var mode = (executionMode ?? string.Empty).Trim();
        if (mode.Equals("PureLLM", StringComparison.OrdinalIgnoreCase))
        {
            if (llmClient is null) throw new InvalidOperationException("PureLLM mode requires an LLM client.");
            return new PureLlmAgent(llmClient);
        }

        // Concept is the default mode.
        return new ConceptAgent(conceptRegistry, new ConceptVerifier(), llmClient);
    }
}
