/*
 * Exposes a concept kernel to an agent host as a plugin that supplies five tools and a prompt
 * fragment describing the IR rules. The tools share the static ConceptKernel.Registry:
 * DefineComposite parses an IR string into a ConceptSequence and registers it under a 64-bit id,
 * and Execute later runs a sequence against that same registry, so a composite used as a FLOW
 * target must be defined first. Hash64 derives such an id from a signature. DefineComposite and
 * Embed both upsert rows into a SQLite concept store, keyed by that hashed signature, and each
 * carries over the fields the other one wrote.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Services.ConceptRuntime;
using ZalvoTo.Shared.System;
using ZalvoTo.Kernel.Store;

namespace ZalvoTo.Plugins.Concept
{
    /// <summary>
    /// InitializeAsync does no work, so the tools are usable as soon as the plugin is constructed.
    /// </summary>
    public sealed class ConceptAgentPlugin : IAgentPlugin
    {
        public string PluginId => "Concept";
        public string DisplayName => "Concept Kernel";
        public int PromptPriority => 10;

        public Task InitializeAsync() => Task.CompletedTask;

        public IEnumerable<IAgentTool> GetTools()
        {
            // GetTools is an iterator, so each enumeration creates new tool objects; none of them
            // keeps instance state, and what persists lives in ConceptKernel.Registry and the
            // database.
            yield return new ConceptKernelHelpTool();
            yield return new ConceptHash64Tool();
            yield return new ConceptDefineCompositeTool();
            yield return new ConceptEmbedTool();
            yield return new ConceptExecuteTool();
        }

        public string GetPromptFragment()
        {
            // The fragment sets the argument encoding the tools depend on. IDs travel as hex
            // strings because a JSON number holds only 53 bits of integer precision. ir is one
            // JSON string, which Execute and DefineComposite read with ToString before parsing.
            return @"Concept Kernel (Phase 1) rules:
- All Concept IDs and slot IDs MUST be hex strings: 0x[0-9a-f]{16} (lowercase preferred).
- Never send 64-bit IDs as JSON numbers (they may lose precision). Always send as hex strings.
- IR must be passed to Concept.Execute as a single string argument: {""ir"": ""JSON_STRING""}.
- IR format: { ""literals"": [...], ""instructions"": [...] }.
- Supported ops: SET, CALL, FLOW, RETURN (op may be a string).
- User slots must be < 0x0000000080000000. Kernel param slots are >= 0x0000000080000000.
- FLOW maps args into kernel params P0=0x0000000080000000, P1=0x0000000080000001, ...
- RETURN inside a FLOW writes back into the caller's dstSlot (DPS write-back). Missing RETURN = void (dst unchanged).
Tool flow recommendation:
1) Use Concept.KernelHelp to see built-in native signatures + IDs.
2) Use Concept.Hash64 to compute an ID from a canonical signature.
3) Use Concept.DefineComposite to register a composite for FLOW targets (id + ir string).
4) Use Concept.Execute to run an IR. Use optional watch to inspect slots: {""watch"": ""[\""0x...\"",\""0x...\""]""}.

Example: calling Concept.Execute (note: ir is a JSON string, so quotes must be escaped):
{""thought"":""IR 실행"",""tool"":""Concept.Execute"",""arguments"":{""ir"":""{\""literals\"":[],\""instructions\"":[{\""op\"":\""RETURN\""}]}""}}";
        }

        public bool IsActiveForMode(string executionMode)
        {
            // Keep it simple: show Concept tools only in Concept mode (or if mode is unset).
            if (string.IsNullOrWhiteSpace(executionMode))
                return true;
            // A null, empty or whitespace mode counts as active. Otherwise only "Concept" in any
            // letter case matches, so "concept" gives true and "Chat" gives false.
            return executionMode.Equals("Concept", StringComparison.OrdinalIgnoreCase);
        }
    }

    public sealed class ConceptHash64Tool : IAgentTool
    {
        public string Name => "Concept.Hash64";
        public string Description => "Compute stable hash64 Concept ID from canonical signature. Args: signature (string). Returns hex string 0x........ (lowercase).";
        public bool RequiresApproval => false;

        public Task<string> ExecuteAsync(Dictionary<string, object> arguments, CancellationToken cancellationToken = default)
        {
            // Both a missing key and an explicit null value give an error string; the tools report
            // argument problems as returned text.
            if (!arguments.TryGetValue("signature", out var sigObj) || sigObj == null)
                return Task.FromResult("Error: 'signature' argument required");
            // Any argument object is turned into text with ToString and hashed exactly as given,
            // without trimming, so outer spaces change the resulting id.
            var sig = sigObj.ToString() ?? "";
            // The result is the hex form of Hash64 over the text. DefineComposite recomputes the
            // same hash to check a supplied signature, and Embed uses it as the row key.
            var id = ConceptId.ToHex64(ConceptKernel.Hash64(sig));
            return Task.FromResult(id);
        }
    }

    public sealed class ConceptDefineCompositeTool : IAgentTool
    {
        public string Name => "Concept.DefineComposite";
        public string Description => "Define/register a composite concept sequence. Args: id (hex string 0x...), ir (JSON_STRING). Optional: signature (string, must match id), category (string), description (string), conceptType ('Axiom'|'Fact'), dbPath (string). If signature/description/category is provided, this tool will also try to upsert into the SQLite concept store (best-effort).";
        public bool RequiresApproval => false;

        public async Task<string> ExecuteAsync(Dictionary<string, object> arguments, CancellationToken cancellationToken = default)
        {
            if (!arguments.TryGetValue("id", out var idObj) || idObj == null)
                return "Error: 'id' argument required";
            if (!arguments.TryGetValue("ir", out var irObj) || irObj == null)
                return "Error: 'ir' argument required";

            var idHex = idObj.ToString() ?? "";
            var ir = irObj.ToString() ?? "";

            // The id is parsed before anything else, so the signature check below compares 64-bit
            // values rather than hex text.
            var id = ConceptId.ParseHex64(idHex);

            var sigObj = arguments.TryGetValue("signature", out var s) ? s : null;
            var signature = sigObj?.ToString();
            // A blank signature becomes null. Null skips the match check below and also blocks
            // persistence later.
            signature = string.IsNullOrWhiteSpace(signature) ? null : signature.Trim();
            if (!string.IsNullOrWhiteSpace(signature))
            {
                var computed = ConceptKernel.Hash64(signature);
                // A mismatch returns before registration, so nothing is registered or stored. The
                // message shows both hex ids so the caller can see which one the signature maps
                // to.
                if (computed != id)
                {
                    return $"Error: 'signature' does not match 'id'. signature->id={ConceptId.ToHex64(computed)}, id={ConceptId.ToHex64(id)}";
                }
            }

            var categoryObj = arguments.TryGetValue("category", out var cat) ? cat : null;
            var category = categoryObj?.ToString();

            var descObj = arguments.TryGetValue("description", out var d) ? d : null;
            var description = descObj?.ToString();

            var conceptTypeObj = arguments.TryGetValue("conceptType", out var t) ? t : null;
            var conceptType = conceptTypeObj?.ToString();
            // Defaults to "Axiom" when absent or blank; any other value is trimmed and passed
            // through unchecked.
            conceptType = string.IsNullOrWhiteSpace(conceptType) ? "Axiom" : conceptType.Trim();

            var dbPathObj = arguments.TryGetValue("dbPath", out var p) ? p : null;
            var dbPath = dbPathObj?.ToString();

            // The composite goes into the shared registry before any persistence attempt. It is
            // therefore available to Execute even when the database write is skipped or fails.
            var seq = ConceptSequence.FromJson(ir);
            ConceptKernel.Registry.RegisterComposite(id, seq);

            var msg = $"OK: composite defined {ConceptId.ToHex64(id)} (atoms={seq.Atoms.Count}, literals={seq.Literals.Count})";

            // Best-effort persistence: if caller provided signature and/or meta, upsert into SQLite.
            // Failure to persist should not fail the whole tool invocation.
            if (!string.IsNullOrWhiteSpace(signature) || !string.IsNullOrWhiteSpace(category) || !string.IsNullOrWhiteSpace(description))
            {
                // Persistence is attempted when at least one of signature, category or description
                // is non-blank. The default database path is filled in first.
                try
                {
                    if (string.IsNullOrWhiteSpace(dbPath))
                        dbPath = SQLiteConceptStore.DefaultDatabasePath;

                    // Signature is required for DB identity.
                    if (string.IsNullOrWhiteSpace(signature))
                    {
                        // With only a category or description there is no signature to derive the
                        // SQL key from. The registration still reports OK, with this note
                        // appended.
                        return msg + "\n" + "Note: persistence skipped (missing optional 'signature' argument).";
                    }

                    var store = new SQLiteConceptStore(dbPath);
                    await store.InitializeAsync(cancellationToken);

                    // Embed applies the same ToSqlKey conversion to the same hash, so both tools
                    // address one row for a given signature.
                    var sqlId = ConceptIdSql.ToSqlKey(id);
                    // The round-trip "o" format gives fixed-width ISO 8601 UTC text, which sorts
                    // lexically in time order.
                    var nowUtc = DateTime.UtcNow.ToString("o");

                    // Reading the existing row lets the upsert carry over CreatedUtc and any
                    // embedding fields Concept.Embed wrote earlier, instead of writing null for
                    // them.
                    ConceptConcept? existing = null;
                    if (store.TryGet(sqlId, out var got))
                        existing = got;

                    // Category falls back to "Composite.Dynamic" and a blank description becomes
                    // null. Body stores the IR string exactly as received.
                    await store.UpsertAsync(new ConceptConcept
                    {
                        Id = sqlId,
                        Signature = signature.Trim(),
                        Category = string.IsNullOrWhiteSpace(category) ? "Composite.Dynamic" : category,
                        ConceptType = conceptType,
                        CreatedUtc = existing?.CreatedUtc ?? nowUtc,
                        UpdatedUtc = nowUtc,
                        Description = string.IsNullOrWhiteSpace(description) ? null : description,
                        Body = ir,
                        Embedding = existing?.Embedding,
                        EmbeddingModel = existing?.EmbeddingModel,
                        EmbeddingUpdatedUtc = existing?.EmbeddingUpdatedUtc
                    }, cancellationToken);

                    msg += "\n" + $"OK: persisted to SQLite ({dbPath})";
                }
                catch (Exception ex)
                {
                    // Any exception from the store, including a cancellation, is folded into the
                    // message. The tool still reports the registration as OK.
                    msg += "\n" + $"Note: persistence failed (ignored): {ex.GetType().Name}: {ex.Message}";
                }
            }

            return msg;
        }
    }

    public sealed class ConceptExecuteTool : IAgentTool
    {
        public string Name => "Concept.Execute";
        public string Description => "Execute a ConceptSequence IR (4-op kernel). Transport: Args must be { ir: JSON_STRING }. Optional: watch (string|JSON array string|comma-separated) of slot hex strings to return after execution. IDs/slots must be hex strings 0x[0-9a-f]{16}.";
        public bool RequiresApproval => false;

        /// <summary>
        /// Each call builds a new ConceptVerifier and ConceptRuntime over the shared registry.
        /// Slots are read from this runtime's RootMemory, while composites defined earlier stay
        /// visible through the registry.
        /// </summary>
        public Task<string> ExecuteAsync(Dictionary<string, object> arguments, CancellationToken cancellationToken = default)
        {
            if (!arguments.TryGetValue("ir", out var irObj) || irObj == null)
                return Task.FromResult("Error: 'ir' argument required");

            var ir = irObj.ToString() ?? "";

            // Watch slots are parsed before the IR is parsed or run.
            var watch = TryParseWatchSlots(arguments);

            var seq = ConceptSequence.FromJson(ir);
            var verifier = new ConceptVerifier();
            var rt = new ConceptRuntime(ConceptKernel.Registry, verifier);
            rt.Execute(seq);

            var root = rt.RootMemory;

            if (watch.Count > 0)
            {
                var wsb = new System.Text.StringBuilder();
                wsb.AppendLine($"OK: executed (atoms={seq.Atoms.Count}, literals={seq.Literals.Count})");
                wsb.AppendLine("watch:");
                foreach (var slot in watch)
                {
                    var hex = ConceptId.ToHex64(slot);
                    // Get returns null for a slot that was never written, shown as <unset>. A
                    // written slot whose Value is null prints <null>, so the two cases stay
                    // distinct. Watched slots are not filtered by IsUserSlot, so kernel parameter
                    // slots can be inspected here.
                    var val = root.Get(slot);
                    if (val == null)
                        wsb.AppendLine($"- {hex} = <unset>");
                    else
                    {
                        var v = val.Value;
                        wsb.AppendLine($"- {hex} = {(v == null ? "<null>" : v.ToString())}");
                    }
                }
                return Task.FromResult(wsb.ToString());
            }

            // Otherwise: show a small sample of root local slots (user-space only) to avoid spamming.
            var lines = new List<string>();
            // Without a watch list, only the root's local slots that pass IsUserSlot are listed.
            // By the prompt's rules these are ids below 0x0000000080000000, so kernel parameter
            // slots are hidden.
            foreach (var kv in root.EnumerateLocalSlots())
            {
                if (!ConceptId.IsUserSlot(kv.Key)) continue;
                var k = ConceptId.ToHex64(kv.Key);
                var v = kv.Value.Value;
                lines.Add("- " + k + " = " + (v == null ? "<null>" : v.ToString()));
            }
            // Deterministic ordering
            lines.Sort(StringComparer.Ordinal);
            // Every line starts with "- " and the hex key, so the ordinal sort above orders lines
            // by key. At most 64 are kept: with 100 user slots, 64 lines print and the note
            // reports 36 omitted.
            var shown = lines.Take(64).ToList();
            var hidden = lines.Count - shown.Count;

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"OK: executed (atoms={seq.Atoms.Count}, literals={seq.Literals.Count})");
            sb.AppendLine("root user-space slots:");
            if (shown.Count == 0)
                sb.AppendLine("(none)");
            else
            {
                foreach (var line in shown)
                    sb.AppendLine(line);
            }
            if (hidden > 0)
                sb.AppendLine($"... ({hidden} more slots omitted)");

            return Task.FromResult(sb.ToString());
        }

        /// <summary>
        /// Returns an empty list when watch is absent, null or blank, and the caller then falls
        /// back to the default slot listing.
        /// </summary>
        private static List<ulong> TryParseWatchSlots(Dictionary<string, object> arguments)
        {
            if (!arguments.TryGetValue("watch", out var watchObj) || watchObj == null)
                return new List<ulong>();

            // watch can be:
            // - IEnumerable<object> (List<string>)
            // - string containing JSON array: "[\"0x..0000\",\"0x..0001\"]"
            // - string containing comma-separated hex list

            if (watchObj is System.Collections.IEnumerable enumerable && watchObj is not string)
            {
                // Strings are excluded from this branch because a string would enumerate its
                // characters. A host that passes the argument as an already-parsed list lands
                // here, and blank elements are skipped.
                var outList = new List<ulong>();
                foreach (var it in enumerable)
                {
                    var s = it?.ToString();
                    if (!string.IsNullOrWhiteSpace(s))
                        outList.Add(ConceptId.ParseHex64(s));
                }
                return outList;
            }

            var text = (watchObj.ToString() ?? "");
            text = text.Trim();
            if (text.Length == 0) return new List<ulong>();

            // Try JSON array first.
            if (text.StartsWith("[") && text.EndsWith("]", StringComparison.Ordinal))
            {
                // Non-string array elements such as numbers are skipped. Any exception inside this
                // try, including one from ParseHex64, sends control to the split below, which then
                // runs on the same bracketed text.
                try
                {
                    using var doc = JsonDocument.Parse(text);
                    var outList = new List<ulong>();
                    foreach (var it in doc.RootElement.EnumerateArray())
                    {
                        if (it.ValueKind == JsonValueKind.String)
                        {
                            var s = it.GetString();
                            if (!string.IsNullOrWhiteSpace(s))
                                outList.Add(ConceptId.ParseHex64(s));
                        }
                    }
                    return outList;
                }
                catch
                {
                    // fallthrough to CSV parsing
                }
            }

            // CSV parsing (whitespace allowed)
            var parts = text.Split(new[] { ',', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Commas and whitespace both separate entries, so "a, b" and "a b" each give two ids.
            // Empty entries are already removed by the split.
            var list = new List<ulong>(parts.Length);
            foreach (var p in parts)
            {
                var t = p.Trim();
                if (t.Length == 0) continue;
                list.Add(ConceptId.ParseHex64(t));
            }
            return list;
        }
    }

    public sealed class ConceptEmbedTool : IAgentTool
    {
        public string Name => "Concept.Embed";
        public string Description => "Generate and store an embedding for a concept (Axiom/Fact filterable). Args: signature (string), description (string). Optional: conceptType ('Axiom'|'Fact'), category (string), dbPath (string), baseUrl (string), apiKey (string), model (string). Embedding input is fixed to: '{Signature}\\n\\nDescription: {Description}' (Body is excluded).";
        /// <summary>
        /// This is the only tool of the five that requires approval. It is also the only one that
        /// makes a network call with an API key.
        /// </summary>
        public bool RequiresApproval => true;

        public async Task<string> ExecuteAsync(Dictionary<string, object> arguments, CancellationToken cancellationToken = default)
        {
            if (!arguments.TryGetValue("signature", out var sigObj) || sigObj == null)
                return "Error: 'signature' argument required";
            if (!arguments.TryGetValue("description", out var descObj) || descObj == null)
                return "Error: 'description' argument required";

            // Both values are trimmed, so the id hashed below matches DefineComposite for the same
            // signature, which also trims.
            var signature = (sigObj.ToString() ?? string.Empty).Trim();
            var description = (descObj.ToString() ?? string.Empty).Trim();
            if (signature.Length == 0) return "Error: 'signature' is empty";
            if (description.Length == 0) return "Error: 'description' is empty";

            var conceptTypeObj = arguments.TryGetValue("conceptType", out var t) ? t : null;
            var conceptType = conceptTypeObj?.ToString();
            conceptType = string.IsNullOrWhiteSpace(conceptType) ? "Axiom" : conceptType.Trim();

            var categoryObj = arguments.TryGetValue("category", out var cat) ? cat : null;
            var category = categoryObj?.ToString();
            // A blank category becomes empty text, which the row builder below reads as "keep the
            // existing category".
            category = string.IsNullOrWhiteSpace(category) ? "" : category.Trim();

            var dbPathObj = arguments.TryGetValue("dbPath", out var p) ? p : null;
            var dbPath = dbPathObj?.ToString();
            if (string.IsNullOrWhiteSpace(dbPath))
                dbPath = SQLiteConceptStore.DefaultDatabasePath;

            var baseUrlObj = arguments.TryGetValue("baseUrl", out var b) ? b : null;
            var baseUrl = baseUrlObj?.ToString();
            // The base URL comes from the argument first, then from the first environment variable
            // that is not null. An empty first variable does not fall through to the second one,
            // because ?? only skips null; it ends at the default below.
            baseUrl = string.IsNullOrWhiteSpace(baseUrl)
                ? (Environment.GetEnvironmentVariable("OPENAI_BASE_URL")
                    ?? Environment.GetEnvironmentVariable("OPENROUTER_BASE_URL"))
                : baseUrl;
            baseUrl = string.IsNullOrWhiteSpace(baseUrl) ? "https://api.openai.com/v1" : baseUrl.Trim();

            var apiKeyObj = arguments.TryGetValue("apiKey", out var k) ? k : null;
            var apiKey = apiKeyObj?.ToString();
            apiKey = string.IsNullOrWhiteSpace(apiKey)
                ? (Environment.GetEnvironmentVariable("OPENAI_API_KEY")
                    ?? Environment.GetEnvironmentVariable("OPENROUTER_API_KEY"))
                : apiKey;
            apiKey = apiKey?.Trim();

            // A missing key returns before any network call or database access.
            if (string.IsNullOrWhiteSpace(apiKey) || apiKey!.Contains("__PUT_YOUR_KEY_HERE__", StringComparison.OrdinalIgnoreCase))
                return "Error: Missing API key. Provide args.apiKey or set OPENAI_API_KEY (or OPENROUTER_API_KEY) in environment/.env.";

            var modelObj = arguments.TryGetValue("model", out var m) ? m : null;
            var model = modelObj?.ToString();
            // The model follows the same order: argument first, then the environment variable,
            // then the built-in model name.
            model = string.IsNullOrWhiteSpace(model)
                ? (Environment.GetEnvironmentVariable("OPENAI_EMBEDDING_MODEL")
                    ?? "text-embedding-3-small")
                : model;
            model = model.Trim();

            // With signature "Add(a,b)" and description "sum", the input is
            // "Add(a,b)\n\nDescription: sum". Body never takes part.
            var embeddingInputText = signature + "\n\nDescription: " + description;

            IEmbeddingService embedder = new ZalvoTo.Core.Services.OpenAiCompat.OpenAiCompatEmbeddingService(baseUrl, apiKey!, model);
            // An empty vector counts as failure, and nothing is written to the store.
            var vector = await embedder.EmbedAsync(embeddingInputText, cancellationToken);
            if (vector.Length == 0)
                return "Error: Embedding service returned empty vector";

            var blob = SerializeFloatVector(vector);

            // The row key comes from the trimmed signature, so it is the same row DefineComposite
            // persists.
            var idU = ConceptKernel.Hash64(signature);
            var sqlId = ConceptIdSql.ToSqlKey(idU);
            var nowUtc = DateTime.UtcNow.ToString("o");

            var store = new SQLiteConceptStore(dbPath);
            await store.InitializeAsync(cancellationToken);

            ConceptConcept? existing = null;
            if (store.TryGet(sqlId, out var got))
                existing = got;

            // Merge rules: Body and CreatedUtc come from any existing row, so IR stored by
            // DefineComposite survives. Category is kept unless a new one is given. Description,
            // type and all embedding fields are overwritten, and EmbeddingModel records
            // embedder.Model.
            var row = new ConceptConcept
            {
                Id = sqlId,
                Signature = signature,
                Category = string.IsNullOrWhiteSpace(category) ? (existing?.Category ?? string.Empty) : category,
                ConceptType = conceptType,
                CreatedUtc = existing?.CreatedUtc ?? nowUtc,
                UpdatedUtc = nowUtc,
                Description = description,
                Body = existing?.Body,
                Embedding = blob,
                EmbeddingModel = embedder.Model,
                EmbeddingUpdatedUtc = nowUtc
            };

            await store.UpsertAsync(row, cancellationToken);
            return $"OK: embedded {ConceptId.ToHex64(idU)} type={conceptType} dim={vector.Length} model={embedder.Model}";
        }

        /// <summary>
        /// Each float becomes four bytes, so a 1536-dimension vector gives a 6144-byte blob.
        /// BlockCopy copies raw memory, so any reader must use the same byte order to decode it.
        /// </summary>
        private static byte[] SerializeFloatVector(float[] vector)
        {
            // Float32 blob in native byte order.
            var blob = new byte[vector.Length * sizeof(float)];
            Buffer.BlockCopy(vector, 0, blob, 0, blob.Length);
            return blob;
        }
    }
}
