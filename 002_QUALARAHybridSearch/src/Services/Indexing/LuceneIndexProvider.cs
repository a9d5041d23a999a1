/*
 * Works out where the Lucene indexes are stored on disk, decides whether this provider serves a
 * given scope, and hands out index stores and search engines. BaseDirectory derives a root folder
 * per tenant. GetIndexStore and EnumerateIndexesAsync both build on it, so each scope's index is
 * one subdirectory under that root. IsActive passes only when the settings switch is on, the trial
 * service reports it is operational and the scope is in the configured list. GetSearchEngine
 * combines the store with the scope's search provider and the embedding and vector services into a
 * LuceneSearchEngine.
 */
using Lucene.Net.Documents;
using Lucene.Net.Search;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Smartstore;
using Smartstore.Core.Search;
using Smartstore.Core.Search.Facets;
using Smartstore.Core.Search.Indexing;
using Smartstore.Data;
using Smartstore.Engine;
using Smartstore.Utilities;

namespace QUALARA.HybridSearch.Services.Indexing
{
    public partial class LuceneIndexProvider : IndexProviderBase
    {
        private readonly Configuration.HybridSearchSettings _settings;
        private readonly IApplicationContext _appContext;
        private readonly ILogger<LuceneIndexProvider> _logger;
        private readonly LuceneIndexStoreManager _storeManager;
        private readonly IIndexScopeManager _scopeManager;
        private readonly IFacetMetadataStorage _metadataStorage;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly TrialService _trialService;
        private readonly Embedding.IEmbeddingService _embeddingService;
        private readonly Vector.IVectorStore _vectorStore;
        /// <summary>
        /// Holds the last registered tenant scope, or null when none is registered; a null value or
        /// empty tenant key makes BaseDirectory use the shared root.
        /// </summary>
        private readonly ITenantScope _tenantScope;

        public LuceneIndexProvider(
            Configuration.HybridSearchSettings settings,
            IApplicationContext appContext,
            ILogger<LuceneIndexProvider> logger,
            LuceneIndexStoreManager storeManager,
            IIndexScopeManager scopeManager,
            IFacetMetadataStorage metadataStorage,
            IHttpContextAccessor httpContextAccessor,
            TrialService trialService,
            Embedding.IEmbeddingService embeddingService,
            Vector.IVectorStore vectorStore,
            System.Collections.Generic.IEnumerable<ITenantScope> tenantScopes)
        {
            _settings = settings;
            _appContext = appContext;
            _logger = logger;
            _storeManager = storeManager;
            _scopeManager = scopeManager;
            _metadataStorage = metadataStorage;
            _httpContextAccessor = httpContextAccessor;
            _trialService = trialService;
            _embeddingService = embeddingService;
            _vectorStore = vectorStore;
            // The null-conditional also covers a null sequence, which leaves the field null
            // instead of throwing.
            _tenantScope = tenantScopes?.LastOrDefault();
        }

        /// <summary>
        /// Per-tenant base directory for the Lucene indexes.
        /// Stored under {TenantRoot}/QUALARA.Lucene/{TenantKey} when a tenant key is present,
        /// so multi-tenant installations keep their indexes isolated.
        /// </summary>
        public string BaseDirectory
        {
            get
            {
                // For a tenant root R and tenant key k the result is R/QUALARA.Lucene/k; without a
                // key it is R/QUALARA.Lucene.
                var rootDir = Path.Combine(_appContext.TenantRoot.Root, "QUALARA.Lucene");
                var tenantKey = _tenantScope?.TenantKey;

                if (!string.IsNullOrEmpty(tenantKey))
                {
                    return Path.Combine(rootDir, tenantKey);
                }

                return rootDir;
            }
        }

        public override bool IsActive(string scope)
        {
            if (!_settings.Enabled)
                return false;

            // Once the trial has ended (and no valid license is present), the
            // lexical path is deactivated and requests fall back to the default search.
            if (!_trialService.IsOperational())
                return false;

            // A null Scopes setting falls back to "Catalog", but an empty string yields no
            // entries, so no scope is active. For example, " Catalog, Forum ,," gives Catalog and
            // Forum, and "catalog" matches because the comparison ignores case.
            var allowedScopes = (_settings.Scopes ?? "Catalog")
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            return allowedScopes.Contains(scope, StringComparer.OrdinalIgnoreCase);
        }

        public override async Task<IEnumerable<string>> EnumerateIndexesAsync()
        {
            var basePath = BaseDirectory;
            // When the base folder does not exist yet, an empty list is returned instead of an
            // exception.
            if (!Directory.Exists(basePath))
                return Enumerable.Empty<string>();

            // Each subdirectory name is reported as an index, which is the scope name that
            // GetIndexStore combines with BaseDirectory.
            return await Task.FromResult(
                Directory.GetDirectories(basePath)
                    .Select(Path.GetFileName));
        }

        public override IIndexStore GetIndexStore(string scope)
        {
            // The index path is BaseDirectory/scope, so it matches one of the names listed by
            // EnumerateIndexesAsync.
            var indexPath = Path.Combine(BaseDirectory, scope);
            return _storeManager.GetOrCreateStore(scope, indexPath);
        }

        public override ISearchEngine GetSearchEngine(IIndexStore store, ISearchQuery query)
        {
            // A store without IndexInfo is treated as "Catalog"; an unknown scope leaves
            // searchProvider null, and a store of another type reaches the engine as null through
            // the "as" cast.
            var scope = store.IndexInfo?.Scope ?? "Catalog";
            var searchProvider = _scopeManager.GetIndexScope(scope)?.GetSearchProvider();
            return new LuceneSearchEngine(store as LuceneIndexStore, query, _settings, searchProvider, _metadataStorage, _logger, _httpContextAccessor, _embeddingService, _vectorStore);
        }
    }
}
