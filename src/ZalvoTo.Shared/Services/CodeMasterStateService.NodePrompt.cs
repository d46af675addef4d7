/*
 * Sends one node's prompt to an AI provider and writes the answer back into that node, pushing the
 * text to the browser through JS interop. The node is found under the shared lock, the AI
 * configuration is resolved, and an OpenRouter-style request is built that asks for Markdown. A
 * local CLI provider then returns a single result, while other providers are called over HTTP and
 * their server-sent event stream is read line by line. Streamed chunks build up in a buffer that
 * reaches the UI at most about every 50 ms, with a final flush at the end. Every path after the
 * node is found clears IsLoading and calls NotifyStateChanged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using Microsoft.JSInterop;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Services;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services
{
    public partial class CodeMasterStateService
    {
        /// <summary>
        /// An unknown nodeId returns at once, with no log of the failure, no UI update and no state
        /// notification.
        /// </summary>
        public async Task SendPromptToAiAsync(Guid nodeId, string prompt)
        {
            await LogToConsole($"Requesting AI response for prompt: '{prompt}'");
            NodeModel node;
            // Only the lookup in _allNodes is guarded by _lock; the found node is mutated later
            // without holding it.
            lock (_lock)
            {
                node = _allNodes.FirstOrDefault(n => n.Id == nodeId);
            }
            if (node == null) return;

            ResolvedAiConfig resolvedAiConfig;
            resolvedAiConfig = await ResolveAiConfigAsync();
            // A configuration error is shown in the node as if it were the answer, and the request
            // is never built.
            if (!string.IsNullOrWhiteSpace(resolvedAiConfig.Error))
            {
                node.Response = resolvedAiConfig.Error;
                node.IsLoading = false;
                NotifyStateChanged();
                await _jsRuntime.InvokeVoidAsync("codeMaster.updateNodeContent", nodeId.ToString(), node.Response);
                return;
            }

            // Markdown is demanded twice, in the system message and again appended to the user
            // prompt.
            var systemPrompt = ApplyAiLanguageInstruction(
                "You are a helpful assistant. You MUST format all responses using Markdown. Do not use plain text.");
            var effectivePrompt = $"{prompt}\n\n(Note: You MUST format your response using Markdown.)";

            // Stream is false only for local CLI providers, which are run as a single call below;
            // the output token cap comes from the "medium" billing profile.
            var req = new OpenRouterRequest
            {
                Model = resolvedAiConfig.Model,
                Messages = new List<OpenRouterMessage>
                {
                    new OpenRouterMessage { Role = "system", Content = systemPrompt },
                    new OpenRouterMessage { Role = "user", Content = effectivePrompt }
                },
                MaxCompletionTokens = TextBillingProfile.GetDefaultOutputTokenBudget("medium"),
                Stream = !resolvedAiConfig.Provider.IsLocalCliProvider()
            };

            // Receives both the resolved config and the request before anything is sent, so any
            // routing changes must happen here.
            ApplySmartManagedRouting(resolvedAiConfig, req);

            try
            {
                try
                {
                    // The CLI gets the system and user text merged into one prompt with [System]
                    // and [User] markers; the early return still runs the outer finally.
                    if (resolvedAiConfig.Provider.IsLocalCliProvider())
                    {
                        var cliResult = await LocalCliPromptRunner.RunPromptAsync(resolvedAiConfig.Provider, $"[System]\n{systemPrompt}\n\n[User]\n{effectivePrompt}", _bridgeService, model: resolvedAiConfig.Model);
                        if (!cliResult.Success)
                        {
                            node.Response = $"{resolvedAiConfig.Provider} Error: {cliResult.Error}";
                            await LogToConsole($"Local CLI error: {cliResult.Error}");
                        }
                        else
                        {
                            node.Response = cliResult.Output;
                        }

                        await _jsRuntime.InvokeVoidAsync("codeMaster.updateNodeContent", nodeId.ToString(), node.Response);
                        return;
                    }

                    // The bearer header is added only when a key is present, so providers that
                    // need no key are called without Authorization.
                    var httpReq = new HttpRequestMessage(HttpMethod.Post, resolvedAiConfig.ApiUrl);
                    if (!string.IsNullOrWhiteSpace(resolvedAiConfig.ApiKey))
                    {
                        httpReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", resolvedAiConfig.ApiKey);
                    }
                    httpReq.Headers.Add("HTTP-Referer", "http://localhost");
                    httpReq.Headers.Add("X-Title", "Visual Search CodeMaster");
                    httpReq.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
                    // Null request properties are left out of the JSON body rather than sent as
                    // null.
                    httpReq.Content = JsonContent.Create(req, options: new global::System.Text.Json.JsonSerializerOptions
                    {
                        DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                    });

                    await LogToConsole($"AI request sent (streaming mode). provider={resolvedAiConfig.Provider}, model={req.Model}");
                    // ResponseHeadersRead returns once headers arrive, letting the body be read as
                    // a stream instead of buffered whole.
                    using var httpRes = await _httpClient.SendAsync(httpReq, HttpCompletionOption.ResponseHeadersRead);
                    await LogToConsole(
                        $"Headers received. Status={(int)httpRes.StatusCode} {httpRes.StatusCode}, " +
                        $"ContentType='{httpRes.Content.Headers.ContentType}'");

                    if (httpRes.IsSuccessStatusCode)
                    {
                        // Clears any earlier answer before new text arrives.
                        node.Response = "";
                        await LogToConsole($"Streaming started for node {nodeId}. Model='{req.Model}'.");
                        using var stream = await httpRes.Content.ReadAsStreamAsync();
                        using var reader = new StreamReader(stream);
                        var chunkCount = 0;
                        var responseBuffer = new StringBuilder();
                        var lastUiUpdateAt = DateTime.UtcNow;
                        // Throttles UI pushes: with chunks every 10 ms, the elapsed time first
                        // exceeds 50 ms at about 60 ms, so roughly every sixth chunk triggers an
                        // update.
                        var uiUpdateInterval = TimeSpan.FromMilliseconds(50);
                        
                        while (!reader.EndOfStream)
                        {
                            var line = await reader.ReadLineAsync();
                            // Blank lines separate SSE events; the one-millisecond delay yields
                            // between reads.
                            if (string.IsNullOrWhiteSpace(line)) // skip empty lines
                            {
                                await Task.Delay(1); // Yield to keep UI responsive
                                continue;
                            }
                            // Only "data: " lines are handled, and other SSE fields are ignored;
                            // Substring(6) drops exactly that six-character prefix.
                            if (line.StartsWith("data: "))
                            {
                                var dataStr = line.Substring(6);
                                // The [DONE] sentinel ends reading even if the connection stays
                                // open; the buffer is still flushed after the loop.
                                if (dataStr.Equals("[DONE]", StringComparison.OrdinalIgnoreCase))
                                {
                                    await LogToConsole($"Streaming done signal received. Total chunks={chunkCount}, totalLen={node.Response?.Length ?? 0}");
                                    break;
                                }
                                
                                try
                                {
                                    var data = JsonSerializer.Deserialize<OpenRouterStreamResponse>(dataStr);
                                    // Only the first choice's delta content is used; deltas with
                                    // no text, such as role-only ones, are skipped without
                                    // counting.
                                    var chunk = data?.Choices?.FirstOrDefault()?.Delta?.Content;
                                    if (!string.IsNullOrEmpty(chunk))
                                    {
                                        responseBuffer.Append(chunk);
                                        chunkCount++;

                                        if (DateTime.UtcNow - lastUiUpdateAt > uiUpdateInterval)
                                        {
                                            node.Response = responseBuffer.ToString();
                                            await _jsRuntime.InvokeVoidAsync("codeMaster.updateNodeContent", nodeId.ToString(), node.Response);
                                            lastUiUpdateAt = DateTime.UtcNow;
                                        }
                                    }
                                }
                                catch (JsonException)
                                {
                                    // A malformed chunk is logged and skipped, and reading
                                    // continues with the next line.
                                    await LogToConsole("Warning: Failed to parse SSE data chunk.");
                                }
                            }
                        }

                        // Flush any text buffered after the final UI update tick.
                        node.Response = responseBuffer.ToString();
                        // This runs both after [DONE] and when the stream simply ends, so no text
                        // is lost.
                        await _jsRuntime.InvokeVoidAsync("codeMaster.updateNodeContent", nodeId.ToString(), node.Response);
                        await LogToConsole($"Streaming loop ended. Final length={node.Response?.Length ?? 0}");
                    }
                    else
                    {
                        // The error body is only logged; the node shows just the status code.
                        var text = await httpRes.Content.ReadAsStringAsync();
                        node.Response = $"An error occurred: {httpRes.StatusCode}";
                        await LogToConsole($"API Error: {httpRes.StatusCode} - {text}");
                        await _jsRuntime.InvokeVoidAsync("codeMaster.updateNodeContent", nodeId.ToString(), node.Response);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, including failures of JS interop calls inside the try, is
                    // reported to the user as a network error.
                    node.Response = $"Network error: {ex.Message}";
                    await LogToConsole($"Network Exception: {ex.Message}");
                    await _jsRuntime.InvokeVoidAsync("codeMaster.updateNodeContent", nodeId.ToString(), node.Response);
                }
            }
            finally
            {
                // Runs on every path through the try, including the CLI return and caught
                // exceptions, so the node never stays in its loading state.
                node.IsLoading = false;
                NotifyStateChanged();
            }
        }
    }
}
