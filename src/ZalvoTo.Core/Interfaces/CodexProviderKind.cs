/*
 * Lists provider kinds, and the attribute makes JSON carry member names instead of numbers.
 */
using System.Text.Json.Serialization;

namespace ZalvoTo.Core.Interfaces;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CodexProviderKind
{
    TypeScriptSdk,
    AppServerJsonRpc,
    LegacyExec,
    Unavailable,
    Cli,
    Gemini,
    ChatGptSubscription,
    Unknown
}
