/*
 * Teaser kind: none, HTML or AI matching; None, value zero, is the default.
 */
namespace QUALARA.HybridSearch.Domain.HybridMenu
{
    public enum TeaserType
    {
        None,
        Html,
        AIMatching
    }
}
