/*
 * Enum with two brand display modes; Simple, value zero, is the default.
 */
namespace QUALARA.HybridSearch.Domain.HybridMenu
{
    public enum BrandDisplayType
    {
        Simple,
        Advanced
    }
}
