/*
 * Turns input text into a float vector and exposes the model name.
 */
namespace ZalvoTo.Core.Interfaces
{
    public interface IEmbeddingService
    {
        Task<float[]> EmbedAsync(string input, CancellationToken cancellationToken = default);

        string Model { get; }
    }
}
