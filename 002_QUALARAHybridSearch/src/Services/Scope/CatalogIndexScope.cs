/*
 * Describes the "Catalog" index scope for Smartstore search indexing, handing out index metadata,
 * a lazily resolved collector, and a new search provider and analyzer on each request. All
 * providers share this scope's settings, search service and logger.
 */
using QUALARA.HybridSearch.Configuration;
using QUALARA.HybridSearch.Tasks;
using Microsoft.Extensions.Logging;
using Smartstore.Core.Search;
using Smartstore.Core.Search.Indexing;
using Smartstore.Core.Widgets;

namespace QUALARA.HybridSearch.Services.Scope
{
    public partial class CatalogIndexScope : IIndexScope
    {
        private readonly HybridSearchSettings _settings;
        /// <summary>
        /// Lazy delays resolving the collector until GetCollector is first called, after which the
        /// same instance is returned.
        /// </summary>
        private readonly Lazy<CatalogIndexCollector> _collector;
        private readonly GigaSearchService _gigaSearch;
        /// <summary>
        /// Typed to CatalogSearchProvider because this logger is passed into each provider built by
        /// GetSearchProvider.
        /// </summary>
        private readonly ILogger<CatalogSearchProvider> _logger;

        public CatalogIndexScope(
            Lazy<CatalogIndexCollector> collector,
            HybridSearchSettings settings,
            GigaSearchService gigaSearch,
            ILogger<CatalogSearchProvider> logger)
        {
            _collector = collector;
            _settings = settings;
            _gigaSearch = gigaSearch;
            _logger = logger;
        }

        public string Scope => "Catalog";

        public Widget GetConfigurationWidget() => null;

        /// <summary>
        /// Links the scope name to IndexingTask as its indexing task and to the resource keys used
        /// for the scope and document type labels.
        /// </summary>
        public IndexInfo GetIndexInfo() => new(Scope)
        {
            IndexingTaskType = typeof(IndexingTask),
            ScopeKey = "Plugins.QUALARA.HybridSearch.ScopeCatalog",
            DocumentType = "p",
            DocumentTypeKey = "Plugins.QUALARA.HybridSearch.DocumentTypeProduct"
        };

        public IIndexCollector GetCollector() => _collector.Value;

        public ISearchProvider GetSearchProvider() => new CatalogSearchProvider(_settings, _gigaSearch, _logger);

        public IIndexAnalyzer GetAnalyzer() => new CatalogIndexAnalyzer();
    }
}
