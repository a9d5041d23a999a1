/*
 * Serves instant semantic product search as JSON. The query text is turned into an embedding, and
 * the vector store is asked for the nearest products in the working language. Those hits are then
 * filled in from the database with published status, URL slug, thumbnail and a formatted price.
 * Picture lookup runs in two batched passes: main picture IDs first, then the first product media
 * file for any product still without a URL. Each enrichment step fails on its own without stopping
 * the response, and only a failure outside those guarded blocks returns an empty list with the
 * error message.
 */
using QUALARA.HybridSearch.Configuration;
using QUALARA.HybridSearch.Services.Embedding;
using QUALARA.HybridSearch.Services.Vector;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Smartstore.Core;
using Smartstore.Core.Catalog.Pricing;
using Smartstore.Core.Catalog.Products;
using Smartstore.Core.Content.Media;
using Smartstore.Core.Content.Media.Imaging;
using Smartstore.Core.Data;
using Smartstore.Core.Seo;
using Smartstore.Utilities.Html;
using Smartstore.Web.Controllers;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace QUALARA.HybridSearch.Controllers
{
    /// <summary>
    /// Public endpoint for semantic product search via vector embeddings.
    /// </summary>
    public partial class VectorSearchController : PublicController
    {
        private readonly HybridSearchSettings _settings;
        private readonly IEmbeddingService _embeddingService;
        private readonly IVectorStore _vectorStore;
        private readonly SmartDbContext _db;
        private readonly IWorkContext _workContext;
        private readonly IMediaService _mediaService;
        private readonly IPriceCalculationService _priceCalculation;

        /// <summary>
        /// All dependencies come from the container and are only read, so each request works
        /// against the same settings and services without shared mutable state in this controller.
        /// </summary>
        public VectorSearchController(
            HybridSearchSettings settings,
            IEmbeddingService embeddingService,
            IVectorStore vectorStore,
            SmartDbContext db,
            IWorkContext workContext,
            IMediaService mediaService,
            IPriceCalculationService priceCalculation)
        {
            _settings = settings;
            _embeddingService = embeddingService;
            _vectorStore = vectorStore;
            _db = db;
            _workContext = workContext;
            _mediaService = mediaService;
            _priceCalculation = priceCalculation;
        }

        /// <summary>
        /// Instant search results based on vector similarity of the query.
        /// </summary>
        [HttpPost]
        [Route("vectorsearch/instantresults")]
        public async Task<IActionResult> InstantResults(string q, string exclude = "")
        {
            // A disabled feature or an unavailable embedding provider yields the same empty
            // payload as a short query, so the client cannot tell these cases apart.
            if (!_settings.EnableVectorSearch || !_embeddingService.IsAvailable)
            {
                return Json(new { products = Array.Empty<object>() });
            }

            // Trimming before the length check means "  ab " counts as two characters and is
            // rejected; a null query stays null and is caught by the same check.
            q = q?.Trim();
            if (string.IsNullOrWhiteSpace(q) || q.Length < 3)
            {
                return Json(new { products = Array.Empty<object>() });
            }

            try
            {
                var sw = Stopwatch.StartNew();
                int? storeId = null;

                // Parse exclude IDs (comma-separated, e.g. products currently displayed in product grid)
                var excludeIds = new HashSet<int>();
                if (!string.IsNullOrWhiteSpace(exclude))
                {
                    // Tokens that are not integers are skipped and duplicates collapse in the set,
                    // so "12, 7,abc,,12" becomes {12, 7}.
                    foreach (var s in exclude.Split(',', StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (int.TryParse(s.Trim(), out var eid)) excludeIds.Add(eid);
                    }
                }

                // The query is normalized only when the indexed texts were lowercased too, so
                // query and stored vectors are built from comparable text.
                var queryText = _settings.LowercaseEmbeddingText
                    ? QUALARA.HybridSearch.Services.Embedding.EmbeddingQueryNormalizer.Normalize(q)
                    : q;
                var queryVector = await _embeddingService.GenerateEmbeddingAsync(queryText, default);
                // The elapsed time so far is the embedding time; retrieval time is derived below
                // by subtracting it from the later reading.
                var embedMs = sw.ElapsedMilliseconds;

                // The hit count is the smaller of the vector TopN and the instant-search cap, with
                // 8 used when the cap is zero or negative; for example, TopN 20 with cap 0 gives
                // 8, and with cap 5 gives 5.
                var topN = Math.Min(_settings.VectorSearchTopN, _settings.InstantSearchMaxKiHits > 0 ? _settings.InstantSearchMaxKiHits : 8);
                var results = await _vectorStore.SearchAsync(
                    queryVector, topN, _settings.CosineSimilarityThreshold, excludeIds: excludeIds, _workContext.WorkingLanguage.Id, default);
                var searchMs = sw.ElapsedMilliseconds - embedMs;

                // Fetch product info + primary picture:
                //   (a) prefer Product.MainPictureId (single batch lookup)
                //   (b) fall back to the first ProductMediaFile by DisplayOrder
                //       for any product without a resolvable MainPictureId
                var productIds = results.Select(r => r.ProductId).ToArray();
                var productInfos = new Dictionary<int, (int? PictureId, string ShortDescription)>();
                var productData = new Dictionary<int, Product>();
                if (productIds.Length > 0)
                {
                    // Only published, undeleted products visible at least in search results are
                    // loaded; hits that fail this filter never enter productInfos and are dropped
                    // from the final list.
                    var productEntities = await _db.Products.AsNoTracking()
                        .Where(p => productIds.Contains(p.Id) && p.Published && !p.Deleted && p.Visibility <= Smartstore.Core.Catalog.Products.ProductVisibility.SearchResults)
                        .ToListAsync();
                    foreach (var product in productEntities)
                    {
                        productInfos[product.Id] = (product.MainPictureId, product.ShortDescription);
                        productData[product.Id] = product;
                    }
                }

                // Batch URL lookup: product IDs → URL slugs
                Dictionary<int, string> slugs;
                if (productIds.Length > 0)
                {
                    // When both a language-specific and a language-neutral (LanguageId 0) slug
                    // exist, descending LanguageId picks the language-specific one, provided the
                    // working language ID is positive.
                    slugs = await _db.UrlRecords
                        .AsNoTracking()
                        .Where(u => u.EntityName == "Product" && productIds.Contains(u.EntityId) && u.IsActive && (u.LanguageId == _workContext.WorkingLanguage.Id || u.LanguageId == 0))
                        .GroupBy(u => u.EntityId)
                        .Select(g => new { EntityId = g.Key, Slug = g.OrderByDescending(u => u.LanguageId).FirstOrDefault().Slug })
                        .ToDictionaryAsync(x => x.EntityId, x => x.Slug);
                }
                else
                {
                    slugs = new Dictionary<int, string>();
                }

                // ----- BATCH MEDIA LOOKUP -----
                // (1) Products with MainPictureId set: one GetFilesByIdsAsync covers them
                // (2) Products without MainPictureId: one ProductMediaFiles query for the
                //     first-by-DisplayOrder row per product, then one batched file lookup.
                var imageUrls = new Dictionary<int, string>();  // MediaFile.Id → /media/... URL
                // Nullable so that a failure before the count is known is logged as 0 through
                // GetValueOrDefault.
                int? mainPicCount = null;

                // Step 1: products with MainPictureId
                try
                {
                    // A zero or negative MainPictureId is treated as having no main picture.
                    var withMainPic = productInfos.Values.Where(p => p.PictureId.HasValue && p.PictureId.Value > 0).ToArray();
                    var mainPicIds = withMainPic.Select(p => p.PictureId!.Value).Distinct().ToArray();
                    mainPicCount = mainPicIds.Length;
                    if (mainPicIds.Length > 0)
                    {
                        // Files that cannot be loaded, or whose URL cannot be built, simply leave
                        // no entry in imageUrls; the next step treats such products as needing a
                        // fallback.
                        var files = await _mediaService.GetFilesByIdsAsync(mainPicIds, Smartstore.Core.Content.Media.MediaLoadFlags.AsNoTracking);
                        foreach (var fi in files)
                        {
                            var url = GetMediaUrl(fi);
                            if (url != null) imageUrls[fi.Id] = url;
                        }
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        // The logger is resolved per call from request services, and any failure
                        // while logging is swallowed so that the picture fallback still runs.
                        var logger = HttpContext.RequestServices.GetService(typeof(Microsoft.Extensions.Logging.ILogger<VectorSearchController>)) as Microsoft.Extensions.Logging.ILogger;
                        logger?.LogError(ex, "[QUALARA.HybridSearch] VectorSearch MainPictureId batch lookup failed (ids={Count}). Falling through to ProductMediaFile fallback.", mainPicCount.GetValueOrDefault());
                    }
                    catch { }
                }

                // Step 2: products without MainPictureId — first image by DisplayOrder.
                var needsFallback = productInfos.Where(kvp => !kvp.Value.PictureId.HasValue || kvp.Value.PictureId.Value <= 0 || !imageUrls.ContainsKey(kvp.Value.PictureId!.Value))
                    .Select(kvp => kvp.Key)
                    .ToArray();
                var fallbackPictureIds = new Dictionary<int, int>();   // ProductId → MediaFile.Id
                if (needsFallback.Length > 0)
                {
                    try
                    {
                        // Rows come sorted by product, then by DisplayOrder, so the first row seen
                        // per product is its lowest-DisplayOrder image.
                        var pmfRows = await _db.ProductMediaFiles.AsNoTracking()
                            .Where(pmf => needsFallback.Contains(pmf.ProductId))
                            .OrderBy(pmf => pmf.ProductId)
                            .ThenBy(pmf => pmf.DisplayOrder)
                            .Select(pmf => new { pmf.ProductId, pmf.MediaFileId })
                            .ToListAsync();
                        foreach (var row in pmfRows)
                        {
                            if (!fallbackPictureIds.ContainsKey(row.ProductId))
                            {
                                fallbackPictureIds[row.ProductId] = row.MediaFileId;
                            }
                        }

                        // File IDs that already have a URL from Step 1 are not fetched again, and
                        // shared files are fetched once.
                        var missingFileIds = fallbackPictureIds.Values.Where(id => !imageUrls.ContainsKey(id)).Distinct().ToArray();
                        if (missingFileIds.Length > 0)
                        {
                            var extraFiles = await _mediaService.GetFilesByIdsAsync(missingFileIds, Smartstore.Core.Content.Media.MediaLoadFlags.AsNoTracking);
                            foreach (var fi in extraFiles)
                            {
                                var url = GetMediaUrl(fi);
                                if (url != null) imageUrls[fi.Id] = url;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            var logger = HttpContext.RequestServices.GetService(typeof(Microsoft.Extensions.Logging.ILogger<VectorSearchController>)) as Microsoft.Extensions.Logging.ILogger;
                            logger?.LogError(ex, "[QUALARA.HybridSearch] VectorSearch ProductMediaFile fallback failed (productIds={Count}). KI tiles for these products will render without thumbs.", needsFallback.Length);
                        }
                        catch { }
                    }
                }

                // Batch price calculation: compute final prices for the loaded products
                var displayPrices = new Dictionary<int, string>(productData.Count);
                // Discounts are included, and customer and currency are passed as null; the
                // resulting options are reused for every product in the loop.
                var priceOptions = _priceCalculation.CreateDefaultOptions(
                    includeDiscounts: true, customer: null, currency: null, batchContext: null);

                foreach (var product in productData.Values)
                {
                    try
                    {
                        // Prices are calculated one product at a time; a product whose calculation
                        // throws is skipped and simply shows no price.
                        var calcContext = new PriceCalculationContext(product, priceOptions);
                        var pc = await _priceCalculation.CalculatePriceAsync(calcContext);
                        var finalPrice = pc.FinalPrice;
                        // A final price of zero or less is not stored, so free or unpriced
                        // products are returned with a null displayPrice rather than a zero
                        // amount.
                        if (finalPrice.Amount > 0m)
                        {
                            displayPrices[product.Id] = pc.FinalPrice.ToString(null, false, null);
                        }
                    }
                    catch { }
                }

                // The stopwatch stops before the response is built, so searchTimeMs covers
                // embedding, retrieval, database, media and pricing work, but not the projection
                // or the point count query.
                sw.Stop();

                // The order of the vector results is kept, so products stay ranked by similarity
                // even though the database lookups are unordered.
                var products = results
                    .Where(r => productInfos.ContainsKey(r.ProductId))
                    .Select(r =>
                    {
                        var slug = slugs.TryGetValue(r.ProductId, out var s) ? s : null;
                        var (pictureId, shortDesc) = productInfos[r.ProductId];
                        // The main picture URL wins; otherwise the fallback file's URL is used,
                        // and null if neither resolved.
                        var pictureUrl = (pictureId is int pid && pid > 0 && imageUrls.TryGetValue(pid, out var u1))
                            ? u1
                            : (fallbackPictureIds.TryGetValue(r.ProductId, out var fallbackFileId) && imageUrls.TryGetValue(fallbackFileId, out var u2))
                                ? u2
                                : null;
                        string description = null;
                        if (!string.IsNullOrWhiteSpace(shortDesc))
                        {
                            var plain = Smartstore.Utilities.Html.HtmlUtility.StripTags(shortDesc);
                            // HTML is stripped before cutting, so the limit counts visible
                            // characters; a 200-character text becomes its first 120 characters
                            // plus "...", at most 123 in all.
                            description = plain.Length > 120 ? plain[..120] + "..." : plain;
                        }
                        // Formatted price string (respecting currency, locale, VAT, discount)
                        string displayPrice = null;
                        if (displayPrices.TryGetValue(r.ProductId, out var dp))
                        {
                            displayPrice = dp;
                        }
                        // Score is rounded to four decimals, and products without a slug get the
                        // /product/{id} path instead of a slug URL.
                        return new
                        {
                            id = r.ProductId,
                            name = r.Name,
                            score = Math.Round(r.Score, 4),
                            displayPrice = displayPrice,
                            url = slug != null ? Url.Content("~/" + slug) : $"/product/{r.ProductId}",
                            pic = pictureUrl,
                            desc = description
                        };
                    })
                    .ToList();

                // The point count is awaited while the response object is built, so one extra
                // store call is made per successful request.
                return Json(new
                {
                    products = products,
                    embedMs = embedMs,
                    retrievalMs = searchMs,
                    searchTimeMs = sw.ElapsedMilliseconds,
                    embeddingProvider = _embeddingService.ProviderName,
                    vectorProvider = _vectorStore.ProviderName,
                    storeId,
                    vectorCount = await _vectorStore.GetPointCountAsync()
                });
            }
            catch (Exception ex)
            {
                // Any unhandled failure, including in embedding or vector search, still returns
                // the empty products shape, so the client can always read the products array.
                return Json(new { products = Array.Empty<object>(), error = ex.Message });
            }
        }

        /// <summary>
        /// Returns a thumbnail URL for a media file, or null if neither attempt yields one.
        /// </summary>
        private string GetMediaUrl(MediaFileInfo fi)
        {
            if (fi == null) return null;

            string url = null;
            try
            {
                // First attempt asks for an image processed to at most 72 pixels, which suits
                // small result tiles; exceptions are ignored so the second attempt can run.
                url = _mediaService.GetUrl(fi, new ProcessImageQuery { MaxSize = 72 }, null, true);
            }
            catch
            {
            }

            if (string.IsNullOrEmpty(url))
            {
                try
                {
                    // Second attempt requests the URL with a thumbnail size of 0, so a file that
                    // cannot be resized can still show an image.
                    url = _mediaService.GetUrl(fi, 0, null, false);
                }
                catch
                {
                    url = null;
                }
            }

            // Empty strings are turned into null, so callers only need to test for null before
            // storing a URL.
            return string.IsNullOrEmpty(url) ? null : url;
        }
    }
}
