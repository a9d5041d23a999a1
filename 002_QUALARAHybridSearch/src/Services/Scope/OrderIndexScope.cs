/*
 * Registers orders as a search index scope named "Order": GetIndexInfo describes the index
 * (document type "o", the indexing task type and localization keys), and the remaining members
 * hand out the pieces the indexing and search pipeline uses. The collector is resolved lazily and
 * shared, while each call for a search provider or analyzer builds a new instance.
 */
using QUALARA.HybridSearch.Configuration;
using QUALARA.HybridSearch.Tasks;
using Microsoft.Extensions.Logging;
using Smartstore;
using Smartstore.Core.Data;
using Smartstore.Core.Search.Indexing;
using Smartstore.Core.Widgets;

namespace QUALARA.HybridSearch.Services.Scope
{
    // ============================================================
    // OrderIndexScope
    // ============================================================
    public partial class OrderIndexScope : IIndexScope
    {
        private readonly HybridSearchSettings _settings;
        /// <summary>
        /// Lazy defers resolving the collector until GetCollector is first called; after that the
        /// same instance is returned.
        /// </summary>
        private readonly Lazy<OrderIndexCollector> _collector;
        private readonly ILogger<OrderIndexScope> _logger;

        public OrderIndexScope(Lazy<OrderIndexCollector> collector, HybridSearchSettings settings, ILogger<OrderIndexScope> logger)
        {
            _collector = collector;
            _settings = settings;
            _logger = logger;
        }

        public string Scope => "Order";

        /// <summary>
        /// Null means the scope supplies no configuration widget.
        /// </summary>
        public Widget GetConfigurationWidget() => null;

        public IndexInfo GetIndexInfo()
        {
            return new IndexInfo(Scope)
            {
                IndexingTaskType = typeof(OrderIndexingTask),
                ScopeKey = "Plugins.QUALARA.HybridSearch.ScopeOrder",
                DocumentType = "o",
                DocumentTypeKey = "Plugins.QUALARA.HybridSearch.DocumentTypeOrder"
            };
        }

        public IIndexCollector GetCollector() => _collector.Value;

        /// <summary>
        /// Each call creates a new provider that receives this scope's settings and logger.
        /// </summary>
        public Smartstore.Core.Search.ISearchProvider GetSearchProvider()
            => new OrderSearchProvider(_settings, _logger);

        /// <summary>
        /// A new analyzer instance is created on every call.
        /// </summary>
        public IIndexAnalyzer GetAnalyzer() => new OrderIndexAnalyzer();
    }
}
