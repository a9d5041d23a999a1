/*
 * Six ways to select teaser rotator items; Custom, value zero, is the default.
 */
namespace QUALARA.HybridSearch.Domain.HybridMenu
{
    public enum TeaserRotatorItemSelectType
    {
        Custom,
        Top,
        Random,
        DeepTop,
        DeepRandom,
        AIMatching
    }
}
