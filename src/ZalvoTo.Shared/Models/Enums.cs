/*
 * Holds the shared enumerations that name AI providers, input modes, media endpoint shapes,
 * managed workloads and model tiers, point billing modes, billing kinds and media operations; they
 * carry values only, no behavior.
 */
namespace ZalvoTo.Shared.Models;

public enum AiProvider
{
    LocalOllama,
    BYOK,
    ManagedCloud,
    OpenAiCodex,
    GoogleGeminiCli,
    ZalvoTo
}

public enum GlobalAiInputMode
{
    /// <summary>
    /// Explicit values fix each integer, and ChatbotText reuses 0, so it equals Text in every
    /// comparison.
    /// </summary>
    Text = 0,
    Image = 1,
    Video = 2,
    Chat = 3,
    Smart = 4,
    Medium = 5,
    // The fleet's text chat runs are quoted as text.
    ChatbotText = Text,
}

public enum MediaEndpointKind
{
    Json = 0,
    UnifiedMultipart = 1
}

public enum SmartManagedAiWorkload
{
    General,
    Planning,
    Research,
    Coding,
    Translation,
    Summarization,
    Formatting,
    Classification,
    Extraction,
    Review,
    FinalSynthesis,
}

public enum SmartManagedAiModelTier
{
    Economy,
    Balanced,
    HighCapability,
    Specialist,
}

public enum PointBillingMode
{
    Disabled,
    Simulation,
    Sandbox,
    Live,
}

public enum BillingKind
{
    FixedPoints,
    ServiceFeeOnly,
    Free,
    ManualFixed,
    Unavailable,
    SubscriptionReserved,
}

public enum MediaOperationKind
{
    None,
    TextToImage,
    ImageToImage,
    InpaintImage,
    TextToVideo,
    ImageToVideo,
    MultiImageToVideo,
}
