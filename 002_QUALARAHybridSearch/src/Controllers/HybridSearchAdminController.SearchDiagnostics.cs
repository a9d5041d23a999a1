/*
 * Exposes admin-only JSON endpoints that run the same catalog search through different layers and
 * report what each layer returns. TestSearch goes from _indexProvider's "Catalog" index store to a
 * search engine, can count hits filter by filter, and then runs raw Lucene queries on that index
 * folder. RealSearch goes through _indexManager and _catalogSearchService, and FrontendSearch
 * first rewrites the request's query string so that ICatalogSearchQueryFactory parses it.
 * DiagnoseIndex opens the index folder directly and reports document counts, field names and
 * sample documents. Each action fills a result dictionary, catches any exception into an "error"
 * key, and returns that dictionary as JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QUALARA.HybridSearch;
using QUALARA.HybridSearch.Services.Indexing;
using Microsoft.AspNetCore.Mvc;
using Smartstore.Core.Catalog.Search;
using Smartstore.Core.Catalog.Search.Modelling;
using Smartstore.Core.Search;
using Smartstore.Core.Identity;
using Smartstore.Core.Search.Indexing;
using Smartstore.Core.Security;
using Smartstore.Web.Controllers;
using Smartstore.Core.Catalog.Products;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Store;
using Lucene.Net.Util;

namespace QUALARA.HybridSearch.Controllers
{
    public partial class HybridSearchAdminController : AdminController
    {
        /// <summary>
        /// Builds a catalog query for term and reports its filters, its engine count and hits, and
        /// then raw Lucene counts from the same index for comparison; real adds the published,
        /// visibility and store filters.
        /// </summary>
        [HttpGet]
        [Permission("configuration.setting.read", true)]
        public async Task<IActionResult> TestSearch(string term = "ball", bool real = false)
        {
            // Keys are added as each step finishes, so when a step throws, the JSON still holds
            // every earlier key next to "error".
            var result = new Dictionary<string, object>();
            try
            {
                var store = _indexProvider.GetIndexStore("Catalog");
                result["indexExists"] = store.Exists;
                // With no index, the response carries only indexExists=false and the error text.
                if (!store.Exists)
                {
                    result["error"] = "Index does not exist.";
                    return Json(result);
                }

                CatalogSearchQuery searchQuery;
                // The real branch limits results to published products, products visible to the
                // current customer's role ids, and the current store id.
                if (real)
                {
                    // This is the "Real Search" flow:
                    // StoreContext + CurrentCustomer -> filters -> SearchQuery
                    searchQuery = new CatalogSearchQuery(
                        new[] { "name", "shortdescription", "sku" },
                        term,
                        Smartstore.Core.Search.SearchMode.Contains,
                        searchInStoreNames: true,
                        searchInUrls: false
                    )
                    .PublishedOnly(true)
                    .VisibleOnly(Services.WorkContext.CurrentCustomer.CustomerRoleMappings.Select(x => x.CustomerRoleId).ToArray())
                    .HasStoreId(Services.StoreContext.CurrentStore.Id)
                    .Slice(0, 10)
                    .BuildHits(true)
                    .BuildFacetMap(false);
                }
                else
                {
                    // This branch leaves out the published, visibility and store calls, so
                    // comparing its counts with real=true shows what those filters remove.
                    searchQuery = new CatalogSearchQuery(
                        new[] { "name", "shortdescription", "sku" },
                        term,
                        Smartstore.Core.Search.SearchMode.Contains,
                        searchInStoreNames: true,
                        searchInUrls: false
                    )
                    .Slice(0, 10)
                    .BuildHits(true)
                    .BuildFacetMap(false);
                }

                // DIAGNOSTIC: What filters did CatalogSearchQuery build?
                result["queryTerm"] = searchQuery.DefaultTerm;
                // Range is tested before attribute, so a filter that implements both interfaces is
                // still shown with its upper bound. A combined filter reports the count of all its
                // inner filters but lists only the attribute ones.
                result["queryFilters"] = searchQuery.Filters.Select(f =>
                {
                    if (f is IRangeSearchFilter rf)
                        return $"Range: {rf.FieldName} [{rf.Term}..{rf.UpperTerm}] ({rf.TypeCode}, {rf.Occurence})";
                    if (f is ICombinedSearchFilter cf)
                        return $"Combined[{cf.Filters.Count}]: {string.Join(", ", cf.Filters.OfType<IAttributeSearchFilter>().Select(x => $"{x.FieldName}={x.Term}({x.TypeCode})"))}";
                    if (f is IAttributeSearchFilter af)
                        return $"Attr: {af.FieldName}={af.Term} ({af.TypeCode}, {af.Occurence}, Mode={af.Mode})";
                    return f.GetType().Name;
                }).ToList();

                // The count and the hit search below both use this one engine, so countResult and
                // hitCount come from the same query.
                var engine = _indexProvider.GetSearchEngine(store, searchQuery);

                var count = await engine.CountAsync();
                result["countResult"] = count;

                // Test each filter individually by progressively building the query
                if (real)
                {
                    var filterTests = new List<object>();
                    var allFilters = searchQuery.Filters.ToList();
                    // Step i applies filters 0 through i, so each count is cumulative. For counts
                    // of 12, 12 and 0, the third filter is the one that empties the result.
                    for (int i = 0; i < allFilters.Count; i++)
                    {
                        // A new query is built on each pass because WithFilter adds to the query
                        // it is called on; reusing one query would stack the same filters again.
                        var tq = new CatalogSearchQuery(
                            new[] { "name", "shortdescription", "sku" }, term,
                            Smartstore.Core.Search.SearchMode.Contains,
                            searchInStoreNames: true, searchInUrls: false
                        ).Slice(0, 10).BuildHits(true).BuildFacetMap(false);
                        for (int j = 0; j <= i; j++)
                            tq.WithFilter(allFilters[j]);
                        var tc = await _indexProvider.GetSearchEngine(store, tq).CountAsync();
                        var f = allFilters[i];
                        string desc;
                        if (f is IRangeSearchFilter rf)
                            desc = $"Range:{rf.FieldName}[{rf.Term}..{rf.UpperTerm}]";
                        else if (f is ICombinedSearchFilter cf)
                            desc = $"Combined:{string.Join(",", cf.Filters.OfType<IAttributeSearchFilter>().Select(x => x.FieldName ?? ""))}";
                        else if (f is IAttributeSearchFilter af)
                            desc = $"Attr:{af.FieldName}={af.Term}({af.TypeCode})";
                        else
                            desc = allFilters[i].GetType().Name;
                        // Each anonymous object serializes as {filter, count} in the JSON list.
                        filterTests.Add(new { filter = desc, count = tc });
                    }
                    result["filterStepByStep"] = filterTests;
                }

                // Slice(0, 10) asks for the first ten hits, so hitCount can be smaller than
                // countResult when more documents match.
                var searchResult = await engine.SearchAsync();

                var hits = searchResult.ToList();
                result["hitCount"] = hits.Count;
                result["hitEntityIds"] = hits.Select(h => h.EntityId).ToList();
                result["hitScores"] = hits.Select(h => h.Score).ToList();

                // Direct Lucene query analysis (no Smartstore abstraction layers)
                if (store is LuceneIndexStore luceneStore)
                {
                    // Reads the same folder that the store points to, bypassing the provider, so
                    // these counts show what Lucene holds regardless of how the query layer
                    // translates the search.
                    var dir = FSDirectory.Open(new System.IO.DirectoryInfo(luceneStore.IndexPath));
                    using var reader = DirectoryReader.Open(dir);
                    var searcher = new IndexSearcher(reader);

                    // Test: doctype:p alone
                    var doctypeQuery = new TermQuery(new Term("doctype", "p"));
                    // Search keeps only one ScoreDoc here, but TotalHits still counts every
                    // matching document, so this gives the full number of product documents.
                    var doctypeHits = searcher.Search(doctypeQuery, 1);
                    result["rawDoctypeOnly"] = doctypeHits.TotalHits;

                    // Test: doctype:p AND +name:ball
                    using var analyzer = new StandardAnalyzer(LuceneVersion.LUCENE_48);
                    // The term is escaped so characters such as + or : are matched literally. The
                    // analyzer then tokenizes and lowercases it against the "name" field, and the
                    // resulting query text is reported in rawNameQuery.
                    var parser = new QueryParser(LuceneVersion.LUCENE_48, "name", analyzer);
                    var parsedTerm = parser.Parse(QueryParser.Escape(term));

                    // Both clauses are MUST, so only documents that are products and also match
                    // the parsed name query are counted.
                    var boolQuery = new BooleanQuery();
                    boolQuery.Add(doctypeQuery, Occur.MUST);
                    boolQuery.Add(parsedTerm, Occur.MUST);
                    
                    var topDocs = searcher.Search(boolQuery, 10);
                    result["rawDoctypeAndName"] = topDocs.TotalHits;
                    result["rawNameQuery"] = parsedTerm.ToString();

                    // Reads the stored "id" field of up to ten hits; a document without that
                    // stored field yields null in the list.
                    var hitIds = topDocs.ScoreDocs.Select(sd => 
                    {
                        var doc = reader.Document(sd.Doc);
                        return doc.Get("id");
                    }).ToList();
                    result["rawHitIds"] = hitIds;

                    // Test: doctype:p AND price_c-eur:[0 TO 100000]
                    var rangeFilter = NumericRangeFilter.NewDoubleRange("price_c-eur", 0.0, 100000.0, true, true);
                    // A numeric range filter only matches values indexed with the same numeric
                    // type, so a zero here alongside nonzero Int32 counts below shows how the
                    // price field was written.
                    var filteredQuery = new FilteredQuery(doctypeQuery, rangeFilter);
                    var rangeHits = searcher.Search(filteredQuery, 1);
                    result["rawPriceRange_0_100000"] = rangeHits.TotalHits;

                    // Test: evenprice_c-eur is Int32 type
                    var intFilter = NumericRangeFilter.NewInt32Range("evenprice_c-eur", 50, 50, true, true);
                    var intHits = searcher.Search(new FilteredQuery(doctypeQuery, intFilter), 1);
                    result["rawEvenPrice50_exact"] = intHits.TotalHits;

                    // Same field over 0 to 100000 inclusive, giving the count for the field's
                    // whole expected range.
                    var intRange = NumericRangeFilter.NewInt32Range("evenprice_c-eur", 0, 100000, true, true);
                    var intRangeHits = searcher.Search(new FilteredQuery(doctypeQuery, intRange), 1);
                    result["rawEvenPriceRange_0_100000"] = intRangeHits.TotalHits;

                    // Check which price_c- fields actually exist
                    var priceFieldsInIndex = new HashSet<string>();
                    // Field names are gathered from every segment, because each segment keeps its
                    // own field infos. Names are matched on "price" ignoring case, and the set
                    // removes duplicates across segments.
                    foreach (var leaf in reader.Leaves)
                        foreach (var fi in leaf.AtomicReader.FieldInfos)
                            if (fi.Name.Contains("price", StringComparison.OrdinalIgnoreCase))
                                priceFieldsInIndex.Add(fi.Name);
                    // Sorted so repeated calls list the fields in the same order.
                    result["priceFieldsInIndex"] = priceFieldsInIndex.OrderBy(f => f).ToList();

                    dir.Dispose();
                }
            }
            catch (Exception ex)
            {
                // ToString includes the stack trace and any inner exceptions, so the JSON shows
                // where the failure happened.
                result["error"] = ex.ToString();
            }

            return Json(result);
        }

        /// <summary>
        /// Uses IIndexManager.GetIndexProvider (real DI path) + ICatalogSearchService.SearchAsync.
        /// This data directly tests why the frontend search page shows no results.
        /// </summary>
        [HttpGet]
        [Permission("configuration.setting.read", true)]
        public async Task<IActionResult> RealSearch(string term = "ball")
        {
            // Runs the search through the provider resolved by the index manager and the catalog
            // search service, with the same published, visibility and store filters as TestSearch
            // with real=true.
            var result = new Dictionary<string, object>();
            try
            {
                // Step 1: What does IIndexManager give us? (the actual DI path the frontend uses)
                var providerViaManager = _indexManager.GetIndexProvider("Catalog", true);
                // A null provider gives false here, a null type name, and false for
                // providerIsActive through the ?? fallback.
                result["providerFound"] = providerViaManager != null;
                result["providerType"] = providerViaManager?.GetType().FullName;
                result["providerIsActive"] = providerViaManager?.IsActive("Catalog") ?? false;

                // Step 2: Build exactly the same SearchQuery the frontend would build
                var searchQuery = new CatalogSearchQuery(
                    new[] { "name", "shortdescription", "sku" },
                    term,
                    Smartstore.Core.Search.SearchMode.Contains,
                    searchInStoreNames: true,
                    searchInUrls: false)
                    .Slice(0, 10)
                    .BuildHits(true)
                    .BuildFacetMap(false)
                    .PublishedOnly(true)
                    .VisibleOnly(Services.WorkContext.CurrentCustomer.CustomerRoleMappings.Select(x => x.CustomerRoleId).ToArray())
                    .HasStoreId(Services.StoreContext.CurrentStore.Id);

                result["searchQueryType"] = searchQuery.GetType().FullName;
                // Reported so it can be compared with the queryFilters list from TestSearch for
                // the same term.
                result["filterCount"] = searchQuery.Filters.Count;

                // Step 3: Call ICatalogSearchService.SearchAsync - the actual service the frontend uses
                var catalogResult = await _catalogSearchService.SearchAsync(searchQuery);

                // TotalHitsCount counts all matches, while hitsEntityIds covers only the sliced
                // page of at most ten.
                result["totalHitsCount"] = catalogResult.TotalHitsCount;
                result["hitsEntityIds"] = catalogResult.HitsEntityIds;
                result["catalogSearchServiceType"] = _catalogSearchService.GetType().FullName;

                // Step 4: Also try manually calling GetHitsAsync if there are hits
                var hits = await catalogResult.GetHitsAsync();
                result["productsLoaded"] = hits.Count;
                // Only the first five names are returned to keep the response short.
                result["productNames"] = hits.Select(p => p.Name).Take(5).ToList();
            }
            catch (Exception ex)
            {
                result["error"] = ex.ToString();
            }

            return Json(result);
        }

        /// <summary>
        /// Test the actual frontend search pipeline: the CatalogSearchQueryFactory.
        /// This comes closest to simulating the /search?q=ball request.
        /// </summary>
        [HttpGet]
        [Permission("configuration.setting.read", true)]
        public async Task<IActionResult> FrontendSearch(string q = "ball")
        {
            // Lets the registered query factory build the query from the request, the way the
            // storefront search does, and then runs it through the catalog search service.
            var result = new Dictionary<string, object>();
            try
            {
                // Resolve what the frontend CatalogSearchQueryFactory would give us
                var factory = HttpContext.RequestServices.GetService(typeof(ICatalogSearchQueryFactory)) as ICatalogSearchQueryFactory;
                result["factoryType"] = factory?.GetType().FullName;

                if (factory == null)
                {
                    result["error"] = "ICatalogSearchQueryFactory not resolved";
                    return Json(result);
                }

                // Set the query string (same as the frontend action)
                HttpContext.Request.QueryString = new Microsoft.AspNetCore.Http.QueryString("?q=" + Uri.EscapeDataString(q ?? string.Empty));

                // This is exactly what SearchController.Search does
                var searchQuery = await factory.CreateFromQueryAsync();

                // These values show the paging, origin, result flags and term that the factory
                // derived from the query string.
                result["defaultTerm"] = searchQuery.DefaultTerm;
                result["origin"] = searchQuery.Origin;
                result["skip"] = searchQuery.Skip;
                result["take"] = searchQuery.Take;
                result["resultFlags"] = searchQuery.ResultFlags.ToString();
                result["filterCount"] = searchQuery.Filters.Count;

                var filterDesc = new List<string>();
                foreach (var f in searchQuery.Filters)
                {
                    // Same description order as in TestSearch, with range before attribute;
                    // combined filters list at most five inner attribute filters.
                    if (f is IRangeSearchFilter rfx)
                        filterDesc.Add($"Range:{rfx.FieldName}[{rfx.Term}..{rfx.UpperTerm}]({rfx.TypeCode})");
                    else if (f is ICombinedSearchFilter cfx)
                        filterDesc.Add($"Combined[{cfx.Filters.Count}]:{string.Join(",", cfx.Filters.OfType<IAttributeSearchFilter>().Take(5).Select(x => $"{x.FieldName}={x.Term}"))}");
                    else if (f is IAttributeSearchFilter afx)
                        filterDesc.Add($"Attr:{afx.FieldName}={afx.Term}({afx.TypeCode},{afx.Occurence})");
                    else
                        filterDesc.Add(f.GetType().Name);
                }
                result["filters"] = filterDesc;

                // Now execute search like the controller does: model.CatalogSearchService.SearchAsync
                var catalogResult = await _catalogSearchService.SearchAsync(searchQuery);
                result["totalHitsCount"] = catalogResult.TotalHitsCount;
                result["hitsEntityIds"] = catalogResult.HitsEntityIds;

                // Products are loaded only when something matched, so with zero hits
                // productsLoaded and productNames are absent from the JSON.
                if (catalogResult.TotalHitsCount > 0)
                {
                    var hits = await catalogResult.GetHitsAsync();
                    result["productsLoaded"] = hits.Count;
                    result["productNames"] = hits.Select(p => p.Name).Take(5).ToList();
                }
            }
            catch (Exception ex)
            {
                result["error"] = ex.ToString();
            }

            return Json(result);
        }

        /// <summary>
        /// Opens the catalog index folder directly and reports document counts, field names, counts
        /// per document type and sample product documents, without going through any search
        /// service.
        /// </summary>
        [HttpGet]
        [Permission("configuration.setting.read", true)]
        public IActionResult DiagnoseIndex()
        {
            var result = new Dictionary<string, object>();
            try
            {
                // Uses <BaseDirectory>/Catalog when the provider is a LuceneIndexProvider with a
                // base directory set, and otherwise <tenant root>/QUALARA.Lucene/Catalog.
                var basePath = _indexProvider is LuceneIndexProvider lip && lip.BaseDirectory != null
                    ? System.IO.Path.Combine(lip.BaseDirectory, "Catalog")
                    : System.IO.Path.Combine(((Smartstore.Engine.IApplicationContext)HttpContext.RequestServices.GetService(typeof(Smartstore.Engine.IApplicationContext))).TenantRoot.Root, "QUALARA.Lucene", "Catalog");

                // Tells apart a missing folder and a folder without a readable index, using the
                // second check below.
                if (!System.IO.Directory.Exists(basePath))
                {
                    result["error"] = $"Index directory does not exist: {basePath}";
                    return Json(result);
                }

                var dir = FSDirectory.Open(new System.IO.DirectoryInfo(basePath));
                // IndexExists looks for a Lucene commit in the folder, so an empty or partly
                // written folder fails here, and the directory is closed before returning.
                if (!DirectoryReader.IndexExists(dir))
                {
                    result["error"] = $"No valid Lucene index found at: {basePath}";
                    dir.Dispose();
                    return Json(result);
                }

                using var reader = DirectoryReader.Open(dir);
                var searcher = new IndexSearcher(reader);

                // NumDocs leaves out deleted documents and MaxDoc includes them, so MaxDoc minus
                // NumDocs equals deletedDocs.
                result["numDocs"] = reader.NumDocs;
                result["maxDoc"] = reader.MaxDoc;
                result["deletedDocs"] = reader.NumDeletedDocs;
                result["hasDeletions"] = reader.HasDeletions;

                // Collect all field names
                var allFields = new HashSet<string>();
                // Field infos are read from every segment and unioned, since a field can exist in
                // only some segments.
                foreach (var leaf in reader.Leaves)
                    foreach (var fi in leaf.AtomicReader.FieldInfos)
                        allFields.Add(fi.Name);
                result["fields"] = allFields.OrderBy(f => f).ToList();

                // Test 1: doctype:p (products)
                var doctypeQuery = new TermQuery(new Term("doctype", "p"));
                var doctypeHits = searcher.Search(doctypeQuery, 1);
                result["products"] = doctypeHits.TotalHits;

                // Test 2: doctype:c (categories)
                var catQuery = new TermQuery(new Term("doctype", "c"));
                var catHits = searcher.Search(catQuery, 1);
                result["categories"] = catHits.TotalHits;

                // Test 3: doctype:m (manufacturers)
                var manQuery = new TermQuery(new Term("doctype", "m"));
                var manHits = searcher.Search(manQuery, 1);
                result["manufacturers"] = manHits.TotalHits;

                // Test 4: MatchAllDocsQuery (all docs regardless of filter)
                var allQuery = new MatchAllDocsQuery();
                var allHits = searcher.Search(allQuery, 1);
                // If products, categories and manufacturers add up to less than this count, some
                // documents have a different doctype or none.
                result["matchAllHits"] = allHits.TotalHits;

                // Test 5: Sample a product document to see its field values
                var sampleDocs = new List<Dictionary<string, string>>();
                // Takes up to five product documents and shows their stored values.
                var sampleResults = searcher.Search(doctypeQuery, 5);
                foreach (var sd in sampleResults.ScoreDocs)
                {
                    var doc = reader.Document(sd.Doc);
                    var docData = new Dictionary<string, string>();
                    foreach (var field in doc.Fields)
                    {
                        // Only the first value of a field that appears several times in the
                        // document is kept.
                        if (!docData.ContainsKey(field.Name))
                        {
                            var val = field.GetStringValue();
                            // Long values are cut to 100 characters plus "...", so a 250-character
                            // description shows its first 100 characters; a null value is shown as
                            // "(null)".
                            if (val != null && val.Length > 100)
                                val = val.Substring(0, 100) + "...";
                            docData[field.Name] = val ?? "(null)";
                        }
                    }
                    sampleDocs.Add(docData);
                }
                result["sampleDocs"] = sampleDocs;

                // Test 6: Check if doctype field needs to be a StringField vs TextField
                // Use a BooleanQuery with MatchAllDocs + doctype:p
                var bqMatchAll = new BooleanQuery();
                // Adding a match-all clause should not change the count, so a result different
                // from "products" shows the doctype term is not matched as a single exact term.
                bqMatchAll.Add(new TermQuery(new Term("doctype", "p")), Occur.MUST);
                bqMatchAll.Add(new MatchAllDocsQuery(), Occur.MUST);
                var bqResult = searcher.Search(bqMatchAll, 1);
                result["testDoctype_p_AND_matchAll"] = bqResult.TotalHits;

                // Closes the folder handle opened above after the reader's using scope has run.
                dir.Dispose();
            }
            catch (Exception ex)
            {
                result["error"] = ex.ToString();
            }

            return Json(result);
        }
    }
}
