/*
 * Supplies facet metadata for a document type by reading every matching document from the
 * "Catalog" Lucene store and turning each hit into a FacetMetadata entry under a dedup key.
 * LoadAsync checks one of two caches first, then calls LoadFromIndexAsync, which may call
 * LoadAsync again for a parent context before it walks the hits. Results built by a generator
 * delegate go to an in-process dictionary with no expiry. Results built without one go to
 * ICacheManager for 30 minutes. ClearCache empties both.
 */
namespace QUALARA.HybridSearch.Services.Indexing;

using System.Collections.Concurrent;
using QUALARA.HybridSearch.Configuration;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Microsoft.Extensions.Logging;
using Smartstore.Caching;
using Smartstore.Core.Search;
using Smartstore.Core.Search.Facets;

/// <summary>
/// Loads facet metadata from the Lucene index by querying for documents of the requested type,
/// deduplicating by entity ID, and running the metadata generator delegate.
/// </summary>
public partial class LuceneMetadataStorage : IFacetMetadataStorage
{
    private readonly HybridSearchSettings _settings;
    /// <summary>
    /// Keys are this prefix, then "Catalog", the document type and the language id, so ClearCache's
    /// pattern matches them when it is passed "Catalog".
    /// </summary>
    private const string CacheKeyPrefix = "hybridsearch:facet:metadata-";
    private readonly LuceneIndexStoreManager _storeManager;
    private readonly ICacheManager _cache;
    private readonly ILogger<LuceneMetadataStorage> _logger;
    /// <summary>
    /// Entries stay here until ClearCache runs, because nothing else removes them.
    /// </summary>
    private readonly ConcurrentDictionary<string, IDictionary<string, FacetMetadata>> _generatorCache = new();

    public LuceneMetadataStorage(
        LuceneIndexStoreManager storeManager,
        ICacheManager cache,
        HybridSearchSettings settings,
        ILogger<LuceneMetadataStorage> logger)
    {
        _storeManager = storeManager;
        _cache = cache;
        _settings = settings;
        _logger = logger;
    }

    public void ClearCache(string scope)
    {
        // The pattern removes only keys for the given scope, while the generator dictionary below
        // is emptied entirely.
        _cache.RemoveByPattern($"{CacheKeyPrefix}{scope}-*");
        _generatorCache.Clear();
        _logger.LogDebug("HybridSearch: Cleared facet metadata cache for scope '{Scope}'.", scope);
    }

    public async Task<IDictionary<string, FacetMetadata>> LoadAsync(ISearchEngine searchEngine, FacetMetadataContext context)
    {
        // The empty result returned here is not cached.
        if (context == null || string.IsNullOrEmpty(context.DocumentType))
        {
            return new Dictionary<string, FacetMetadata>(StringComparer.OrdinalIgnoreCase);
        }

        // With no query the language id is 0 and the culture empty. For document type "Category"
        // and language 2 the key is "hybridsearch:facet:metadata-Catalog-Category-2", and the
        // culture plays no part in it.
        var langId = searchEngine.Query?.LanguageId ?? 0;
        var languageCulture = searchEngine.Query?.LanguageCulture ?? "";
        var cacheKey = $"{CacheKeyPrefix}Catalog-{context.DocumentType}-{langId}";

        // Use ConcurrentDictionary instead of ICacheManager for delegate-based generators.
        if (_settings.EnableCacheBoost)
        {
            // Which cache is read depends only on whether a generator is set. With
            // EnableCacheBoost off, neither cache is read or written.
            if (context.MetadataGenerator != null)
            {
                if (_generatorCache.TryGetValue(cacheKey, out var cachedGen))
                {
                    return cachedGen;
                }
            }
            else
            {
                var cached = _cache.Get<Dictionary<string, FacetMetadata>>(cacheKey);
                if (cached != null)
                {
                    return cached;
                }
            }
        }

        // Cache miss or generator context - load from index
        var eligibleMetadata = await LoadFromIndexAsync(searchEngine, context, languageCulture);

        // Only cache non-empty results
        if (_settings.EnableCacheBoost && eligibleMetadata.Count > 0)
        {
            if (context.MetadataGenerator != null)
            {
                // The stored dictionary is the same object returned to the caller, so a caller
                // that changes it changes what later hits here return.
                _generatorCache[cacheKey] = eligibleMetadata;
            }
            else
            {
                _cache.Put(cacheKey, eligibleMetadata, new CacheEntryOptions().ExpiresIn(TimeSpan.FromMinutes(30)));
            }
        }

        return eligibleMetadata;
    }

    /// <summary>
    /// Loads all documents for a doctype from Lucene, deduplicates by "id" field,
    /// and runs each through the context's metadata generator.
    /// </summary>
    private async Task<IDictionary<string, FacetMetadata>> LoadFromIndexAsync(
        ISearchEngine searchEngine,
        FacetMetadataContext context,
        string languageCulture)
    {
        // Keys are compared ignoring case, so "Cat" and "cat" count as duplicates.
        var eligibleMetadata = new Dictionary<string, FacetMetadata>(StringComparer.OrdinalIgnoreCase);

        // The "Catalog" store is read whatever the document type is.
        var store = _storeManager.GetStore("Catalog");
        if (store == null)
        {
            _logger.LogDebug("HybridSearch: No Lucene store found for scope 'Catalog'. Cannot load facet metadata.");
            return eligibleMetadata;
        }

        // A null searcher returns before the try block, so ReleaseSearcher is never called with
        // null.
        var searcher = store.AcquireSearcher();
        if (searcher == null)
        {
            _logger.LogDebug("HybridSearch: Could not acquire searcher. Index may not exist yet.");
            return eligibleMetadata;
        }

        try
        {
            // Query for ALL documents of this doctype
            var doctypeQuery = new TermQuery(new Term("doctype", context.DocumentType));

            // Use a collector as large as the index to get all matching documents
            var maxDocs = Math.Max(1, searcher.IndexReader.MaxDoc);
            // MaxDoc counts every document slot, deleted ones included, so it bounds the hit count
            // and one page holds all matches. Math.Max keeps the page size at 1 or more for an
            // empty index.
            var topDocs = searcher.Search(doctypeQuery, maxDocs);

            // Returning here skips loading the parent context.
            if (topDocs.TotalHits == 0)
            {
                _logger.LogDebug("HybridSearch: No documents found for doctype '{DocType}'. Facet metadata will be empty.", context.DocumentType);
                return eligibleMetadata;
            }

            // Load and deduplicate
            IDictionary<string, FacetMetadata> parentData = null;
            if (context.ParentContext != null)
            {
                // The parent goes through the public LoadAsync, so it uses the same caches. A
                // chain of parents is loaded depth-first while this searcher is still held.
                parentData = await LoadAsync(searchEngine, context.ParentContext);
            }

            var genContext = new MetadataGeneratorContext
            {
                SearchEngine = searchEngine,
                Context = context,
                ParentData = parentData
            };

            // Hits come in score order, and for each dedup key the first hit that produces it
            // wins.
            foreach (var scoreDoc in topDocs.ScoreDocs)
            {
                try
                {
                    var document = searcher.Doc(scoreDoc.Doc);
                    var hit = new LuceneSearchHit(document, scoreDoc.Score);

                    if (context.MetadataGenerator != null)
                    {
                        var metadata = context.MetadataGenerator(hit, genContext);
                        // A null result or a null Value drops the hit without a log entry.
                        if (metadata?.Value != null)
                        {
                            // For category facets, use the FacetValue.Key (search term like "cat~fancy~")
                            // as the dedup key. This matches SimpleFacetGroup lookup by SearchValue.
                            // For other facet types, use the string representation of metadata.Value.
                            var dedupKey = metadata.Value.Key ?? metadata.Value.ToString();
                            // A hit whose key is empty is dropped.
                            if (!string.IsNullOrEmpty(dedupKey) && !eligibleMetadata.ContainsKey(dedupKey))
                            {
                                eligibleMetadata[dedupKey] = metadata;
                            }
                        }
                    }
                    else
                    {
                        // Default: entity-based metadata
                        var entityId = hit.EntityId;
                        // A hit without a positive entity id is skipped.
                        if (entityId <= 0)
                            continue;

                        // The localized name is tried first, then the plain "name" field. The
                        // "#id" label is used only when the name is null, not when it is empty.
                        // For example, entity 42 with no name field gets key "42" and label "#42".
                        var name = !string.IsNullOrEmpty(languageCulture)
                            ? hit.GetString("name", languageCulture)
                            : hit.GetString("name");

                        if (string.IsNullOrEmpty(name))
                        {
                            name = hit.GetString("name");
                        }

                        var value = new FacetValue(entityId, IndexTypeCode.Int32) { Key = entityId.ToString(), Label = name ?? $"#{entityId}" };
                        var metadata = new FacetMetadata
                        {
                            EntityId = entityId,
                            Value = value
                        };

                        // Deduplicate: skip if already present
                        var key = entityId.ToString();
                        if (!eligibleMetadata.ContainsKey(key))
                        {
                            eligibleMetadata[key] = metadata;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one document is logged and the loop goes on with the next.
                    _logger.LogWarning(ex, "HybridSearch: Error processing facet metadata document.");
                }
            }

            _logger.LogDebug("HybridSearch: Loaded {Count} facet metadata entries for doctype '{DocType}'.",
                eligibleMetadata.Count, context.DocumentType);
        }
        catch (Exception ex)
        {
            // A failure in the search, the parent load or the logging is logged here, and whatever
            // entries were collected so far are still returned.
            _logger.LogError(ex, "HybridSearch: Error loading facet metadata for doctype '{DocType}'.", context.DocumentType);
        }
        finally
        {
            // This runs on every path after a searcher is acquired, including the early return on
            // zero hits.
            store.ReleaseSearcher(searcher);
        }

        return eligibleMetadata;
    }
}
