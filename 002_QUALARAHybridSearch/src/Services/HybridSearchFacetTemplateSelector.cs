using Smartstore.Core.Search.Facets;

namespace QUALARA.HybridSearch.Services
{
    /// <summary>
    /// Picks the facet templates for the facet groups the module's catalog search provider builds:
    /// price, rating, and the grouped specification and variant attributes ("attrid{id}", "variantid{id}").
    /// Other groups are left to the shop's own selector.
    /// </summary>
    public class HybridSearchFacetTemplateSelector : IFacetTemplateSelector
    {
        public int Ordinal => 100;

        public string GetTemplateName(FacetGroup facetGroup)
        {
            if (facetGroup == null || !string.Equals(facetGroup.Scope, "Catalog", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var key = facetGroup.Key ?? string.Empty;

            if (key.StartsWith("price", StringComparison.OrdinalIgnoreCase) || key.StartsWith("evenprice", StringComparison.OrdinalIgnoreCase))
            {
                return "FacetTemplates/Price";
            }

            if (key == "rating")
            {
                return "FacetTemplates/Rating";
            }

            if (key.StartsWith("attrid", StringComparison.OrdinalIgnoreCase) || key.StartsWith("variantid", StringComparison.OrdinalIgnoreCase))
            {
                if (facetGroup.TemplateHint == FacetTemplateHint.NumericRange)
                {
                    return "FacetTemplates/NumericRange";
                }

                var hasColors = facetGroup.Facets.Any(x => !string.IsNullOrEmpty(x.Value.Color) || !string.IsNullOrEmpty(x.Value.PictureUrl));
                return hasColors ? "FacetTemplates/MultiSelect.Color" : "FacetTemplates/MultiSelect";
            }

            return null;
        }
    }
}
