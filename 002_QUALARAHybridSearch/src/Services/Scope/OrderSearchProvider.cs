/*
 * Tunes search over the order index: attribute filters on known order fields get fixed boosts,
 * sorting passes the requested field straight through, and localized field names and facets are
 * switched off by returning null, false or empty maps.
 */
using QUALARA.HybridSearch.Configuration;
using Microsoft.Extensions.Logging;
using Smartstore.Core.Search;
using Smartstore.Core.Search.Facets;

namespace QUALARA.HybridSearch.Services.Scope
{
    // ============================================================
    // OrderSearchProvider
    // ============================================================
    public partial class OrderSearchProvider : SearchProviderBase
    {
        private readonly HybridSearchSettings _settings;
        private readonly ILogger _logger;

        public OrderSearchProvider(
            HybridSearchSettings settings,
            ILogger logger)
        {
            _settings = settings;
            _logger = logger;
        }

        public override float? GetBoost(ISearchFilter filter)
        {
            if (filter is IAttributeSearchFilter attrFilter)
            {
                // Field names match case-sensitively; for example a filter on "ordernumber" gets
                // 10 and one on "productnames" gets 3 whatever its own Boost, while "OrderNumber"
                // or any other field falls back to the filter's Boost, which may be null.
                return attrFilter.FieldName switch
                {
                    "ordernumber" => 10f,
                    "customeremail" => 8f,
                    "customername" => 6f,
                    "productskus" => 5f,
                    "billingname" => 4f,
                    "productnames" => 3f,
                    _ => filter.Boost
                };
            }

            return filter.Boost;
        }

        /// <summary>
        /// Returns null for every filter and culture, so no localized field name is ever supplied.
        /// </summary>
        public override string GetLocalizedFieldName(ISearchFilter filter, string languageCulture) => null;

        public override IList<SearchSort> GetSorting(SearchSort sort, ISearchQuery query)
        {
            // A missing sort or an empty field name yields null instead of a list.
            if (sort == null || string.IsNullOrEmpty(sort.FieldName))
            {
                return null;
            }

            // The requested sort is copied into a one-element list with the same field, type code
            // and direction, so no secondary sort is added.
            return [new SearchSort(sort.FieldName, sort.TypeCode, sort.Descending)];
        }

        /// <summary>
        /// No field is treated as a facet, matching the empty facet maps below.
        /// </summary>
        public override bool IsFacetField(string fieldName, ISearchQuery query) => false;

        public override IDictionary<string, FacetGroup> GetFacetMap(
            Smartstore.Core.Search.ISearchEngine searchEngine,
            IFacetMetadataStorage storage) => new Dictionary<string, FacetGroup>();

        /// <summary>
        /// Returns an already completed task holding a fresh empty map, the same result as the
        /// synchronous overload.
        /// </summary>
        public override Task<IDictionary<string, FacetGroup>> GetFacetMapAsync(
            Smartstore.Core.Search.ISearchEngine searchEngine,
            IFacetMetadataStorage storage)
            => Task.FromResult<IDictionary<string, FacetGroup>>(new Dictionary<string, FacetGroup>());
    }

}
