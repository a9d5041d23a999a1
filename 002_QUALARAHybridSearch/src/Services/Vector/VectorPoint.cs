namespace QUALARA.HybridSearch.Services.Vector;

/// <summary>
/// One product embedding in one language, as written to the vector store.
/// The payload fields (name, price, published) travel with the vector so a search
/// can filter on <c>published</c> / <c>languageId</c> and show hits without a DB lookup.
/// </summary>
/// <param name="ProductId">Smartstore product id.</param>
/// <param name="LanguageId">Language the embedded text was taken from.</param>
/// <param name="Vector">L2-normalised embedding.</param>
/// <param name="Name">Product name (payload, for diagnostics and logging).</param>
/// <param name="Price">Product price (payload).</param>
/// <param name="Published">Whether the product is published; unpublished points never match a search.</param>
public sealed record VectorPoint(
    int ProductId,
    int LanguageId,
    float[] Vector,
    string Name,
    double Price,
    bool Published);
