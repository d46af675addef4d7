using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Web.Services;

/// <summary>
/// Local mode's storage: an upload stays where the page keeps it. A stored asset path
/// ("assets/…", saved through the bridge) resolves to the bridge's URL while the page is connected
/// to its bridge.
/// </summary>
public class NullStorageService(IBridgeService? bridge = null, BridgeStorageService? bridgeStorage = null)
    : IStorageService, IAsyncStorageUrlResolver, IAsyncStorageUrlBatchResolver
{
    public Task<StorageUploadResult> UploadFileAsync(Stream stream, string fileName, string contentType)
    {
        return Task.FromResult(new StorageUploadResult(
            StoragePath: fileName,
            DisplayUrl: fileName,
            ThumbnailUrl: null));
    }

    public string GetFileUrl(string fileName) =>
        bridge?.IsConnected == true && bridgeStorage != null ? bridgeStorage.GetFileUrl(fileName) : fileName;

    public Task<string> GetFileUrlAsync(string fileName) => Task.FromResult(GetFileUrl(fileName));

    public Task<IReadOnlyDictionary<string, string>> GetFileUrlsAsync(IEnumerable<string> fileNames)
    {
        // The Distinct must use the same case-insensitive comparer as the dictionary; otherwise
        // names differing only by case would both survive and ToDictionary would throw on the
        // duplicate key. A null input yields an empty map.
        return Task.FromResult((IReadOnlyDictionary<string, string>)(fileNames ?? Enumerable.Empty<string>())
            .Where(fileName => !string.IsNullOrWhiteSpace(fileName))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToDictionary(fileName => fileName, GetFileUrl, StringComparer.OrdinalIgnoreCase));
    }
}
