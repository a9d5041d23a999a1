namespace QUALARA.HybridSearch.Services.Vector;

/// <summary>
/// One merged entry of <see cref="RankFusionService.Merge"/>.
/// </summary>
/// <param name="ProductId">Smartstore product id.</param>
/// <param name="RrfScore">Summed reciprocal-rank score: Σ 1 / (k + rank) over the lists the product is in.</param>
/// <param name="InLucene">Whether the product was in the Lucene result list.</param>
/// <param name="InVector">Whether the product was in the vector result list.</param>
public sealed record RrfResult(
    int ProductId,
    double RrfScore,
    bool InLucene,
    bool InVector);
