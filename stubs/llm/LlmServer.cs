// Stand-in for an LLM provider, which cannot be had here: the server itself, built from the
// command-line arguments (--urls, --models, --origins) by Program.cs, or started in-process by a test.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Llm;

/// <summary>
/// Serves OpenAI-style routes (chat completions, models and embeddings, both under /v1 and without
/// it) and Ollama-style routes (tags, chat and generate) from one web app. Each chat or generate
/// reply is composed by Answer from the request's own messages rather than generated by a model, so
/// the same prompt always gives the same text. A request passes through Messages for its text, then
/// Answer for the reply, then ChatCompletions or OllamaReply for the provider's wire format.
/// Sampling settings such as temperature or max_tokens are never read.
/// </summary>
public static class LlmServer
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrWhiteSpace(builder.Configuration["urls"]) && string.IsNullOrWhiteSpace(builder.Configuration["ASPNETCORE_URLS"]))
            builder.WebHost.UseUrls("http://127.0.0.1:5199");
        var models = (builder.Configuration["models"] ?? "stand-in")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var origins = (builder.Configuration["origins"] ?? "http://127.0.0.1:5116,http://localhost:5116")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        builder.Services.AddCors(o => o.AddDefaultPolicy(p => p.WithOrigins(origins).AllowAnyHeader().AllowAnyMethod()));

        var app = builder.Build();
        app.UseCors();
        var started = DateTimeOffset.UtcNow;

        // OpenAI-compatible routes; the base URL may or may not end in /v1.
        foreach (var prefix in new[] { "/v1", "" })
        {
            app.MapPost(prefix + "/chat/completions", ChatCompletions);
            app.MapGet(prefix + "/models", () => new
            {
                @object = "list",
                data = models.Select(m => new { id = m, @object = "model", created = started.ToUnixTimeSeconds(), owned_by = "stand-in" })
            });
            // The dimensions and encoding_format arguments are ignored, so every vector is the 256
            // floats from Embed. OpenAI's embeddings come from the model and can be shortened or
            // base64-encoded on request.
            app.MapPost(prefix + "/embeddings", (JsonElement body) =>
            {
                var inputs = body.TryGetProperty("input", out var input) && input.ValueKind == JsonValueKind.Array
                    ? input.EnumerateArray().Select(i => i.ToString()).ToList()
                    : [body.TryGetProperty("input", out var one) ? one.ToString() : ""];
                return new
                {
                    @object = "list",
                    model = Str(body, "model") ?? models[0],
                    data = inputs.Select((text, i) => new { @object = "embedding", index = i, embedding = Embed(text) }),
                    usage = new { prompt_tokens = inputs.Sum(Tokens), total_tokens = inputs.Sum(Tokens) }
                };
            });
        }

        // Ollama routes.
        app.MapGet("/api/tags", () => new
        {
            models = models.Select(m => new
            {
                name = m.Contains(':') ? m : m + ":latest",
                model = m.Contains(':') ? m : m + ":latest",
                modified_at = started.ToString("O"),
                size = 0,
                digest = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(m))),
                details = new { format = "stand-in", family = "stand-in", parameter_size = "0", quantization_level = "none" }
            })
        });
        app.MapPost("/api/chat", (JsonElement body, HttpContext context) =>
        {
            var messages = Messages(body);
            var answer = Answer(messages, null, body.TryGetProperty("format", out var f) ? f : null);
            return OllamaReply(context, body, answer, Tokens(string.Join("\n", messages.Select(m => m.Content))),
                text => new { role = "assistant", content = text }, "message");
        });
        app.MapPost("/api/generate", (JsonElement body, HttpContext context) =>
        {
            var messages = new List<Message>();
            if (Str(body, "system") is { Length: > 0 } system)
                messages.Add(new Message("system", system));
            messages.Add(new Message("user", Str(body, "prompt") ?? ""));
            var answer = Answer(messages, null, body.TryGetProperty("format", out var f) ? f : null);
            return OllamaReply(context, body, answer, Tokens(string.Join("\n", messages.Select(m => m.Content))), text => text, "response");
        });

        return app;

        async Task ChatCompletions(HttpContext context)
        {
            JsonElement body;
            try
            {
                body = (await JsonDocument.ParseAsync(context.Request.Body)).RootElement;
            }
            catch (JsonException)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                await context.Response.WriteAsJsonAsync(new { error = new { message = "The body is not JSON.", type = "invalid_request_error" } });
                return;
            }

            var messages = Messages(body);
            if (messages.Count == 0)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                await context.Response.WriteAsJsonAsync(new { error = new { message = "messages is required.", type = "invalid_request_error" } });
                return;
            }

            var answer = Answer(messages, body.TryGetProperty("response_format", out var rf) ? rf : null, null);
            // The model name is echoed from the request without being checked against the served
            // list, whereas OpenAI answers an unknown model with a 404 error.
            var model = Str(body, "model") ?? models[0];
            // The id is a hash of the answer, so two requests that get the same answer share an
            // id. OpenAI gives each completion its own id.
            var id = "chatcmpl-" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(answer)))[..24];
            var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var promptTokens = Tokens(string.Join("\n", messages.Select(m => m.Content)));

            // stream_options is not read, so no final usage chunk is sent even when include_usage
            // is set, as OpenAI would send.
            if (body.TryGetProperty("stream", out var stream) && stream.ValueKind == JsonValueKind.True)
            {
                context.Response.ContentType = "text/event-stream";
                context.Response.Headers.CacheControl = "no-cache";
                async Task Send(object chunk)
                {
                    await context.Response.WriteAsync("data: " + JsonSerializer.Serialize(chunk) + "\n\n");
                    await context.Response.Body.FlushAsync();
                }

                await Send(new { id, @object = "chat.completion.chunk", created, model, choices = new[] { new { index = 0, delta = new { role = "assistant", content = "" }, finish_reason = (string?)null } } });
                foreach (var piece in Pieces(answer))
                {
                    await Send(new { id, @object = "chat.completion.chunk", created, model, choices = new[] { new { index = 0, delta = new { content = piece }, finish_reason = (string?)null } } });
                    await Task.Delay(5);
                }

                await Send(new { id, @object = "chat.completion.chunk", created, model, choices = new[] { new { index = 0, delta = new { }, finish_reason = "stop" } } });
                await context.Response.WriteAsync("data: [DONE]\n\n");
                return;
            }

            await context.Response.WriteAsJsonAsync(new
            {
                id,
                @object = "chat.completion",
                created,
                model,
                choices = new[] { new { index = 0, message = new { role = "assistant", content = answer }, finish_reason = "stop" } },
                usage = new { prompt_tokens = promptTokens, completion_tokens = Tokens(answer), total_tokens = promptTokens + Tokens(answer) }
            });
        }

        IResult OllamaReply(HttpContext context, JsonElement body, string answer, int promptTokens, Func<string, object> payload, string field)
        {
            var model = Str(body, "model") ?? models[0];
            var streaming = !body.TryGetProperty("stream", out var s) || s.ValueKind != JsonValueKind.False;
            Dictionary<string, object?> Line(string text, bool done)
            {
                // The closing line carries token counts but none of Ollama's duration fields, such
                // as total_duration or eval_duration.
                var line = new Dictionary<string, object?> { ["model"] = model, ["created_at"] = DateTimeOffset.UtcNow.ToString("O"), [field] = payload(text), ["done"] = done };
                if (done)
                {
                    line["done_reason"] = "stop";
                    line["prompt_eval_count"] = promptTokens;
                    line["eval_count"] = Tokens(answer);
                }

                return line;
            }

            // Ollama streams unless the request says "stream": false; each line is one JSON object.
            if (!streaming)
                return Results.Json(Line(answer, true));
            return Results.Stream(async output =>
            {
                foreach (var piece in Pieces(answer))
                {
                    await output.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(Line(piece, false)) + "\n"));
                    await output.FlushAsync();
                    await Task.Delay(5);
                }

                await output.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(Line("", true)) + "\n"));
            }, "application/x-ndjson");
        }

        static string Answer(List<Message> messages, JsonElement? responseFormat, JsonElement? ollamaFormat)
        {
            var lastUser = messages.LastOrDefault(m => m.Role == "user")?.Content ?? messages[^1].Content;
            var instructions = string.Join("\n", messages.Where(m => m.Role is "system" or "developer").Select(m => m.Content).Append(lastUser));

            JsonElement? schema = null;
            var wantsJson = false;
            if (responseFormat is { ValueKind: JsonValueKind.Object } rf)
            {
                var type = Str(rf, "type");
                wantsJson = type is "json_object" or "json_schema";
                if (type == "json_schema" && rf.TryGetProperty("json_schema", out var js) && js.TryGetProperty("schema", out var s))
                    schema = s;
            }

            if (ollamaFormat is { } format)
            {
                wantsJson = format.ValueKind == JsonValueKind.Object || (format.ValueKind == JsonValueKind.String && format.GetString() == "json");
                if (format.ValueKind == JsonValueKind.Object)
                    schema = format;
            }

            // The text to draw from is the user's message without the JSON objects written in it.
            var stripped = lastUser;
            foreach (var (start, text) in JsonAnswer.ObjectBlocks(lastUser).Reverse())
                stripped = stripped.Remove(start, text.Length);
            // A prompt that asks about a list it labels, or labels the owner's request, is answered from that.
            var content = new PromptText(PromptText.NamedList(lastUser) ?? PromptText.LabelledRequest(lastUser) ?? (stripped.Trim().Length > 0 ? stripped : lastUser));

            if (wantsJson || schema is not null || Regex.IsMatch(instructions, @"\bJSON\b", RegexOptions.IgnoreCase))
            {
                var json = JsonAnswer.Build(schema, instructions, content);
                if (json is not null)
                    return json;
                if (wantsJson)
                    return JsonSerializer.Serialize(new { summary = content.Summary(), keyPoints = content.RankedSentences.Skip(1).Take(4) });
            }

            // A final deliverable asked for a goal review is written from the original request, with the
            // upstream results the message gives ("Input 1:" ... up to its context) and the request's reference data.
            if (GoalReviewRules.OriginalRequest(instructions) is (string request, string reference))
            {
                var inputs = Regex.Match(lastUser, @"^Input 1:\n(.*?)(?=\n\n[^\n]*context:\n|\z)", RegexOptions.Singleline | RegexOptions.Multiline);
                var data = Regex.Replace(inputs.Groups[1].Value, @"^Input \d+:$", "", RegexOptions.Multiline) + "\n\n" + reference;
                return GoalReviewRules.Review(PromptText.Deliver(request, GoalReviewRules.Parts(request).Select(p => p.Part), data), instructions);
            }

            // A prompt that labels the product it works for (a launch site's) is answered about that
            // product: headed with what it is for, its points the message's sentences that share two of its terms.
            if (PromptText.ProductRequest(lastUser) is { } product)
            {
                var focus = new PromptText(product);
                var about = new PromptText(stripped).Sentences
                    .Where(s => focus.Keywords.Count(k => s.Contains(k, StringComparison.OrdinalIgnoreCase)) >= Math.Min(2, focus.Keywords.Count));
                return GoalReviewRules.Review(new PromptText(string.Join("\n", about)).Compose(focus, null, PromptText.Subject(product)), instructions);
            }

            // An agent's prompt that states its mission ("Mission:" in its working state) is answered about
            // that mission, its points what the prompt supplies for it (the types of the code it carries),
            // not the workspace paths listed around it.
            if (PromptText.Mission(lastUser) is { } mission)
                return GoalReviewRules.Review(new PromptText(mission).Compose(new PromptText(mission), CodeRules.Types(lastUser) is { } code ? new PromptText(code) : null), instructions);

            // A text answer is led by the message's last paragraph (the user's words after the
            // instructions), its points drawn from the whole message and the data written in it.
            if (PromptText.LabelledRequest(lastUser) is null && PromptText.LastParagraph(stripped) is { } last)
            {
                var data = string.Join("\n", JsonAnswer.ObjectBlocks(lastUser).SelectMany(b => JsonAnswer.Sentences(b.Text)));
                return GoalReviewRules.Review(new PromptText(stripped).Compose(new PromptText(last), data.Length > 0 ? new PromptText(data) : null), instructions);
            }

            // A request written as a JSON string is answered as the message it encodes.
            if (PromptText.EncodedRequest(lastUser) is { } encoded)
                return Answer([.. messages.Where(m => m.Role is "system" or "developer"), new Message("user", encoded)], null, null);
            return GoalReviewRules.Review(content.Compose(), instructions);
        }

        static List<Message> Messages(JsonElement body)
        {
            var list = new List<Message>();
            if (!body.TryGetProperty("messages", out var messages) || messages.ValueKind != JsonValueKind.Array)
                return list;
            foreach (var m in messages.EnumerateArray())
            {
                var role = Str(m, "role") ?? "user";
                var content = m.TryGetProperty("content", out var c) ? c : default;
                var text = content.ValueKind switch
                {
                    JsonValueKind.String => content.GetString() ?? "",
                    // Content parts: the text parts are joined; images and other parts carry no words.
                    JsonValueKind.Array => string.Join("\n", content.EnumerateArray()
                        .Where(p => p.ValueKind == JsonValueKind.Object && p.TryGetProperty("text", out _))
                        .Select(p => Str(p, "text"))),
                    _ => ""
                };
                list.Add(new Message(role, text));
            }

            return list;
        }

        static string? Str(JsonElement element, string name) =>
            element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        // Roughly four characters a token, as the providers count.
        static int Tokens(string text) => (text.Length + 3) / 4;

        // Streaming pieces of a few words each, whitespace kept so that the pieces join back to the answer.
        static IEnumerable<string> Pieces(string answer) => Regex.Matches(answer, @"(?:\S+\s*){1,3}|\s+").Select(m => m.Value);

        // A bag of words hashed into 256 dimensions and scaled to length 1: texts sharing words point alike.
        static float[] Embed(string text)
        {
            var vector = new float[256];
            foreach (Match word in Regex.Matches(text.ToLowerInvariant(), @"[\p{L}\p{Nd}]+"))
            {
                var hash = SHA256.HashData(Encoding.UTF8.GetBytes(word.Value));
                vector[hash[0]] += (hash[1] & 1) == 0 ? 1 : -1;
            }

            var length = MathF.Sqrt(vector.Sum(v => v * v));
            return length == 0 ? vector : vector.Select(v => v / length).ToArray();
        }
    }
}

internal sealed record Message(string Role, string Content);
