/*
 * Resolves storage file names to display URLs, preferring asynchronous resolvers when the storage
 * service implements them and falling back to the synchronous GetFileUrl.
 */
namespace ZalvoTo.Core.Interfaces;

public static class StorageUrlResolverExtensions
{
    public static Task<string> ResolveFileUrlAsync(this IStorageService storageService, string fileName)
    {
        // A null service returns the file name itself as the URL.
        if (storageService is null) return Task.FromResult(fileName);
        if (storageService is IAsyncStorageUrlResolver asyncResolver)
            return asyncResolver.GetFileUrlAsync(fileName);
        return Task.FromResult(storageService.GetFileUrl(fileName));
    }

    public static async Task<IReadOnlyDictionary<string, string>> ResolveFileUrlsAsync(
        this IStorageService storageService,
        IEnumerable<string> fileNames)
    {
        // Blank names are dropped and duplicates are merged case-insensitively, keeping the first
        // spelling, so ["a.png", "A.PNG", " "] becomes ["a.png"].
        var distinctNames = (fileNames ?? Enumerable.Empty<string>())
            .Where(fileName => !string.IsNullOrWhiteSpace(fileName))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (distinctNames.Length == 0)
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        if (storageService is null)
            return distinctNames.ToDictionary(fileName => fileName, fileName => fileName, StringComparer.OrdinalIgnoreCase);

        // The batch result is returned as is, so its key comparer is whatever the resolver chose.
        if (storageService is IAsyncStorageUrlBatchResolver batchResolver)
            return await batchResolver.GetFileUrlsAsync(distinctNames);

        var resolved = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Names are resolved one at a time, and each is awaited before the next starts.
        foreach (var fileName in distinctNames)
            resolved[fileName] = await ResolveFileUrlAsync(storageService, fileName);
        return resolved;
    }
}
