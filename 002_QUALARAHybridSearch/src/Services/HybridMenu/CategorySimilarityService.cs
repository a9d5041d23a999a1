/*
 * Serves precomputed category similarity data through a two-hour cache: a ranked list of related
 * categories, and a category's stored centroid vector, each per language. Related lookups read
 * similarity rows, load their names in one query, then resolve a slug for each, falling back to
 * language 0. Centroid lookups deserialize the stored vector, or yield null when there is none.
 */
using QUALARA.HybridSearch.Domain;
using QUALARA.HybridSearch.Domain.HybridMenu;
using Smartstore.Caching;
using Smartstore.Core.Catalog.Categories;
using Smartstore.Core.Data;
using Smartstore.Core.Seo;
using Microsoft.EntityFrameworkCore;

namespace QUALARA.HybridSearch.Services.HybridMenu
{
    public class CategorySimilarityService : ICategorySimilarityService
    {
        /// <summary>
        /// The key holds category, language and topN, so each topN is cached separately; category
        /// 5, language 2, topN 3 gives "qualara:catsim:related-5-2-3".
        /// </summary>
        private const string CACHE_RELATED = "qualara:catsim:related-{0}-{1}-{2}";
        private const string CACHE_CENTROID = "qualara:catsim:centroid-{0}-{1}";

        private readonly SmartDbContext _db;
        private readonly ICacheManager _cache;
        private readonly IUrlService _urlService;

        public CategorySimilarityService(SmartDbContext db, ICacheManager cache, IUrlService urlService)
        {
            _db = db;
            _cache = cache;
            _urlService = urlService;
        }

        public async Task<IList<RelatedCategoryDto>> GetRelatedCategoriesAsync(int categoryId, int languageId, int topN, CancellationToken ct = default)
        {
            // Non-positive input returns an empty list before the cache is touched.
            if (categoryId <= 0 || topN <= 0)
                return Array.Empty<RelatedCategoryDto>();

            var cacheKey = string.Format(CACHE_RELATED, categoryId, languageId, topN);
            return await _cache.GetAsync<IList<RelatedCategoryDto>>(cacheKey, async o =>
            {
                o.ExpiresIn(TimeSpan.FromHours(2));

                // Keeps rows with Rank at most topN, ordered by rank, so topN 3 keeps ranks up to
                // 3 and the result follows that order.
                var pairs = await _db.QualaraCategorySimilarities()
                    .AsNoTracking()
                    .Where(s => s.CategoryA == categoryId && s.LanguageId == languageId && s.Rank <= topN)
                    .OrderBy(s => s.Rank)
                    .Select(s => new { s.CategoryB, s.Score })
                    .ToListAsync(ct);

                if (pairs.Count == 0)
                    return Array.Empty<RelatedCategoryDto>();

                var ids = pairs.Select(s => s.CategoryB).ToArray();

                // Load display info for all referenced categories in one query.
                var categories = await _db.Categories
                    .AsNoTracking()
                    .Where(c => ids.Contains(c.Id))
                    .Select(c => new { c.Id, c.Name })
                    .ToListAsync(ct);

                var lookup = categories.ToDictionary(c => c.Id);
                var result = new List<RelatedCategoryDto>(pairs.Count);
                var entityName = nameof(Category);

                foreach (var pair in pairs)
                {
                    // Similarity rows pointing to a category missing from the Categories table are
                    // skipped, so the result can be shorter than pairs.
                    if (!lookup.TryGetValue(pair.CategoryB, out var cat))
                        continue;

                    // One slug lookup per entry; if neither the requested language nor language 0
                    // has a slug, the entry keeps a null or empty slug.
                    var slug = await _urlService.GetActiveSlugAsync(cat.Id, entityName, languageId);
                    if (string.IsNullOrEmpty(slug) && languageId != 0)
                        slug = await _urlService.GetActiveSlugAsync(cat.Id, entityName, 0);

                    result.Add(new RelatedCategoryDto(cat.Id, cat.Name, slug, pair.Score));
                }

                return result;
            });
        }

        public async Task<float[]> GetCentroidAsync(int categoryId, int languageId, CancellationToken ct = default)
        {
            // An invalid id yields null without a cache lookup.
            if (categoryId <= 0)
                return null;

            var cacheKey = string.Format(CACHE_CENTROID, categoryId, languageId);
            return await _cache.GetAsync<float[]>(cacheKey, async o =>
            {
                o.ExpiresIn(TimeSpan.FromHours(2));

                var row = await _db.QualaraCategoryCentroids()
                    .AsNoTracking()
                    .Where(c => c.CategoryId == categoryId && c.LanguageId == languageId)
                    .Select(c => new { c.Vector })
                    .FirstOrDefaultAsync(ct);

                // Null when no centroid row exists for this category and language, or its Vector
                // is null.
                return row?.Vector == null ? null : CategoryCentroidRecomputeService.DeserializeVector(row.Vector);
            });
        }
    }
}
