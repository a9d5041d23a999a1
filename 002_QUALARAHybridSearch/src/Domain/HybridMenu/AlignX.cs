/*
 * An unset AlignX defaults to Left, the first value.
 */
namespace QUALARA.HybridSearch.Domain.HybridMenu;

public enum AlignX { Left, Center, Right }
