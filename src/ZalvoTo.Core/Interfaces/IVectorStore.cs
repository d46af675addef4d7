/*
 * Stores board embeddings with their content, searches them by query vector with topK defaulting
 * to 3, and converts vectors to and from byte blobs.
 */
namespace ZalvoTo.Core.Interfaces
{
    public interface IVectorStore
    {
        Task InitializeAsync(Guid boardId);
        List<Guid> Search(float[] queryVector, int topK = 3);
        Task SaveEmbeddingAsync(Guid boardId, string nodeId, string content, float[] vector);
        Task DeleteEmbeddingAsync(Guid documendId);

        byte[] SerializeEmbedding(float[] vector);
        float[] DeserializeEmbedding(byte[] blob);
    }
}
