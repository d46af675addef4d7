/*
 * Uploads a named, typed stream and returns URLs for stored file names.
 */
namespace ZalvoTo.Core.Interfaces
{
    public interface IStorageService
    {
        Task<StorageUploadResult> UploadFileAsync(Stream stream, string fileName, string contentType);
        string GetFileUrl(string fileName);
    }
}
