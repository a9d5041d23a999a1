/*
 * Enum choosing Prepend or Append brand placement; Prepend, value zero, is the default.
 */
namespace QUALARA.HybridSearch.Domain.HybridMenu
{
    public enum BrandPlacement
    {
        Prepend,
        Append
    }
}
