namespace QUALARA.HybridSearch.Services.Vector;

/// <summary>
/// One nearest-neighbour hit of <see cref="IVectorStore.SearchAsync"/>, at most one per product.
/// </summary>
/// <param name="ProductId">Smartstore product id.</param>
/// <param name="Score">Cosine similarity of the query vector and the product vector (higher = closer).</param>
/// <param name="Name">Product name from the point payload.</param>
/// <param name="Price">Product price from the point payload.</param>
public sealed record VectorSearchResult(
    int ProductId,
    double Score,
    string Name,
    double Price);
