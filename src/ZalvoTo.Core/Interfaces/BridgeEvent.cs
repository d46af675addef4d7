using System.Text.Json;

namespace ZalvoTo.Core.Interfaces;

/// <summary>
/// A push message from the bridge: Type names it ("FileChanged", "ChangeFeedItem",
/// "SymbolsUpdated", "GraphDelta", ...), Payload carries its JSON body, and the file fields say
/// which file changed and how. Timestamp is an ISO-8601 string as the bridge sends it.
/// </summary>
public class BridgeEvent
{
    public string Type { get; set; } = string.Empty;
    public string? Path { get; set; }
    public string? FilePath { get; set; }
    public string? ChangeType { get; set; }
    public string? Message { get; set; }
    public string? Timestamp { get; set; }
    public JsonElement Payload { get; set; }
}
