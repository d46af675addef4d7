/*
 * Optional batch form of file URL lookup, used by StorageUrlResolverExtensions when a storage
 * service implements it.
 */
namespace ZalvoTo.Core.Interfaces;

public interface IAsyncStorageUrlBatchResolver
{
    Task<IReadOnlyDictionary<string, string>> GetFileUrlsAsync(IEnumerable<string> fileNames);
}
