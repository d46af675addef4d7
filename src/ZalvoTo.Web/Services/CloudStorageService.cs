/*
 * Uploads files through an authenticated proxy and turns storage references into URLs. Public
 * assets get a link on the public base URL, private assets get a signed link from a signing
 * endpoint, and anything left unresolved falls back to a proxy link. GetFileUrlsAsync is the main
 * path: it normalizes each reference and answers absolute URLs, public keys and cached signatures
 * directly. Remaining private paths go to signing: one request for a single path, chunked batch
 * requests for several, then one request per path the batch left unanswered. Signed URLs live in a
 * lock-guarded cache keyed by normalized path, which the synchronous GetFileUrl only reads.
 */
using Microsoft.Extensions.Configuration;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Services;
using Supabase;
using System.Net.Http.Headers;
using System.Text.Json;

namespace ZalvoTo.Web.Services;

public class CloudStorageService : IStorageService, IAsyncStorageUrlResolver, IAsyncStorageUrlBatchResolver
{
    /// <summary>
    /// Carries the caller's original string so results can be keyed back to it, plus the normalized
    /// path (the key used for the cache and signing responses) and the object key sent to the
    /// signer.
    /// </summary>
    private sealed record PendingPrivateUrlRequest(string RequestedPath, string NormalizedPath, string ObjectKey);

    /// <summary>
    /// A cached signed URL and the moment it stops being valid; the cache treats it as expired 30
    /// seconds earlier.
    /// </summary>
    private sealed record SignedUrlCacheEntry(string Url, DateTimeOffset ExpiresAtUtc);

    /// <summary>
    /// Request body for both signing endpoints; serialized with default JsonSerializer options, so
    /// the property names go out exactly as declared here.
    /// </summary>
    private sealed class PrivateAssetSignRequest
    {
        public string StoragePath { get; set; } = string.Empty;
        public string ObjectKey { get; set; } = string.Empty;
        public int TtlSeconds { get; set; }
    }

    private sealed class PrivateAssetBatchSignRequest
    {
        public List<PrivateAssetSignRequest> Items { get; set; } = [];
    }

    private sealed class BatchSignedUrlResponse
    {
        public List<SignedUrlResponse>? Items { get; set; }
    }

    /// <summary>
    /// Accepts several alternative field names from the gateway; HydrateSignedUrlResponse folds
    /// them into Url, ExpiresAtUtc and StoragePath before anything else reads the object.
    /// </summary>
    private sealed class SignedUrlResponse
    {
        public string? Url { get; set; }
        public string? SignedUrl { get; set; }
        public string? DisplayUrl { get; set; }
        public string? StoragePath { get; set; }
        public string? ObjectKey { get; set; }
        public string? ExpiresAt { get; set; }
        public DateTimeOffset? ExpiresAtUtc { get; set; }
        public int? ExpiresInSeconds { get; set; }
        public int? TtlSeconds { get; set; }
    }

    /// <summary>
    /// Margin applied on read, on store and on prune, so a URL handed out from the cache has more
    /// than 30 seconds of validity left.
    /// </summary>
    private const int SignedUrlCacheFreshnessGuardSeconds = 30;
    /// <summary>
    /// Upper bound on cache size; past it, the entries that expire soonest are removed first.
    /// </summary>
    private const int MaxSignedUrlCacheEntries = 2048;
    /// <summary>
    /// Largest batch sent in one request; for example 250 pending paths go out as chunks of 100,
    /// 100 and 50.
    /// </summary>
    private const int PrivateBatchSignMaxItems = 100;

    private readonly Client _supabase;
    private readonly HttpClient _httpClient;
    private readonly bool _cloudProjectStorageEnabled;
    private readonly string _proxyUrlBase;
    private readonly string _publicUrlBase;
    private readonly string _privateSignUrl;
    private readonly string _privateBatchSignUrl;
    private readonly TimeSpan _privateUrlTtl;
    /// <summary>
    /// Keyed by normalized storage path, case-insensitively, and shared by all calls on this
    /// instance; every access happens under _signedUrlLock.
    /// </summary>
    private readonly Dictionary<string, SignedUrlCacheEntry> _signedUrlCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _signedUrlLock = new();

    public CloudStorageService(Client supabase, HttpClient httpClient, IConfiguration config)
    {
        _supabase = supabase;
        _httpClient = httpClient;
        _cloudProjectStorageEnabled = ProjectCloudStoragePolicy.IsEnabled(
            config["ProjectStorage:Mode"],
            config["ProjectStorage:CloudProjectsEnabled"]);
        _proxyUrlBase = config["CloudflareR2:ProxyUrl"] ?? "";
        _publicUrlBase = config["CloudflareR2:PublicBaseUrl"] ?? "";
        _privateSignUrl = config["CloudflareR2:PrivateSignUrl"] ?? "";
        // Without an explicit batch URL, one is derived from the single-sign URL, and it is empty
        // when that URL is empty too.
        _privateBatchSignUrl = config["CloudflareR2:PrivateBatchSignUrl"] ?? DeriveBatchSignUrl(_privateSignUrl);
        // A missing, unparsable, zero or negative setting falls back to 900 seconds; this TTL is
        // sent to the signer and also used as the expiry when a response gives none.
        if (!int.TryParse(config["CloudflareR2:PrivateUrlTtlSeconds"], out var ttlSeconds) || ttlSeconds <= 0)
        {
            ttlSeconds = 900;
        }
        _privateUrlTtl = TimeSpan.FromSeconds(ttlSeconds);
    }

    public async Task<StorageUploadResult> UploadFileAsync(Stream stream, string fileName, string contentType)
    {
        if (!_cloudProjectStorageEnabled)
        {
            throw new InvalidOperationException(
                "File upload is unavailable because cloud project storage is disabled.");
        }

        if (string.IsNullOrWhiteSpace(_proxyUrlBase))
        {
            throw new InvalidOperationException("CloudflareR2:ProxyUrl is not configured.");
        }

        var accessToken = _supabase.Auth.CurrentSession?.AccessToken;
        var userId = _supabase.Auth.CurrentSession?.User?.Id;
        if (string.IsNullOrWhiteSpace(accessToken) || string.IsNullOrWhiteSpace(userId))
        {
            throw new InvalidOperationException("User is not authenticated.");
        }

        // Backslashes become forward slashes and leading slashes are stripped, so an input like
        // "\public\a.png" becomes "public/a.png" and counts as a public upload request.
        var normalizedInputPath = (fileName ?? string.Empty).Replace('\\', '/').TrimStart('/');
        var requestedPublicAsset = normalizedInputPath.StartsWith("public/", StringComparison.OrdinalIgnoreCase);

        // Only the bare file name survives; any directories in the input are dropped and replaced
        // by the server-built key below.
        var sourceFileName = Path.GetFileName(normalizedInputPath);
        var extension = Path.GetExtension(sourceFileName);
        if (string.IsNullOrWhiteSpace(extension))
        {
            extension = ".bin";
        }

        var baseName = Path.GetFileNameWithoutExtension(sourceFileName);
        // Blank base names or names shorter than 6 characters are replaced by a 32-digit hex GUID,
        // so "logo.png" uploads as "<guid>.png" while "banner.png" keeps its name.
        if (string.IsNullOrWhiteSpace(baseName) || baseName.Length < 6)
        {
            baseName = Guid.NewGuid().ToString("N");
        }

        // The key always begins with the signed-in user's ID, after a "public/" prefix when a
        // public upload was requested.
        var serverAssignedKey = requestedPublicAsset
            ? $"public/{userId}/{baseName}{extension}"
            : $"{userId}/{baseName}{extension}";

        var uploadUrl = BuildProxyUrl(serverAssignedKey);

        using var content = new StreamContent(stream);
        content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        // Content-Length is set from the bytes remaining after the current position, for example
        // length 1000 at position 200 gives 800; non-seekable streams are sent without it.
        if (stream.CanSeek)
        {
            content.Headers.ContentLength = Math.Max(0, stream.Length - stream.Position);
        }

        using var request = new HttpRequestMessage(HttpMethod.Put, uploadUrl)
        {
            Content = content
        };

        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        // Returns as soon as headers arrive; the body is read only on failure, to put the
        // gateway's error text into the exception.
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync();
            throw new Exception($"Failed to upload file to R2. Status: {response.StatusCode}, Error: {error}");
        }

        var storagePath = "assets/" + serverAssignedKey;

        // Keep this aligned with gateway object-key rules (leading '/' stripped).
        // Public uploads reserve a top-level `public/` object-key prefix, and
        // display URL generation already adds the gateway's virtual `/assets` segment.
        var publicUrl = await GetFileUrlAsync(storagePath);
        // GetFileUrlAsync may contact the signer for a private upload, so the returned URL can be
        // a signed, public or fallback link.
        return new StorageUploadResult(storagePath, publicUrl);
    }

    /// <summary>
    /// Same resolution order as GetFileUrlsAsync but with no network calls: a private path returns
    /// its cached signed URL or else the fallback, and a public path without a public base also
    /// gets the fallback.
    /// </summary>
    public string GetFileUrl(string fileName)
    {
        var normalizedPath = CloudAssetPath.NormalizeStorageReference(fileName);
        if (string.IsNullOrWhiteSpace(normalizedPath))
        {
            // A reference that normalizes to blank is returned exactly as given.
            return fileName;
        }

        // Absolute URLs are already usable and pass through in normalized form.
        if (Uri.TryCreate(normalizedPath, UriKind.Absolute, out _))
        {
            return normalizedPath;
        }

        var key = CloudAssetPath.ToObjectKey(normalizedPath);
        if (string.IsNullOrWhiteSpace(key))
        {
            return normalizedPath;
        }

        var isPublicAsset = CloudAssetPath.IsPublicAssetPath(normalizedPath);
        if (isPublicAsset && !string.IsNullOrWhiteSpace(_publicUrlBase))
        {
            return BuildPublicUrl(_publicUrlBase, key);
        }

        if (!isPublicAsset && TryGetCachedSignedUrl(normalizedPath, out var cachedPrivateUrl))
        {
            return cachedPrivateUrl;
        }

        return BuildFallbackUrl(key);
    }

    /// <summary>
    /// A one-item batch; the fallback to GetFileUrl covers inputs that the batch drops, such as
    /// null or whitespace, which then come back unchanged.
    /// </summary>
    public async Task<string> GetFileUrlAsync(string fileName)
    {
        var resolved = await GetFileUrlsAsync(new[] { fileName });
        return resolved.TryGetValue(fileName, out var url) ? url : GetFileUrl(fileName);
    }

    public async Task<IReadOnlyDictionary<string, string>> GetFileUrlsAsync(IEnumerable<string> fileNames)
    {
        // Blank names are dropped and case-insensitive duplicates collapsed, keeping the first
        // spelling; the result dictionary is also case-insensitive, so any spelling finds its
        // entry.
        var requestedFileNames = (fileNames ?? Enumerable.Empty<string>())
            .Where(fileName => !string.IsNullOrWhiteSpace(fileName))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var resolved = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var pendingPrivate = new List<PendingPrivateUrlRequest>();
        var pendingPrivateByPath = new Dictionary<string, PendingPrivateUrlRequest>(StringComparer.OrdinalIgnoreCase);

        foreach (var requestedPath in requestedFileNames)
        {
            var normalizedPath = CloudAssetPath.NormalizeStorageReference(requestedPath);
            if (string.IsNullOrWhiteSpace(normalizedPath))
            {
                resolved[requestedPath] = requestedPath;
                continue;
            }

            if (Uri.TryCreate(normalizedPath, UriKind.Absolute, out _))
            {
                resolved[requestedPath] = normalizedPath;
                continue;
            }

            var key = CloudAssetPath.ToObjectKey(normalizedPath);
            if (string.IsNullOrWhiteSpace(key))
            {
                resolved[requestedPath] = normalizedPath;
                continue;
            }

            var isPublicAsset = CloudAssetPath.IsPublicAssetPath(normalizedPath);
            if (isPublicAsset)
            {
                resolved[requestedPath] = !string.IsNullOrWhiteSpace(_publicUrlBase)
                    ? BuildPublicUrl(_publicUrlBase, key)
                    : BuildFallbackUrl(key);
                continue;
            }

            // A cache hit short-circuits signing; a stale entry is removed by the check itself.
            if (TryGetCachedSignedUrl(normalizedPath, out var cachedPrivateUrl))
            {
                resolved[requestedPath] = cachedPrivateUrl;
                continue;
            }

            // Every requested string stays in pendingPrivate so each gets an answer, while
            // pendingPrivateByPath keeps only the first request per normalized path, so two
            // strings normalizing to the same path are signed once.
            var pendingRequest = new PendingPrivateUrlRequest(requestedPath, normalizedPath, key);
            pendingPrivate.Add(pendingRequest);
            if (!pendingPrivateByPath.ContainsKey(normalizedPath))
            {
                pendingPrivateByPath[normalizedPath] = pendingRequest;
            }
        }

        // Nothing private needs signing, so no token check or network call happens.
        if (pendingPrivate.Count == 0)
        {
            return resolved;
        }

        // Equal counts mean every normalized path is distinct, so the original list is reused;
        // otherwise only the deduplicated requests are sent.
        IReadOnlyList<PendingPrivateUrlRequest> uniquePendingPrivate = pendingPrivateByPath.Count != pendingPrivate.Count
            ? pendingPrivateByPath.Values.ToArray()
            : pendingPrivate;

        var privateUrlsByPath = await TryResolvePrivateSignedUrlsAsync(uniquePendingPrivate);

        // Results are keyed by normalized path, so duplicates share one signed URL; any path left
        // unsigned gets the proxy or relative fallback.
        foreach (var request in pendingPrivate)
        {
            if (privateUrlsByPath.TryGetValue(request.NormalizedPath, out var signedUrl))
            {
                resolved[request.RequestedPath] = signedUrl;
                continue;
            }

            resolved[request.RequestedPath] = BuildFallbackUrl(request.ObjectKey);
        }

        return resolved;
    }

    /// <summary>
    /// Produces a map from normalized path to signed URL, where a missing entry means signing
    /// failed; with no session token it returns empty and every private path falls back.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, string>> TryResolvePrivateSignedUrlsAsync(
        IReadOnlyList<PendingPrivateUrlRequest> pendingRequests)
    {
        var accessToken = _supabase.Auth.CurrentSession?.AccessToken;
        if (string.IsNullOrWhiteSpace(accessToken) || pendingRequests.Count == 0)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        // Keep single-file resolution on the historical endpoint path for
        // compatibility with deployments that have not enabled batch-sign yet.
        if (pendingRequests.Count == 1)
        {
            var request = pendingRequests[0];
            var single = await TryResolvePrivateSignedUrlAsync(request.NormalizedPath, request.ObjectKey);
            return string.IsNullOrWhiteSpace(single)
                ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    [request.NormalizedPath] = single
                };
        }

        var batchResolved = await TryResolvePrivateSignedUrlsInBatchesAsync(pendingRequests, accessToken);
        // When the batch answered at least as many paths as were asked, its map is used as is;
        // otherwise each path absent from it is signed individually, one request after another.
        if (batchResolved.Count >= pendingRequests.Count)
        {
            return batchResolved;
        }

        var fallbackResolved = new Dictionary<string, string>(batchResolved, StringComparer.OrdinalIgnoreCase);
        foreach (var request in pendingRequests)
        {
            if (fallbackResolved.ContainsKey(request.NormalizedPath))
            {
                continue;
            }

            var single = await TryResolvePrivateSignedUrlAsync(request.NormalizedPath, request.ObjectKey);
            if (!string.IsNullOrWhiteSpace(single))
            {
                fallbackResolved[request.NormalizedPath] = single;
            }
        }

        return fallbackResolved;
    }

    /// <summary>
    /// Chunks are sent one after another, not in parallel; a failed chunk simply contributes
    /// nothing, and later chunks overwrite earlier entries for the same path.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, string>> TryResolvePrivateSignedUrlsInBatchesAsync(
        IReadOnlyList<PendingPrivateUrlRequest> pendingRequests,
        string accessToken)
    {
        if (pendingRequests.Count == 0)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        var resolved = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var chunk in pendingRequests.Chunk(PrivateBatchSignMaxItems))
        {
            var chunkResolved = await TryResolvePrivateSignedUrlsInBatchAsync(chunk, accessToken);
            foreach (var pair in chunkResolved)
            {
                resolved[pair.Key] = pair.Value;
            }
        }

        return resolved;
    }

    private async Task<IReadOnlyDictionary<string, string>> TryResolvePrivateSignedUrlsInBatchAsync(
        IReadOnlyList<PendingPrivateUrlRequest> pendingRequests,
        string accessToken)
    {
        // No batch endpoint configured means an empty result, which makes the caller sign every
        // path individually.
        if (string.IsNullOrWhiteSpace(_privateBatchSignUrl))
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _privateBatchSignUrl)
            {
                Content = new StringContent(
                    JsonSerializer.Serialize(new PrivateAssetBatchSignRequest
                    {
                        Items = pendingRequests.Select(item => new PrivateAssetSignRequest
                        {
                            StoragePath = item.NormalizedPath,
                            ObjectKey = item.ObjectKey,
                            TtlSeconds = (int)_privateUrlTtl.TotalSeconds
                        }).ToList()
                    }),
                    System.Text.Encoding.UTF8,
                    "application/json")
            };

            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            if (!response.IsSuccessStatusCode)
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            var content = await response.Content.ReadAsStringAsync();
            var parsedMap = ParseSignedUrlBatchResponse(content);
            // Every parsed item is cached under the storage path the gateway returned, whether or
            // not it was among the paths requested.
            foreach (var parsed in parsedMap.Values)
            {
                StoreSignedUrl(parsed.StoragePath ?? string.Empty, parsed.Url ?? string.Empty, parsed.ExpiresAtUtc);
            }

            return parsedMap
                .Where(pair => !string.IsNullOrWhiteSpace(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value.Url))
                .ToDictionary(
                    pair => pair.Key,
                    pair => pair.Value.Url!,
                    StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            // Network and parsing failures are logged and swallowed so the caller can still fall
            // back to single-path signing.
            Console.WriteLine($"[CloudStorage] Private batch URL sign failed: {ex.Message}");
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Returns null on a missing token, a non-success status, an unusable response or an exception;
    /// a URL that is found is cached under the requested path, not any path echoed by the gateway.
    /// </summary>
    private async Task<string?> TryResolvePrivateSignedUrlAsync(string normalizedPath, string key)
    {
        var accessToken = _supabase.Auth.CurrentSession?.AccessToken;
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return null;
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _privateSignUrl)
            {
                Content = new StringContent(
                    JsonSerializer.Serialize(new PrivateAssetSignRequest
                    {
                        StoragePath = normalizedPath,
                        ObjectKey = key,
                        TtlSeconds = (int)_privateUrlTtl.TotalSeconds
                    }),
                    System.Text.Encoding.UTF8,
                    "application/json")
            };

            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var content = await response.Content.ReadAsStringAsync();
            var parsed = ParseSignedUrlResponse(content);
            var url = parsed?.Url;
            if (!string.IsNullOrWhiteSpace(url))
            {
                StoreSignedUrl(normalizedPath, url, parsed?.ExpiresAtUtc);
                return url;
            }

            return null;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CloudStorage] Private URL sign failed: {ex.Message}");
            return null;
        }
    }

    private IReadOnlyDictionary<string, SignedUrlResponse> ParseSignedUrlBatchResponse(string? content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return new Dictionary<string, SignedUrlResponse>(StringComparer.OrdinalIgnoreCase);
        }

        try
        {
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            var envelope = JsonSerializer.Deserialize<BatchSignedUrlResponse>(content, options);
            var items = envelope?.Items;
            // An envelope with a missing or empty Items list triggers a second parse of the same
            // text as a plain list; if that parse throws, the catch below returns an empty map.
            if (items == null || items.Count == 0)
            {
                // Tolerate a direct array response for simpler gateways/tests.
                items = JsonSerializer.Deserialize<List<SignedUrlResponse>>(content, options);
            }

            if (items == null)
            {
                return new Dictionary<string, SignedUrlResponse>(StringComparer.OrdinalIgnoreCase);
            }

            var map = new Dictionary<string, SignedUrlResponse>(StringComparer.OrdinalIgnoreCase);
            foreach (var rawItem in items)
            {
                var hydrated = HydrateSignedUrlResponse(rawItem);
                // Items still lacking a URL or a storage path after hydration cannot be matched to
                // a request and are skipped.
                if (hydrated is null || string.IsNullOrWhiteSpace(hydrated.Url) || string.IsNullOrWhiteSpace(hydrated.StoragePath))
                {
                    continue;
                }

                // Keyed by the normalized storage path, so a later item for the same path replaces
                // an earlier one.
                map[hydrated.StoragePath!] = hydrated;
            }

            return map;
        }
        catch
        {
            return new Dictionary<string, SignedUrlResponse>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// A body that is not a JSON object is treated as a bare URL after trimming whitespace and
    /// quotes, so a quoted absolute URL works and gets the configured TTL as its expiry.
    /// </summary>
    private SignedUrlResponse? ParseSignedUrlResponse(string? content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return null;
        }

        try
        {
            var parsed = JsonSerializer.Deserialize<SignedUrlResponse>(content, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            return HydrateSignedUrlResponse(parsed);
        }
        catch
        {
            var raw = content.Trim().Trim('"');
            return Uri.TryCreate(raw, UriKind.Absolute, out _)
                ? new SignedUrlResponse
                {
                    Url = raw,
                    ExpiresAtUtc = DateTimeOffset.UtcNow.Add(_privateUrlTtl)
                }
                : null;
        }
    }

    /// <summary>
    /// Mutates and returns the same object. Url falls back to SignedUrl, then DisplayUrl. Expiry is
    /// taken from ExpiresAtUtc, then a parsed ExpiresAt, then ExpiresInSeconds, then TtlSeconds,
    /// and stays null if none applies so StoreSignedUrl uses the configured TTL.
    /// </summary>
    private SignedUrlResponse? HydrateSignedUrlResponse(SignedUrlResponse? parsed)
    {
        if (parsed == null)
        {
            return null;
        }

        parsed.Url ??= parsed.SignedUrl ?? parsed.DisplayUrl;

        if (!parsed.ExpiresAtUtc.HasValue)
        {
            if (!string.IsNullOrWhiteSpace(parsed.ExpiresAt) &&
                DateTimeOffset.TryParse(parsed.ExpiresAt, out var parsedExpiresAt))
            {
                parsed.ExpiresAtUtc = parsedExpiresAt;
            }
            else if (parsed.ExpiresInSeconds is > 0)
            {
                parsed.ExpiresAtUtc = DateTimeOffset.UtcNow.AddSeconds(parsed.ExpiresInSeconds.Value);
            }
            else if (parsed.TtlSeconds is > 0)
            {
                parsed.ExpiresAtUtc = DateTimeOffset.UtcNow.AddSeconds(parsed.TtlSeconds.Value);
            }
        }

        if (!string.IsNullOrWhiteSpace(parsed.StoragePath))
        {
            parsed.StoragePath = CloudAssetPath.NormalizeStorageReference(parsed.StoragePath);
        }
        else if (!string.IsNullOrWhiteSpace(parsed.ObjectKey))
        {
            // Without a storage path, one is rebuilt from the object key, so "/u1/a.png" becomes
            // "assets/u1/a.png"; this raw form is not passed through NormalizeStorageReference.
            parsed.StoragePath = $"assets/{parsed.ObjectKey!.TrimStart('/')}";
        }

        return parsed;
    }

    /// <summary>
    /// A hit needs more than 30 seconds of validity left, so an entry expiring in 20 seconds is a
    /// miss and is removed on the spot.
    /// </summary>
    private bool TryGetCachedSignedUrl(string normalizedPath, out string url)
    {
        var now = DateTimeOffset.UtcNow;
        lock (_signedUrlLock)
        {
            if (_signedUrlCache.TryGetValue(normalizedPath, out var entry)
                && entry.ExpiresAtUtc > now.AddSeconds(SignedUrlCacheFreshnessGuardSeconds))
            {
                url = entry.Url;
                return true;
            }

            _signedUrlCache.Remove(normalizedPath);
        }

        url = string.Empty;
        return false;
    }

    /// <summary>
    /// Blank paths or URLs are ignored, and a URL expiring within the guard is not cached: with
    /// ExpiresInSeconds of 25 it is still returned to the caller but never stored.
    /// </summary>
    private void StoreSignedUrl(string normalizedPath, string url, DateTimeOffset? expiresAtUtc)
    {
        if (string.IsNullOrWhiteSpace(normalizedPath) || string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        var expiresAt = expiresAtUtc ?? now.Add(_privateUrlTtl);
        if (expiresAt <= now.AddSeconds(SignedUrlCacheFreshnessGuardSeconds))
        {
            return;
        }

        lock (_signedUrlLock)
        {
            // Expired entries are pruned before the insert, so the size cap is enforced only after
            // dead entries have already been cleared.
            PruneSignedUrlCacheLocked(now);
            _signedUrlCache[normalizedPath] = new SignedUrlCacheEntry(url, expiresAt);
            TrimSignedUrlCacheLocked();
        }
    }

    private void PruneSignedUrlCacheLocked(DateTimeOffset now)
    {
        if (_signedUrlCache.Count == 0)
        {
            return;
        }

        var staleThreshold = now.AddSeconds(SignedUrlCacheFreshnessGuardSeconds);
        // Keys are copied to an array first because a Dictionary cannot be modified while it is
        // being enumerated.
        foreach (var stale in _signedUrlCache
                     .Where(pair => pair.Value.ExpiresAtUtc <= staleThreshold)
                     .Select(pair => pair.Key)
                     .ToArray())
        {
            _signedUrlCache.Remove(stale);
        }
    }

    /// <summary>
    /// Drops the entries expiring soonest until the count is back at the cap; since inserts happen
    /// one at a time after a prune, the overflow is usually a single entry.
    /// </summary>
    private void TrimSignedUrlCacheLocked()
    {
        if (_signedUrlCache.Count <= MaxSignedUrlCacheEntries)
        {
            return;
        }

        var overflowCount = _signedUrlCache.Count - MaxSignedUrlCacheEntries;
        foreach (var oldest in _signedUrlCache
                     .OrderBy(pair => pair.Value.ExpiresAtUtc)
                     .Take(overflowCount)
                     .Select(pair => pair.Key)
                     .ToArray())
        {
            _signedUrlCache.Remove(oldest);
        }
    }

    /// <summary>
    /// Without a proxy base the result is the relative, unescaped path "assets/{key}" rather than a
    /// URL.
    /// </summary>
    private string BuildFallbackUrl(string key)
    {
        if (string.IsNullOrEmpty(_proxyUrlBase))
        {
            return $"assets/{key}";
        }

        // Public and private fallback links alike are the bare proxy URL: the session token is
        // never put into a link, where logs, history and referrers would keep it.
        return BuildProxyUrl(key);
    }

    private string BuildProxyUrl(string key)
    {
        return BuildUrl(_proxyUrlBase, key);
    }

    /// <summary>
    /// For example a base ending in "/public/" is trimmed to "/public", and the key
    /// "public/u1/a.png" becomes "u1/a.png", so the link ends in "/public/u1/a.png".
    /// </summary>
    private static string BuildPublicUrl(string baseUrl, string key)
    {
        var normalizedBase = baseUrl.TrimEnd('/');
        var normalizedKey = key.TrimStart('/');

        // Defensive normalization: if the configured base URL is already a `/public`
        // endpoint and the key also starts with `public/`, strip the duplicate
        // `public/` prefix to avoid generating `/public/public/...`.
        if (normalizedBase.EndsWith("/public", StringComparison.OrdinalIgnoreCase) &&
            normalizedKey.StartsWith("public/", StringComparison.OrdinalIgnoreCase))
        {
            normalizedKey = normalizedKey["public/".Length..];
        }

        return BuildUrl(normalizedBase, normalizedKey);
    }

    /// <summary>
    /// Empty segments are dropped, so "u1//a b.png" becomes "u1/a%20b.png", and trailing slashes on
    /// the base are trimmed before joining.
    /// </summary>
    private static string BuildUrl(string baseUrl, string key)
    {
        // Escape each path segment while preserving the key hierarchy, and also encode
        // at least '?' and '#' so query/fragment characters remain part of the object key.
        var escapedSegments = key
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => Uri.EscapeDataString(part));

        var escapedKey = string.Join("/", escapedSegments);
        return $"{baseUrl.TrimEnd('/')}/{escapedKey}";
    }

    /// <summary>
    /// "…/sign" or "…/sign/" becomes "…/sign-batch", while any other URL, such as "…/r2", gets
    /// "/sign-batch" appended; a blank input gives an empty string, which disables batch signing.
    /// </summary>
    private static string DeriveBatchSignUrl(string privateSignUrl)
    {
        if (string.IsNullOrWhiteSpace(privateSignUrl))
        {
            return string.Empty;
        }

        var normalized = privateSignUrl.TrimEnd('/');
        if (!normalized.EndsWith("/sign", StringComparison.OrdinalIgnoreCase))
        {
            return normalized + "/sign-batch";
        }

        return normalized[..^"/sign".Length] + "/sign-batch";
    }
}
