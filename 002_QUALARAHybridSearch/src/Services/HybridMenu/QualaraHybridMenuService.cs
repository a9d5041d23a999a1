/*
 * Looks up hybrid-menu settings for catalog entities and picks the products for a category's
 * teaser rotator. Single and batch lookups read the database behind a 30-minute cache and fill in
 * default records for rows that don't exist. GetRotatorProductsAsync checks the teaser type and
 * license, then calls LoadRotatorProductsAsync directly for the random and AI modes, or through a
 * 10-minute cache for the other modes. LoadRotatorProductsAsync chooses products in one of three
 * ways: a custom ID list, a catalog search over one category or its subtree, or a vector search
 * around a category centroid limited to products in that subtree. Every cache key shares one
 * prefix, which InvalidateCacheAsync clears by pattern.
 */
using QUALARA.HybridSearch.Configuration;
using QUALARA.HybridSearch.Domain;
using QUALARA.HybridSearch.Domain.HybridMenu;
using QUALARA.HybridSearch.Services.Vector;
using QUALARA.Licensing;
using Microsoft.EntityFrameworkCore;
using Smartstore.Caching;
using Smartstore.Core;
using Smartstore.Core.Catalog.Categories;
using Smartstore.Core.Catalog.Products;
using Smartstore.Core.Catalog.Search;
using Smartstore.Core.Data;
using System.Linq.Expressions;

namespace QUALARA.HybridSearch.Services.HybridMenu
{
    /// <summary>
    /// Resolves hybrid-menu records and teaser rotator products. Rotator products degrade
    /// gracefully to an empty list when unlicensed, disabled, or un-indexed.
    /// </summary>
    public sealed partial class QualaraHybridMenuService : IQualaraHybridMenuService
    {
        private readonly HybridSearchSettings _settings;
        /// <summary>
        /// The pattern in InvalidateCacheAsync is written out as a literal and must keep matching
        /// this prefix, or invalidation will miss entries.
        /// </summary>
        private const string CACHE_PREFIX = "qualara:hybridmenu:";
        private const string CACHE_RECORD = CACHE_PREFIX + "record:{0}:{1}";   // type:id
        private const string CACHE_BATCH = CACHE_PREFIX + "batch:{0}:{1}";     // type:hash(ids)
        private const string CACHE_ROTATOR = CACHE_PREFIX + "rotator:{0}:{1}:{2}:{3}"; // recordid:cat:store:lang

        private readonly SmartDbContext _db;
        private readonly ICacheManager _cache;
        private readonly ICategoryService _categoryService;
        /// <summary>
        /// These dependencies are Lazy, so they are only built when a code path reaches them; for
        /// example, the license service is resolved only for AIMatching teasers.
        /// </summary>
        private readonly Lazy<ICatalogSearchService> _catalogSearch;
        private readonly Lazy<IQualaraLicenseService> _licenseService;
        private readonly Lazy<ICategorySimilarityService> _similarity;
        private readonly Lazy<IVectorStore> _vectorStore;

        public QualaraHybridMenuService(
            SmartDbContext db,
            ICacheManager cache,
            ICategoryService categoryService,
            HybridSearchSettings settings,
            Lazy<ICatalogSearchService> catalogSearch,
            Lazy<IQualaraLicenseService> licenseService,
            Lazy<ICategorySimilarityService> similarity,
            Lazy<IVectorStore> vectorStore)
        {
            _db = db;
            _cache = cache;
            _categoryService = categoryService;
            _settings = settings;
            _catalogSearch = catalogSearch;
            _licenseService = licenseService;
            _similarity = similarity;
            _vectorStore = vectorStore;
        }

        public async Task<QualaraHybridMenuRecord> ResolveAsync(int entityId, string entityType, CancellationToken ct = default)
        {
            // Invalid input returns a default without touching the database or the cache.
            if (entityId <= 0 || string.IsNullOrWhiteSpace(entityType))
            {
                return Default(entityId, entityType);
            }

            // For example, Category with id 12 gives "qualara:hybridmenu:record:Category:12".
            var key = string.Format(CACHE_RECORD, entityType, entityId);
            return await _cache.GetAsync(key, async o =>
            {
                o.ExpiresIn(TimeSpan.FromMinutes(30));
                var row = await _db.QualaraHybridMenuRecords().AsNoTracking()
                    .FirstOrDefaultAsync(x => x.EntityId == entityId && x.EntityType == entityType, ct);
                // A missing row is cached as its default too, so a row added later stays invisible
                // until expiry or InvalidateCacheAsync.
                return row ?? Default(entityId, entityType);
            });
        }

        public async Task<IDictionary<int, QualaraHybridMenuRecord>> ResolveBatchAsync(string entityType, int[] entityIds, CancellationToken ct = default)
        {
            // Null or empty input returns a fresh empty dictionary and is not cached.
            if (entityIds == null || entityIds.Length == 0)
            {
                return new Dictionary<int, QualaraHybridMenuRecord>();
            }

            // Dropping non-positive ids, removing duplicates and sorting make the same set yield
            // the same key in any order; [5,3,5,-1] becomes [3,5] and the key hashes "3,5".
            var distinct = entityIds.Where(i => i > 0).Distinct().OrderBy(i => i).ToArray();
            var cacheKey = string.Format(CACHE_BATCH, entityType, string.Join(",", distinct).GetHashCode());

            return await _cache.GetAsync(cacheKey, async o =>
            {
                o.ExpiresIn(TimeSpan.FromMinutes(30));
                // ToDictionary throws on duplicate keys, so this requires at most one row per
                // entity id within a type.
                var rows = (await _db.QualaraHybridMenuRecords().AsNoTracking()
                    .Where(x => x.EntityType == entityType && distinct.Contains(x.EntityId))
                    .ToListAsync(ct))
                    .ToDictionary(r => r.EntityId);

                // Always-present: absent rows resolve to defaults so the view never NREs.
                foreach (var id in distinct)
                {
                    if (!rows.ContainsKey(id))
                    {
                        rows[id] = Default(id, entityType);
                    }
                }
                // The result has exactly one entry per positive distinct id; for input [0,4], only
                // key 4 is present.
                return rows;
            });
        }

        public async Task<IList<Product>> GetRotatorProductsAsync(QualaraHybridMenuRecord record, int categoryId, int storeId, int languageId, CancellationToken ct = default)
        {
            // Only records whose TeaserType is AIMatching get rotator products;
            // TeaserRotatorItemSelectType then decides how they are chosen.
            if (record == null || record.TeaserType != TeaserType.AIMatching)
            {
                return Array.Empty<Product>();
            }

            // License re-check only when actually computing the AI variant.
            if (_licenseService.Value?.IsOperational() != true)
            {
                return Array.Empty<Product>();
            }

            // Random and AI-matched selections run per request; the other modes are cached
            // per (record, category, store, language).
            var max = Math.Max(1, record.MaxRotatorItems);
            if (record.TeaserRotatorItemSelectType == TeaserRotatorItemSelectType.Random
                || record.TeaserRotatorItemSelectType == TeaserRotatorItemSelectType.DeepRandom
                || record.TeaserRotatorItemSelectType == TeaserRotatorItemSelectType.AIMatching)
            {
                return await LoadRotatorProductsAsync(record, categoryId, storeId, languageId, max, ct);
            }

            // The key holds only the record id, not its settings, so edits to a record show up
            // only after the 10 minutes expire or the cache is invalidated.
            var key = string.Format(CACHE_ROTATOR, record.Id, categoryId, storeId, languageId);
            return await _cache.GetAsync(key, async o =>
            {
                o.ExpiresIn(TimeSpan.FromMinutes(10));
                return await LoadRotatorProductsAsync(record, categoryId, storeId, languageId, max, ct);
            });
        }

        private async Task<IList<Product>> LoadRotatorProductsAsync(
            QualaraHybridMenuRecord record, int categoryId, int storeId, int languageId, int max, CancellationToken ct)
        {
            switch (record.TeaserRotatorItemSelectType)
            {
                case TeaserRotatorItemSelectType.Custom:
                    {
                        // IDs may be separated by commas, semicolons or spaces, and unparsable or
                        // non-positive tokens are dropped; "12;x,0 7" gives [12,7], cut to max.
                        var ids = (record.TeaserRotatorProductIds ?? "")
                            .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(s => int.TryParse(s.Trim(), out var i) ? i : 0)
                            .Where(i => i > 0)
                            .Take(max)
                            .ToArray();
                        if (ids.Length == 0)
                        {
                            return Array.Empty<Product>();
                        }
                        // Unpublished, deleted and hidden products and grouped-product children
                        // are dropped without notice, so fewer than max may come back.
                        var products = await _db.Products.AsNoTracking()
                            .Where(p => ids.Contains(p.Id) && p.Published && !p.Deleted && p.Visibility <= ProductVisibility.SearchResults && p.ParentGroupedProductId == 0)
                            .ToListAsync(ct);
                        // Reorders the database results to match the order the IDs were entered
                        // in.
                        return products.OrderBy(p => Array.IndexOf(ids, p.Id)).ToList();
                    }
                case TeaserRotatorItemSelectType.Top:
                    // Passing true as featuredOnly limits the search to featured category
                    // mappings, and it fetches exactly max items.
                    return await SearchProductsAsync(new[] { categoryId }, max, false, true, ct);
                case TeaserRotatorItemSelectType.Random:
                    // Random picks genuinely re-roll per request — never cache the result.
                    return await SearchProductsAsync(new[] { categoryId }, max, true, null, ct);
                case TeaserRotatorItemSelectType.DeepTop:
                    {
                        // Searches the category together with all its visible descendants.
                        var all = await DeepCategoryIdsAsync(categoryId, ct);
                        return await SearchProductsAsync(all, max, false, true, ct);
                    }
                case TeaserRotatorItemSelectType.DeepRandom:
                    var deepAll = await DeepCategoryIdsAsync(categoryId, ct);
                    return await SearchProductsAsync(deepAll, max, true, null, ct);
                case TeaserRotatorItemSelectType.AIMatching:
                    {
                        // AI matching also requires vector search to be enabled and a centroid to
                        // exist for this category and language.
                        if (!_settings.EnableVectorSearch)
                        {
                            return Array.Empty<Product>();
                        }
                        var centroid = await _similarity.Value.GetCentroidAsync(categoryId, languageId, ct);
                        if (centroid == null)
                        {
                            return Array.Empty<Product>();
                        }
                        var deepIds = new HashSet<int>(await DeepCategoryIdsAsync(categoryId, ct));
                        // The candidate set is every distinct product mapped to any category in
                        // the subtree.
                        var inCats = await _db.ProductCategories.AsNoTracking()
                            .Where(pc => deepIds.Contains(pc.CategoryId))
                            .Select(pc => pc.ProductId)
                            .Distinct()
                            .ToListAsync(ct);
                        // Over-fetching allows for hits dropped by the product filter below; max 7
                        // requests 30 hits and max 20 requests 60.
                        var hits = await _vectorStore.Value.SearchAsync(centroid, Math.Max(max * 3, 30), 0d, new HashSet<int>(inCats), languageId, ct);
                        if (hits.Count == 0)
                        {
                            return Array.Empty<Product>();
                        }
                        var hitIds = hits.Select(h => h.ProductId).ToArray();
                        var products = await _db.Products.AsNoTracking()
                            .Where(p => hitIds.Contains(p.Id) && p.Published && !p.Deleted && p.Visibility <= ProductVisibility.SearchResults && p.ParentGroupedProductId == 0)
                            .ToListAsync(ct);
                        // Keeps the order the vector store returned the hits in, then trims to
                        // max.
                        return products.OrderBy(p => Array.IndexOf(hitIds, p.Id)).Take(max).ToList();
                    }
                default:
                    return Array.Empty<Product>();
            }
        }

        /// <summary>
        /// Returns the root first, then the ids of its non-hidden descendants, with duplicates
        /// removed; a non-positive root gives an empty array, which SearchProductsAsync turns into
        /// an empty list.
        /// </summary>
        private async Task<int[]> DeepCategoryIdsAsync(int rootId, CancellationToken ct)
        {
            if (rootId <= 0)
            {
                return Array.Empty<int>();
            }
            var tree = await _categoryService.GetCategoryTreeAsync(rootId, includeHidden: false);
            var ids = new List<int> { rootId };
            if (tree != null)
            {
                ids.AddRange(tree.Flatten(false).Select(n => n.Id));
            }
            return ids.Distinct().ToArray();
        }

        private async Task<IList<Product>> SearchProductsAsync(int[] categoryIds, int take, bool randomize, bool? featuredOnly, CancellationToken ct)
        {
            if (categoryIds == null || categoryIds.Length == 0)
            {
                return Array.Empty<Product>();
            }

            var q = new CatalogSearchQuery()
                .WithCategoryIds(featuredOnly, categoryIds)
                .VisibleOnly()
                .WithVisibility(ProductVisibility.SearchResults)
                .PublishedOnly(true);
            // Random: pull a wider page and shuffle locally. Top: straight top-N.
            var fetch = randomize ? Math.Min(200, Math.Max(take * 10, 50)) : take;
            q = q.Slice(0, fetch);

            var result = await (await _catalogSearch.Value.SearchAsync(q)).GetHitsAsync();
            // Grouped-product children are filtered out after slicing, so fewer than take products
            // can come back.
            var products = result.Where(p => p.ParentGroupedProductId == 0).ToList();

            // Shuffles by sorting on random keys, then keeps take items; with zero or one product
            // there is nothing to shuffle, and the list is returned as it is.
            if (randomize && products.Count > 1)
            {
                var rnd = new Random();
                products = products.OrderBy(_ => rnd.Next()).Take(take).ToList();
            }
            return products;
        }

        /// <summary>
        /// Clears every entry this service cached: single records, batches and rotator lists.
        /// </summary>
        public Task InvalidateCacheAsync()
        {
            // Scoped prefix — never the whole store cache.
            return _cache.RemoveByPatternAsync("qualara:hybridmenu:*");
        }

        /// <summary>
        /// The default record is inactive and has TeaserType None, so passing it to
        /// GetRotatorProductsAsync returns an empty list; a null type becomes "Category".
        /// </summary>
        private static QualaraHybridMenuRecord Default(int entityId, string entityType) => new()
        {
            EntityId = entityId,
            EntityType = entityType ?? "Category",
            IsActive = false,
            TeaserType = TeaserType.None,
            MaxItemsPerColumn = 15,
            MaxSubItemsPerCategory = 8,
            HtmlColumnSpan = 1,
            MaxRotatorItems = 7,
            BgAlignX = AlignX.Right,
            BgAlignY = AlignY.Bottom,
            DisplayCategoryPicture = true
        };
    }
}
