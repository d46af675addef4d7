/*
 * Uploads files to a bridge HTTP service and turns stored asset paths into bridge URLs. Before
 * each upload it probes candidate base URLs with a status request: first the configured one, then
 * loopback host and port variants. The first candidate that answers successfully becomes the base
 * for this upload and for every later URL. The upload is sent as multipart form data carrying the
 * authentication helper's credentials, and the JSON reply supplies the storage path and the public
 * URL. URL resolution is synchronous, and the async and batch resolvers wrap GetFileUrl.
 */
using Microsoft.AspNetCore.Components.WebAssembly.Http;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZalvoTo.Web.Services
{
    public class BridgeStorageService : IStorageService, IAsyncStorageUrlResolver, IAsyncStorageUrlBatchResolver
    {
        private readonly HttpClient _httpClient;
        private readonly BridgePageAuthentication _authentication;
        /// <summary>
        /// Starts as the normalized configured address: scheme, host and port only. A successful
        /// probe replaces it with the candidate that answered, so GetFileUrl can return a different
        /// host or port after an upload than before it.
        /// </summary>
        private string _bridgeBaseUrl;
        private bool _bridgeBaseUrlConfirmed;

        public BridgeStorageService(HttpClient httpClient, string bridgeUrl, BridgePageAuthentication authentication)
        {
            _httpClient = httpClient;
            _authentication = authentication;
            // A null bridgeUrl fails here, because normalization calls Trim on it.
            _bridgeBaseUrl = NormalizeBridgeBaseUrl(bridgeUrl);
        }

        public async Task<StorageUploadResult> UploadFileAsync(Stream stream, string fileName, string contentType)
        {
            var credentials = await _authentication.RequireAsync();
            // The probe runs before every upload and rewrites _bridgeBaseUrl, so uploadUrl below
            // always uses a base that just answered. If no candidate answers, this call throws and
            // nothing is sent.
            await ResolveReachableBridgeAsync(credentials);
            var uploadUrl = $"{_bridgeBaseUrl.TrimEnd('/')}/api/assets/upload";
            using var content = new MultipartFormDataContent();
            var fileContent = new StreamContent(stream);
            fileContent.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            content.Add(fileContent, "file", fileName);

            using var request = new HttpRequestMessage(HttpMethod.Post, uploadUrl) { Content = content };
            BridgePageAuthentication.Authenticate(request, credentials);
            AddLocalNetworkAccessOption(request, uploadUrl);
            using var response = await _httpClient.SendAsync(request);

            // The authentication helper sees the response before the generic status check, which
            // turns any other non-success status into an exception that includes the reply body.
            BridgePageAuthentication.RejectUnauthorized(response);
            var jsonResponse = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Bridge upload failed. Status: {response.StatusCode}, Error: {jsonResponse}");
            }

            var result = JsonSerializer.Deserialize<BridgeUploadResponse>(jsonResponse, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (result == null || !result.Success)
            {
                throw new Exception("Bridge upload failed: invalid response.");
            }

            var objectPath = result.RelativeUrl ?? result.Url ?? string.Empty;
            var publicUrl = string.IsNullOrWhiteSpace(result.RelativeUrl)
                ? (result.Url ?? GetFileUrl(objectPath))
                : GetFileUrl(result.RelativeUrl);
            // This check comes after publicUrl is built. That order is harmless, because
            // GetFileUrl returns an empty or blank input unchanged rather than failing on it.
            if (string.IsNullOrWhiteSpace(objectPath))
            {
                throw new Exception("Bridge upload failed: missing storage path.");
            }

            return new StorageUploadResult(
                objectPath,
                publicUrl,
                result.ThumbnailUrl);
        }

        /// <summary>
        /// Candidates are built from the current base. After one switch to a variant, later probes
        /// start from that variant, and the configured address is only reached again if it appears
        /// among the variants.
        /// </summary>
        private async Task ResolveReachableBridgeAsync(BridgePageAuthentication.Credentials credentials)
        {
            Exception? lastException = null;

            foreach (var candidate in BuildBridgeUrlCandidates(_bridgeBaseUrl))
            {
                // The flag is true only while RejectUnauthorized runs. An exception thrown there
                // slips past the catch filter and stops the probing, instead of being treated as
                // an unreachable host.
                var checkingAuthorization = false;
                try
                {
                    var statusUrl = BuildBridgeStatusUrl(candidate);
                    using var request = new HttpRequestMessage(HttpMethod.Get, statusUrl);
                    BridgePageAuthentication.Authenticate(request, credentials);
                    AddLocalNetworkAccessOption(request, statusUrl);
                    using var response = await _httpClient.SendAsync(request);
                    checkingAuthorization = true;
                    BridgePageAuthentication.RejectUnauthorized(response);
                    checkingAuthorization = false;
                    if (response.IsSuccessStatusCode)
                    {
                        _bridgeBaseUrl = candidate;
                        _bridgeBaseUrlConfirmed = true;
                        return;
                    }
                }
                catch (Exception ex) when (!checkingAuthorization)
                {
                    // Failures other than an auth rejection are swallowed so the next candidate
                    // is tried. Only the last exception becomes the inner exception. A non-success
                    // reply without an exception leaves it unchanged.
                    lastException = ex;
                }
            }

            // Reached when no candidate answered with success, and also when the candidate list is
            // empty because the base is blank. In that case the inner exception is null.
            throw new Exception($"Bridge nie jest osiągalny pod adresem {_bridgeBaseUrl}.", lastException);
        }

        /// <summary>
        /// Marks requests to the loopback hosts listed below so the browser fetch targets the
        /// loopback address space. Requests to other hosts are left untouched.
        /// </summary>
        private static void AddLocalNetworkAccessOption(HttpRequestMessage request, string url)
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
                (uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                 uri.Host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
                 uri.Host.Equals("::1", StringComparison.OrdinalIgnoreCase)))
            {
                request.SetBrowserRequestOption("targetAddressSpace", "loopback");
            }
        }

        private static string BuildBridgeStatusUrl(string bridgeBaseUrl)
        {
            // A millisecond timestamp plus a new GUID makes every probe URL distinct, so no cached
            // status reply can be reused.
            var uniqueValue = $"{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}-{Guid.NewGuid():N}";
            return $"{bridgeBaseUrl.TrimEnd('/')}/api/status?vellelinOrigin=pages&cb={Uri.EscapeDataString(uniqueValue)}";
        }

        private static IEnumerable<string> BuildBridgeUrlCandidates(string primary)
        {
            if (string.IsNullOrWhiteSpace(primary))
            {
                yield break;
            }

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var normalized = NormalizeBridgeBaseUrl(primary);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                yield break;
            }

            if (seen.Add(normalized))
            {
                yield return normalized;
            }

            // A primary that is not an absolute URI is offered alone, with no variants.
            if (!Uri.TryCreate(normalized, UriKind.Absolute, out var uri))
            {
                yield break;
            }

            foreach (var host in GetAlternativeLoopbackHosts(uri.Host))
            {
                // GetLeftPart keeps only scheme, host and port, and it omits the port when it is
                // the scheme's default.
                var hostVariant = new UriBuilder(uri) { Host = host }.Uri.GetLeftPart(UriPartial.Authority);
                if (seen.Add(hostVariant))
                {
                    yield return hostVariant;
                }
            }

            foreach (var port in new[] { 5147, 5148 })
            {
                if (port == uri.Port)
                {
                    continue;
                }

                var portVariant = new UriBuilder(uri) { Port = port }.Uri.GetLeftPart(UriPartial.Authority);
                if (seen.Add(portVariant))
                {
                    yield return portVariant;
                }
            }

            foreach (var host in GetAlternativeLoopbackHosts(uri.Host))
            {
                foreach (var port in new[] { 5147, 5148 })
                {
                    if (port == uri.Port)
                    {
                        continue;
                    }

                    var combinedVariant = new UriBuilder(uri) { Host = host, Port = port }.Uri.GetLeftPart(UriPartial.Authority);
                    if (seen.Add(combinedVariant))
                    {
                        yield return combinedVariant;
                    }
                }
            }
        }

        private static string NormalizeBridgeBaseUrl(string bridgeBaseUrl)
        {
            var normalized = bridgeBaseUrl.Trim().TrimEnd('/');
            if (Uri.TryCreate(normalized, UriKind.Absolute, out var uri))
            {
                return uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
            }

            return normalized;
        }

        private static IEnumerable<string> GetAlternativeLoopbackHosts(string host)
        {
            if (host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase))
            {
                yield return "localhost";
            }
            else if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            {
                yield return "127.0.0.1";
            }
            else if (host.Equals("::1", StringComparison.OrdinalIgnoreCase))
            {
                yield return "127.0.0.1";
                yield return "localhost";
            }
        }

        /// <summary>
        /// A relative path is converted by dropping one leading "assets/" (case-insensitive),
        /// removing empty segments and escaping each segment. For example, if normalization yields
        /// "assets/My Pics/a b.png", the result is base + "/assets/My%20Pics/a%20b.png".
        /// </summary>
        public string GetFileUrl(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return fileName;
            }

            var objectPath = CloudAssetPath.NormalizeStorageReference(fileName);
            // Absolute references are returned as they are, without the bridge base.
            if (Uri.TryCreate(objectPath, UriKind.Absolute, out _))
            {
                return objectPath;
            }

            var relativeAssetPath = objectPath.StartsWith("assets/", StringComparison.OrdinalIgnoreCase)
                ? objectPath.Substring("assets/".Length)
                : objectPath;
            var escapedPath = string.Join("/", relativeAssetPath
                .Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Select(part => Uri.EscapeDataString(part)));
            return _bridgeBaseUrl.TrimEnd('/') + "/assets/" + escapedPath;
        }

        public Task<string> GetFileUrlAsync(string fileName)
        {
            return Task.FromResult(GetFileUrl(fileName));
        }

        /// <summary>
        /// A null sequence is treated as empty, and blank names are skipped. Names differing only
        /// in case collapse to the first one seen. Lookups in the result are case-insensitive.
        /// </summary>
        public Task<IReadOnlyDictionary<string, string>> GetFileUrlsAsync(IEnumerable<string> fileNames)
        {
            return Task.FromResult<IReadOnlyDictionary<string, string>>(
                (fileNames ?? Enumerable.Empty<string>())
                    .Where(fileName => !string.IsNullOrWhiteSpace(fileName))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(
                        fileName => fileName,
                        GetFileUrl,
                        StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The bridge's upload reply. It is read with case-insensitive property names, and a
        /// missing Success field counts as failure.
        /// </summary>
        private sealed class BridgeUploadResponse
        {
            public bool Success { get; set; }
            public string? Url { get; set; }
            public string? RelativeUrl { get; set; }
            public string? ThumbnailUrl { get; set; }
        }
    }
}
