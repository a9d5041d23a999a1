namespace QUALARA.HybridSearch.Services.HybridMenu;

/// <summary>
/// Recomputes category centroids, optionally limited to one language.
/// </summary>
public interface ICategoryCentroidRecomputeService
{
    Task<CentroidRecomputeResult> RecomputeAllAsync(
        int? languageId = null, int topN = 10, CancellationToken ct = default);
}
