/*
 * An unset MenuTextSize defaults to Small, the first value.
 */
namespace QUALARA.HybridSearch.Domain.HybridMenu;

public enum MenuTextSize { Small, Medium, Large }
