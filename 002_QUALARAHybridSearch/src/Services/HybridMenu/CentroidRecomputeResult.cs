namespace QUALARA.HybridSearch.Services.HybridMenu;

/// <summary>
/// Outcome of <see cref="ICategoryCentroidRecomputeService.RecomputeAllAsync"/>.
/// </summary>
/// <param name="LanguagesProcessed">Number of languages the centroids were computed for.</param>
/// <param name="CategoriesProcessed">Number of published categories considered.</param>
/// <param name="CentroidsCreated">Centroid rows written (all languages).</param>
/// <param name="SimilaritiesCreated">Top-N similarity rows written (all languages).</param>
/// <param name="Elapsed">Wall-clock duration of the recompute.</param>
public sealed record CentroidRecomputeResult(
    int LanguagesProcessed,
    int CategoriesProcessed,
    int CentroidsCreated,
    int SimilaritiesCreated,
    TimeSpan Elapsed);
