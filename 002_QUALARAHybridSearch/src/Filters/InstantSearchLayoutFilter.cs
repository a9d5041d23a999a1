/*
 * Changes how the instant-search overlay renders and fills gaps in its data before the view runs.
 * It only acts on partial-view results whose model is a SearchResultModel and whose request path
 * contains "instantsearch". For those it points the result at the module's own view and, when
 * search time display is on, copies timing values from HttpContext.Items into ViewData. It then
 * fills in top products that lack an image, using their lowest-DisplayOrder media file, and
 * products that lack a positive price, using a live price calculation. All changes are made in
 * place on the model and view result, so they must finish before next() renders the view.
 */
using QUALARA.HybridSearch.Configuration;
using QUALARA.HybridSearch.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Smartstore;
using Smartstore.Web.Models.Catalog;
using Smartstore.Web.Models.Media;
using Smartstore.Web.Models.Search;
using Microsoft.EntityFrameworkCore;
using Smartstore.Core.Catalog.Products;
using Smartstore.Core.Catalog.Pricing;
using Smartstore.Core.Content.Media;
using Smartstore.Core.Data;
using System.Diagnostics;

namespace QUALARA.HybridSearch.Filters;

/// <summary>
/// Result filter for the InstantSearch overlay:
/// - switches the view for instantsearch responses
/// - injects product images into SearchResultModel.TopProducts from the database
/// - calculates live prices for products that have none yet
/// </summary>
public partial class InstantSearchLayoutFilter : IAsyncResultFilter
{
    private readonly HybridSearchSettings _settings;
    private readonly SmartDbContext _db;
    private readonly TrialService _trialService;
    private readonly IMediaService _mediaService;
    private readonly IPriceCalculationService _priceCalculation;

    public InstantSearchLayoutFilter(
        SmartDbContext db,
        HybridSearchSettings settings,
        TrialService trialService,
        IMediaService mediaService,
        IPriceCalculationService priceCalculation)
    {
        _db = db;
        _settings = settings;
        _trialService = trialService;
        _mediaService = mediaService;
        _priceCalculation = priceCalculation;
    }

    public async Task OnResultExecutionAsync(ResultExecutingContext context, ResultExecutionDelegate next)
    {
        // When both flags are off the module is inactive and the result passes through untouched.
        if (!_settings.Enabled && !_settings.EnableVectorSearch)
        {
            await next();
            return;
        }

        // Respect trial expiry / invalid license.
        if (!_trialService.IsOperational())
        {
            // Same pass-through when the trial service does not report operational, so no view
            // swap or enrichment happens.
            await next();
            return;
        }

        // Enrich with images BEFORE the view executes so <img> tags are rendered with pixels.
        if (context.Result is PartialViewResult pvr && pvr.Model is SearchResultModel model
            && context.HttpContext.Request.Path.Value?.Contains("instantsearch", System.StringComparison.OrdinalIgnoreCase) == true)
        {
            // Switch to HybridSearch view
            pvr.ViewName = "/Modules/QUALARA.HybridSearch/Views/Shared/InstantSearch.cshtml";

            // Pass debug info to view
            if (_settings.ShowSearchTime && context.HttpContext.Items.TryGetValue("HybridSearch_StartTicks", out var startTicksObj) && startTicksObj is long startTicks)
            {
                // startTicks is a Stopwatch timestamp stored earlier in the request, so the
                // elapsed time covers search through to this point. The cast truncates, so 12.9 ms
                // becomes 12.
                var elapsed = Stopwatch.GetElapsedTime(startTicks);
                pvr.ViewData["SearchTimeMs"] = (int)elapsed.TotalMilliseconds;
            }

            // Pass detailed performance metrics from request items
            if (_settings.ShowSearchTime)
            {
                // Each metric is copied only if an earlier stage stored it, keeping the stored
                // object as is, so the view must handle absent keys.
                var items = context.HttpContext.Items;
                if (items.TryGetValue("HybridSearch_SearchMs", out var searchMs))
                    pvr.ViewData["PerfSearchMs"] = searchMs;
                if (items.TryGetValue("HybridSearch_SearchHits", out var searchHits))
                    pvr.ViewData["PerfSearchHits"] = searchHits;
                if (items.TryGetValue("HybridSearch_FacetMs", out var facetMs))
                    pvr.ViewData["PerfFacetMs"] = facetMs;
                if (items.TryGetValue("HybridSearch_SpellMs", out var spellMs))
                    pvr.ViewData["PerfSpellMs"] = spellMs;
                if (items.TryGetValue("HybridSearch_FullResultMs", out var fullResultMs))
                    pvr.ViewData["PerfFullResultMs"] = fullResultMs;
                if (items.TryGetValue("HybridSearch_SortedSetMs", out var sortedSetMs))
                    pvr.ViewData["PerfSortedSetMs"] = sortedSetMs;
            }

            if (model.TopProducts?.Items != null && model.TopProducts.Items.Count > 0)
            {
                // Only products without an image are looked up, so images already set upstream are
                // never replaced.
                var productsWithoutImage = model.TopProducts.Items
                    .Where(x => x.Image == null)
                    .ToArray();

                if (productsWithoutImage.Length > 0)
                {
                    var missingIds = productsWithoutImage.Select(x => x.Id).ToArray();

                    // Sorting by ProductId then DisplayOrder makes the first row of each product
                    // its primary image. This is one query for all missing products rather than
                    // one per product.
                    var primaryMedia = await _db.ProductMediaFiles
                        .AsNoTracking()
                        .Where(pmf => missingIds.Contains(pmf.ProductId))
                        .OrderBy(pmf => pmf.ProductId)
                        .ThenBy(pmf => pmf.DisplayOrder)
                        .Select(pmf => new { pmf.ProductId, pmf.MediaFileId })
                        .ToListAsync();

                    // Example: product 7 has file 50 at order 2 and file 40 at order 1; the sorted
                    // list puts 40 first, so 7 maps to 40.
                    var firstByProduct = primaryMedia
                        .GroupBy(p => p.ProductId)
                        .ToDictionary(g => g.Key, g => g.First().MediaFileId);

                    // Distinct because several products may share one media file.
                    var mediaFileIds = firstByProduct.Values.Distinct().ToArray();

                    if (mediaFileIds.Length > 0)
                    {
                        var mediaInfo = await _mediaService.GetFilesByIdsAsync(mediaFileIds, MediaLoadFlags.AsNoTracking);
                        var byId = mediaInfo.ToDictionary(f => f.Id);

                        foreach (var item in productsWithoutImage)
                        {
                            // A product with no media rows, or whose file the media service did
                            // not return, keeps a null image.
                            if (firstByProduct.TryGetValue(item.Id, out var mediaFileId) && byId.TryGetValue(mediaFileId, out var file))
                            {
                                item.Image ??= new ImageModel();
                                item.Image.Populate(file);
                            }
                        }
                    }
                }
            }

            // Live price for products that don't have a price yet.
            if (model.TopProducts?.Items != null && model.TopProducts.Items.Count > 0)
            {
                // All top products are loaded in one untracked query, keyed by Id, for the price
                // pass below.
                var productIds = model.TopProducts.Items.Select(x => x.Id).ToArray();
                var products = await _db.Products.AsNoTracking()
                    .Where(p => productIds.Contains(p.Id))
                    .ToDictionaryAsync(p => p.Id);

                // One options object, with discounts included, is built once and reused for every
                // item.
                var priceOptions = _priceCalculation.CreateDefaultOptions(
                    includeDiscounts: true,
                    customer: null,
                    currency: null,
                    batchContext: null);

                foreach (var item in model.TopProducts.Items)
                {
                    // Skip if Smartstore already provided a price.
                    try
                    {
                        // A null Price makes the comparison false, so such items go on to
                        // calculation. Any exception while reading the price is swallowed and
                        // treated as "no price".
                        if (item.Price?.FinalPrice.Amount > 0m)
                            continue;
                    }
                    catch
                    {
                    }

                    // Items whose product row was not found are left without a computed price.
                    if (!products.TryGetValue(item.Id, out var product))
                        continue;

                    try
                    {
                        var ctx = new PriceCalculationContext(product, priceOptions);
                        var calc = await _priceCalculation.CalculatePriceAsync(ctx);

                        var finalAmount = calc.FinalPrice.Amount;
                        // A zero or negative result is not stored, so the view falls back to
                        // whatever the item already had.
                        if (finalAmount <= 0m)
                            continue;

                        // A missing regular price counts as 0, which fails the check below, so no
                        // old price or saving is set.
                        var regularAmount = calc.RegularPrice?.Amount ?? 0m;

                        // Store resolved price in CustomProperties for the view.
                        item.CustomProperties["HsPrice"] = finalAmount;

                        if (regularAmount > finalAmount)
                        {
                            item.CustomProperties["HsOldPrice"] = regularAmount;
                            // The guard above makes regularAmount greater than a positive
                            // finalAmount, so there is no division by zero. Example: regular 50,
                            // final 40 gives (1 - 0.8) * 100 = 20. Decimal Math.Round rounds
                            // halves to even, so 12.5 becomes 12.
                            var saving = System.Math.Round((1m - finalAmount / regularAmount) * 100m, 0);
                            item.CustomProperties["HsSaving"] = saving;
                        }
                    }
                    catch
                    {
                        // Never fail a search because of price lookup
                    }

                }
            }
        }

        // Every path that does not return early ends here, whether or not the result was changed,
        // and this renders the (possibly switched) view.
        var executed = await next();
    }

}
