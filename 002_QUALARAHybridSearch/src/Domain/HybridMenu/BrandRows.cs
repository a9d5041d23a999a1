/*
 * Enum giving one to four brand rows.
 */
namespace QUALARA.HybridSearch.Domain.HybridMenu
{
    public enum BrandRows
    {
        /// <summary>
        /// Values are set explicitly so casting to int gives the row count, e.g. Three gives 3.
        /// </summary>
        One = 1,
        Two = 2,
        Three = 3,
        Four = 4
    }
}
