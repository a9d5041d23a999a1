/*
 * Adds top-category and top-manufacturer hit groups to instant-search results by reading the
 * catalog Lucene index directly. After the controller builds a SearchResultModel,
 * OnResultExecuting takes the leading product hit IDs and looks up each product document to
 * collect its category and manufacturer IDs up to configured limits. It then resolves each ID's
 * display name from the matching category or manufacturer document through GetEntityName and adds
 * one link per resolved entity, repeating the current term with a category or manufacturer filter.
 * One searcher is acquired for the whole pass and released in a finally block, and exceptions
 * during the lookup are logged as warnings rather than rethrown.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;
using Lucene.Net.Search;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Smartstore.Core.Search.Indexing;
using Smartstore.Web.Models.Search;
using Smartstore.Core.Localization;
using QUALARA.HybridSearch.Configuration;
using QUALARA.HybridSearch.Services.Indexing;
using QUALARA.HybridSearch.Services;

namespace QUALARA.HybridSearch.Filters
{
    public partial class TopEntitiesFilter : IResultFilter
    {
        private readonly HybridSearchSettings _settings;
        private readonly IIndexManager _indexManager;
        private readonly ILogger<TopEntitiesFilter> _logger;
        private readonly ILocalizationService _localizationService;
        private readonly TrialService _trialService;

        /// <summary>
        /// Defaults to the null localizer so the property is never null.
        /// </summary>
        public Localizer T { get; set; } = NullLocalizer.Instance;

        public TopEntitiesFilter(HybridSearchSettings settings, IIndexManager indexManager, ILocalizationService localizationService, ILogger<TopEntitiesFilter> logger, TrialService trialService)
        {
            _settings = settings;
            _indexManager = indexManager;
            _localizationService = localizationService;
            _logger = logger;
            _trialService = trialService;
        }

        public void OnResultExecuting(ResultExecutingContext context)
        {
            // The plugin must be enabled and the trial check must pass before any index work
            // starts.
            if (!_settings.Enabled || !_trialService.IsOperational())
            {
                return;
            }

            // With both groups switched off there is nothing to add.
            if (!_settings.IsTopCategoriesActive && !_settings.IsTopManufacturersActive)
                return;

            SearchResultModel model = null;
            // Full and partial views are both accepted; any other result type, or a model of
            // another type, leaves model null.
            if (context.Result is PartialViewResult partialView)
            {
                model = partialView.Model as SearchResultModel;
            }
            else if (context.Result is ViewResult viewResult)
            {
                model = viewResult.Model as SearchResultModel;
            }

            // Only instant-search requests with a non-blank term and a result produced by a search
            // engine get the extra groups; the null-conditional chain also covers a missing model
            // or search result.
            if (model?.SearchResult?.Engine == null || !model.Query.IsInstantSearch() || string.IsNullOrWhiteSpace(model.Term))
                return;

            try
            {
                // Any trailing slash is removed so a base of "/shop/" yields links starting
                // "/shop/search", and an unset base gives an empty prefix.
                var pathBase = context.HttpContext.Request.PathBase.Value?.TrimEnd('/') ?? "";

                // Hole den LuceneIndexStore
                var provider = _indexManager.GetIndexProvider("Catalog");
                if (provider == null)
                {
                    return;
                }

                // The pattern both casts and guards: a non-Lucene store or an index that does not
                // exist yet ends the filter.
                if (provider.GetIndexStore("Catalog") is not LuceneIndexStore store || !store.Exists)
                {
                    return;
                }

                // The searcher is held until the finally block below, so every return inside the
                // inner try still releases it.
                var searcher = store.AcquireSearcher();

                if (searcher == null)
                {
                    return;
                }

                try
                {
                    // Sammle Category/Manufacturer IDs aus den Top-Ergebnissen
                    // SearchResult.HitsEntityIds contains product IDs sorted by relevance
                    var topProductIds = model.SearchResult.HitsEntityIds;
                    if (topProductIds == null || topProductIds.Length == 0)
                    {
                        return;
                    }

                    var catIds = new HashSet<int>();
                    var mnfIds = new HashSet<int>();
                    var maxCat = _settings.MaxTopCategories;
                    var maxMnf = _settings.MaxTopManufacturers;

                    // Durchsuche die ersten Produkt-IDs (max 20) nach CategoryId/ManufacturerId
                    var scanLimit = Math.Min(topProductIds.Length, 20);
                    // At most the first 20 hits are inspected, each costing one index lookup.
                    for (int i = 0; i < scanLimit; i++)
                    {
                        // The loop stops early only once both sets are full; if one group is
                        // inactive its set stays empty, so scanning runs through all inspected
                        // hits unless that group's limit is zero or less.
                        if (catIds.Count >= maxCat && mnfIds.Count >= maxMnf)
                            break;

                        var productId = topProductIds[i];

                        // Query by product ID (product document has "id" field)
                        var idQuery = NumericRangeQuery.NewInt32Range("id", productId, productId, true, true);
                        var docTypeQuery = new TermQuery(new Term("doctype", "p"));
                        var combinedQuery = new BooleanQuery();
                        combinedQuery.Add(idQuery, Occur.MUST);
                        combinedQuery.Add(docTypeQuery, Occur.MUST);

                        var docs = searcher.Search(combinedQuery, 1);
                        // Hit IDs with no product document in the index are skipped.
                        if (docs.TotalHits == 0)
                        {
                            continue;
                        }

                        var doc = searcher.Doc(docs.ScoreDocs[0].Doc);

                        if (_settings.IsTopCategoriesActive && catIds.Count < maxCat)
                        {
                            var catValues = doc.GetValues("categoryid");
                            if (catValues != null)
                            {
                                foreach (var val in catValues)
                                {
                                    // Non-numeric and non-positive values are ignored. With
                                    // MaxTopCategories 3, a first product with categories 5 and 7
                                    // and a second with 7, 9 and 11 give {5, 7, 9}: the repeated 7
                                    // is not added, and the break fires once 9 brings the count to
                                    // 3.
                                    if (int.TryParse(val, out var catId) && catId > 0)
                                    {
                                        // Add returns false for a duplicate, so the limit check
                                        // runs only when a new ID was stored.
                                        if (catIds.Add(catId) && catIds.Count >= maxCat) break;
                                    }
                                }
                            }
                        }

                        if (_settings.IsTopManufacturersActive && mnfIds.Count < maxMnf)
                        {
                            var mfrValues = doc.GetValues("manufacturerid");
                            if (mfrValues != null)
                            {
                                foreach (var val in mfrValues)
                                {
                                    if (int.TryParse(val, out var mfrId) && mfrId > 0)
                                    {
                                        if (mnfIds.Add(mfrId) && mnfIds.Count >= maxMnf) break;
                                    }
                                }
                            }
                        }
                    }

                    _logger.LogInformation("HybridSearch TopEntities: Found {CatCount} categories, {MfrCount} manufacturers", catIds.Count, mnfIds.Count);

                    // Categories spalte
                    if (catIds.Count > 0)
                    {
                        // A missing resource comes back empty and falls through to the built-in
                        // German title below.
                        var catTitle = _localizationService.GetResource("Plugins.QUALARA.HybridSearch.TopCategories", returnEmptyIfNotFound: true);
                        if (string.IsNullOrEmpty(catTitle)) catTitle = "Warengruppen";

                        // Uses Ordinal -100, one below the manufacturer group's -99.
                        var hitGroupCats = new SearchResultModelBase.HitGroup(model)
                        {
                            Name = "TopCategories",
                            DisplayName = catTitle,
                            Ordinal = -100
                        };

                        foreach (var catId in catIds)
                        {
                            // IDs without a category document or stored name are dropped instead
                            // of being shown as bare numbers.
                            var name = GetEntityName(searcher, catId, "c");
                            if (name != null)
                            {
                                // The term is escaped so spaces or ampersands cannot break the
                                // query string: "red shoe" with category 5 and base "/shop" gives
                                // "/shop/search?q=red%20shoe&c=5".
                                hitGroupCats.Hits.Add(new SearchResultModelBase.HitItem()
                                {
                                    Label = model.Term,
                                    Tag = name,
                                    Url = $"{pathBase}/search?q={Uri.EscapeDataString(model.Term)}&c={catId}"
                                });
                            }
                        }

                        // An empty group is not added, so the column appears only when at least
                        // one name resolved.
                        if (hitGroupCats.Hits.Count > 0)
                        {
                            model.HitGroups.Add(hitGroupCats);
                        }
                    }

                    // Manufacturers spalte
                    if (mnfIds.Count > 0)
                    {
                        var mfrTitle = _localizationService.GetResource("Plugins.QUALARA.HybridSearch.TopManufacturers", returnEmptyIfNotFound: true);
                        if (string.IsNullOrEmpty(mfrTitle)) mfrTitle = "Hersteller";

                        // Mirrors the category group, using doctype "m" for name lookups and the m
                        // query parameter in the links.
                        var hitGroupManufs = new SearchResultModelBase.HitGroup(model)
                        {
                            Name = "TopManufacturers",
                            DisplayName = mfrTitle,
                            Ordinal = -99
                        };

                        foreach (var mnfId in mnfIds)
                        {
                            var name = GetEntityName(searcher, mnfId, "m");
                            if (name != null)
                            {
                                hitGroupManufs.Hits.Add(new SearchResultModelBase.HitItem()
                                {
                                    Label = model.Term,
                                    Tag = name,
                                    Url = $"{pathBase}/search?q={Uri.EscapeDataString(model.Term)}&m={mnfId}"
                                });
                            }
                        }

                        if (hitGroupManufs.Hits.Count > 0)
                        {
                            model.HitGroups.Add(hitGroupManufs);
                        }
                    }
                }
                finally
                {
                    // Releasing here pairs with AcquireSearcher on every path out of the try,
                    // including early returns and exceptions.
                    store.ReleaseSearcher(searcher);
                }
            }
            catch (Exception ex)
            {
                // The result then renders with whatever hit groups were added before the failure.
                _logger.LogWarning(ex, "HybridSearch: TopEntitiesFilter failed.");
            }
        }

        public void OnResultExecuted(ResultExecutedContext context) { }

        /// <summary>
        /// Looks up one category ("c") or manufacturer ("m") document by exact id and returns its
        /// stored "name" field, or null when no document matches or the field is absent.
        /// </summary>
        private string GetEntityName(IndexSearcher searcher, int entityId, string docType)
        {
            var idQuery = NumericRangeQuery.NewInt32Range("id", entityId, entityId, true, true);
            var docTypeQuery = new TermQuery(new Term("doctype", docType));
            var combinedQuery = new BooleanQuery();
            combinedQuery.Add(idQuery, Occur.MUST);
            combinedQuery.Add(docTypeQuery, Occur.MUST);

            var docs = searcher.Search(combinedQuery, 1);
            if (docs.TotalHits > 0)
            {
                var doc = searcher.Doc(docs.ScoreDocs[0].Doc);
                return doc.GetField("name")?.GetStringValue();
            }
            return null;
        }
    }
}
