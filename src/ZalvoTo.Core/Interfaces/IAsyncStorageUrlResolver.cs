/*
 * Optional async form of single file URL lookup, which StorageUrlResolverExtensions prefers over
 * GetFileUrl.
 */
namespace ZalvoTo.Core.Interfaces;

public interface IAsyncStorageUrlResolver
{
    Task<string> GetFileUrlAsync(string fileName);
}
