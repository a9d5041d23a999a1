/*
 * Runs search, count, facet, spell-check and highlight requests against a Lucene index taken from
 * a LuceneIndexStore, and can merge vector-search product IDs into text queries. Every operation
 * that touches the index acquires a searcher from the store and releases it in a finally block.
 * All query construction goes through BuildQueryAndFilter, which turns Query's filters and default
 * term into a Lucene query plus an optional BooleanFilter, leaving out any filters that a
 * predicate selects. Instance fields cache the vector result (computed at most once), the base and
 * relaxed facet filters, and the relaxed product-ID sets, so later calls on the same engine reuse
 * earlier work. Timings and diagnostic values are written to HttpContext.Items when ShowSearchTime
 * is on.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Search.Highlight;
using Lucene.Net.Queries;
using Lucene.Net.Search.Spell;
using Lucene.Net.Facet.SortedSet;
using Lucene.Net.Facet;
using Lucene.Net.Util;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Http;
using Smartstore.Core.Search;
using Smartstore.Core.Search.Facets;
using Smartstore.Core.Search.Indexing;
using QUALARA.HybridSearch.Configuration;
using QUALARA.HybridSearch.Services.Embedding;
using QUALARA.HybridSearch.Services.Vector;


namespace QUALARA.HybridSearch.Services.Indexing
{
    /// <summary>
    /// ISearchEngine implementation for Lucene.NET 
    /// </summary>
    public partial class LuceneSearchEngine : ISearchEngine
    {
        private readonly HybridSearchSettings _settings;
        /// <summary>
        /// The Lucene version used only by Highlight, for its StandardAnalyzer and QueryParser;
        /// query building elsewhere uses the store's own analyzer.
        /// </summary>
        private const LuceneVersion LUCENE_VERSION = LuceneVersion.LUCENE_48;
        /// <summary>
        /// Supplies searchers, which must be released after each acquire, along with the
        /// spell-checker directory, the analyzer and the scope info that decides whether results
        /// are limited to doctype "p".
        /// </summary>
        private readonly LuceneIndexStore _store;
        private readonly ISearchProvider _searchProvider;
        private readonly IFacetMetadataStorage _metadataStorage;
        private readonly ILogger _logger;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IEmbeddingService _embeddingService;
        private readonly IVectorStore _vectorStore;

        // Cache vector search results per engine instance (single request).
        // Avoids running ONNX embedding + vector search twice per request.
        private Dictionary<int, double> _vectorProductScores;
        /// <summary>
        /// Holds the keys of _vectorProductScores. It is null until a vector search succeeds, and
        /// SearchAsync checks it to decide whether to run the extra search that collects
        /// Lucene-only IDs for comparison.
        /// </summary>
        private HashSet<int> _vectorProductIds;
        /// <summary>
        /// Set at the start of the first GetVectorSearchProductIds call, so a disabled, unavailable
        /// or failed vector search is not attempted again on this engine.
        /// </summary>
        private bool _vectorSearchDone;

        // Set by SearchAsync to tell BuildQueryAndFilter to skip vector injection,
        // so the Lucene-only product IDs can be collected for comparison.
        private bool _skipVectorInjection;
        /// <summary>
        /// Base filter for non-relaxed facet counting: the whole query, wrapped together with all
        /// filters in a CachingWrapperFilter. It is created by the first GetFacetCountAsync call
        /// when EnableCacheBoost is on and then reused for every later facet value.
        /// </summary>
        private CachingWrapperFilter _cachedBaseFilter;
        /// <summary>
        /// Relaxed base filters, keyed by the descriptorKey passed to SetRelaxedFacetCounting, so
        /// each facet group builds its relaxed base only once.
        /// </summary>
        private readonly Dictionary<string, CachingWrapperFilter> _cachedRelaxedBases = new();
        /// <summary>
        /// Product-ID sets from GetProductIdsExcluding, keyed by the caller's cache key. Entries
        /// are never removed during the engine's lifetime.
        /// </summary>
        private readonly Dictionary<string, HashSet<int>> _relaxedProductIdCache = new();
        /// <summary>
        /// Relaxed-counting state written by SetRelaxedFacetCounting and read by
        /// GetFacetCountAsync. The relaxed path is used only while both this predicate and
        /// _currentRelaxedKey are non-null.
        /// </summary>
        private Func<ISearchFilter, bool> _currentExcludePredicate;
        private string _currentRelaxedKey;

        /// <summary>
        /// The embedding service and vector store are optional. If either is null,
        /// GetVectorSearchProductIds returns null and queries stay text-only.
        /// </summary>
        public LuceneSearchEngine(
            LuceneIndexStore store,
            ISearchQuery query,
            HybridSearchSettings settings, 
            ISearchProvider searchProvider,
            IFacetMetadataStorage metadataStorage,
            ILogger logger,
            IHttpContextAccessor httpContextAccessor,
            IEmbeddingService embeddingService = null,
            IVectorStore vectorStore = null)
        {
            _store = store;
            _searchProvider = searchProvider;
            _metadataStorage = metadataStorage;
            Query = query;
            _settings = settings;
            _logger = logger;
            _httpContextAccessor = httpContextAccessor;
            _embeddingService = embeddingService;
            _vectorStore = vectorStore;

            // The search starts here: the search time display measures from the request's first engine on
            _httpContextAccessor?.HttpContext?.Items.TryAdd("HybridSearch_StartTicks", System.Diagnostics.Stopwatch.GetTimestamp());
        }

        /// <summary>
        /// The search request that every builder in this class reads: filters, terms, paging,
        /// sorting, currency, culture and facet descriptors.
        /// </summary>
        public ISearchQuery Query { get; }

        /// <summary>
        /// Gets the actual min/max price from the filtered result set using FieldCache directly.
        /// Bypasses TopDocs sorting entirely — single pass over FieldCache.Doubles per segment.
        /// </summary>
        internal (double Min, double Max) GetMinMaxPrice()
        {
            // The price field depends on the currency. For example, CurrencyCode "USD" gives
            // "price_c-usd", and a null code falls back to "price_c-eur".
            var priceFieldName = "price_c-" + (Query.CurrencyCode ?? "eur").ToLower();
            var searcher = _store.AcquireSearcher();
            // With no searcher available the method returns (0, 0), the same value it returns when
            // nothing matches.
            if (searcher == null)
            {
                return (0, 0);
            }

            try
            {
                // Build query WITHOUT price filters
                // This gives us the min-max across all products matching the other filters
                var (query, filter) = BuildQueryAndFilter(
                    excludeFilter: f => f.FieldName?.StartsWith("price") == true);
                // Asks for MaxDoc hits so every matching document is returned. Because price
                // filters were left out, the range reflects the other active filters rather than
                // the price slider itself.
                var allResults = searcher.Search(query, filter, searcher.IndexReader.MaxDoc);

                if (allResults.TotalHits == 0)
                {
                    return (0, 0);
                }

                // Price values are read from per-segment FieldCache arrays instead of loading
                // stored documents; DocBase converts a global doc id into a segment-local one.
                var leaves = searcher.IndexReader.Leaves;
                var fieldCaches = new FieldCache.Doubles[leaves.Count];
                var docBases = new int[leaves.Count];
                for (int i = 0; i < leaves.Count; i++)
                {
                    fieldCaches[i] = FieldCache.DEFAULT.GetDoubles(leaves[i].AtomicReader, priceFieldName, false);
                    docBases[i] = leaves[i].DocBase;
                }

                // The min starts at double.MaxValue as a "nothing seen" marker. The max starts at
                // 0, so only positive prices can raise it.
                double minPrice = double.MaxValue;
                double maxPrice = 0;

                foreach (var scoreDoc in allResults.ScoreDocs)
                {
                    // Scans segments from last to first and takes the first whose DocBase is not
                    // above the doc id. Example: bases [0, 1000, 2500] and doc 1200 give segment 1
                    // with local doc 200.
                    int segIdx = 0;
                    for (int j = leaves.Count - 1; j >= 0; j--)
                    {
                        if (scoreDoc.Doc >= docBases[j]) { segIdx = j; break; }
                    }
                    double priceVal = fieldCaches[segIdx].Get(scoreDoc.Doc - docBases[segIdx]);

                    // Prices of 0 or below are ignored. A document without the price field reads
                    // as 0 from the FieldCache, so it does not pull the minimum down to zero.
                    if (priceVal > 0)
                    {
                        if (priceVal < minPrice) minPrice = priceVal;
                        if (priceVal > maxPrice) maxPrice = priceVal;
                    }
                }

                // If no matching document had a positive price, the marker is reset so the caller
                // receives (0, 0).
                if (minPrice == double.MaxValue) minPrice = 0;
                return (minPrice, maxPrice);
            }
            catch
            {
                // Any exception during building, searching or cache loading is swallowed and
                // reported as an empty range; the finally block still releases the searcher.
                return (0, 0);
            }
            finally
            {
                _store.ReleaseSearcher(searcher);
            }
        }

        /// <summary>
        /// Appends to one request-wide detail string with " | " between entries; for example "a"
        /// followed by "b" becomes "a | b". Nothing is written unless ShowSearchTime is on and an
        /// HttpContext exists.
        /// </summary>
        internal void StoreFacetDetail(string detail)
        {
            var httpContext = _httpContextAccessor?.HttpContext;
            if (httpContext != null && _settings.ShowSearchTime)
            {
                var existing = httpContext.Items["HybridSearch_FacetDetail"] as string;
                httpContext.Items["HybridSearch_FacetDetail"] = string.IsNullOrEmpty(existing) ? detail : $"{existing} | {detail}";
            }
        }

        /// <summary>
        /// Unlike StoreFacetDetail, this overwrites any earlier value under the same key, and it
        /// also writes only when ShowSearchTime is on.
        /// </summary>
        private void StorePerfData(string key, object value)
        {
            var httpContext = _httpContextAccessor?.HttpContext;
            if (httpContext != null && _settings.ShowSearchTime)
            {
                httpContext.Items[key] = value;
            }
        }

        /// <summary>
        /// Gets a single search hit by its ID using term query.
        /// </summary>
        public ISearchHit Get(int id)
        {
            // Blocks on GetAsync. All the work inside GetAsync is synchronous, so the wait
            // completes once that work is done.
            return GetAsync(id).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Asynchronously gets a single search hit by its ID using term query.
        /// </summary>
        public async Task<ISearchHit> GetAsync(int id)
        {
            var searcher = _store.AcquireSearcher();
            if (searcher == null)
            {
                return null;
            }

            try
            {
                // Build query with id filter
                var query = new BooleanQuery();
                // The id is matched through its prefix-coded numeric term, the form in which a
                // numeric id is indexed, not through its text.
                query.Add(new TermQuery(new Term("id", ToPrefixCoded(id))), Occur.MUST);
                
                // Check if doctype is product (from Catalog scope)
                var scope = _store.IndexInfo?.Scope; 
                // In the Catalog scope, or when the scope is unknown, the lookup is limited to
                // doctype "p" documents, as BuildQueryAndFilter does. Other scopes match any
                // document type with that id.
                if (scope == null || scope == "Catalog")
                {
                    query.Add(new TermQuery(new Term("doctype", "p")), Occur.MUST);
                }

                // Only one hit is needed; if several documents share the id, the highest-scoring
                // one is returned.
                var topDocs = searcher.Search(query, 1);
                if (topDocs.TotalHits > 0)
                {
                    var scoreDoc = topDocs.ScoreDocs[0];
                    var document = searcher.Doc(scoreDoc.Doc);
                    // The hit wraps the stored document together with its query score.
                    return new LuceneSearchHit(document, scoreDoc.Score);
                }
            }
            finally
            {
                _store.ReleaseSearcher(searcher);
            }

            // Not found returns null; Task.FromResult only satisfies the async signature.
            return await Task.FromResult<ISearchHit>(null);
        }

        /// <summary>
        /// Synchronously gets the total count of available products.
        /// </summary>
        public int Count()
        {
            return CountAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Asynchronously gets the total count of available products.
        /// </summary>
        public async Task<int> CountAsync()
        {
            // Times three phases separately: acquiring the searcher, building the query and
            // searching.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var searcher = _store.AcquireSearcher();
            if (searcher == null)
            {
                return 0;
            }

            try
            {
                var acquireMs = sw.ElapsedMilliseconds;
                sw.Restart();

                // Build query with filters
                var (query, filter) = BuildQueryAndFilter();
                var buildMs = sw.ElapsedMilliseconds;
                sw.Restart();

                // Count total hits (maxDoc = 1 is enough for TotalHits)
                var topDocs = searcher.Search(query, filter, 1);
                var searchMs = sw.ElapsedMilliseconds;

                if (_settings.EnableDebugLogging)
                {
                    _logger.LogInformation("HybridSearch PERF Count: acquire={Acquire}ms, build={Build}ms, search={Search}ms, hits={Hits}",
                        acquireMs, buildMs, searchMs, topDocs.TotalHits);
                }

                // TotalHits counts every match even though only one ScoreDoc was kept.
                return await Task.FromResult(topDocs.TotalHits);
            }
            finally
            {
                _store.ReleaseSearcher(searcher);
            }
        }

        /// <summary>
        /// Synchronously searches the index and returns all matching hits.
        /// </summary>
        public IEnumerable<ISearchHit> Search()
        {
            return SearchAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Asynchronously searches the index and returns all matching hits.
        /// </summary>
        public async Task<IEnumerable<ISearchHit>> SearchAsync()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var searcher = _store.AcquireSearcher();
            if (searcher == null)
            {
                return Enumerable.Empty<ISearchHit>();
            }

            try
            {
                long acquireMs = sw.ElapsedMilliseconds;
                sw.Restart();

                // Build query with filters
                var (query, filter) = BuildQueryAndFilter();
                var sort = BuildSort();
                long buildMs = sw.ElapsedMilliseconds;
                sw.Restart();

                // Calculate how many docs we need: skip + take
                var take = Query.Take > 0 ? Query.Take : 50;
                // Collects every document up to the end of the requested page. Example: Skip 20
                // and Take 10 give 30. Math.Max keeps the count at 1 or more when Skip is
                // negative.
                var maxNeeded = Math.Max(Query.Skip + take, 1);

                TopDocs topDocs;

                // With an explicit sort, doDocScores and doMaxScore ask Lucene to compute scores
                // anyway, so the per-hit scores reported later are not NaN.
                if (sort != null)
                {
                    topDocs = searcher.Search(query, filter, maxNeeded, sort, doDocScores: true, doMaxScore: true);
                }
                else
                {
                    topDocs = searcher.Search(query, filter, maxNeeded);
                }
                long searchMs = sw.ElapsedMilliseconds;
                sw.Restart();

                // Separate Lucene search without vector filter to show both counts.
                // Lucene-only search: temporarily disable vector injection to get Lucene-only IDs.
                if (_vectorProductIds != null && _vectorProductIds.Count > 0)
                {
                    try
                    {
                        // The flag is raised only around this one build, so other builds on this
                        // engine still inject vector clauses; the catch below lowers it again if
                        // building or searching throws.
                        _skipVectorInjection = true;
                        var (luceneOnlyQuery, luceneOnlyFilter) = BuildQueryAndFilter();
                        _skipVectorInjection = false;
                        // Collects at least 200 docs for the comparison, even when the page needs
                        // fewer.
                        var luceneOnly = searcher.Search(luceneOnlyQuery, luceneOnlyFilter, Math.Max(maxNeeded, 200));
                        var luceneProductIds = new HashSet<int>();
                        var luceneOnlyLeaves = searcher.IndexReader.Leaves;
                        var luceneOnlyFc = new FieldCache.Int32s[luceneOnlyLeaves.Count];
                        var luceneOnlyDb = new int[luceneOnlyLeaves.Count];
                        for (int li = 0; li < luceneOnlyLeaves.Count; li++)
                        {
                            // Product ids are read from the int FieldCache of the "id" field,
                            // using the same segment lookup as GetMinMaxPrice, which avoids
                            // loading each stored document.
                            luceneOnlyFc[li] = FieldCache.DEFAULT.GetInt32s(luceneOnlyLeaves[li].AtomicReader, "id", false);
                            luceneOnlyDb[li] = luceneOnlyLeaves[li].DocBase;
                        }
                        foreach (var sd in luceneOnly.ScoreDocs)
                        {
                            int seg = 0;
                            for (int j = luceneOnlyLeaves.Count - 1; j >= 0; j--) { if (sd.Doc >= luceneOnlyDb[j]) { seg = j; break; } }
                            int pid = luceneOnlyFc[seg].Get(sd.Doc - luceneOnlyDb[seg]);
                            // Ids of 0 (documents without an int id) are left out of the
                            // comparison set.
                            if (pid > 0) luceneProductIds.Add(pid);
                        }
                        var httpContext = _httpContextAccessor?.HttpContext;
                        // Stored under a fixed Items key for later display. Nothing is stored if
                        // HttpContext is missing.
                        if (httpContext != null) httpContext.Items["HybridSearch_LuceneProductIds"] = luceneProductIds;
                    }
                    catch { _skipVectorInjection = false; }
                }

                // Convert to search hits
                var hits = new List<ISearchHit>();
                // Skip is clamped to the number of ScoreDocs, so a page past the end yields an
                // empty list instead of an index error.
                var skip = Math.Min(Query.Skip, topDocs.ScoreDocs.Length);
                // The loop runs over [skip, end); end is capped by both the page end and the
                // number of ScoreDocs returned.
                var end = Math.Min(maxNeeded, topDocs.ScoreDocs.Length);

                // Debug: track duplicate Lucene docs / EntityIds
                if (_settings.EnableDebugLogging)
                {
                    // Duplicates are detected per (doctype, EntityId). The same entity under two
                    // different doctypes is kept twice, and the first position is kept so it can
                    // be logged.
                    var seenIds = new Dictionary<(string DocType, int Id), (int Pos, int LuceneDoc, float Score, string DocType)>();
                    for (var i = skip; i < end; i++)
                    {
                        var scoreDoc = topDocs.ScoreDocs[i];
                        var document = searcher.Doc(scoreDoc.Doc);
                        var hit = new LuceneSearchHit(document, scoreDoc.Score);
                        var dt = document.Get("doctype") ?? "(none)";

                        // Only positive EntityIds take part in duplicate detection. Hits without
                        // an id are always added.
                        if (hit.EntityId > 0 && seenIds.TryGetValue((dt, hit.EntityId), out var prior))
                        {
                            _logger.LogWarning(
                                "HybridSearch DEDUP: duplicate EntityId={Id}. First hit: pos={Pos1}, luceneDoc={LDoc1}, score={Score1}, doctype='{DT1}'. Duplicate: pos={Pos2}, luceneDoc={LDoc2}, score={Score2}, doctype='{DT2}'.",
                                hit.EntityId, prior.Pos, prior.LuceneDoc, prior.Score, prior.DocType,
                                i, scoreDoc.Doc, scoreDoc.Score, dt);
                            continue; // Skip duplicate — keep first/higher-scored instance
                        }

                        if (hit.EntityId > 0)
                            seenIds[(dt, hit.EntityId)] = (i, scoreDoc.Doc, scoreDoc.Score, dt);

                        hits.Add(hit);
                    }
                    // Summary: how many ScoreDocs came from Lucene vs how many unique products
                    if (topDocs.ScoreDocs.Length != hits.Count)
                    {
                        // This second pass reloads each stored document on the page to count
                        // doctypes for the summary log. It runs whenever the ScoreDocs count
                        // differs from the kept hit count, which also happens when Skip skipped
                        // leading docs.
                        var byDoctype = new Dictionary<string, int>();
                        for (var i = skip; i < end; i++)
                        {
                            var dt = searcher.Doc(topDocs.ScoreDocs[i].Doc).Get("doctype") ?? "(none)";
                            byDoctype[dt] = byDoctype.TryGetValue(dt, out var c) ? c + 1 : 1;
                        }
                        var dtSummary = string.Join(", ", byDoctype.Select(kv => $"{kv.Key}={kv.Value}"));
                        _logger.LogWarning(
                            "HybridSearch DEDUP SUMMARY: Lucene returned {ScoreDocsLen} ScoreDocs (TotalHits={TotalHits}), reduced to {Unique} unique hits. Doctype-distribution: {Distro}",
                            topDocs.ScoreDocs.Length, topDocs.TotalHits, hits.Count, dtSummary);
                    }
                }
                else
                {
                    // Same rule as the debug branch without logging: HashSet.Add returns false for
                    // an already seen (doctype, EntityId), and that hit is dropped.
                    var seenIds = new HashSet<(string DocType, int Id)>();
                    for (var i = skip; i < end; i++)
                    {
                        var scoreDoc = topDocs.ScoreDocs[i];
                        var document = searcher.Doc(scoreDoc.Doc);
                        var hit = new LuceneSearchHit(document, scoreDoc.Score);
                        if (hit.EntityId > 0 && !seenIds.Add((document.Get("doctype") ?? "(none)", hit.EntityId)))
                            continue; // Skip duplicate — keep first/higher-scored instance
                        hits.Add(hit);
                    }
                }
                // Measures only the hit conversion and duplicate removal, since the stopwatch was
                // restarted after the comparison search.
                var hitsMs = sw.ElapsedMilliseconds;

                // Per-hit Lucene scores for the search time display, also without debug logging
                if (_settings.ShowSearchTime)
                {
                    try
                    {
                        var httpContext = _httpContextAccessor?.HttpContext;
                        if (httpContext != null)
                        {
                            // Scores are keyed by the stored "id" string parsed as int. Pages with
                            // duplicates skipped above still write an entry, and a later doc with
                            // the same id overwrites the earlier score.
                            var scores = new Dictionary<int, float>();
                            for (var i = skip; i < end; i++)
                            {
                                var sd = topDocs.ScoreDocs[i];
                                var doc = searcher.Doc(sd.Doc);
                                var idStr = doc.Get("id");
                                if (idStr != null && int.TryParse(idStr, out var pid))
                                    scores[pid] = sd.Score;
                            }
                            httpContext.Items["HybridSearch_LuceneScores"] = scores;
                        }
                    }
                    catch { }
                }

                if (_settings.EnableDebugLogging)
                {
                    // Reports the directory implementation and whether a DocValues sort or
                    // relevance ordering was used, which helps explain differences in search time.
                    _logger.LogInformation(
                        "HybridSearch PERF Search: acquire={Acquire}ms, build={Build}ms, search={Search}ms, collect={Collect}ms, hits={Hits}/{Total}, dir={DirType}, sort={SortType}",
                        acquireMs, buildMs, searchMs, hitsMs,
                        hits.Count, topDocs.TotalHits,
                        _store.GetDirectory().GetType().Name,
                        sort != null ? "DocValues(_dv)" : "relevance");
                }

                // Report timings to Performance Counter
                StorePerfData("HybridSearch_SearchMs", searchMs);
                // Stores TotalHits, the full match count, not the size of the returned page.
                StorePerfData("HybridSearch_SearchHits", topDocs.TotalHits);

                // Returns only the requested page after duplicate removal, so it can hold fewer
                // than Take items.
                return await Task.FromResult(hits);
            }
            finally
            {
                _store.ReleaseSearcher(searcher);
            }
        }

        /// <summary>Gets the facet map for the current search.</summary>
        public IDictionary<string, FacetGroup> GetFacetMap()
        {
            return GetFacetMapAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Asynchronously gets the facet map.
        /// </summary>
        public async Task<IDictionary<string, FacetGroup>> GetFacetMapAsync()
        {
            IDictionary<string, FacetGroup> facets;

            // Without facet descriptors there is nothing to compute, so no searcher is acquired
            // and an empty map is returned.
            if (Query.FacetDescriptors == null || !Query.FacetDescriptors.Any())
            {
                return new Dictionary<string, FacetGroup>();
            }

            var sw = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                // FULL RESULT: Cache the exact full result BEFORE attribute/variant filters.
                // The catalog search provider will read this cache when processing facets,
                // so attribute groups get the full result set, then restore previous state.
                if (_settings.EnableCacheBoost)
                {
                    // The precomputation runs only when EnableCacheBoost is on and the provider is
                    // the module's CatalogSearchProvider; any other provider goes straight to its
                    // own GetFacetMapAsync.
                    var catalogProvider = _searchProvider as QUALARA.HybridSearch.Services.Scope.CatalogSearchProvider;
                    if (catalogProvider != null)
                    {
                        // A separate searcher is acquired for this precomputation and released in
                        // its own finally block.
                        var fullSearcher = _store.AcquireSearcher();
                        if (fullSearcher != null)
                        {
                            try
                            {
                                var (fullQuery, fullFilter) = BuildQueryAndFilter();
                                // All matches of the complete query, including every filter and
                                // any vector-fused products, are collected into the "full result"
                                // id set.
                                var fullHits = fullSearcher.Search(fullQuery, fullFilter, fullSearcher.IndexReader.MaxDoc);
                                // TotalHits is used only as the initial capacity of the set.
                                var fullIds = new HashSet<int>(fullHits.TotalHits);
                                var fullLeaves = fullSearcher.IndexReader.Leaves;
                                var fullFc = new FieldCache.Int32s[fullLeaves.Count];
                                var fullDb = new int[fullLeaves.Count];
                                for (int li = 0; li < fullLeaves.Count; li++)
                                {
                                    // The FieldCache arrays and doc bases built here are reused
                                    // for the relaxed search below, which is valid because both
                                    // searches run on the same searcher.
                                    fullFc[li] = FieldCache.DEFAULT.GetInt32s(fullLeaves[li].AtomicReader, "id", false);
                                    fullDb[li] = fullLeaves[li].DocBase;
                                }
                                foreach (var sd in fullHits.ScoreDocs)
                                {
                                    int seg = 0;
                                    for (int j = fullLeaves.Count - 1; j >= 0; j--)
                                    { if (sd.Doc >= fullDb[j]) { seg = j; break; } }
                                    int pid = fullFc[seg].Get(sd.Doc - fullDb[seg]);
                                    if (pid > 0) fullIds.Add(pid);
                                }

                                // Passes the full set to the catalog provider before its facet
                                // processing runs.
                                catalogProvider.SetFullResultProductIds(fullIds);
                                if (_settings.EnableDebugLogging)
                                {
                                    _logger.LogInformation("HybridSearch CacheBoost: Collected {Count} full result product IDs in {Ms}ms (FieldCache)", fullIds.Count, sw.ElapsedMilliseconds);
                                }
                                StorePerfData("HybridSearch_FullResultMs", sw.ElapsedMilliseconds);
                                sw.Restart();

                                // True when any filter is on an attribute, variant, manufacturer
                                // or category field; only then is a relaxed result worth
                                // computing.
                                bool hasFacetGroupFilters = Query.Filters.Any(IsFacetGroupFilter);

                                // SortedSetDocValues facet counts for the dimensions
                                // category, manufacturer, deliverytime, attribute and variant.
                                try
                                {
                                    // A null predicate means counts for the full query with every
                                    // filter applied.
                                    var sortedSetCounts = GetSortedSetFacetCounts(null);
                                    if (sortedSetCounts.Count > 0)
                                    {
                                        // Nothing is passed on when no dimension yielded values,
                                        // so the provider keeps whatever it had before.
                                        catalogProvider.SetSortedSetFacetCounts(sortedSetCounts);
                                        if (_settings.EnableDebugLogging)
                                        {
                                            var totalValues = sortedSetCounts.Values.Sum(d => d.Count);
                                            var dimNames = string.Join(", ", sortedSetCounts.Keys);
                                            _logger.LogInformation("HybridSearch SortedSetFacets: {Dims} dimensions, {Total} values in {Ms}ms, dims=[{DimNames}]",
                                                sortedSetCounts.Count, totalValues, sw.ElapsedMilliseconds, dimNames);
                                        }
                                        StorePerfData("HybridSearch_SortedSetMs", sw.ElapsedMilliseconds);
                                        sw.Restart();
                                    }
                                }
                                catch (Exception ssEx)
                                {
                                    // A failure here is only logged at debug level; per-value
                                    // counting through GetFacetCount remains available.
                                    _logger.LogDebug(ssEx, "HybridSearch: SortedSetDocValues facets not available, falling back to per-value counting.");
                                }

                                // RELAXED RESULT: compute the full result WITHOUT attr*/variant* filters.
                                // The attr/variant groups read this instead, so they get the "full result"
                                // that Smartstore's catalog search expects.
                                if (hasFacetGroupFilters)
                                {
                                    // Only attr/variant filters are dropped here. When only
                                    // manufacturer or category filters triggered this block, the
                                    // relaxed set equals the full set.
                                    var (relaxedQuery, relaxedFilter) = BuildQueryAndFilter(
                                        excludeFilter: IsAttrOrVariantFilter);
                                    var relaxedHits = fullSearcher.Search(relaxedQuery, relaxedFilter, fullSearcher.IndexReader.MaxDoc);
                                    var relaxedIds = new HashSet<int>(relaxedHits.TotalHits);
                                    // Maps the relaxed hits to product ids with the FieldCache
                                    // arrays from the full search above.
                                    foreach (var sd in relaxedHits.ScoreDocs)
                                    {
                                        int seg = 0;
                                        for (int j = fullLeaves.Count - 1; j >= 0; j--)
                                        { if (sd.Doc >= fullDb[j]) { seg = j; break; } }
                                        int pid = fullFc[seg].Get(sd.Doc - fullDb[seg]);
                                        if (pid > 0) relaxedIds.Add(pid);
                                    }
                                    catalogProvider.SetRelaxedResultProductIds(relaxedIds);
                                    if (_settings.EnableDebugLogging)
                                    {
                                        _logger.LogInformation("HybridSearch Relaxed: {Count} product IDs without attr/variant filters (full={Full})", relaxedIds.Count, fullIds.Count);
                                    }
                                    // SortedSetDocValues counts for relaxed result (attr/variant excluded)
                                    try
                                    {
                                        // Relaxed SortedSet counts drop the same attr/variant
                                        // filters. Any failure is ignored, and the provider then
                                        // gets no relaxed counts.
                                        var relaxedSortedSetCounts = GetSortedSetFacetCounts(IsAttrOrVariantFilter);
                                        if (relaxedSortedSetCounts.Count > 0)
                                        {
                                            catalogProvider.SetRelaxedSortedSetFacetCounts(relaxedSortedSetCounts);
                                        }
                                    }
                                    catch { }
                                }
                            }
                            finally
                            {
                                _store.ReleaseSearcher(fullSearcher);
                            }
                        }
                    }
                }

                // Hands this engine to the provider, which builds the facet groups; the cached id
                // sets and counts set above are available to it at that point.
                facets = await _searchProvider.GetFacetMapAsync(this, _metadataStorage);
                // Measures from the last restart: the provider call alone when precomputation ran,
                // or the whole method otherwise.
                var facetMs = sw.ElapsedMilliseconds;
                if (_settings.EnableDebugLogging)
                {
                    _logger.LogInformation("HybridSearch PERF Facets: build={Build}ms, groups={Groups}, totalFacets={Total}, keys=[{Keys}]",
                        facetMs, facets?.Count ?? 0, facets?.Values.Sum(g => g.Facets.Count()) ?? 0, string.Join(", ", facets?.Keys ?? Enumerable.Empty<string>()));
                }

                StorePerfData("HybridSearch_FacetMs", facetMs);
            }
            catch (Exception ex)
            {
                // Any exception in precomputation or in the provider is logged and turned into an
                // empty facet map, so the caller never receives an exception from faceting.
                _logger.LogError(ex, "HybridSearch FACETS: Exception: {Message}", ex.Message);
                facets = new Dictionary<string, FacetGroup>();
            }

            // Clear hit counts if disabled in settings
            if (!_settings.ShowHitCounts && facets != null)
            {
                // With ShowHitCounts off, every facet's HitCount is set to 0 instead of removing
                // the facet, so the groups are still shown without numbers.
                foreach (var group in facets.Values)
                {
                    foreach (var facet in group.Facets)
                    {
                        facet.HitCount = 0;
                    }
                }
            }

            // The null check covers a provider that returns null.
            return facets ?? new Dictionary<string, FacetGroup>();
        }

        /// <summary>Gets the count of results within a specific facet value.</summary>
        public long GetFacetCount(FacetValue value, FacetValueContext context)
        {
            // Blocking wrapper; the counting in GetFacetCountAsync is synchronous.
            return GetFacetCountAsync(value, context).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Configure this engine to compute facet counts with a "relaxed" query.
        /// Filters matching the predicate are left out of the count query base, so a group
        /// shows the full distribution, not the one narrowed by the user's own selection.
        ///
        /// Each descriptorKey gets its own cached relaxed base filter, so subsequent
        /// facet value iterations within the same group reuse the base filter.
        /// </summary>
        public void SetRelaxedFacetCounting(string descriptorKey, Func<ISearchFilter, bool> excludePredicate = null)
        {
            // The key and predicate stay in effect for every later GetFacetCountAsync call until
            // replaced. A null predicate turns the relaxed path off even when a key is given.
            _currentRelaxedKey = descriptorKey;
            _currentExcludePredicate = excludePredicate;
        }

        /// <summary>
        /// Gets the set of product (entity) IDs matching the search, optionally excluding filters
        /// that match the given predicate. Results are cached per cache key to avoid repeated
        /// Lucene queries during facet count iterations.
        /// </summary>
        internal HashSet<int> GetProductIdsExcluding(string cacheKey, Func<ISearchFilter, bool> excludePredicate)
        {
            // A cache hit returns the same HashSet instance stored earlier, so every caller with
            // that key shares one set.
            if (_relaxedProductIdCache.TryGetValue(cacheKey, out var cached))
            {
                return cached;
            }

            var searcher = _store.AcquireSearcher();
            if (searcher == null)
            {
                // A missing searcher gives an empty set that is not cached, so a later call can
                // try again.
                return new HashSet<int>();
            }

            try
            {
                // A null predicate keeps every filter, so the set then equals the full result.
                var (query, filter) = BuildQueryAndFilter(excludePredicate);
                var topDocs = searcher.Search(query, filter, searcher.IndexReader.MaxDoc);

                var ids = new HashSet<int>(topDocs.TotalHits);

                var leaves = searcher.IndexReader.Leaves;
                var fieldCaches = new FieldCache.Int32s[leaves.Count];
                var docBases = new int[leaves.Count];
                for (int i = 0; i < leaves.Count; i++)
                {
                    fieldCaches[i] = FieldCache.DEFAULT.GetInt32s(leaves[i].AtomicReader, "id", false);
                    docBases[i] = leaves[i].DocBase;
                }

                foreach (var scoreDoc in topDocs.ScoreDocs)
                {
                    int segIdx = 0;
                    for (int j = leaves.Count - 1; j >= 0; j--)
                    {
                        if (scoreDoc.Doc >= docBases[j]) { segIdx = j; break; }
                    }
                    int pid = fieldCaches[segIdx].Get(scoreDoc.Doc - docBases[segIdx]);
                    if (pid > 0) ids.Add(pid);
                }

                // Cached only after the search succeeded; an exception skips the cache, and the
                // finally block still releases the searcher.
                _relaxedProductIdCache[cacheKey] = ids;
                return ids;
            }
            finally
            {
                _store.ReleaseSearcher(searcher);
            }
        }

        /// <summary>
        /// Asynchronously gets the count of results within a specific facet value.
        /// </summary>
        public async Task<long> GetFacetCountAsync(FacetValue value, FacetValueContext context)
        {
            var searcher = _store.AcquireSearcher();
            // Without a searcher every facet value counts as 0.
            if (searcher == null) return 0;
            try
            {
                // Build value filter (range or term)
                var valueFilter = CreateValueFilter(value, context);
                // Unsupported range types and non-range values with a null Value give no filter,
                // and such values are counted as 0.
                if (valueFilter == null)
                {
                    return 0;
                }

                Lucene.Net.Search.Filter filter;

                // Relaxed counting needs both the key and the predicate from
                // SetRelaxedFacetCounting.
                bool useRelaxed = _currentExcludePredicate != null && _currentRelaxedKey != null;
                // With EnableCacheBoost, a relaxed base already built for the current group is
                // reused; for other keys the base is built below.
                if (useRelaxed
                    && _settings.EnableCacheBoost
                    && _cachedRelaxedBases.TryGetValue(_currentRelaxedKey, out var relaxedBase))
                {
                    filter = relaxedBase;
                }
                else if (!useRelaxed && _settings.EnableCacheBoost && _cachedBaseFilter != null)
                {
                    // Non-relaxed counts reuse the one base filter built on the first count.
                    filter = _cachedBaseFilter;
                }
                else
                {
                    // The base is rebuilt from the query; a relaxed build leaves out filters
                    // matched by the current predicate.
                    var (query, queryFilter) = BuildQueryAndFilter(useRelaxed ? _currentExcludePredicate : null);

                    if (queryFilter != null)
                    {
                        // The scored query is turned into a filter because only which documents
                        // match matters for counting. It must match alongside the constraint
                        // filter.
                        var combined = new BooleanFilter
                        {
                            { new Lucene.Net.Search.QueryWrapperFilter(query), Occur.MUST },
                            { queryFilter, Occur.MUST }
                        };
                        filter = combined;
                    }
                    else
                    {
                        filter = new Lucene.Net.Search.QueryWrapperFilter(query);
                    }

                    if (_settings.EnableCacheBoost)
                    {
                        // CachingWrapperFilter keeps each segment's DocIdSet after the first
                        // computation, so later facet values only evaluate their own value filter.
                        var cached = new CachingWrapperFilter(filter);
                        filter = cached;
                        // The cached filter is stored under the current relaxed key or as the
                        // shared base, matching the lookups above.
                        if (useRelaxed)
                            _cachedRelaxedBases[_currentRelaxedKey] = cached;
                        else
                            _cachedBaseFilter = cached;
                    }
                }

                // Efficient count using DocIdSet intersection per segment
                long totalCount = 0;
                
                // Counts are summed per segment, because filters return DocIdSets with
                // segment-local doc ids.
                foreach (var atomicReaderContext in searcher.IndexReader.Leaves)
                {
                    var reader = atomicReaderContext.AtomicReader;
                    // Passing LiveDocs as acceptDocs keeps deleted documents out of both sets.
                    var liveDocs = reader.LiveDocs;
                    var maxDoc = reader.MaxDoc;

                    // Get DocIdSet for the base filter (results will be cached by CachingWrapperFilter if used)
                    var combinedDocIdSet = filter.GetDocIdSet(atomicReaderContext, liveDocs);
                    
                    // Get DocIdSet for the VALUE filter
                    var valueDocIdSet = valueFilter.GetDocIdSet(atomicReaderContext, liveDocs);

                    // Count intersection using OpenBitSet
                    if (combinedDocIdSet != null && valueDocIdSet != null)
                    {
                        var combinedIterator = combinedDocIdSet.GetIterator();
                        var valueIterator = valueDocIdSet.GetIterator();

                        // Either set or iterator being null means no matches in this segment,
                        // which adds nothing to the total.
                        if (combinedIterator != null && valueIterator != null)
                        {
                            // Both iterators are turned into bitsets of the segment's MaxDoc size,
                            // and IntersectionCount counts the bits set in both. Example: base {1,
                            // 4, 7} and value {4, 7, 9} give 2.
                            var combinedBits = new OpenBitSetDISI(combinedIterator, maxDoc);
                            var valueBits = new OpenBitSetDISI(valueIterator, maxDoc);
                            
                            totalCount += OpenBitSet.IntersectionCount(combinedBits, valueBits);
                        }
                    }
                }

                // The total is the number of documents matching both the base query and the facet
                // value across all segments.
                return await Task.FromResult(totalCount);
            }
            finally
            {
                _store.ReleaseSearcher(searcher);
            }
        }

        /// <summary>
        /// Creates a Lucene Filter that matches documents containing the specified facet value.
        /// This filter is designed to be intersected with a pre-computed base set for efficient counting.
        /// </summary>
        private Lucene.Net.Search.Filter CreateValueFilter(FacetValue value, FacetValueContext context)
        {
            // Without a context or field name, the value is matched against the "id" field.
            var fieldName = context?.FieldName ?? "id";

            // For a range, a null bound leaves that side open, and DateTime bounds are compared as
            // tick counts in an Int64 range.
            if (value.IsRange)
            {
                return value.TypeCode switch
                {
                    IndexTypeCode.Int32 => NumericRangeFilter.NewInt32Range(
                        fieldName,
                        value.Value == null ? (int?)null : System.Convert.ToInt32(value.Value),
                        value.UpperValue == null ? (int?)null : System.Convert.ToInt32(value.UpperValue),
                        value.IncludesLower,
                        value.IncludesUpper),
                    IndexTypeCode.Double => NumericRangeFilter.NewDoubleRange(
                        fieldName,
                        value.Value == null ? (double?)null : System.Convert.ToDouble(value.Value),
                        value.UpperValue == null ? (double?)null : System.Convert.ToDouble(value.UpperValue),
                        value.IncludesLower,
                        value.IncludesUpper),
                    IndexTypeCode.DateTime => NumericRangeFilter.NewInt64Range(
                        fieldName,
                        value.Value == null ? (long?)null : System.Convert.ToDateTime(value.Value).Ticks,
                        value.UpperValue == null ? (long?)null : System.Convert.ToDateTime(value.UpperValue).Ticks,
                        value.IncludesLower,
                        value.IncludesUpper),
                    _ => null
                };
            }

            // A non-range value without a Value cannot match anything, so the caller counts 0.
            if (value.Value == null)
                return null;

            // A single value becomes an inclusive [v, v] numeric range. Booleans map to 1 or 0, so
            // true becomes [1, 1]. Any other type code becomes an exact lowercased TermsFilter.
            return value.TypeCode switch
            {
                IndexTypeCode.Int32 => NumericRangeFilter.NewInt32Range(
                    fieldName,
                    System.Convert.ToInt32(value.Value),
                    System.Convert.ToInt32(value.Value),
                    true, true),
                IndexTypeCode.Boolean => NumericRangeFilter.NewInt32Range(
                    fieldName,
                    System.Convert.ToBoolean(value.Value) ? 1 : 0,
                    System.Convert.ToBoolean(value.Value) ? 1 : 0,
                    true, true),
                IndexTypeCode.Double => NumericRangeFilter.NewDoubleRange(
                    fieldName,
                    System.Convert.ToDouble(value.Value),
                    System.Convert.ToDouble(value.Value),
                    true, true),
                IndexTypeCode.DateTime => NumericRangeFilter.NewInt64Range(
                    fieldName,
                    System.Convert.ToDateTime(value.Value).Ticks,
                    System.Convert.ToDateTime(value.Value).Ticks,
                    true, true),
                _ => new Lucene.Net.Queries.TermsFilter(new Term(
                    fieldName,
                    value.Value.ToString().ToLowerInvariant()))
            };
        }

        /// <summary>
        /// Returns facet counts from Lucene SortedSetDocValues for indexed dimensions (category, manufacturer, etc.)
        /// with a single scan over the matched documents.
        ///
        /// The optional excludeFilter parameter applies the exclude predicate to suppress attr/variant
        /// filters when computing relaxed counts (facet groups that must not be self-filtered).
        /// </summary>
        internal Dictionary<string, Dictionary<string, int>> GetSortedSetFacetCounts(
            Func<ISearchFilter, bool> excludeFilter = null)
        {
            // Dimension keys are compared case-insensitively; the label maps inside keep the
            // default comparer.
            var result = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);

            var searcher = _store.AcquireSearcher();
            if (searcher == null)
            {
                return result;
            }

            try
            {
                // Pass IsAttrOrVariantFilter for relaxed counts, or null to count under all
                // filters.
                var (baseQuery, baseFilter) = BuildQueryAndFilter(excludeFilter);

                Lucene.Net.Search.Query scanQuery;
                if (baseFilter != null)
                {
                    // FacetsCollector.Search takes one query, so the filter is folded in with
                    // FilteredQuery.
                    scanQuery = new FilteredQuery(baseQuery, baseFilter);
                }
                else
                {
                    scanQuery = baseQuery;
                }

                SortedSetDocValuesReaderState state;
                try
                {
                    // Reads the "$facets" SortedSet field. Any exception while building this
                    // reader state returns the still-empty result, which callers treat as "no
                    // SortedSet counts".
                    state = new DefaultSortedSetDocValuesReaderState(searcher.IndexReader, "$facets");
                }
                catch
                {
                    return result;
                }

                var collector = new FacetsCollector();
                // Asking for one top doc is enough; the collector still records every matching
                // document for counting.
                FacetsCollector.Search(searcher, scanQuery, 1, collector);

                var counter = new SortedSetDocValuesFacetCounts(state, collector);

                // Only these five dimensions are read; other dimensions in the field are ignored.
                string[] dimensions = { "facet_categoryid", "facet_manufacturerid", "facet_deliveryid", "facet_specattr", "facet_variant" };

                foreach (var dim in dimensions)
                {
                    try
                    {
                        // Using state.Count, the number of all ordinals, as topN returns every
                        // child of the dimension. Math.Max keeps topN at 1 or more.
                        var facetResult = counter.GetTopChildren(Math.Max(1, state.Count), dim);
                        // Dimensions with no values are left out of the result rather than stored
                        // as empty maps.
                        if (facetResult == null || facetResult.LabelValues.Length == 0) continue;

                        var dict = new Dictionary<string, int>(facetResult.LabelValues.Length);
                        foreach (var lv in facetResult.LabelValues)
                            dict[lv.Label] = (int)lv.Value;

                        result[dim] = dict;
                    }
                    catch { }
                }

                return result;
            }
            finally
            {
                _store.ReleaseSearcher(searcher);
            }
        }

        /// <summary>
        /// Determines whether a filter targets an attribute or variant group.
        /// Used to exclude these filters when computing the relaxed facet result.
        /// </summary>
        private static bool IsAttrOrVariantFilter(ISearchFilter filter)
        {
            // Examples: "attr12" true, "attrname" false, "variant3" true, "variantname" false,
            // "vari_group_x" true, "price" false. The checks are case-sensitive.
            var name = filter.FieldName;
            if (string.IsNullOrEmpty(name)) return false;
            if (name.StartsWith("attr", StringComparison.Ordinal) && !name.StartsWith("attrname", StringComparison.Ordinal))
                return true;
            if (name.StartsWith("variant", StringComparison.Ordinal) && !name.StartsWith("variantname", StringComparison.Ordinal))
                return true;
            if (name.StartsWith("vari_group_", StringComparison.Ordinal))
                return true;
            return false;
        }

        /// <summary>
        /// Same checks as IsAttrOrVariantFilter, plus the three exact names manufacturerid,
        /// categoryid and notfeaturedcategoryid.
        /// </summary>
        private static bool IsFacetGroupFilter(ISearchFilter filter)
        {
            var name = filter.FieldName;
            if (string.IsNullOrEmpty(name)) return false;
            if (name.StartsWith("attr", StringComparison.Ordinal) && !name.StartsWith("attrname", StringComparison.Ordinal))
                return true;
            if (name.StartsWith("variant", StringComparison.Ordinal) && !name.StartsWith("variantname", StringComparison.Ordinal))
                return true;
            if (name.StartsWith("vari_group_", StringComparison.Ordinal))
                return true;
            if (name is "manufacturerid" or "categoryid" or "notfeaturedcategoryid")
                return true;
            return false;
        }

        /// <summary>
        /// Gets suggested spelling corrections for the search term using SpellChecker index.
        /// </summary>
        public string[] CheckSpelling()
        {
            // Blocking wrapper over CheckSpellingAsync.
            return CheckSpellingAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Asynchronously gets suggested spelling corrections for the search term.
        /// Runs the Lucene SpellChecker if enabled.
        /// </summary>
        public async Task<string[]> CheckSpellingAsync()
        {
            // An inactive spell checker or a blank term gives no suggestions.
            if (!_settings.IsSpellCheckerActive || string.IsNullOrWhiteSpace(Query.DefaultTerm?.Trim()))
            {
                return Array.Empty<string>();
            }

            // Skip terms shorter than the configured minimum query length
            if (Query.DefaultTerm.Length < Query.SpellCheckerMinQueryLength)
            {
                // The length check counts the untrimmed DefaultTerm, so surrounding spaces count
                // toward the minimum.
                return Array.Empty<string>();
            }

            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var spellCheckerDir = _store.GetSpellCheckerDirectory();
                // If the spell-checker directory is missing or holds no index, the method returns
                // no suggestions instead of failing.
                if (spellCheckerDir == null || !DirectoryReader.IndexExists(spellCheckerDir))
                {
                    _logger.LogDebug("HybridSearch: SpellChecker index not available, skipping spell check.");
                    return Array.Empty<string>();
                }

                // A positive per-query maximum overrides the setting.
                var maxSuggestions = Query.SpellCheckerMaxSuggestions > 0
                    ? Query.SpellCheckerMaxSuggestions
                    : _settings.SpellCheckerMaxSuggestions;

                // The term is lowercased so the comparison with suggestions below is consistent.
                var searchTerm = Query.DefaultTerm.ToLowerInvariant();
                var suggestions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // A SpellChecker is opened on the directory for each call and disposed when the
                // method ends.
                using var spellChecker = new SpellChecker(spellCheckerDir);
                // SUGGEST_ALWAYS returns candidates even when the term itself exists in the index;
                // the term is filtered out here.
                foreach (var suggestion in spellChecker.SuggestSimilar(searchTerm, maxSuggestions, null, null, SuggestMode.SUGGEST_ALWAYS))
                {
                    if (!suggestion.Equals(searchTerm, StringComparison.OrdinalIgnoreCase))
                    {
                        suggestions.Add(suggestion);
                    }
                }

                // The maximum is applied again after duplicate and self-match removal.
                var result = suggestions.Take(maxSuggestions).ToArray();

                var elapsedMs = sw.ElapsedMilliseconds;
                if (_settings.EnableDebugLogging)
                {
                    _logger.LogInformation("HybridSearch PERF SpellCheck: time={Time}ms, suggestions={Count}", elapsedMs, result.Length);
                }
                StorePerfData("HybridSearch_SpellMs", elapsedMs);

                return await Task.FromResult(result);
            }
            catch (Exception ex)
            {
                // Any failure is logged with its elapsed time and turned into an empty array.
                _logger.LogWarning(ex, "HybridSearch: Spell checking failed after {Time}ms.", sw.ElapsedMilliseconds);
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Highlight specified text.
        /// </summary>
        public string Highlight(string input, string fieldName, string preMatch, string postMatch)
        {
            // An empty input or a missing search term returns the input unchanged.
            if (string.IsNullOrEmpty(input) || string.IsNullOrWhiteSpace(Query.DefaultTerm))
                return input;

            try
            {
                using var analyzer = new StandardAnalyzer(LUCENE_VERSION);
                var queryParser = new QueryParser(LUCENE_VERSION, fieldName, analyzer);
                // Escaping makes query-syntax characters in the user's term literal, so the parser
                // cannot reject them.
                var query = queryParser.Parse(Lucene.Net.QueryParsers.Classic.QueryParser.Escape(Query.DefaultTerm));
                var scorer = new QueryScorer(query);
                var formatter = new SimpleHTMLFormatter(preMatch, postMatch);
                var highlighter = new Lucene.Net.Search.Highlight.Highlighter(formatter, scorer);
                highlighter.TextFragmenter = new SimpleFragmenter(100); // Default fragment size
                
                // Returns the best fragment with matches wrapped in preMatch/postMatch. Null means
                // no matching fragment, and then the whole input is returned.
                var result = highlighter.GetBestFragment(analyzer, fieldName, input);
                return result ?? input;
            }
            catch
            {
                return input; // If highlighting fails, return original text
            }
        }

        /// <summary>
        /// Highlight specified text for a document with the given id.
        /// </summary>
        public string Highlight(int id, string fieldName, string preMatch, string postMatch, int numMaxFragments)
        {
            // Uses the blocking Get, so the document lookup runs synchronously.
            var document = Get(id);
            if (document == null)
                return null;

            // A missing or empty field returns null, while the text overload returns its input.
            var text = document.GetString(fieldName);
            if (string.IsNullOrEmpty(text))
                return null;

            // The field's text is highlighted against Query.DefaultTerm.
            return Highlight(text, fieldName, preMatch, postMatch);
        }

        /// <summary>
        /// Builds Lucene Query and Filter from ISearchQuery.
        /// </summary>
        private (Lucene.Net.Search.Query query, Lucene.Net.Search.Filter filter) BuildQueryAndFilter(
            Func<ISearchFilter, bool> excludeFilter = null)
        {
            // Collect all text-based filter queries (CombinedSearchFilter and direct multi-field)
            var textQueries = new List<Lucene.Net.Search.Query>();

            // Only combined filters contribute text queries here. Other filters become Lucene
            // filters further down.
            foreach (var filter in Query.Filters)
            {
                if (filter is ICombinedSearchFilter combined)
                {
                    var textQuery = BuildTextQueryFromCombined(combined);
                    if (textQuery != null)
                        textQueries.Add(textQuery);
                }
            }

            // Scopes other than Catalog (e.g. Order) search the query's own fields for its term
            var termScope = _store.IndexInfo?.Scope;
            // Outside the Catalog scope, the query's own Fields are searched for Term. Each field
            // gets the provider's boost, or the filter's own boost when there is no provider.
            if (termScope != null && termScope != "Catalog" && Query.Fields?.Length > 0 && !string.IsNullOrWhiteSpace(Query.Term))
            {
                var fieldFilters = Query.Fields.Select(f => SearchFilter.ByField(f, Query.Term.Trim(), Query.Mode)).ToList();
                var fieldsQuery = BuildTextQueryFromCombined(SearchFilter.Combined(
                    fieldFilters.Select(f => (ISearchFilter)f.Weighted(_searchProvider?.GetBoost(f) ?? f.Boost)).ToArray()));
                // The fields query is placed first in the list of text queries.
                if (fieldsQuery != null)
                    textQueries.Insert(0, fieldsQuery);
            }

            Lucene.Net.Search.Query queryObj = null;
            var hasTextQuery = textQueries.Count > 0;

            // A single text query is used as is; several are combined so that at least one must
            // match.
            if (textQueries.Count == 1)
            {
                queryObj = textQueries[0];
            }
            else if (textQueries.Count > 1)
            {
                // Multiple text filters - combine with OR (SHOULD)
                var booleanQuery = new BooleanQuery();
                foreach (var q in textQueries)
                    booleanQuery.Add(q, Occur.SHOULD);
                // With all clauses SHOULD, a MinimumNumberShouldMatch of 1 requires a document to
                // match at least one text query.
                booleanQuery.MinimumNumberShouldMatch = 1;
                queryObj = booleanQuery;
            }

            // IMPORTANT: If no explicit filters provided a text query, build one from DefaultTerm
            // This is critical for the search to actually filter by the search term!
            if (!hasTextQuery)
            {
                // DefaultTerm is used only when no filter produced a text query.
                var hasDefaultTerm = !string.IsNullOrWhiteSpace(Query.DefaultTerm?.Trim());
                if (hasDefaultTerm)
                {
                    // BuildSearchTermQuery can return MatchAllDocsQuery for terms that are too
                    // short, yet hasTextQuery still becomes true, so fusion and demotion below
                    // still apply.
                    queryObj = BuildSearchTermQuery(Query.DefaultTerm.Trim());
                    hasTextQuery = true;
                }
            }

            // If still no query, match all
            if (queryObj == null)
            {
                // With no term and no text filters, all documents match and only the filters
                // restrict the result.
                queryObj = new MatchAllDocsQuery();
            }

            // Logged at Information on every build, independent of EnableDebugLogging.
            _logger.LogInformation("HybridSearch FUSION CHECK: hasTextQuery={HasText}, excludeFilter={ExcFilter}, defaultTerm='{Term}', embeddingService={EmbSvc}, vectorStore={VecStore}, enableVectorSearch={EnableVec}",
                hasTextQuery, excludeFilter != null ? "set" : "null", Query.DefaultTerm ?? "(null)",
                _embeddingService != null ? "ok" : "NULL", _vectorStore != null ? "ok" : "NULL", _settings.EnableVectorSearch);

            // Lucene-Vector-Query-Fusion: When we have a text query,
            // add the vector search results as boosted clauses.
            // Skip for InstantSearch.
            // Skip when collecting Lucene-only IDs (_skipVectorInjection).
            var isInstantSearch = _httpContextAccessor?.HttpContext?.Request?.Path.Value?.Contains("instantsearch", StringComparison.OrdinalIgnoreCase) == true;
            // Fusion needs a text query. It is skipped while collecting Lucene-only IDs, and for
            // requests whose path contains "instantsearch".
            if (hasTextQuery && !_skipVectorInjection && !isInstantSearch)
            {
                // The first call runs embedding plus vector search; later builds on this engine
                // reuse the cached result.
                var vectorIds = GetVectorSearchProductIds();
                _logger.LogInformation("HybridSearch FUSION: vectorIds={Count}", vectorIds?.Count ?? -1);
                if (vectorIds != null && vectorIds.Count > 0)
                {
                    // Store RAW vector IDs for Lucene-only comparison (store early, before modifications)
                    try { var ctx = _httpContextAccessor?.HttpContext; if (ctx != null) { ctx.Items["HybridSearch_VectorProductIds"] = vectorIds; if (_vectorProductScores != null) ctx.Items["HybridSearch_VectorProductScores"] = _vectorProductScores; } } catch { }

                    // ADAPTIVE SEMANTIC BOOST: Automatically adjust Lucene vs Vector weight
                    // based on whether the search term looks like a sentence (semantic intent).
                    // Keyword queries ("best android phone") → Lucene dominant (lucene 1.0, vector 0.3)
                    // Sentence queries ("which tool protects plasterboard dust") → Vector dominant (lucene 0.4, vector 2.0)
                    var semanticScore = ComputeSemanticScore(Query.DefaultTerm?.Trim() ?? "");
                    // Worked values: semanticScore 0 gives vectorBoost 0.3 and luceneBoost 1.0,
                    // 0.5 gives 1.15 and 0.7, and 1 gives 2.0 and 0.4.
                    var vectorBoost = 0.3f + (semanticScore * 1.7f);   // 0.3→2.0: more vector
                    var luceneBoost = 1f - (semanticScore * 0.6f);      // 1.0→0.4: less keyword dominance

                    // The log reports luceneBoost and vectorBoost, which is labelled kiBoost in
                    // the message.
                    if (_settings.EnableDebugLogging || _settings.LogPerformance)
                    {
                        _logger.LogInformation("HybridSearch FUSION BOOST: semanticScore={Score:F2}, luceneBoost={LBoost:F2}, kiBoost={KBoost:F2}, term='{Term}'",
                            semanticScore, luceneBoost, vectorBoost, Query.DefaultTerm ?? "");
                    }

                    // Each vector product becomes a ConstantScoreQuery boosted by its cosine score,
                    // so semantically similar products rank higher.
                    var boostMultiplier = 30f + (semanticScore * 20f); // 30-50: dominant over Lucene text match
                    // VectorSearchWeight from settings: 0.5 = weaker, 2.0 = stronger vector boost
                    var configWeight = (float)(_settings.VectorSearchWeight > 0 ? _settings.VectorSearchWeight : 1.0);
                    // One SHOULD clause per vector product, so a document matches this part if its
                    // id is in the vector set.
                    var vectorQuery = new BooleanQuery();
                    foreach (var pid in vectorIds)
                    {
                        // Products without a stored score count as cosine 0.3. A
                        // VectorSearchWeight of 0 or below is treated as 1.0.
                        double cosine = _vectorProductScores != null && _vectorProductScores.TryGetValue(pid, out var score) ? score : 0.3;
                        // ConstantScoreQuery keeps term statistics out of the score, so the clause
                        // contributes only its boost.
                        var termQuery = new ConstantScoreQuery(
                            new QueryWrapperFilter(
                                new TermQuery(new Term("id", ToPrefixCoded(pid).Utf8ToString()))));
                        // Example: cosine 0.8 and semanticScore 0.5 give a multiplier of 40, and
                        // with weight 1 the boost is 32.
                        termQuery.Boost = (float)(cosine * boostMultiplier * configWeight);
                        vectorQuery.Add(termQuery, Occur.SHOULD);
                    }

                    // Text query OR vector products: a product matches if it matches either one.
                    queryObj.Boost = luceneBoost;
                    // Both parts are optional, so a vector product is returned even without a text
                    // match, and a text match is returned even outside the vector set.
                    var combined = new BooleanQuery();
                    combined.Add(queryObj, Occur.SHOULD);
                    combined.Add(vectorQuery, Occur.SHOULD);
                    // Requires at least one of the two SHOULD parts to match.
                    combined.MinimumNumberShouldMatch = 1;
                    queryObj = combined;
                }
            }

            // Applies only when a text query exists, so plain browsing without a term keeps its
            // original order.
            if (_settings.DemoteUnavailableProducts && hasTextQuery)
            {
                // Unavailable products (stock = 0) are placed at the BOTTOM of search results,
                // not removed. A boosting query multiplies their score by 0.0 without filtering them,
                // so they still appear in count + list, but below all available products.
                var demoteQuery = new TermQuery(new Term("available", ToPrefixCoded(0).Utf8ToString()));
                // Documents whose "available" term equals the prefix-coded 0 still match, but
                // their score is multiplied by 0.
                queryObj = new Lucene.Net.Queries.BoostingQuery(queryObj, demoteQuery, 0f);
            }

            // Build filters for additional constraints
            var booleanFilter = new BooleanFilter();
            // Tracks whether any clause was added, so no empty BooleanFilter is returned.
            var hasFilters = false;

            // Filter by document type (ONLY in Catalog scope)
            // In other scopes, we do NOT want to filter by doctype=p
            // because we are indexing pages/blogs/etc.
            var scope = _store.IndexInfo?.Scope;
            // The doctype restriction is the same as in GetAsync: Catalog or unknown scope only.
            if (scope == null || scope == "Catalog")
            {
                var productTypeFilter = new Lucene.Net.Search.QueryWrapperFilter(
                    new TermQuery(new Term("doctype", "p")));
                booleanFilter.Add(new FilterClause(productTypeFilter, Occur.MUST));
                hasFilters = true;
            }

            // Convert non-text filters to Lucene filters
            // Skip filters matching the exclude predicate (used for relaxed facet counting)
            foreach (var searchFilter in Query.Filters)
            {
                // Filters selected by the exclude predicate are left out entirely, which is how
                // price-free ranges and relaxed facet counts are produced.
                if (excludeFilter != null && excludeFilter(searchFilter))
                    continue;

                // Combined filters also pass through here; their text sub-filters are skipped in
                // conversion, so only their non-text parts remain.
                var luceneFilter = ConvertToFilter(searchFilter);
                if (luceneFilter != null)
                {
                    // an attribute filter comes back already negated for MustNot (see ConvertAttributeToFilter)
                    var occur = searchFilter is IAttributeSearchFilter && searchFilter.Occurence == SearchFilterOccurence.MustNot
                        ? Occur.MUST
                        : MapOccurence(searchFilter.Occurence);
                    // An attribute MustNot filter is already wrapped in a MUST_NOT BooleanFilter,
                    // so it is added as MUST to avoid negating it twice. All other filters keep
                    // their own occurrence.
                    booleanFilter.Add(new FilterClause(luceneFilter, occur));
                    hasFilters = true;
                }
            }

            // Returns a null filter when nothing was added, for example in a non-Catalog scope
            // with no filters.
            return (queryObj, hasFilters ? booleanFilter : null);
        }

        /// <summary>
        /// Builds a text Query from a CombinedSearchFilter (multi-field search).
        /// Uses the term from the filter (set by the module provider, e.g. CatalogSearchQuery)
        /// and creates WildcardQuery clauses across all provided fields.
        ///
        /// When HitsContainAllSearchedTerms is true, each search word is combined with AND (Must):
        /// - "adapter case" → (adapter in name OR adapter in sku ...) AND (case in name OR case in sku ...)
        /// This ensures both "adapter" and "case" must match, even if in different fields.
        /// </summary>
        private Lucene.Net.Search.Query BuildTextQueryFromCombined(ICombinedSearchFilter combined)
        {
            // Both settings decide how multi-word terms are split and which short words are
            // dropped.
            var allTermsMustMatch = _settings.HitsContainAllSearchedTerms;
            var minLen = _settings.MinTermLength;

            // Step 1: Collect analyzable fields (non-analyzed text filters)
            var fields = new List<(string FieldName, string Term, float? Boost)>();
            // Only analyzed, Contains-mode string attribute filters with a term become searchable
            // fields; all other sub-filters are ignored here.
            foreach (var filter in combined.Filters)
            {
                if (filter is IAttributeSearchFilter attrFilter
                    && attrFilter.TypeCode == IndexTypeCode.String
                    && !attrFilter.IsNotAnalyzed
                    && attrFilter.Mode == SearchMode.Contains
                    && attrFilter.Term != null)
                {
                    // Terms are lowercased before splitting and analysis.
                    var term = attrFilter.Term.ToString().ToLowerInvariant();
                    fields.Add((attrFilter.FieldName, term, attrFilter.Boost));
                }
            }

            // No text fields means null, and the caller then treats the filter as not providing
            // text.
            if (fields.Count == 0)
                return null;

            // Step 2: Build query — all searched terms MUST match (AND between words)
            if (allTermsMustMatch)
            {
                var combinedBool = new BooleanQuery();
                // Words from all fields' terms are split on spaces, shorter words are dropped and
                // the rest deduplicated. Example: name and sku both "usb adapter" with
                // MinTermLength 3 give ["usb", "adapter"], and each word becomes a MUST clause
                // that accepts a match in either field.
                var words = fields
                    .SelectMany(f => f.Term.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    .Where(w => w.Length >= minLen)
                    .Distinct()
                    .ToList();

                // If every word is shorter than the minimum, null is returned and the filter adds
                // no text restriction.
                if (words.Count == 0) return null;

                foreach (var word in words)
                {
                    var wordQuery = new BooleanQuery();
                    foreach (var (fieldName, _, boost) in fields)
                    {
                        AddAnalyzedFieldQueries(wordQuery, fieldName, word, boost, Query.LanguageCulture);
                    }
                    // Inside each word's clause any field may match; across words every word must
                    // match.
                    wordQuery.MinimumNumberShouldMatch = 1;
                    combinedBool.Add(wordQuery, Occur.MUST);
                }

                return combinedBool;
            }
            else
            {
                // Combine as field-wise OR (any field can match)
                var mustBool = new BooleanQuery();
                // OR mode keeps each field's whole term; terms shorter than the minimum are
                // skipped field by field.
                foreach (var (fieldName, term, boost) in fields)
                {
                    if (term.Length < minLen) continue;
                    AddAnalyzedFieldQueries(mustBool, fieldName, term, boost, Query.LanguageCulture);
                }
                // If no field qualified, null is returned, as in the AND branch.
                if (mustBool.Clauses.Count == 0) return null;
                mustBool.MinimumNumberShouldMatch = 1;
                return mustBool;
            }
        }

        /// <summary>
        /// Build default-term query from Settings:
        /// EnableBoost, boost values, HitsContainAllSearchedTerms, MinTermLength.
        /// </summary>
        private Lucene.Net.Search.Query BuildSearchTermQuery(string term)
        {
            // The same term is used for all eight fields; only the boosts differ between the two
            // branches below.
            var word = term.ToLowerInvariant();
            var allTermsMustMatch = _settings.HitsContainAllSearchedTerms;
            var minLen = _settings.MinTermLength;

            // Build field list from boost settings
            var fields = new List<(string Name, double? Boost)>();
            // With EnableBoost on, each fixed field carries its configured boost; otherwise the
            // same fields are searched without a boost.
            if (_settings.EnableBoost)
            {
                fields.Add(("name", _settings.BoostName));
                fields.Add(("sku", _settings.BoostSku));
                fields.Add(("shortdescription", _settings.BoostShortDescription));
                fields.Add(("fulldescription", _settings.BoostFullDescription));
                fields.Add(("tagname", _settings.BoostTags));
                fields.Add(("keyword", _settings.BoostKeywords));
                fields.Add(("manufacturer", _settings.BoostManufacturers));
                fields.Add(("category", _settings.BoostCategories));
            }
            else
            {
                foreach (var f in new[] { "name", "sku", "shortdescription", "fulldescription", "tagname", "keyword", "manufacturer", "category" })
                    fields.Add((f, null));
            }

            if (allTermsMustMatch)
            {
                // AND-mode: each search word MUST match across all fields (OR between fields)
                var words = word.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Where(w => w.Length >= minLen)
                    .Distinct()
                    .ToList();

                // If every word is too short, all documents match instead of none.
                if (words.Count == 0)
                    return new MatchAllDocsQuery();

                // Example: "Red Shirt" with MinTermLength 2 gives the MUST clauses "red" and
                // "shirt", each accepting a match in any of the fields.
                var andQuery = new BooleanQuery();
                foreach (var searchWord in words)
                {
                    var fieldAndQuery = new BooleanQuery();
                    foreach (var (fieldName, boost) in fields)
                    {
                        AddAnalyzedFieldQueries(fieldAndQuery, fieldName, searchWord,
                            boost.HasValue ? (float)boost.Value : null,
                            Query.LanguageCulture);
                    }
                    fieldAndQuery.MinimumNumberShouldMatch = 1;
                    andQuery.Add(fieldAndQuery, Occur.MUST);
                }
                return andQuery;
            }
            else
            {
                // OR-mode: search for the whole term across all fields (same as filter query)
                if (word.Length < minLen)
                    return new MatchAllDocsQuery();

                // OR mode analyzes the whole lowercased term in each field; a single field match
                // is enough.
                var orQuery = new BooleanQuery();
                foreach (var (fieldName, boost) in fields)
                {
                    AddAnalyzedFieldQueries(orQuery, fieldName, word,
                        boost.HasValue ? (float)boost.Value : null,
                        Query.LanguageCulture);
                }
                // MinimumNumberShouldMatch of 1 makes at least one field clause required.
                orQuery.MinimumNumberShouldMatch = 1;
                return orQuery;
            }
        }
        /// <summary>
        /// Adds SHOULD wildcard clauses to parent for each analyzed token: one on the base field
        /// and, when a culture is given, one on the culture-specific field name.
        /// </summary>
        private void AddAnalyzedFieldQueries(BooleanQuery parent, string fieldName, string term, float? boost, string culture)
        {
            // The term is run through the store's analyzer so the wildcards use the same token
            // form as the index.
            var tokens = GetAnalyzedTokens(fieldName, term);
            if (tokens.Count == 0)
            {
                // With no tokens, the whole raw term is used in one wildcard without the
                // minimum-length check or a culture variant.
                var fallback = new WildcardQuery(new Term(fieldName, $"*{term}*"));
                if (boost.HasValue) fallback.Boost = boost.Value;
                parent.Add(fallback, Occur.SHOULD);
                return;
            }

            foreach (var token in tokens)
            {
                // Tokens shorter than MinTermLength add no clause; if all are short, parent
                // receives nothing from this field.
                if (token.Length >= _settings.MinTermLength)
                {
                    var query = new WildcardQuery(new Term(fieldName, $"*{token}*"));
                    if (boost.HasValue) query.Boost = boost.Value;
                    parent.Add(query, Occur.SHOULD);

                    // Also search culture-specific version
                    if (!string.IsNullOrEmpty(culture))
                    {
                        // The culture field name comes from IndexField.CreateName, so both the
                        // neutral and the localized field can match.
                        var cultureQuery = new WildcardQuery(new Term(IndexField.CreateName(fieldName, culture), $"*{token}*"));
                        if (boost.HasValue) cultureQuery.Boost = boost.Value;
                        parent.Add(cultureQuery, Occur.SHOULD);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the analyzer's tokens for the term, skipping blank ones.
        /// </summary>
        private List<string> GetAnalyzedTokens(string fieldName, string term)
        {
            var tokens = new List<string>();
            try
            {
                // A new analyzer is created for each call and disposed when the method ends.
                using var analyzer = _store.CreateAnalyzer(null, null);
                using var reader = new StringReader(term);
                using var ts = analyzer.GetTokenStream(fieldName, reader);
                var termAtt = ts.GetAttribute<Lucene.Net.Analysis.TokenAttributes.ICharTermAttribute>();
                // The TokenStream contract requires Reset before IncrementToken and End
                // afterwards.
                ts.Reset();
                while (ts.IncrementToken())
                {
                    var tok = termAtt.ToString();
                    if (!string.IsNullOrWhiteSpace(tok))
                        tokens.Add(tok);
                }
                ts.End();
            }
            catch
            {
                // On any analysis exception, the lowercased whole term is appended after any
                // tokens gathered before the failure.
                tokens.Add(term.ToLowerInvariant());
            }
            return tokens;
        }

        /// <summary>
        /// Converts an ISearchFilter to a Lucene Filter.
        /// </summary>
        private Lucene.Net.Search.Filter ConvertToFilter(ISearchFilter filter)
        {
            // Checks combined, then range, then attribute filters. Unknown filter types return
            // null, and callers skip them.
            if (filter is ICombinedSearchFilter combined)
            {
                return ConvertCombinedToFilter(combined);
            }
            else if (filter is IRangeSearchFilter range)
            {
                return ConvertRangeToFilter(range);
            }
            else if (filter is IAttributeSearchFilter attr)
            {
                return ConvertAttributeToFilter(attr);
            }

            return null;
        }

        /// <summary>
        /// Converts a CombinedSearchFilter to a Filter.
        /// </summary>
        private Lucene.Net.Search.Filter ConvertCombinedToFilter(ICombinedSearchFilter combined)
        {
            // Convert to BooleanFilter with SHOULD clauses
            var booleanFilter = new BooleanFilter();
            
            // Track field name for store/role special handling
            string filterFieldName = null;
            // Sub-filters are joined with SHOULD, so a document needs to match only one.
            bool hasFilter = false;

            foreach (var subFilter in combined.Filters)
            {
                // Skip text search filters from combined filtering.
                // Text search is handled by BuildQueryAndFilter, and treating it here
                // as a SHOULD filter would be too permissive.
                if (subFilter is IAttributeSearchFilter attr 
                    && attr.TypeCode == IndexTypeCode.String 
                    && !attr.IsNotAnalyzed 
                    && attr.Mode == SearchMode.Contains)
                {
                    // Text sub-filters are left to the query side.
                    continue;
                }

                // Sub-filters are converted recursively, so nested combined filters work too.
                var luceneFilter = ConvertToFilter(subFilter);
                if (luceneFilter != null)
                {
                    booleanFilter.Add(new FilterClause(luceneFilter, Occur.SHOULD));
                    hasFilter = true;
                }
                // Only the last attribute sub-filter's field name is kept, and it decides the
                // store/role special case below.
                if (subFilter is IAttributeSearchFilter attrFilter)
                {
                     filterFieldName = attrFilter.FieldName;
                }
            }

            // Special case: store/role restrictions
            // Must also include documents with value 0 (not restricted to any store/role).
            if ((filterFieldName == "storeid" || filterFieldName == "roleid"))
            {
                // Example: storeid 3 becomes "storeid 3 or storeid 0", so unrestricted documents
                // stay visible.
                var emptyValueFilter = new TermsFilter(new Term(filterFieldName, ToPrefixCoded(0)));
                booleanFilter.Add(new FilterClause(emptyValueFilter, Occur.SHOULD));
                hasFilter = true;
            }

            // Null when no sub-filter converted, so the caller adds no clause.
            return hasFilter ? booleanFilter : null;
        }

        /// <summary>
        /// Converts an IRangeSearchFilter to a Filter.
        /// </summary>
        private Lucene.Net.Search.Filter ConvertRangeToFilter(IRangeSearchFilter range)
        {
            // Only the exact name "price" gets a currency suffix; other price-like fields keep
            // their name.
            var fieldName = range.FieldName;
            
            // Append currency code to price fields
            if (fieldName == "price" && !string.IsNullOrEmpty(Query.CurrencyCode))
            {
                // Example: CurrencyCode "USD" maps "price" to "price_c-usd".
                fieldName = "price_c-" + Query.CurrencyCode.ToLowerInvariant();
            }

            // Debug info for price filters
            if (fieldName.Contains("price") && _settings.ShowSearchTime)
            {
                // The type names and converted numbers of both bounds go into the perf data;
                // conversion errors are ignored and leave the value null.
                var termType = range.Term?.GetType().Name ?? "null";
                var upperType = range.UpperTerm?.GetType().Name ?? "null";
                double? termVal = null, upperVal = null;
                try { if (range.Term != null) termVal = System.Convert.ToDouble(range.Term); } catch {}
                try { if (range.UpperTerm != null) upperVal = System.Convert.ToDouble(range.UpperTerm); } catch {}
                StorePerfData("HybridSearch_PriceFilter", $"field:{fieldName} type:{range.TypeCode} lower:{range.Term}({termType})={termVal} upper:{range.UpperTerm}({upperType})={upperVal} incLow:{range.IncludesLower} incUp:{range.IncludesUpper} origField:{range.FieldName}");
            }

            // Null bounds are open ended; unsupported type codes return null and the filter is
            // ignored.
            return range.TypeCode switch
            {
                IndexTypeCode.Int32 => NumericRangeFilter.NewInt32Range(
                    fieldName,
                    range.Term == null ? (int?)null : Convert.ToInt32(range.Term),
                    range.UpperTerm == null ? (int?)null : Convert.ToInt32(range.UpperTerm),
                    range.IncludesLower,
                    range.IncludesUpper),
                IndexTypeCode.Double => NumericRangeFilter.NewDoubleRange(
                    fieldName,
                    range.Term == null ? (double?)null : Convert.ToDouble(range.Term),
                    range.UpperTerm == null ? (double?)null : Convert.ToDouble(range.UpperTerm),
                    range.IncludesLower,
                    range.IncludesUpper),
                IndexTypeCode.DateTime => NumericRangeFilter.NewInt64Range(
                    fieldName,
                    range.Term == null ? (long?)null : Convert.ToDateTime(range.Term).Ticks,
                    range.UpperTerm == null ? (long?)null : Convert.ToDateTime(range.UpperTerm).Ticks,
                    range.IncludesLower,
                    range.IncludesUpper),
                _ => null // Unsupported range type
            };
        }

        /// <summary>
        /// Converts an IAttributeSearchFilter to a Filter.
        /// </summary>
        private Lucene.Net.Search.Filter ConvertAttributeToFilter(IAttributeSearchFilter attr)
        {
            var fieldName = attr.FieldName;
            var value = attr.Term;
            
            // A filter without a term gives no constraint.
            if (value == null)
                return null;

            // SKIP analyzed string filters - these are full-text search filters and should NOT become TermsFilter!
            // TermsFilter requires EXACT match (e.g. searching "iPhone" returns 0 results because TermsFilter looks for EXACT "iPhone" string lower-cased)
            if (attr.TypeCode == IndexTypeCode.String 
                && !attr.IsNotAnalyzed 
                && attr.Mode == SearchMode.Contains)
            {
                // This is a full-text search filter - skip it entirely!
                // The actual text search will be handled by BuildQueryAndFilter
                return null;
            }

            // Exact matches use prefix-coded terms for Boolean and Int32; Double and DateTime use
            // inclusive single-value ranges.
            Lucene.Net.Search.Filter baseFilter;

            // Convert based on type code
            switch (attr.TypeCode)
            {
                // Booleans are indexed as int 1/0, so true matches the prefix-coded term 1.
                case IndexTypeCode.Boolean:
                    var boolTerm = Convert.ToBoolean(value) ? 1 : 0;
                    var boolBytes = ToPrefixCoded(boolTerm);
                    baseFilter = new Lucene.Net.Queries.TermsFilter(new Term(fieldName, boolBytes));
                    break;
                case IndexTypeCode.Int32:
                    var intTerm = Convert.ToInt32(value);
                    var intBytes = ToPrefixCoded(intTerm);
                    baseFilter = new Lucene.Net.Queries.TermsFilter(new Term(fieldName, intBytes));
                    break;
                // A Double is matched with a [v, v] range instead of a term.
                case IndexTypeCode.Double:
                    var doubleVal = Convert.ToDouble(value);
                    baseFilter = NumericRangeFilter.NewDoubleRange(
                        fieldName,
                        doubleVal, // min
                        doubleVal, // max
                        true,      // includeMin
                        true);     // includeMax
                    break;
                // DateTimes are compared as tick counts.
                case IndexTypeCode.DateTime:
                    var dateTerm = Convert.ToDateTime(value).Ticks;
                    baseFilter = NumericRangeFilter.NewInt64Range(
                        fieldName,
                        dateTerm,
                        dateTerm,
                        true, 
                        true);
                    break;
                // Non-analyzed strings must match the lowercased value exactly.
                default:
                    // String - use TermsFilter with lowercase value (only for NotAnalyzed true filters)
                    baseFilter = new Lucene.Net.Queries.TermsFilter(new Term(fieldName, value.ToString().ToLowerInvariant()));
                    break;
            }

            // Check if filter should use MUST_NOT (exclude takes priority)
            if (attr.Occurence == SearchFilterOccurence.MustNot)
            {
                // A BooleanFilter with only a MUST_NOT clause matches all documents lacking the
                // value; BuildQueryAndFilter then adds it as MUST.
                var booleanFilter = new BooleanFilter();
                booleanFilter.Add(new FilterClause(baseFilter, Occur.MUST_NOT));
                return booleanFilter;
            }

            return baseFilter;
        }

        /// <summary>
        /// Maps Smartstore occurence to Lucene Occur enum.
        /// </summary>
        private static Occur MapOccurence(SearchFilterOccurence occurence)
        {
            // Unknown occurrence values are treated as MUST.
            return occurence switch
            {
                SearchFilterOccurence.Must => Occur.MUST,
                SearchFilterOccurence.MustNot => Occur.MUST_NOT,
                SearchFilterOccurence.Should => Occur.SHOULD,
                _ => Occur.MUST
            };
        }

        /// <summary>
        /// Computes a "semantic score" (0.0 to 1.0) based on letter and term count.
        /// Higher scores indicate sentence-like queries (semantic intent) where vector search
        /// should dominate over keyword matching.
        /// </summary>
        private static float ComputeSemanticScore(string term)
        {
            // Scoring rests on the word count, then adds bonuses for stopwords, descriptive words
            // and short words, capped at 1. Example: "a thing for the car" gives 0.35 for five
            // words, +0.12 for three of five stopwords, +0.15 for "thing" and +0.1 for an average
            // word length of 3, which is 0.72.
            if (string.IsNullOrWhiteSpace(term)) return 0f;

            var words = term.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var wordCount = words.Length;

            // Factor 1: Term count — strongest indicator.
            // 1-2 words = keyword, 3+ = sentence
            float termScore;
            // Word count tiers: up to 2 words gives 0, 3 gives 0.15, 4–5 gives 0.35, 6–8 gives
            // 0.55 and 9 or more gives 0.7.
            if (wordCount <= 2) termScore = 0f;
            else if (wordCount <= 3) termScore = 0.15f;
            else if (wordCount <= 5) termScore = 0.35f;
            else if (wordCount <= 8) termScore = 0.55f;
            else termScore = 0.7f;

            // Factor 2: Stopwords — connector words indicate sentences ("which", "an", "and", "der", "die", "das")
            var stopwords = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
                "der","die","das","ein","eine","einen","einem","einer","und","oder","aber","wenn","weil",
                "dass","damit","denn","fuer","für","mit","von","zu","am","an","auf","in","um","ist","sind",
                "wird","hat","haben","kann","soll","muss","nicht","kein","keine","keinen","man","sich","ich","du",
                "the","a","an","and","or","but","for","with","that","this","which","when","where","what","how",
                "you","it","is","are","was","has","have","can","will","not","no","to","of","on"
            };
            // Words are matched whole and case-insensitively, so a word with attached punctuation
            // such as "dust?" does not count.
            var stopwordsInQuery = words.Count(w => stopwords.Contains(w));
            var stopwordRatio = wordCount > 0 ? (float)stopwordsInQuery / wordCount : 0f;
            // The bonus is proportional to the stopword share, up to 0.2 when every word is a
            // stopword.
            termScore += stopwordRatio * 0.2f; // Up to +0.2 for high stopwords

            // Factor 3: Descriptive/common-noun indicators (e.g. "ding", "sache", "teil")
            var descriptiveWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
                "ding","sache","teil","etwas","zeug","gerät","geraet","thing","stuff","something",
                "device","braucht","benutzt","verwendet","schützt","schuetzt","hilft",
                "need","use","protect","help",
                "vors","aufs","hinten","oben","unten","gross","groß","klein","lang","kurz","schwer","leicht"
            };
            // One descriptive word is enough; further ones add nothing.
            if (words.Any(w => descriptiveWords.Contains(w)))
            {
                termScore += 0.15f; // Boost for common-word indicators
            }

            // Factor 4: Word length — many short words indicate a description
            var avgWordLength = words.Average(w => w.Length);
            // Requires more than three words as well as an average length below 4.
            if (avgWordLength < 4 && wordCount > 3)
            {
                termScore += 0.1f; // Many short words = catch-all description
            }

            // The sum can reach 1.15, so it is capped at 1.
            return Math.Min(termScore, 1f);
        }

        /// <summary>
        /// Gets product IDs from vector search (cosine similarity threshold from settings).
        /// Cached per engine instance — the second call (e.g. from GetMinMaxPrice/CountAsync)
        /// reuses the result instead of running embedding + vector search again.
        /// Returns HashSet of EntityId (Products.Id) that match semantically.
        /// </summary>
        private HashSet<int> GetVectorSearchProductIds()
        {
            // Later calls return the cached set, which may be null if the first attempt found
            // nothing or was skipped.
            if (_vectorSearchDone)
            {
                return _vectorProductIds;
            }
            // Marked done before the checks, so disabled or failing cases are not retried on this
            // engine.
            _vectorSearchDone = true;

            // Single guard: if embedding or store isn't available, skip immediately and mark done
            if (!_settings.EnableVectorSearch || _embeddingService == null || _vectorStore == null)
            {
                return null;
            }

            if (!_embeddingService.IsAvailable)
            {
                return null;
            }

            // Terms shorter than three characters after trimming skip vector search.
            var term = Query.DefaultTerm?.Trim();
            if (string.IsNullOrWhiteSpace(term) || term.Length < 3)
            {
                return null;
            }

            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();

                // Normalize query text before embedding.
                var embeddingText = _settings.LowercaseEmbeddingText
                    ? EmbeddingQueryNormalizer.Normalize(term)
                    : term;

                // Embedding and vector search are awaited synchronously, because query building
                // itself is synchronous.
                var embedding = _embeddingService.GenerateEmbeddingAsync(embeddingText).GetAwaiter().GetResult();
                var embeddingMs = sw.ElapsedMilliseconds;

                // TopN falls back to 100 when not positive; the similarity threshold is passed as
                // configured.
                var vectorResults = _vectorStore.SearchAsync(
                    embedding,
                    _settings.VectorSearchTopN > 0 ? _settings.VectorSearchTopN : 100,
                    _settings.CosineSimilarityThreshold,
                    null,
                    null).GetAwaiter().GetResult();

                sw.Stop();

                // Several results for one product collapse to its best score. Example: (5, 0.6),
                // (5, 0.8), (9, 0.7) give {5: 0.8, 9: 0.7}.
                _vectorProductScores = vectorResults.GroupBy(r => r.ProductId).ToDictionary(g => g.Key, g => g.Max(r => r.Score));
                // The ID set is built from the same keys, so every ID has a score.
                _vectorProductIds = new HashSet<int>(_vectorProductScores.Keys);

                if (_settings.EnableDebugLogging || _settings.LogPerformance)
                {
                    // Shows the first three results in the order the store returned them.
                    var topNames = vectorResults.Take(3).Select(r => $"{r.Name}({r.Score:F2})");
                    _logger.LogInformation(
                        "HybridSearch VECTOR: term='{Term}', embedding={EmbMs}ms, search={SearchMs}ms, hits={Hits} (threshold={Threshold}), total={TotalMs}ms, top=[{Top}]",
                        term, embeddingMs, sw.ElapsedMilliseconds - embeddingMs, _vectorProductIds.Count, _settings.CosineSimilarityThreshold, sw.ElapsedMilliseconds, string.Join(", ", topNames));
                }

                return _vectorProductIds;
            }
            catch (Exception ex)
            {
                // On failure, null is returned and the search continues with Lucene text matching
                // only.
                _logger.LogWarning(ex, "HybridSearch: Vector search failed for term '{Term}'. Lucene-only results.", term);
                return null;
            }
        }

        /// <summary>
        /// Shift 0 gives the full-precision term of an int, the form used for exact numeric term
        /// matches.
        /// </summary>
        private static BytesRef ToPrefixCoded(int value)
        {
            var result = new BytesRef();
            NumericUtils.Int32ToPrefixCoded(value, 0, result);
            return result;
        }

        /// <summary>
        /// Builds a Lucene Sort from Query.Sorting, mapping field names, type codes and descending flags.
        /// </summary>
        private Lucene.Net.Search.Sort BuildSort()
        {
            // No sorting gives a null Sort, and SearchAsync then orders by relevance.
            if (Query.Sorting == null || !Query.Sorting.Any())
                return null;

            var sortFields = new List<Lucene.Net.Search.SortField>();

            foreach (var s in Query.Sorting)
            {
                // An entry without a field name stands for default order: score first when a term
                // is present, then displayorder_dv ascending, then id.
                if (string.IsNullOrEmpty(s.FieldName))
                {
                    // Default index-order — when searching, prepend RELEVANCE sort so
                    // the best matching products rank first.
                    if (!string.IsNullOrWhiteSpace(Query.DefaultTerm?.Trim()))
                    {
                        sortFields.Add(Lucene.Net.Search.SortField.FIELD_SCORE);
                    }
                    sortFields.Add(new Lucene.Net.Search.SortField("displayorder_dv", Lucene.Net.Search.SortFieldType.INT64, false));
                    sortFields.Add(new Lucene.Net.Search.SortField("id", Lucene.Net.Search.SortFieldType.INT32, false)); // Tie-breaker
                    continue;
                }
                
                var fieldName = s.FieldName;
                
                // Apply culture/currency suffix for fields that exist in multiple variants
                if (fieldName == "name" && !string.IsNullOrEmpty(Query.LanguageCulture))
                {
                    // Name sorting uses the culture-specific field, for example "name_na_de-DE".
                    fieldName = "name_na_" + Query.LanguageCulture;
                }
                else if (fieldName == "price" && !string.IsNullOrEmpty(Query.CurrencyCode))
                {
                    // Price sorting uses the currency field, as in the filters.
                    fieldName = "price_c-" + Query.CurrencyCode.ToLowerInvariant();
                }
                
                // Unmapped type codes sort as strings.
                var type = s.TypeCode switch
                {
                    IndexTypeCode.Int32 => Lucene.Net.Search.SortFieldType.INT32,
                    IndexTypeCode.Double => Lucene.Net.Search.SortFieldType.DOUBLE,
                    IndexTypeCode.DateTime => Lucene.Net.Search.SortFieldType.INT64,
                    _ => Lucene.Net.Search.SortFieldType.STRING
                };

                // Only name, price and createdon fields are sorted via their _dv (DocValues) variant.
                var needsDocValues = (fieldName.StartsWith("name_na", StringComparison.OrdinalIgnoreCase) ||
                                     fieldName.StartsWith("price_c-", StringComparison.OrdinalIgnoreCase) ||
                     fieldName.Equals("createdon", StringComparison.OrdinalIgnoreCase));

                // Example: "price_c-eur" sorts on "price_c-eur_dv"; other fields keep their name.
                var sortField = needsDocValues ? fieldName + "_dv" : fieldName;

                // Descending sets the SortField's reverse flag.
                sortFields.Add(new Lucene.Net.Search.SortField(sortField, type, s.Descending));
            }

            // Null when no sort field was produced.
            return sortFields.Count > 0
                ? new Lucene.Net.Search.Sort(sortFields.ToArray())
                : null;
        }
    }
}
