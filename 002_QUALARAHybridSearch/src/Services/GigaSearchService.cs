/*
 * Answers facet-count questions for a set of matched product ids from static in-memory
 * dictionaries instead of per-request database queries. EnsureCache runs first in every public
 * method. It builds six product-keyed lookups (spec options, variant options, categories,
 * manufacturers, delivery time, price) from published, non-deleted products, and rebuilds them
 * once they are 60 minutes old or after ClearCache. The lookups are static, so all instances share
 * them, and _lock keeps rebuilds to one thread at a time. Count methods walk the caller's product
 * ids, look each one up and tally per key; the price methods sort matched prices for cumulative
 * counts and min/max.
 */
using QUALARA.HybridSearch.Configuration;
using Microsoft.Extensions.Logging;
using Smartstore.Caching;
using Smartstore.Core.Catalog;
using Smartstore.Core.Catalog.Attributes;
using Smartstore.Core.Data;
using Microsoft.EntityFrameworkCore;
using System.Diagnostics;

namespace QUALARA.HybridSearch.Services;

/// <summary>
/// ══════════════════════════════════════════════════════════════
/// GigaSearch - In-Memory Count Engine (C#)
/// ══════════════════════════════════════════════════════════════
///
/// Replaces expensive SQL correlated subqueries with pre-loaded
/// Dictionary<ProductId, List<FilterValueId>> lookups.
///
/// ══════════════════════════════════════════════════════════════
/// </summary>
public partial class GigaSearchService
{
    private readonly HybridSearchSettings _settings;
    private readonly SmartDbContext _db;
    private readonly ICacheManager _cache;
    private readonly ILogger<GigaSearchService> _logger;
    /// <summary>
    /// Static because it guards the static lookups shared by every instance, not state of one
    /// instance.
    /// </summary>
    private static readonly object _lock = new();

    // ── In-memory lookup caches (built once from DB) ──

    // ProductId → [SpecOptionId, ...]
    private static Dictionary<int, List<int>>? _specByProduct;

    // ProductId → [(ProductAttributeId, OptionId), ...]
    private static Dictionary<int, List<(int AttrId, int OptionId)>>? _variantByProduct;

    // ProductId → [CategoryId, ...]
    private static Dictionary<int, List<int>>? _categoryByProduct;

    // ProductId → [ManufacturerId, ...]
    private static Dictionary<int, List<int>>? _manufacturerByProduct;

    // ProductId → DeliveryTimeId
    private static Dictionary<int, int>? _deliveryByProduct;

    // ProductId → Price (for even price calculations)
    private static Dictionary<int, double>? _priceByProduct;

    // Cache validity
    private static DateTime _cacheBuiltUtc = DateTime.MinValue;
    /// <summary>
    /// Set only after a full build; together with _cacheBuiltUtc it decides in EnsureCache whether
    /// a rebuild is due.
    /// </summary>
    private static bool _cacheLoaded = false;

    public GigaSearchService(
        SmartDbContext db,
        ICacheManager cache,
        HybridSearchSettings settings,
        ILogger<GigaSearchService> logger)
    {
        _db = db;
        _cache = cache;
        _settings = settings;
        _logger = logger;
    }

    // ══════════════════════════════════════════
    // INITIALIZATION - Build all in-memory caches
    // ══════════════════════════════════════════

    private void EnsureCache()
    {
        // Fast path without the lock: a cache built 59 minutes ago is reused, one built 60 minutes
        // ago is rebuilt.
        if (_cacheLoaded && (DateTime.UtcNow - _cacheBuiltUtc).TotalMinutes < 60)
            return;

        // Only one thread rebuilds; threads waiting here re-check after it finishes and return
        // without building again.
        lock (_lock)
        {
            // Double-check after acquiring lock
            if (_cacheLoaded && (DateTime.UtcNow - _cacheBuiltUtc).TotalMinutes < 60)
                return;

            var sw = Stopwatch.StartNew();
            BuildAllCaches();
            // The flag and timestamp change only after BuildAllCaches returns, so if a query
            // throws they stay as they were and the next call retries the build.
            _cacheLoaded = true;
            _cacheBuiltUtc = DateTime.UtcNow;
            _logger.LogInformation("HybridSearch GigaSearch: All caches built in {Ms}ms", sw.ElapsedMilliseconds);
        }
    }

    /// <summary>
    /// Runs six queries in sequence and stores each finished dictionary in its static field as soon
    /// as it is built. The first four group flat mapping rows by product id; the last two map each
    /// product to a single value.
    /// </summary>
    private void BuildAllCaches()
    {
        // ── 1. Product → Specification Attribute Options ──
        var specMappings = _db.ProductSpecificationAttributes
            .AsNoTracking()
            .Where(psam => psam.SpecificationAttributeOption.SpecificationAttribute.AllowFiltering
                && psam.Product.Published && !psam.Product.Deleted)
            .Select(psam => new { psam.ProductId, psam.SpecificationAttributeOptionId })
            .ToList();

        // One list per product, created the first time that product appears; a product without a
        // filterable spec option gets no key, and the count methods then skip it.
        var specByProduct = new Dictionary<int, List<int>>();
        foreach (var m in specMappings)
        {
            if (!specByProduct.TryGetValue(m.ProductId, out var list))
            {
                list = new List<int>(4);
                specByProduct[m.ProductId] = list;
            }
            list.Add(m.SpecificationAttributeOptionId);
        }
        _specByProduct = specByProduct;
        _logger.LogInformation("HybridSearch GigaSearch: {Count} spec mappings ({Products} products)",
            specMappings.Count, specByProduct.Count);

        // ── 2. Product → Variant Attribute Options (the id of the value's "vv" facet document: the first value per attribute and name) ──
        var listControlTypeIds = new[] { (int)AttributeControlType.DropdownList, (int)AttributeControlType.RadioList, (int)AttributeControlType.Checkboxes, (int)AttributeControlType.ColorSquares };
        // Maps each (attribute, value name) pair to the smallest value id among filterable
        // list-type attributes, e.g. values named Red with ids 12 and 40 on attribute 3 both map
        // to 12, so they are counted as one facet value.
        var facetValueIds = _db.ProductVariantAttributeValues
            .AsNoTracking()
            .Where(x => x.ProductVariantAttribute.ProductAttribute.AllowFiltering && listControlTypeIds.Contains(x.ProductVariantAttribute.AttributeControlTypeId))
            .GroupBy(x => new { x.ProductVariantAttribute.ProductAttributeId, x.Name })
            .Select(g => new { g.Key.ProductAttributeId, g.Key.Name, Id = g.Min(x => x.Id) })
            .ToDictionary(x => (x.ProductAttributeId, x.Name), x => x.Id);
        // Unlike facetValueIds, this query keeps values of every attribute and control type,
        // limited only to published, non-deleted products.
        var variantMappings = _db.ProductVariantAttributeValues
            .AsNoTracking()
            .Where(pvav => pvav.ProductVariantAttribute.Product.Published && !pvav.ProductVariantAttribute.Product.Deleted)
            .Select(pvav => new
            {
                ProductId = pvav.ProductVariantAttribute.ProductId,
                AttrId = pvav.ProductVariantAttribute.ProductAttributeId,
                OptionId = pvav.Id,
                pvav.Name
            })
            .ToList();

        var variantByProduct = new Dictionary<int, List<(int, int)>>();
        foreach (var m in variantMappings)
        {
            if (!variantByProduct.TryGetValue(m.ProductId, out var list))
            {
                list = new List<(int, int)>(4);
                variantByProduct[m.ProductId] = list;
            }
            // Stores the shared id from facetValueIds when the (attribute, name) pair is there,
            // otherwise the value's own id, e.g. a value of a non-filterable attribute keeps its
            // own id.
            list.Add((m.AttrId, facetValueIds.GetValueOrDefault((m.AttrId, m.Name), m.OptionId)));
        }
        _variantByProduct = variantByProduct;
        _logger.LogInformation("HybridSearch GigaSearch: {Count} variant mappings ({Products} products)",
            variantMappings.Count, variantByProduct.Count);

        // ── 3. Product → Categories ──
        var catMappings = _db.ProductCategories
            .AsNoTracking()
            .Where(pc => pc.Category.Published && pc.Product.Published && !pc.Product.Deleted)
            .Select(pc => new { pc.ProductId, pc.CategoryId })
            .ToList();

        // Only published categories were loaded, so products mapped only to unpublished ones get
        // no key.
        var categoryByProduct = new Dictionary<int, List<int>>();
        foreach (var m in catMappings)
        {
            if (!categoryByProduct.TryGetValue(m.ProductId, out var list))
            {
                list = new List<int>(2);
                categoryByProduct[m.ProductId] = list;
            }
            list.Add(m.CategoryId);
        }
        _categoryByProduct = categoryByProduct;

        // ── 4. Product → Manufacturers ──
        var manufMappings = _db.ProductManufacturers
            .AsNoTracking()
            .Where(pm => pm.Manufacturer.Published && pm.Product.Published && !pm.Product.Deleted)
            .Select(pm => new { pm.ProductId, pm.ManufacturerId })
            .ToList();

        // Products usually have a single manufacturer, hence the initial list capacity of 1; more
        // are still added.
        var manufacturerByProduct = new Dictionary<int, List<int>>();
        foreach (var m in manufMappings)
        {
            if (!manufacturerByProduct.TryGetValue(m.ProductId, out var list))
            {
                list = new List<int>(1);
                manufacturerByProduct[m.ProductId] = list;
            }
            list.Add(m.ManufacturerId);
        }
        _manufacturerByProduct = manufacturerByProduct;

        // ── 5. Product → DeliveryTime ──
        _deliveryByProduct = _db.Products
            .AsNoTracking()
            .Where(p => p.Published && !p.Deleted && p.DeliveryTimeId != null && p.DeliveryTimeId > 0)
            .Select(p => new { p.Id, DeliveryTimeId = p.DeliveryTimeId!.Value })
            .ToDictionary(x => x.Id, x => x.DeliveryTimeId);

        // ── 6. Product → Price (for even price ranges) ──
        _priceByProduct = _db.Products
            .AsNoTracking()
            .Where(p => p.Published && !p.Deleted && p.Price > 0)
            .Select(p => new { p.Id, p.Price })
            .ToDictionary(x => x.Id, x => (double)x.Price);
    }

    /// <summary>
    /// Invalidate all caches
    /// </summary>
    public void ClearCache()
    {
        // Only the flag is reset under the lock; the old dictionaries stay readable until the next
        // EnsureCache call rebuilds them.
        lock (_lock)
        {
            _cacheLoaded = false;
        }
        // Also drops entries whose keys match hybridsearch:giga:* from the shared cache manager.
        _cache.RemoveByPattern("hybridsearch:giga:*");
        _logger.LogDebug("HybridSearch GigaSearch: All caches cleared.");
    }

    // ══════════════════════════════════════════
    // COUNT FUNCTIONS - O(matched_products) each
    // ══════════════════════════════════════════

    /// <summary>
    /// Get all (ProductId, SpecOptionId) pairs from the in-memory lookup.
    /// </summary>
    public List<(int ProductId, int OptionId)> GetProductSpecOptionMappings()
    {
        // Flattens the spec lookup into one pair per mapping, e.g. a product with three options
        // yields three pairs.
        EnsureCache();
        var mappings = new List<(int, int)>();
        foreach (var kvp in _specByProduct!)
            foreach (var optionId in kvp.Value)
                mappings.Add((kvp.Key, optionId));
        return mappings;
    }

    /// <summary>
    /// Count products per spec option for given product IDs
    /// </summary>
    public Dictionary<int, int> CountProductsPerSpecOption(HashSet<int> productIds, HashSet<int>? optionIds, int minCount = 0)
    {
        EnsureCache();
        var results = new Dictionary<int, int>();

        foreach (var pid in productIds)
        {
            // Ids with no entry (unpublished, deleted, or without filterable spec options) add
            // nothing.
            if (!_specByProduct!.TryGetValue(pid, out var opts)) continue;
            foreach (var oid in opts)
            {
                // A null optionIds counts every option; otherwise only listed ids are tallied.
                if (optionIds != null && !optionIds.Contains(oid)) continue;
                // TryGetValue leaves curr at 0 for a new key, so the first hit stores 1.
                results.TryGetValue(oid, out var curr);
                results[oid] = curr + 1;
            }
        }

        // Drops options with fewer products than minCount; 0 or a negative value keeps all. Keys
        // are copied to a list first so the dictionary is not changed while the query still
        // enumerates it.
        if (minCount > 0)
        {
            foreach (var key in results.Where(kvp => kvp.Value < minCount).Select(kvp => kvp.Key).ToList())
                results.Remove(key);
        }

        return results;
    }

    /// <summary>
    /// Count ALL spec options (no ID filter) - used for initial left panel
    /// </summary>
    public Dictionary<int, int> CountAllSpecOptions(HashSet<int> productIds)
    {
        // Same as CountProductsPerSpecOption with no option filter and no threshold.
        return CountProductsPerSpecOption(productIds, null, 0);
    }

    /// <summary>
    /// Get all (ProductId, AttrId, OptionId) variant mappings from the in-memory lookup
    /// </summary>
    public List<(int ProductId, int AttrId, int OptionId)> GetProductVariantMappings()
    {
        // One triple per stored value; the option id is the shared facet id chosen in
        // BuildAllCaches, not always the value's own id.
        EnsureCache();
        var mappings = new List<(int, int, int)>();
        foreach (var kvp in _variantByProduct!)
            foreach (var (attrId, optionId) in kvp.Value)
                mappings.Add((kvp.Key, attrId, optionId));
        return mappings;
    }

    /// <summary>
    /// Count products per variant option for given product IDs
    /// </summary>
    public Dictionary<(int AttrId, int OptionId), int> CountProductsPerVariantOption(HashSet<int> productIds, int minCount = 0)
    {
        EnsureCache();
        var results = new Dictionary<(int, int), int>();

        foreach (var pid in productIds)
        {
            if (!_variantByProduct!.TryGetValue(pid, out var vars)) continue;
            foreach (var (attrId, optionId) in vars)
            {
                // Keyed by attribute and option together, so equal value ids under different
                // attributes are counted apart.
                var key = (attrId, optionId);
                results.TryGetValue(key, out var curr);
                results[key] = curr + 1;
            }
        }

        // Same threshold rule as for spec options.
        if (minCount > 0)
        {
            foreach (var key in results.Where(kvp => kvp.Value < minCount).Select(kvp => kvp.Key).ToList())
                results.Remove(key);
        }

        return results;
    }

    /// <summary>
    /// Count products per category for given product IDs
    /// </summary>
    public Dictionary<int, int> CountProductsPerCategory(HashSet<int> productIds)
    {
        EnsureCache();
        var results = new Dictionary<int, int>();
        foreach (var pid in productIds)
        {
            // Each product adds one to every category it is mapped to, so category totals can
            // exceed the number of products.
            if (!_categoryByProduct!.TryGetValue(pid, out var cats)) continue;
            foreach (var cid in cats)
            {
                results.TryGetValue(cid, out var curr);
                results[cid] = curr + 1;
            }
        }
        return results;
    }

    /// <summary>
    /// Count products per manufacturer for given product IDs
    /// </summary>
    public Dictionary<int, int> CountProductsPerManufacturer(HashSet<int> productIds)
    {
        EnsureCache();
        var results = new Dictionary<int, int>();
        foreach (var pid in productIds)
        {
            // Products without a published manufacturer mapping are skipped.
            if (!_manufacturerByProduct!.TryGetValue(pid, out var mfrs)) continue;
            foreach (var mid in mfrs)
            {
                results.TryGetValue(mid, out var curr);
                results[mid] = curr + 1;
            }
        }
        return results;
    }

    /// <summary>
    /// Count products per delivery time for given product IDs
    /// </summary>
    public Dictionary<int, int> CountProductsPerDeliveryTime(HashSet<int> productIds)
    {
        EnsureCache();
        var results = new Dictionary<int, int>();
        foreach (var pid in productIds)
        {
            // Only products with a delivery time id above zero were cached; others are not counted
            // anywhere.
            if (!_deliveryByProduct!.TryGetValue(pid, out var did)) continue;
            results.TryGetValue(did, out var curr);
            results[did] = curr + 1;
        }
        return results;
    }

    /// <summary>
    /// Count products per even price point - uses sorted price array + binary search
    /// </summary>
    public Dictionary<int, long> CountProductsPerEvenPrice(HashSet<int> productIds, IEnumerable<int> pricePoints)
    {
        EnsureCache();
        // Returns an empty result for null or empty input, without any entry for the price points.
        if (productIds == null || productIds.Count == 0)
            return new Dictionary<int, long>();

        // Build sorted price array from matched products
        var prices = new double[productIds.Count];
        // prices is sized for every matched id, but idx counts only those with a cached price;
        // sorting and searching stay within 0..idx so unfilled slots are ignored.
        int idx = 0;
        foreach (var pid in productIds)
        {
            // Only prices above zero were cached, so unpriced products are left out of every
            // count.
            if (_priceByProduct!.TryGetValue(pid, out var price))
                prices[idx++] = price;
        }
        Array.Sort(prices, 0, idx);

        var results = new Dictionary<int, long>();
        foreach (var pp in pricePoints)
        {
            // For prices [5, 10, 10, 20] and point 7 the search misses, and ~result is the
            // insertion index 1, giving one product.
            var cnt = Array.BinarySearch(prices, 0, idx, (double)pp);
            // For point 10 the search may land on index 1 or 2; the walk forward reaches 3 either
            // way, so equal prices are all included.
            if (cnt < 0) cnt = ~cnt; // index of next larger
            else while (cnt < idx && prices[cnt] == pp) cnt++; // include every exact match
            // The value is the number of matched products priced at or below the point, so counts
            // grow with the point.
            results[pp] = cnt;
        }

        return results;
    }

    /// <summary>
    /// Get min/max price from matched products
    /// </summary>
    public (double Min, double Max) GetMinMaxPrice(HashSet<int> productIds)
    {
        EnsureCache();
        if (productIds == null || productIds.Count == 0) return (0, 0);

        // max can start at 0 because every cached price is above zero.
        double min = double.MaxValue, max = 0;
        foreach (var pid in productIds)
        {
            if (_priceByProduct!.TryGetValue(pid, out var price))
            {
                if (price < min) min = price;
                if (price > max) max = price;
            }
        }
        // min still at MaxValue means no matched product had a price, which yields (0, 0) like
        // empty input.
        return min == double.MaxValue ? (0, 0) : (min, max);
    }
}
