namespace QUALARA.HybridSearch.Services.Embedding
{
    /// <summary>
    /// Generates vector embeddings for text using a local model.
    /// All embedding vectors MUST be L2-normalized: ||v|| = 1.0
    /// </summary>
    public interface IEmbeddingService
    {
        /// <summary>
        /// Generates a normalized embedding vector for the given text.
        /// </summary>
        Task<float[]> GenerateEmbeddingAsync(string text, CancellationToken cancelToken = default);

        /// <summary>
        /// Generates normalized embedding vectors for a batch of texts.
        /// </summary>
        Task<float[][]> GenerateBatchEmbeddingsAsync(IList<string> texts, CancellationToken cancelToken = default);

        /// <summary>
        /// Dimensionality of the output vectors (e.g. 384 for MiniLM-L6-v2).
        /// </summary>
        int EmbeddingDimension { get; }

        /// <summary>
        /// Whether the underlying model is loaded and ready.
        /// </summary>
        bool IsAvailable { get; }

        /// <summary>
        /// Name of the embedding provider (e.g. "ONNX-MiniLM-L6-v2").
        /// </summary>
        string ProviderName { get; }
    }
}
