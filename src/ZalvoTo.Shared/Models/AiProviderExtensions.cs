namespace ZalvoTo.Shared.Models;

public static class AiProviderExtensions
{
    /// <summary>Providers that run a command-line program on this machine through the bridge.</summary>
    public static bool IsLocalCliProvider(this AiProvider provider) =>
        provider is AiProvider.OpenAiCodex or AiProvider.GoogleGeminiCli;
}
