namespace QUALARA.HybridSearch.Services.HybridMenu;

/// <summary>
/// Related-categories data based on category centroid vectors.
/// </summary>
public interface ICategorySimilarityService
{
    /// <summary>
    /// Returns the <c>topN</c> most similar categories to <paramref name="categoryId"/>
    /// for the given language.
    /// </summary>
    Task<IList<RelatedCategoryDto>> GetRelatedCategoriesAsync(
        int categoryId,
        int languageId,
        int topN,
        CancellationToken ct = default);

    Task<float[]> GetCentroidAsync(int categoryId, int languageId, CancellationToken ct = default);
}
