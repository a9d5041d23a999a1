/*
 * An unset AlignY defaults to Top, the first value.
 */
namespace QUALARA.HybridSearch.Domain.HybridMenu;

public enum AlignY { Top, Center, Bottom }
