using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Web.Services;

public class NullStorageService : IStorageService, IAsyncStorageUrlResolver, IAsyncStorageUrlBatchResolver
{
    public Task<StorageUploadResult> UploadFileAsync(Stream stream, string fileName, string contentType)
    {
        return Task.FromResult(new StorageUploadResult(
            StoragePath: fileName,
            DisplayUrl: fileName,
            ThumbnailUrl: null));
    }

    public string GetFileUrl(string fileName) => fileName;

    public Task<string> GetFileUrlAsync(string fileName) => Task.FromResult(GetFileUrl(fileName));

    public Task<IReadOnlyDictionary<string, string>> GetFileUrlsAsync(IEnumerable<string> fileNames)
    {
        // The Distinct must use the same case-insensitive comparer as the dictionary; otherwise
        // names differing only by case would both survive and ToDictionary would throw on the
        // duplicate key. A null input yields an empty map.
        return Task.FromResult((IReadOnlyDictionary<string, string>)(fileNames ?? Enumerable.Empty<string>())
            .Where(fileName => !string.IsNullOrWhiteSpace(fileName))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToDictionary(fileName => fileName, fileName => fileName, StringComparer.OrdinalIgnoreCase));
    }
}
