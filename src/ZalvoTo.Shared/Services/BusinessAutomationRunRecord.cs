using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// One entry of a node's stored run history. Nothing reads single fields of it yet, so every
/// field is kept as read and written back unchanged.
/// </summary>
public sealed class BusinessAutomationRunRecord
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Fields { get; set; }
}
