/*
 * Holds an HttpClient and two relative model paths. Its embedding call returns a new 384-element
 * float array, which is all zeros. Two private helpers turn per-token model output into one
 * vector: the first averages the positions the attention mask keeps, and the second scales the
 * result to unit length.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace ZalvoTo.Shared.Services
{
    public class OnnxEmbeddingService
    {
        private readonly HttpClient _httpClient;
        private const string ModelUrl = "models/all-MiniLM-L6-v2-quantized.onnx";
        private const string VocabUrl = "models/vocab.txt";

        public OnnxEmbeddingService(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public async Task InitializeAsync()
        {
            await Task.CompletedTask;
            Console.WriteLine("[OnnxEmbeddingService] Initialization skipped (not implemented)");
        }

        public async Task<float[]> GenerateEmbeddingAsync(string text)
        {
            await Task.CompletedTask;
            Console.WriteLine("[OnnxEmbeddingService] Warning: Using dummy embedding (not implemented)");
            return new float[384];
        }

        /// <summary>
        /// Reads batch 0 of a [batch, sequence, hidden] tensor. With the mask [1,1,0], rows 0 and 1
        /// are summed and divided by 2. If every mask entry is 0, the result stays all zeros.
        /// </summary>
        private float[] PerformMeanPooling(Microsoft.ML.OnnxRuntime.Tensors.Tensor<float> tokenEmbeddings, long[] attentionMask, int hiddenSize)
        {
            var resultVector = new float[hiddenSize];
            int seqLen = attentionMask.Length;
            int validTokens = 0;

            for (int t = 0; t < seqLen; t++)
            {
                if (attentionMask[t] == 0) continue;
                validTokens++;

                for (int h = 0; h < hiddenSize; h++)
                {
                    resultVector[h] += tokenEmbeddings[0, t, h];
                }
            }

            if (validTokens > 0)
            {
                for (int h = 0; h < hiddenSize; h++)
                {
                    resultVector[h] /= validTokens;
                }
            }

            return resultVector;
        }

        /// <summary>
        /// The result is the input array itself, scaled in place; a vector whose length is below
        /// 1e-6 is returned unchanged so it is never divided by nearly zero.
        /// </summary>
        private float[] Normalize(float[] vector)
        {
            float sumSq = (float)Math.Sqrt(vector.Sum(x => x * x));
            if (sumSq < 1e-6) return vector;

            for (int i = 0; i < vector.Length; i++)
            {
                vector[i] /= sumSq;
            }
            return vector;
        }
    }
}
