namespace QUALARA.HybridSearch.Services.Vector;

/// <summary>
/// Abstraction over a vector database.
/// </summary>
public interface IVectorStore
{
    /// <summary>Name of the backing provider.</summary>
    string ProviderName { get; }

    /// <summary>Whether the vector database is reachable and ready.</summary>
    Task<bool> IsAvailableAsync(CancellationToken ct = default);

    /// <summary>
    /// Ensures the product vector collection exists (creates if not).
    /// </summary>
    Task EnsureCollectionAsync(CancellationToken ct = default);

    /// <summary>
    /// Upserts product vectors into the product collection.
    /// </summary>
    Task UpsertBatchAsync(IList<VectorPoint> points, CancellationToken ct = default);

    /// <summary>
    /// Nearest-neighbor search by product embedding.
    /// </summary>
    Task<IList<VectorSearchResult>> SearchAsync(
        float[] queryVector,
        int topN,
        double threshold,
        HashSet<int> excludeIds,
        int? languageId = null,
        CancellationToken ct = default);

    /// <summary>
    /// Removes vectors by Smartstore product IDs.
    /// </summary>
    Task DeleteByProductIdsAsync(IList<int> productIds, CancellationToken ct = default);

    /// <summary>
    /// Fetches vectors for a set of product IDs.
    /// Returns a dictionary of productId → vector. Missing points are omitted.
    /// </summary>
    Task<IDictionary<int, float[]>> GetVectorsAsync(
        IReadOnlyCollection<int> productIds,
        int languageId,
        CancellationToken ct = default);

    /// <summary>
    /// Total number of vectors in the product collection (for diagnostics).
    /// </summary>
    Task<long> GetPointCountAsync(CancellationToken ct = default);

    /// <summary>
    /// Deletes the entire product vector collection.
    /// </summary>
    Task DeleteCollectionAsync(CancellationToken ct = default);

    /// <summary>
    /// Flushes buffered vector operations to the server. No-op if nothing buffered.
    /// </summary>
    Task FlushAsync(CancellationToken ct = default);
}
