/*
 * Runs a user request through the concept runtime and returns the value left in result slot 0x8 as
 * text. Input is used as IR JSON directly, unwrapped from an {"ir": "..."} string wrapper, or,
 * when neither fits and an LLM client was supplied, translated to IR by a chat call. The IR is
 * then parsed, checked by the verifier against the registry and executed. Failures during parse,
 * verify or execution are returned as an "Error:" string with format hints rather than thrown.
 */
using System.Text.Json;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Services.ConceptRuntime;
using ZalvoTo.Core.Services.OpenAiCompat;

namespace ZalvoTo.Core.Agents;

// Executes ConceptSequence IR against IConceptRegistry.
public sealed class ConceptAgent : IAgent
{
    /// <summary>
    /// The translation prompt tells the model to put the final answer in this slot, and
    /// ExecuteAsync reads it after execution.
    /// </summary>
    private const ulong ResultSlot = 0x8;
    private readonly IConceptRegistry _registry;
    private readonly ConceptVerifier _verifier;
    private readonly OpenAiCompatClient? _llm;

    public ConceptAgent(
        IConceptRegistry registry,
        ConceptVerifier verifier,
        OpenAiCompatClient? llmClient = null)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
        _llm = llmClient;
    }

    public async Task<string> ExecuteAsync(string input)
    {
        if (input is null) input = string.Empty;

        // A null result means the input is not recognizable IR, so plain text goes on to
        // translation.
        var iRaw = TryExtractIr(input);
        if (string.IsNullOrWhiteSpace(iRaw))
        {
            if (_llm is null)
            {
                return "Concept mode requires IR JSON input, or configure an API key/model so the agent can translate text to IR.";
            }

            // Translation runs outside the try block, so an unparsable model reply or one without
            // "instructions" reaches the caller as an exception.
            iRaw = await TranslateTextToIrAsync(input).ConfigureAwait(false);
        }

        try
        {
            var seq = ConceptSequence.FromJson(iRaw);
            _verifier.Verify(seq, _registry);

            // A new runtime is built for each call, so the result is read from this execution's
            // root memory.
            var runtime = new ConceptRuntime(_registry, _verifier);
            runtime.Execute(seq);

            var slot = runtime.RootMemory.Get(ResultSlot);
            // Get may return null or an entry with a null value, and both count as unset.
            if (slot?.Value is not null)
                return slot.Value.ToString() ?? string.Empty;

            return $"OK (executed), but result slot 0x0000000000000008 is <unset>.";
        }
        catch (Exception ex)
        {
            var hint = "Hint: IR의 슬롯/ID는 반드시 0x[0-9a-f]{16} 문자열이어야 합니다 (예: 0x0000000000000001). " +
                       "CALL/FLOW target은 0x... 또는 $<canonical-signature>만 허용됩니다. 'ans_0' 같은 라벨은 허용되지 않습니다.";
            return $"Error: {ex.GetType().Name}: {ex.Message}\n{hint}";
        }
    }

    private static string? TryExtractIr(string input)
    {
        var trimmed = (input ?? string.Empty).Trim();
        if (trimmed.Length == 0) return null;

        // If the user pasted raw JSON IR, pass it through.
        if (trimmed.StartsWith("{", StringComparison.Ordinal) && trimmed.Contains("\"instructions\"", StringComparison.OrdinalIgnoreCase))
            return trimmed;

        // If the user passed wrapper JSON: {"ir":"{...}"}, unwrap it.
        if (trimmed.StartsWith("{", StringComparison.Ordinal) && trimmed.Contains("\"ir\"", StringComparison.OrdinalIgnoreCase))
        {
            // Malformed wrapper JSON, or an "ir" property that is not a string, falls through to
            // null, which sends the input to translation or to the no-client message.
            try
            {
                using var doc = JsonDocument.Parse(trimmed);
                if (doc.RootElement.TryGetProperty("ir", out var irEl) && irEl.ValueKind == JsonValueKind.String)
                    return irEl.GetString();
            }
            catch
            {
                // ignore
            }
        }

        return null;
    }

    private async Task<string> TranslateTextToIrAsync(string userPrompt)
    {
        // Very small instruction: produce IR JSON only.
        const string system = """
You translate a user request into a ConceptSequence IR JSON for a 4-op concept runtime. Return ONLY valid JSON (no markdown, no extra text).
""";

        var user = $@"User request:
{userPrompt}

Output requirements:
- Output MUST be a single JSON object with top-level keys: ""literals"" and ""instructions"".
- Use only ops in [SET,CALL,FLOW,RETURN,JUMP,JUMP_IF_FALSE].
- CRITICAL: Every slot/id MUST be a STRING in hex form: ""0x"" + 16 hex chars (example: ""0x0000000000000001""). Do NOT invent labels like ""ans_0"".
- Prefer signature references for CALL/FLOW targets using $ prefix, e.g. ""target"": ""$ZalvoTo.Kernel.Add(System.Double,System.Double)"".
- For all slots/args, use hex strings: literals[].id, instructions[].args[], dstSlot/srcSlot.
- Put the final answer into dstSlot 0x0000000000000008.
- Use numeric literals for numbers.
- If you cannot express the request, still return a JSON object with an empty instruction list.

Schema example:
{{""literals"":[{{""id"":""0x0000000000000001"",""type"":""int"",""value"":1}}],""instructions"":[{{""op"":""RETURN"",""srcSlot"":""0x0000000000000001""}}]}}";

        // The null-forgiving access holds because ExecuteAsync only calls this after confirming a
        // client exists.
        var resp = await _llm!.ChatAsync(system, user).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(resp);
        var root = doc.RootElement;
        // Only the presence of "instructions" is checked here, and everything else is left to
        // parsing and verification.
        if (!root.TryGetProperty("instructions", out _))
            throw new InvalidOperationException("LLM returned JSON but missing 'instructions'.");

        // Return the IR as JSON text.
        return root.GetRawText();
    }
}
