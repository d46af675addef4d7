/*
 * Counts tokens through a browser-side TokenManager reached by JS interop. It falls back to a
 * length-based estimate when that call throws or runs past two seconds. The manager is initialized
 * on the first successful count, and image costs come from a fixed figure.
 */
using System;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.JSInterop;

namespace ZalvoTo.Shared.Services;

public class TokenService
{
    private readonly IJSRuntime _jsRuntime;
    /// <summary>
    /// Set only after init succeeds, so a failed init is tried again on the next count.
    /// </summary>
    private bool _isInitialized;

    public TokenService(IJSRuntime jsRuntime)
    {
        _jsRuntime = jsRuntime;
    }

    public async Task<int> CountTokensAsync(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        
        try
        {
            if (!_isInitialized)
            {
                await _jsRuntime.InvokeVoidAsync("TokenManager.init");
                _isInitialized = true;
            }

            using var cts = new global::System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(2));
            try
            {
                return await _jsRuntime.InvokeAsync<int>("TokenManager.countTokens", cts.Token, text);
            }
            catch (TaskCanceledException)
            {
                // The timeout fallback uses the same integer estimate as errors: 30 characters
                // count as 10 tokens and 2 characters as 0.
                return text.Length / 3;
            }
        }
        catch (Exception ex)
        {
            // Fallback to basic char count / 3 if JS fails
            Console.WriteLine($"[TokenService] Error calculating tokens: {ex.Message}");
            return text.Length / 3;
        }
    }

    public int EstimateImageTokens(int width, int height)
    {
        // Simplified vision token estimation:
        // for detailed mode, average image is ~1000 tokens.
        return 1000;
    }

    /// <summary>
    /// Always returns 0 and does no counting.
    /// </summary>
    [Obsolete("Use CountTokensAsync instead to prevent UI freeze.")]
    public int CountTokens(string text) => 0;
}
