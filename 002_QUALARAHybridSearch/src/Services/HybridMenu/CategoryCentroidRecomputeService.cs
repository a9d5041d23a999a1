/*
 * Rebuilds, per language, one unit-length vector for each published, non-deleted category and a
 * ranked list of its most similar categories, then writes both to the database. RecomputeAllAsync
 * loads categories and product links once and expands each category's products to its whole
 * subtree. For every language it embeds the category's own text, and falls back to the mean of its
 * subtree products' stored vectors when that text is missing, the embedding fails or the result
 * has the wrong length. Centroids and similarities for a language are deleted before the new rows
 * are inserted. Cache keys matching the catsim pattern are cleared once, after all languages are
 * done. The blob helpers at the end fix the stored format as little-endian float32 values.
 */
using System.Diagnostics;
using QUALARA.HybridSearch.Domain;
using QUALARA.HybridSearch.Domain.HybridMenu;
using QUALARA.HybridSearch.Services.Embedding;
using QUALARA.HybridSearch.Services.Vector;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Smartstore.Caching;
using Smartstore.Core.Catalog.Categories;
using Smartstore.Core.Data;
using Smartstore.Core.Localization;

namespace QUALARA.HybridSearch.Services.HybridMenu
{
    /// <summary>
    /// Rebuild kategóriánkénti centroidok és top-N szemantikus hasonlóság.
    /// Minden published kategória: a kategória szövegének embeddingje, ennek hiányában
    /// a saját + leszármazottjainak termék-vektorait átlagolja → egységvektor.
    /// A top-N similarity a cos(centroid_a, centroid_b) pre-computed érték.
    /// </summary>
    public class CategoryCentroidRecomputeService : ICategoryCentroidRecomputeService
    {
        // Embedding vektor dimenzió — a QualaraCategoryCentroid.Vector blob méretéhez.
        private const int VectorDim = 1024;

        /// <summary>
        /// The database context reads categories and product links and also performs the
        /// delete-then-insert writes, all saved through SaveChangesAsync on this same instance.
        /// </summary>
        private readonly SmartDbContext _db;
        private readonly IVectorStore _vectorStore;
        private readonly IEmbeddingService _embedding;
        private readonly ICategoryService _categoryService;
        private readonly ILanguageService _languageService;
        private readonly ICacheManager _cache;
        private readonly ILogger<CategoryCentroidRecomputeService> _logger;

        public CategoryCentroidRecomputeService(
            SmartDbContext db,
            IVectorStore vectorStore,
            IEmbeddingService embedding,
            ICategoryService categoryService,
            ILanguageService languageService,
            ICacheManager cache,
            ILogger<CategoryCentroidRecomputeService> logger)
        {
            _db = db;
            _vectorStore = vectorStore;
            _embedding = embedding;
            _categoryService = categoryService;
            _languageService = languageService;
            _cache = cache;
            _logger = logger;
        }

        /// <summary>
        /// Returns counts and elapsed time. When languageId is null, every language returned by the
        /// language service is processed. topN caps the neighbours stored per category and defaults
        /// to 10. Cancellation is checked once per language and once per category, and is passed to
        /// each query and save.
        /// </summary>
        public async Task<CentroidRecomputeResult> RecomputeAllAsync(
            int? languageId = null,
            int topN = 10,
            CancellationToken ct = default)
        {
            var sw = Stopwatch.StartNew();
            int totalCentroids = 0;
            int totalSimilarities = 0;
            int categoriesProcessed = 0;

            // A single requested language is wrapped in a one-element array, so the per-language
            // loop below handles both cases the same way.
            var languageIds = languageId.HasValue
                ? [languageId.Value]
                : (await _languageService.GetAllLanguagesAsync(false)).Select(l => l.Id).ToArray();

            // Kategória meta + parent lookup egyszer, az összes nyelvre.
            var allCats = await _db.Categories.AsNoTracking()
                .Where(c => c.Published && !c.Deleted)
                .Select(c => new { c.Id, c.Name, c.ParentId, c.Description, c.MetaKeywords, c.MetaDescription })
                .ToListAsync(ct);
            // parentMap holds only published, non-deleted categories, so an ancestor walk stops at
            // the first parent that has no entry here.
            var parentMap = allCats.ToDictionary(c => c.Id, c => c.ParentId);
            // The reported count is the number of loaded categories, whether or not a centroid
            // results for them.
            categoriesProcessed = allCats.Count;

            // Kategória → terméklista. Egy DB-roundtrip alatt.
            var productsByCat = new Dictionary<int, List<int>>();
            // Only links to published, non-deleted products are loaded, so a category whose
            // products are all hidden gets no entry in productsByCat.
            var pcRows = await _db.ProductCategories.AsNoTracking()
                .Where(pc => pc.Product.Published && !pc.Product.Deleted)
                .Select(pc => new { pc.CategoryId, pc.ProductId })
                .ToListAsync(ct);
            foreach (var row in pcRows)
            {
                if (!productsByCat.TryGetValue(row.CategoryId, out var list))
                {
                    list = new List<int>();
                    productsByCat[row.CategoryId] = list;
                }
                list.Add(row.ProductId);
            }

            // Hierarchia-aggregáció: minden kategóriához a "saját" + leszármazott
            // termékek halmaza. Mivel .NET-ben olcsó, bejárás minden kategóriára.
            var childrenByParent = new Dictionary<int, List<int>>();
            // A parent id of null or zero marks a root category, and such categories are not given
            // a children list.
            foreach (var c in allCats)
            {
                if (c.ParentId is int p && p > 0)
                {
                    if (!childrenByParent.TryGetValue(p, out var kids))
                    {
                        kids = new List<int>();
                        childrenByParent[p] = kids;
                    }
                    kids.Add(c.Id);
                }
            }

            // Each category's set unions its own products with those of every descendant. For
            // example, a parent with children holding products {1,2} and {2,3} ends up with
            // {1,2,3}. A category with an empty subtree gets no entry here and so cannot use the
            // product-mean fallback.
            var subtreeProductsByCat = new Dictionary<int, HashSet<int>>();
            foreach (var c in allCats)
            {
                var set = new HashSet<int>();
                var stack = new Stack<int>();
                stack.Push(c.Id);
                // The safety counter caps the walk at 10000 pops per category, so a parent cycle
                // in the data ends the loop instead of running forever.
                int safety = 0;
                while (stack.Count > 0 && safety++ < 10000)
                {
                    int id = stack.Pop();
                    if (productsByCat.TryGetValue(id, out var kidsProducts))
                    {
                        foreach (var pid in kidsProducts) set.Add(pid);
                    }
                    if (childrenByParent.TryGetValue(id, out var kids))
                    {
                        foreach (var k in kids) stack.Push(k);
                    }
                }
                if (set.Count > 0) subtreeProductsByCat[c.Id] = set;
            }

            // {Subtree} here is the number of categories with at least one subtree product, not a
            // count of assignments.
            _logger.LogInformation(
                "CategoryCentroid recompute: {Languages} languages, {Categories} categories, {Direct} direct + {Subtree} subtree-aggregated assignments.",
                languageIds.Length, allCats.Count, pcRows.Count, subtreeProductsByCat.Count);

            foreach (var langId in languageIds)
            {
                ct.ThrowIfCancellationRequested();

                // Kategória-szintű embedding: a kategória neve + leírása + meta-adatai.
                var catTextMap = new Dictionary<int, string>();
                // The text comes from the category fields loaded once above, so the same text map
                // is built again for each language.
                foreach (var c in allCats)
                {
                    string text = BuildCategoryText(c.Name, c.Description, c.MetaKeywords, c.MetaDescription);
                    if (!string.IsNullOrEmpty(text))
                        text = EmbeddingQueryNormalizer.Normalize(text);
                    // Text that is empty after normalization is dropped here, which sends that
                    // category straight to the product-mean fallback.
                    if (!string.IsNullOrWhiteSpace(text))
                        catTextMap[c.Id] = text;
                }

                // Centroid-projekció: minden kategóriához egy egységvektor.
                var catProjection = new Dictionary<int, (float[] Vec, int ProductCount)>();
                foreach (var cat in allCats)
                {
                    ct.ThrowIfCancellationRequested();

                    // 1) Embedding a kategória SZÖVEGÉBŐL — ez hordoz kontextust.
                    float[]? projection = null;
                    int countFromText = 0;
                    if (catTextMap.TryGetValue(cat.Id, out var catText) && !string.IsNullOrWhiteSpace(catText))
                    {
                        try
                        {
                            projection = await _embedding.GenerateEmbeddingAsync(catText, ct);
                            // A null result, or one whose length differs from VectorDim, is
                            // discarded because the stored blobs and the dot products below assume
                            // exactly 1024 components.
                            if (projection != null && projection.Length == VectorDim)
                            {
                                Normalize(projection);
                                // For a text-based centroid, ProductCount records the size of the
                                // subtree product set, or 0 when the category has none.
                                countFromText = subtreeProductsByCat.TryGetValue(cat.Id, out var pp) ? pp.Count : 0;
                            }
                            else
                            {
                                projection = null;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Embedding failures are logged and absorbed per category, so one
                            // failing request does not abort the whole language.
                            _logger.LogWarning(ex, "Centroid: text-embedding for category {Cat} failed, falling back to product mean.", cat.Id);
                            projection = null;
                        }
                    }

                    // 2) Fallback: termék-vektorok átlaga (legalább 1 termék kell).
                    if (projection == null && subtreeProductsByCat.TryGetValue(cat.Id, out var productIds) && productIds.Count > 0)
                    {
                        // Products without a stored vector for this language are absent from the
                        // result. The mean therefore covers only the vectors found, and
                        // ProductCount records that number.
                        var vectors = await _vectorStore.GetVectorsAsync(productIds, langId, ct);
                        if (vectors.Count > 0)
                        {
                            // Example: vectors (1,0,…) and (0,1,…) sum to (1,1,…), scale by 1/2 to
                            // (0.5,0.5,…), and normalize to about (0.707,0.707,…).
                            var sum = new float[VectorDim];
                            foreach (var v in vectors.Values)
                                for (int i = 0; i < VectorDim; i++) sum[i] += v[i];
                            var inv = 1f / vectors.Count;
                            for (int i = 0; i < VectorDim; i++) sum[i] *= inv;
                            Normalize(sum);
                            projection = sum;
                            countFromText = vectors.Count;
                        }
                    }

                    // A category with neither usable text nor any stored product vector gets no
                    // centroid and drops out of the similarity step.
                    if (projection != null) catProjection[cat.Id] = (projection, countFromText);
                }

                _logger.LogInformation(
                    "CategoryCentroid lang={Lang}: {Count} non-empty centroids computed.",
                    langId, catProjection.Count);

                // Persist centroids — old rows törlése, új bulk-insert
                await _db.QualaraCategoryCentroids()
                    .Where(c => c.LanguageId == langId)
                    .ExecuteDeleteAsync(ct);

                // Each vector is serialized with SerializeVector into a 4096-byte blob, which is
                // the only size DeserializeVector accepts.
                var centroids = catProjection.Select(kv => new QualaraCategoryCentroid
                {
                    CategoryId = kv.Key,
                    LanguageId = langId,
                    Vector = SerializeVector(kv.Value.Vec),
                    ProductCount = kv.Value.ProductCount,
                    ComputedOnUtc = DateTime.UtcNow
                }).ToList();

                // When there are no centroids the save is skipped, which leaves this language with
                // no centroid rows after the delete above.
                if (centroids.Count > 0)
                {
                    await _db.QualaraCategoryCentroids().AddRangeAsync(centroids, ct);
                    await _db.SaveChangesAsync(ct);
                }
                totalCentroids += centroids.Count;

                // Top-N similarity per category. N category × N category cosine.
                await _db.QualaraCategorySimilarities()
                    .Where(s => s.LanguageId == langId)
                    .ExecuteDeleteAsync(ct);

                var simBatch = new List<QualaraCategorySimilarity>();
                // Only categories with a centroid take part in the similarity step, both as
                // sources and as candidate neighbours.
                var projKeys = catProjection.Keys.ToArray();

                foreach (var catId in projKeys)
                {
                    var catVec = catProjection[catId].Vec;
                    // Rokon-szűrés: a felmenők és a leszármazottak kimaradnak,
                    // csak a szülő-fán kívüli kategóriák kerülnek a listába.
                    var ancestors = AncestorsOf(catId, parentMap);
                    // DescendantsOf rebuilds its children map from every loaded category on each
                    // call, so this step scans the full category list once per source category.
                    var descendants = DescendantsOf(catId, allCats.Select(c => (c.Id, c.ParentId)));

                    var neighbours = new List<(int Id, double Score)>();
                    foreach (var otherId in projKeys)
                    {
                        if (otherId == catId) continue;
                        if (ancestors.Contains(otherId)) continue;   // felmenő (szülő, dede szülő)
                        if (descendants.Contains(otherId)) continue; // lemenő (gyerek, unoka)
                        var otherVec = catProjection[otherId].Vec;
                        // Both vectors are unit length unless normalization was skipped for a
                        // near-zero norm, so the dot product is their cosine similarity, in the
                        // range -1 to 1.
                        var score = Dot(catVec, otherVec);
                        neighbours.Add((otherId, score));
                    }

                    // Sorting is descending by score, and Rank starts at 1 for the closest
                    // neighbour. When fewer eligible neighbours exist than topN, all of them are
                    // kept.
                    var top = neighbours
                        .OrderByDescending(c => c.Score)
                        .Take(topN)
                        .ToArray();

                    for (int i = 0; i < top.Length; i++)
                    {
                        simBatch.Add(new QualaraCategorySimilarity
                        {
                            CategoryA = catId,
                            CategoryB = top[i].Id,
                            LanguageId = langId,
                            Score = top[i].Score,
                            Rank = i + 1
                        });
                    }

                    // Bulk-insert chunking — ha gyökér-sok-kategória, ne a memory-t
                    // duduzzon, ereszen ki 5K-os chunk-okban.
                    if (simBatch.Count >= 5000)
                    {
                        // The batch is flushed once it reaches 5000 rows after a category's rows
                        // are added, so with topN 10 it first fills after 500 categories.
                        // totalSimilarities counts rows only when they are saved.
                        await _db.QualaraCategorySimilarities().AddRangeAsync(simBatch, ct);
                        await _db.SaveChangesAsync(ct);
                        totalSimilarities += simBatch.Count;
                        simBatch.Clear();
                    }
                }

                // Rows left below the 5000 threshold are saved here, after the last category of
                // the language.
                if (simBatch.Count > 0)
                {
                    await _db.QualaraCategorySimilarities().AddRangeAsync(simBatch, ct);
                    await _db.SaveChangesAsync(ct);
                    totalSimilarities += simBatch.Count;
                }
            }

            // Keys matching the catsim pattern are removed once, after every language has been
            // rewritten, rather than per language.
            await _cache.RemoveByPatternAsync("qualara:catsim:*");

            sw.Stop();

            _logger.LogInformation(
                "CategoryCentroid recompute done in {Elapsed}s — {Centroids} centroids, {Similarities} similarity rows.",
                sw.Elapsed.TotalSeconds.ToString("F1"), totalCentroids, totalSimilarities);

            return new CentroidRecomputeResult(
                LanguagesProcessed: languageIds.Length,
                CategoriesProcessed: categoriesProcessed,
                CentroidsCreated: totalCentroids,
                SimilaritiesCreated: totalSimilarities,
                Elapsed: sw.Elapsed);
        }

        /// <summary>Kategória szöveg-összeállítása az embeddinghez.</summary>
        private static string? BuildCategoryText(string? name, string? description, string? metaKeywords, string? metaDescription)
        {
            // Example: name "Shoes", description "<p>Running</p>" and no meta fields give "Shoes.
            // Running". Null is returned only when all four fields are blank.
            var parts = new List<string>(4);
            if (!string.IsNullOrWhiteSpace(name)) parts.Add(name.Trim());
            if (!string.IsNullOrWhiteSpace(description)) parts.Add(StripHtml(description).Trim());
            if (!string.IsNullOrWhiteSpace(metaKeywords)) parts.Add(metaKeywords.Trim());
            if (!string.IsNullOrWhiteSpace(metaDescription)) parts.Add(metaDescription.Trim());
            return parts.Count > 0 ? string.Join(". ", parts) : null;
        }

        /// <summary>HTML tag-eltávolítás, mielőtt a szöveget a modelnek küldjük.</summary>
        private static string StripHtml(string html)
        {
            // Every character from a '<' through the next '>' is dropped, so "a<b>c</b>" becomes
            // "ac". A lone '>' outside a tag is also dropped, and an unclosed '<' removes the rest
            // of the string.
            if (string.IsNullOrEmpty(html)) return html;
            var sb = new System.Text.StringBuilder(html.Length);
            bool inTag = false;
            foreach (char c in html)
            {
                if (c == '<') { inTag = true; continue; }
                if (c == '>') { inTag = false; continue; }
                if (!inTag) sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>cid felmenő ős-láncát adja — felfelé sétálja a parent-map-et.</summary>
        private static HashSet<int> AncestorsOf(int id, IDictionary<int, int?> parentMap)
        {
            var set = new HashSet<int>();
            int cur = id;
            int guard = 0;
            // The walk stops at a null or zero parent, a parent with no map entry, a repeated id,
            // or after 50 steps. For example, category 7 with parent 3, whose own parent is 0,
            // yields {3}.
            while (parentMap.TryGetValue(cur, out var p) && p is int v && v > 0 && guard++ < 50)
            {
                if (!set.Add(v)) break;
                cur = v;
            }
            return set;
        }

        /// <summary>cid lemenő leszármazott-halmaz (recursive children).</summary>
        private static HashSet<int> DescendantsOf(int rootId, IEnumerable<(int Id, int? ParentId)> allCats)
        {
            // Unlike the map in RecomputeAllAsync, this one gives any non-null parent id, zero
            // included, a children list.
            var childrenByParent = new Dictionary<int, List<int>>();
            foreach (var (id, parentId) in allCats)
            {
                if (parentId is int p)
                {
                    if (!childrenByParent.TryGetValue(p, out var kids))
                    {
                        kids = new List<int>();
                        childrenByParent[p] = kids;
                    }
                    kids.Add(id);
                }
            }
            var set = new HashSet<int>();
            var stack = new Stack<int>();
            stack.Push(rootId);
            while (stack.Count > 0)
            {
                int id = stack.Pop();
                if (childrenByParent.TryGetValue(id, out var kids))
                {
                    foreach (var k in kids)
                    {
                        // set.Add prevents revisiting, so a cycle in parent links ends the walk.
                        // The root itself appears in the result only if it is reachable from its
                        // own children.
                        if (set.Add(k)) stack.Push(k);
                    }
                }
            }
            return set;
        }

        // ============================================================
        //  Vector blob helpers (little-endian float32 serialization)
        // ============================================================

        private static void Normalize(float[] v)
        {
            double sumSq = 0;
            for (int i = 0; i < v.Length; i++) sumSq += (double)v[i] * v[i];
            var norm = Math.Sqrt(sumSq);
            // A vector whose length is at or below 1e-12, such as all zeros, is left unchanged
            // instead of being divided by a near-zero norm.
            if (norm <= 1e-12) return;
            var inv = (float)(1.0 / norm);
            for (int i = 0; i < v.Length; i++) v[i] *= inv;
        }

        /// <summary>
        /// Products are accumulated in double to limit float rounding over 1024 terms. The loop
        /// runs over a's length, so b must be at least as long as a.
        /// </summary>
        private static double Dot(float[] a, float[] b)
        {
            double sum = 0;
            for (int i = 0; i < a.Length; i++) sum += (double)a[i] * b[i];
            return sum;
        }

        /// <summary>
        /// Each float takes 4 bytes in little-endian order regardless of platform byte order, so
        /// 1024 components become 4096 bytes.
        /// </summary>
        internal static byte[] SerializeVector(float[] v)
        {
            var bytes = new byte[v.Length * 4];
            for (int i = 0; i < v.Length; i++)
            {
                System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(
                    bytes.AsSpan(i * 4, 4), v[i]);
            }
            return bytes;
        }

        internal static float[]? DeserializeVector(byte[] buf)
        {
            // A blob that is null or not exactly VectorDim * 4 bytes yields null rather than a
            // partial vector.
            if (buf is null || buf.Length != (VectorDim * 4)) return null;
            var v = new float[VectorDim];
            for (int i = 0; i < VectorDim; i++)
            {
                v[i] = System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(
                    buf.AsSpan(i * 4, 4));
            }
            return v;
        }
    }
}
