/*
 * Takes a launch-list signup, checks its email and product key, and posts it as a JSON row to the
 * email_leads REST endpoint of the configured Supabase project. CaptureAsync drives the flow.
 * Validation or missing configuration returns a failure before any request is sent. BuildPayload
 * shapes the row, and TryInsertLeadAsync sends it and reports the status, whether it was accepted,
 * and any error text. If an insert under the default key is rejected with an error that mentions
 * product_key, it is retried once under "zalvoto". Errors raised during the network step are
 * logged and returned as a Failed result with a user-facing message.
 */
using Microsoft.Extensions.Configuration;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace ZalvoTo.Shared.Services
{
    public sealed class LaunchLeadCaptureService
    {
        /// <summary>
        /// The set is case-insensitive even though NormalizeProductKey already lower-cases keys.
        /// CaptureAsync refuses any key that is not one of these three.
        /// </summary>
        private static readonly HashSet<string> AllowedProductKeys = new(StringComparer.OrdinalIgnoreCase)
        {
            "vellelin",
            "zalvoto",
            "talkagent"
        };

        private readonly HttpClient _httpClient;
        private readonly IConfiguration _configuration;

        public LaunchLeadCaptureService(HttpClient httpClient, IConfiguration configuration)
        {
            _httpClient = httpClient;
            _configuration = configuration;
        }

        public async Task<LaunchLeadCaptureResult> CaptureAsync(
            LaunchLeadCaptureRequest request,
            CancellationToken cancellationToken = default)
        {
            // Email is lower-cased before validation and storage, so case variants of one address
            // are sent identically.
            var email = NormalizeEmail(request.Email);
            if (!LooksLikeEmail(email))
            {
                return LaunchLeadCaptureResult.Failed("Enter a valid email address.");
            }

            // A blank product key defaults to "vellelin"; unknown keys are refused before any
            // network call.
            var productKey = NormalizeProductKey(request.ProductKey);
            if (!AllowedProductKeys.Contains(productKey))
            {
                return LaunchLeadCaptureResult.Failed("This launch list is not available yet.");
            }

            var supabaseUrl = _configuration["Supabase:Url"]?.TrimEnd('/');
            // Key lookups fall through in order, so the first configured name wins.
            var supabaseKey = _configuration["Supabase:Key"] ??
                              _configuration["Supabase:AnonKey"] ??
                              _configuration["Supabase:PublishableKey"];
            if (string.IsNullOrWhiteSpace(supabaseUrl) || string.IsNullOrWhiteSpace(supabaseKey))
            {
                return LaunchLeadCaptureResult.Failed("Launch list is temporarily unavailable.");
            }

            // Catching Exception also covers cancellation through the token and HttpClient
            // timeouts. Those cases return the unavailable message instead of propagating to the
            // caller.
            try
            {
                var attempt = await TryInsertLeadAsync(
                    supabaseUrl,
                    supabaseKey,
                    BuildPayload(request, email, productKey),
                    cancellationToken);

                if (attempt.IsAccepted)
                {
                    return LaunchLeadCaptureResult.Ok("You're on the launch list.");
                }

                // If the launch-list table has not had the vellelin key migration
                // yet, do not turn a valid signup into a failed public form submission.
                if (string.Equals(productKey, "vellelin", StringComparison.OrdinalIgnoreCase) &&
                    attempt.StatusCode == global::System.Net.HttpStatusCode.BadRequest &&
                    MentionsProductKeyConstraint(attempt.ErrorBody))
                {
                    // The retry rebuilds the whole payload with only the product key changed. The
                    // same email and optional fields are sent again.
                    var legacyAttempt = await TryInsertLeadAsync(
                        supabaseUrl,
                        supabaseKey,
                        BuildPayload(request, email, "zalvoto"),
                        cancellationToken);
                    if (legacyAttempt.IsAccepted)
                    {
                        Console.WriteLine(
                            "[LaunchLeadCaptureService] Used legacy" +
                            " zalvoto product_key fallback." +
                            " Apply the vellelin email_leads migration before removing this fallback.");
                        return LaunchLeadCaptureResult.Ok("You're on the launch list.");
                    }

                    // The fallback result replaces the first one, so the logged status and body
                    // describe the last attempt.
                    attempt = legacyAttempt;
                }

                Console.WriteLine($"[LaunchLeadCaptureService] Lead capture failed: {(int)attempt.StatusCode} {attempt.ErrorBody}");
                return LaunchLeadCaptureResult.Failed("Launch list could not save that email right now.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[LaunchLeadCaptureService] Lead capture error: {ex.Message}");
                return LaunchLeadCaptureResult.Failed("Launch list is temporarily unavailable.");
            }
        }

        /// <summary>
        /// Sends one insert and never throws for an HTTP error status. The caller decides from the
        /// returned status and body whether to retry, log or report success.
        /// </summary>
        private async Task<LeadInsertAttempt> TryInsertLeadAsync(
            string supabaseUrl,
            string supabaseKey,
            Dictionary<string, object?> payload,
            CancellationToken cancellationToken)
        {
            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, $"{supabaseUrl}/rest/v1/email_leads")
            {
                Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json")
            };
            // The project key goes in the apikey header. Prefer: return=minimal asks the REST
            // layer not to echo the inserted row, so a successful response has no body to read.
            httpRequest.Headers.TryAddWithoutValidation("apikey", supabaseKey);
            httpRequest.Headers.TryAddWithoutValidation("Prefer", "return=minimal");
            httpRequest.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // With ResponseHeadersRead the body is not buffered up front. It is read below only on
            // failure, and disposing the response releases the connection either way.
            using var response = await _httpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // A 409 counts as accepted, so re-submitting an already stored email reports success;
            // its body is not read.
            var errorBody = response.IsSuccessStatusCode || (int)response.StatusCode == 409
                ? string.Empty
                : await response.Content.ReadAsStringAsync(cancellationToken);
            return new LeadInsertAttempt(
                response.StatusCode,
                response.IsSuccessStatusCode || (int)response.StatusCode == 409,
                errorBody);
        }

        private static Dictionary<string, object?> BuildPayload(
            LaunchLeadCaptureRequest request,
            string email,
            string productKey)
        {
            // The dictionary keys are the column names of the row. consent_marketing is always
            // sent as true, and a null Metadata becomes an empty JSON object instead of null.
            return new Dictionary<string, object?>
            {
                ["email"] = email,
                ["product_key"] = productKey,
                ["source_path"] = TrimToNull(request.SourcePath, 512),
                ["intent"] = TrimToNull(request.Intent, 80),
                ["locale"] = TrimToNull(request.Locale, 40),
                ["referrer"] = TrimToNull(request.Referrer, 512),
                ["user_agent"] = TrimToNull(request.UserAgent, 512),
                ["consent_marketing"] = true,
                ["metadata"] = request.Metadata ?? new Dictionary<string, object?>()
            };
        }

        /// <summary>
        /// errorBody is the raw response text from a rejected insert, and an empty string when the
        /// attempt was accepted.
        /// </summary>
        private static bool MentionsProductKeyConstraint(string errorBody)
        {
            // The second test matches any error mentioning product_key, so it subsumes the
            // named-constraint test.
            return errorBody.Contains("email_leads_product_key_check", StringComparison.OrdinalIgnoreCase) ||
                   errorBody.Contains("product_key", StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeEmail(string? email)
            => (email ?? string.Empty).Trim().ToLowerInvariant();

        private static string NormalizeProductKey(string? productKey)
            => string.IsNullOrWhiteSpace(productKey)
                ? "vellelin"
                : productKey.Trim().ToLowerInvariant();

        private static bool LooksLikeEmail(string email)
            => email.Length is >= 3 and <= 254 &&
               email.IndexOf('@') is var at &&
               at > 0 &&
               email.LastIndexOf('.') is var dot &&
               dot > at + 1 &&
               dot < email.Length - 1 &&
               !email.Contains(' ') &&
               !email.Contains("..", StringComparison.Ordinal);

        /// <summary>
        /// Blank or null input gives null, so the JSON carries null rather than an empty string for
        /// unset optional fields.
        /// </summary>
        private static string? TrimToNull(string? value, int maxLength)
        {
            var trimmed = value?.Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                return null;
            }

            // Overlong values are cut to maxLength, not rejected; a 600-character referrer keeps
            // its first 512 characters.
            return trimmed.Length <= maxLength ? trimmed : trimmed[..maxLength];
        }
    }
}
