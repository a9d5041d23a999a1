/*
 * Enum choosing the brand sort order; Alphabetical, value zero, is the default.
 */
namespace QUALARA.HybridSearch.Domain.HybridMenu
{
    public enum BrandSortOrder
    {
        Alphabetical,
        DisplayOrder
    }
}
