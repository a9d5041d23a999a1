namespace QUALARA.HybridSearch.Services.HybridMenu;

/// <summary>
/// A category related to another by centroid similarity, ready for display.
/// </summary>
/// <param name="Id">Category id.</param>
/// <param name="Name">Category name.</param>
/// <param name="Slug">Active URL slug of the category (may be null when it has none).</param>
/// <param name="Score">Cosine similarity of the two category centroids.</param>
public sealed record RelatedCategoryDto(
    int Id,
    string Name,
    string Slug,
    double Score);
