/*
 * Builds the catalog search index. CreateWriterContextAsync loads languages, published currencies,
 * stores, non-deleted categories and manufacturers, delivery times, store and role mappings,
 * keyword attributes and translations into one AcquireWriterContext. CollectAsync then reads that
 * context for every product batch. Products are paged by id through an IndexDataSegmenter whose
 * callback loads each batch with its related rows and runs a fixed chain of Add* helpers, each
 * appending fields to one "p" document. Next to the products, CollectAsync returns extra units of
 * facet metadata documents typed "c", "m", "dt", "a", "av", "v" and "vv", each in a one-shot
 * SimpleSegmenter, while _variantValueIds carries variant value ids from the "vv" builder to the
 * product fields.
 */
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using QUALARA.HybridSearch.Configuration;
using Smartstore.Caching;
using Smartstore.Collections;
using Smartstore.Core;
using Smartstore.Core.Catalog;
using Smartstore.Core.Catalog.Attributes;
using Smartstore.Core.Catalog.Brands;
using Smartstore.Core.Catalog.Categories;
using Smartstore.Core.Catalog.Products;
using Smartstore.Core.Common;
using Smartstore.Core.Common.Services;
using Smartstore.Core.Data;
using Smartstore.Core.Identity;
using Smartstore.Core.Localization;
using Smartstore.Core.Search.Facets;
using Smartstore.Core.Search.Indexing;
using Smartstore.Core.Security;
using Smartstore.Core.Stores;
using Smartstore.Scheduling;

namespace QUALARA.HybridSearch.Services.Scope
{
    /// <summary>
    /// Index collector for the Catalog scope (products, categories, manufacturers, delivery times, attributes, etc.)
    /// </summary>
    public partial class CatalogIndexCollector : IIndexCollector
    {
        /// <summary>
        /// Only IndexFullDescription is read from these settings; it decides whether full
        /// descriptions are indexed, in the default language and in every translation.
        /// </summary>
        private readonly HybridSearchSettings _settings;
        /// <summary>
        /// Used both for the bulk loads into the writer context and for the smaller queries made
        /// while documents are built: grouped products' children, specification and variant
        /// translations, and facet counts.
        /// </summary>
        private readonly SmartDbContext _db;
        private readonly ICommonServices _services;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly ILocalizedEntityService _localizedEntityService;
        /// <summary>
        /// Only DeliveryTimeIdForEmptyStock is read, as the delivery time given to out-of-stock
        /// managed products that have none of their own.
        /// </summary>
        private readonly CatalogSettings _catalogSettings;
        private readonly Microsoft.Extensions.Logging.ILogger<CatalogIndexCollector> _logger;
        // (ProductAttributeId, value name) -> id of the group's "vv" facet document (its first value)
        private readonly Dictionary<(int, string), int> _variantValueIds = new();

        public CatalogIndexCollector(
            SmartDbContext db,
            ICommonServices services,
            IGenericAttributeService genericAttributeService,
            ILocalizedEntityService localizedEntityService,
            HybridSearchSettings settings,
            CatalogSettings catalogSettings,
            Microsoft.Extensions.Logging.ILogger<CatalogIndexCollector> logger)
        {
            _db = db;
            _services = services;
            _genericAttributeService = genericAttributeService;
            _localizedEntityService = localizedEntityService;
            _settings = settings;
            _catalogSettings = catalogSettings;
            _logger = logger;
        }

        /// <summary>
        /// Scope key this collector reports through IIndexCollector; the product documents it
        /// writes carry the type "p".
        /// </summary>
        public string Scope => "Catalog";

        /// <summary>
        /// Loads everything the builders need once per run, with AsNoTracking, so later helpers
        /// read dictionaries and multimaps instead of querying per product. Languages and stores
        /// are ordered by DisplayOrder, which sets the order of per-language fields. Only published
        /// currencies are loaded, so prices are indexed only in those. Deleted categories and
        /// manufacturers are left out, so they get neither product fields nor documents of their
        /// own.
        /// </summary>
        public async Task<AcquireWriterContext> CreateWriterContextAsync(
            AcquirementReason reason,
            TaskExecutionContext? taskContext,
            CancellationToken cancelToken = default)
        {
            var context = new AcquireWriterContext(reason, cancelToken)
            {
                Languages = await _db.Languages.AsNoTracking()
                    .OrderBy(x => x.DisplayOrder)
                    .ToListAsync(cancelToken),

                Currencies = await _db.Currencies.AsNoTracking()
                    .Where(x => x.Published)
                    .ToListAsync(cancelToken),

                Stores = await _db.Stores.AsNoTracking()
                    .OrderBy(x => x.DisplayOrder)
                    .ToListAsync(cancelToken),
            };

            // Categories cache
            context.Categories = await _db.Categories.AsNoTracking()
                .Where(x => !x.Deleted)
                .ToDictionaryAsync(x => x.Id, cancelToken);

            // Manufacturers cache
            context.Manufacturers = await _db.Manufacturers.AsNoTracking()
                .Where(x => !x.Deleted)
                .ToDictionaryAsync(x => x.Id, cancelToken);

            // Delivery times cache
            context.DeliveryTimes = await _db.DeliveryTimes.AsNoTracking()
                .ToDictionaryAsync(x => x.Id, cancelToken);

            // Store mappings
            context.StoreMappings = new Multimap<int, int>();
            // Every store mapping for products is loaded at once and grouped per product id;
            // AddStoreMappings reads them only for products flagged LimitedToStores.
            var storeMappings = await _db.StoreMappings.AsNoTracking()
                .Where(x => x.EntityName == nameof(Product))
                .Select(x => new { x.EntityId, x.StoreId })
                .ToListAsync(cancelToken);

            foreach (var mapping in storeMappings)
            {
                // A product mapped to several stores collects all their ids under one key, e.g.
                // product 7 in stores 1 and 3 gives StoreMappings[7] = {1, 3}.
                context.StoreMappings.Add(mapping.EntityId, mapping.StoreId);
            }

            // Customer role mappings
            var allCustomerRoleIds = await _db.CustomerRoles.AsNoTracking()
                .Where(x => x.Active)
                .Select(x => x.Id)
                .ToArrayAsync(cancelToken);
            // Only ids of active roles are kept here; the ACL mappings loaded below are not
            // filtered by role state.
            context.CustomerRoleIds = allCustomerRoleIds;

            context.CustomerRoleMappings = new Multimap<int, int>();
            // ACL records for products, grouped per product id like the store mappings;
            // AddStoreMappings reads them only for products flagged SubjectToAcl.
            var aclRecords = await _db.AclRecords.AsNoTracking()
                .Where(x => x.EntityName == nameof(Product))
                .Select(x => new { x.EntityId, x.CustomerRoleId })
                .ToListAsync(cancelToken);

            foreach (var acl in aclRecords)
            {
                context.CustomerRoleMappings.Add(acl.EntityId, acl.CustomerRoleId);
            }

            // Keywords from GenericAttribute (multi-language)
            context.CustomProperties ??= new Dictionary<string, object?>();

            // StartsWith matches every key beginning with either prefix, so keys that extend a
            // prefix are included too; values from all matching keys of one product end up in one
            // list with no language separation.
            var keywordAttributes = await _db.GenericAttributes.AsNoTracking()
                .Where(x => x.KeyGroup == nameof(Product)
                    && (x.Key.StartsWith("HybridSearch.Product.Keywords") || x.Key.StartsWith("MegaSearch.Product.Keywords")))
                .ToListAsync(cancelToken);

            // Example: three matching attribute rows for product 7 give keywordsByProductId[7] a
            // list of their three values, each still a raw multi-line string that AddKeywordFields
            // splits later.
            var keywordsByProductId = keywordAttributes
                .GroupBy(x => x.EntityId)
                .ToDictionary(g => g.Key, g => g.Select(x => x.Value).ToList());

            // Stored under this exact string; the batch callback in CollectAsync looks it up by
            // the same key and casts it back to Dictionary<int, List<string>>.
            context.CustomProperties["KeywordsByProductId"] = keywordsByProductId;

            // Localized properties
            context.Translations ??= new();

            // Translations for categories, manufacturers and delivery times are loaded whole here,
            // whereas product translations are fetched per batch in CollectAsync and specification
            // and variant names per entity through GetLocalizedValueAsync.
            var catLocalized = await _localizedEntityService.GetLocalizedPropertyCollectionAsync("Category");
            context.Translations["Category"] = catLocalized;

            var mfLocalized = await _localizedEntityService.GetLocalizedPropertyCollectionAsync("Manufacturer");
            context.Translations["Manufacturer"] = mfLocalized;

            var dtLocalized = await _localizedEntityService.GetLocalizedPropertyCollectionAsync("DeliveryTime");
            context.Translations["DeliveryTime"] = dtLocalized;

            return context;
        }

        /// <summary>
        /// Counts non-deleted products, wraps their paging in a segmenter whose callback builds the
        /// product documents batch by batch, and then builds all auxiliary unit documents right
        /// away in this call. Batches are built only when the segmenter invokes the callback, and
        /// each one runs the same Add* chain on the same shared context.
        /// </summary>
        public async Task<IndexCollectorResult> CollectAsync(
            AcquireWriterContext context,
            DateTime? lastIndexedUtc,
            int continueDocumentId)
        {
            var cancelToken = context.CancelToken;

            // This count sizes the segmenter; it uses the same !Deleted filter as the batch query,
            // so both agree on which products are paged.
            var totalCount = await _db.Products
                .AsNoTracking()
                .Where(x => !x.Deleted)
                .CountAsync(cancelToken);

            // Raises the timeout for commands on this DbContext from here on, including the split
            // queries of each batch that load six related collections.
            _db.Database.SetCommandTimeout(TimeSpan.FromMinutes(5));

            // The callback receives skip and take windows; ordering by Id gives every window a
            // fixed position in the product list, so successive batches follow each other without
            // overlap while the product set stays the same.
            var segmenter = new IndexDataSegmenter(totalCount, async (int skip, int take) =>
            {
                // AsSplitQuery runs one SQL query per included collection instead of one large
                // join, so a product's categories, tags, combinations and attributes don't
                // multiply each other's rows.
                var products = await _db.Products
                    .AsNoTracking()
                    .AsSplitQuery()
                    .Include(x => x.ProductCategories)
                    .Include(x => x.ProductManufacturers)
                    .Include(x => x.ProductTags)
                    .Include(x => x.ProductVariantAttributeCombinations)
                    .Include(x => x.ProductSpecificationAttributes)
                    .ThenInclude(x => x.SpecificationAttributeOption)
                    .Include(x => x.ProductVariantAttributes)
                    .ThenInclude(x => x.ProductVariantAttributeValues)
                    .Where(x => !x.Deleted)
                    .OrderBy(x => x.Id)
                    .Skip(skip)
                    .Take(take)
                    .ToListAsync(cancelToken);

                // The ids of this batch only, used below to limit translation and generic
                // attribute loading to the current segment.
                var productIds = products.Select(x => x.Id).ToArray();

                // Product translations are fetched per batch rather than up front, so their memory
                // grows with the segment size, not with the whole catalog.
                var localizedProperties = await _localizedEntityService
                    .GetLocalizedPropertyCollectionAsync(nameof(Product), productIds);

                // Loads generic attributes for all products of the batch in one call instead of
                // one lookup per product.
                await _genericAttributeService.PrefetchAttributesAsync(nameof(Product), productIds);

                // Keywords from GenericAttribute
                var keywordsByProductId = context.CustomProperties?.TryGetValue("KeywordsByProductId", out var kwObj) == true
                    ? (Dictionary<int, List<string>>)kwObj!
                    : new Dictionary<int, List<string>>();

                // One operation per product of the batch; the list order follows the product ids.
                var operations = new List<IIndexOperation>();

                foreach (var product in products)
                {
                    // Checked once per product, so a cancelled run stops between documents instead
                    // of finishing the whole batch.
                    cancelToken.ThrowIfCancellationRequested();

                    // BuildProductDocument must run first because it creates the document; the
                    // helpers after it only append fields, so their order only decides field order
                    // inside the document.
                    var doc = BuildProductDocument(product, context);
                    AddCategoryFields(doc, product, context);
                    AddManufacturerFields(doc, product, context);
                    AddTagFields(doc, product);
                    AddLocalizedFields(doc, product, context, localizedProperties);
                    AddPriceFields(doc, product, context);
                    AddSpecificationAttributeFields(doc, product);
                    AddVariantAttributeFields(doc, product);
                    AddStoreMappings(doc, product, context);
                    AddKeywordFields(doc, product, context, keywordsByProductId);
                    AddVariantSkuFields(doc, product);
                    // Grouped products cost one extra query each here, so batches holding many
                    // grouped products make more round trips.
                    await AddAssociatedProductSkuFieldsAsync(doc, product, cancelToken);

                    operations.Add(new IndexOperation(doc));
                }

                return operations;
            });

            // The second argument is true only when lastIndexedUtc is null; the third is passed as
            // zero.
            var result = new IndexCollectorResult(segmenter, !lastIndexedUtc.HasValue, 0);

            // Extra units: categories, manufacturers, delivery times, attributes
            var categoryOps = await BuildCategoryOperationsAsync(context, cancelToken);
            // Each auxiliary unit is added only when it has documents, and its tag matches the
            // type letter of the documents inside it.
            if (categoryOps.Count > 0)
            {
                result.ExtraIndexUnits.Add(new IndexDataUnit(
                    new SimpleSegmenter(categoryOps), "c"));
            }

            var manufacturerOps = await BuildManufacturerOperationsAsync(context, cancelToken);
            if (manufacturerOps.Count > 0)
            {
                result.ExtraIndexUnits.Add(new IndexDataUnit(
                    new SimpleSegmenter(manufacturerOps), "m"));
            }

            // Delivery times come straight from the context cache, so this builder runs
            // synchronously.
            var deliveryTimeOps = BuildDeliveryTimeOperations(context);
            if (deliveryTimeOps.Count > 0)
            {
                result.ExtraIndexUnits.Add(new IndexDataUnit(
                    new SimpleSegmenter(deliveryTimeOps), "dt"));
            }

            var attrOps = await BuildSpecificationAttributeOperationsAsync(context, cancelToken);
            if (attrOps.Count > 0)
            {
                result.ExtraIndexUnits.Add(new IndexDataUnit(
                    new SimpleSegmenter(attrOps), "a"));
            }

            var attrOptOps = await BuildSpecificationAttributeOptionOperationsAsync(context, cancelToken);
            if (attrOptOps.Count > 0)
            {
                result.ExtraIndexUnits.Add(new IndexDataUnit(
                    new SimpleSegmenter(attrOptOps), "av"));
            }

            var prodAttrOps = await BuildProductAttributeOperationsAsync(context, cancelToken);
            if (prodAttrOps.Count > 0)
            {
                result.ExtraIndexUnits.Add(new IndexDataUnit(
                    new SimpleSegmenter(prodAttrOps), "v"));
            }

            // Built last among the units; this call also fills _variantValueIds, which
            // AddVariantAttributeFields reads whenever a product batch is built.
            var variantValueOps = await BuildVariantValueOperationsAsync(context, cancelToken);
            if (variantValueOps.Count > 0)
            {
                result.ExtraIndexUnits.Add(new IndexDataUnit(
                    new SimpleSegmenter(variantValueOps), "vv"));
            }

            return result;
        }

        /// <summary>
        /// Creates the "p" document with base flags, numbers, dates, the delivery time and the
        /// default-language text fields; translations, prices and relations are added afterwards by
        /// the other helpers.
        /// </summary>
        private IndexDocument BuildProductDocument(Product product, AcquireWriterContext context)
        {
            var doc = new IndexDocument(product.Id, "p");

            // Base fields
            doc.Add(new("published", product.Published));
            doc.Add(new("deleted", product.Deleted));

            // Visibility flags: efficient range filtering
            var visibility = (int)product.Visibility;
            // The document gets its own visibility value and every listed value above it, so a
            // filter on one level finds exactly the products whose own visibility value is at or
            // below that level, without a range query.
            foreach (var v in new[] { (int)ProductVisibility.Full, (int)ProductVisibility.SearchResults, (int)ProductVisibility.ProductPage, (int)ProductVisibility.Hidden }.Where(v => v >= visibility))
            {
                doc.Add(new("visibility", v));
            }

            // A product counts as available when it has stock on hand or when its stock is not
            // managed at all; other inventory methods depend on StockQuantity alone.
            doc.Add(new("available", product.StockQuantity > 0 || product.ManageInventoryMethod == ManageInventoryMethod.DontManageStock));
            doc.Add(new("featured", product.ShowOnHomePage));
            doc.Add(new("typeid", (int)product.ProductType));
            doc.Add(new("parentid", product.ParentGroupedProductId));
            doc.Add(new("displayorder", product.DisplayOrder));
            doc.Add(new("condition", (int)product.Condition));
            doc.Add(new("stockquantity", product.StockQuantity));
            doc.Add(new("createdon", product.CreatedOnUtc));
            // Average approved rating; e.g. a rating sum of 14 over 3 reviews gives 4.67. With no
            // reviews the value is 0.0, which also avoids dividing by zero.
            doc.Add(new("rating", product.ApprovedTotalReviews > 0 ? (double)product.ApprovedRatingSum / product.ApprovedTotalReviews : 0.0));
            doc.Add(new("reviewcount", product.ApprovedTotalReviews));
            doc.Add(new("shipenabled", product.IsShippingEnabled));
            doc.Add(new("shipfree", product.IsFreeShipping));
            doc.Add(new("taxexempt", product.IsTaxExempt));
            doc.Add(new("esd", product.IsEsd));
            doc.Add(new("discount", product.HasDiscountsApplied));
            doc.Add(new("download", product.IsDownload));
            doc.Add(new("recurring", product.IsRecurring));
            doc.Add(new("showonhomepage", product.ShowOnHomePage));
            // Open-ended availability is written as DateTime.MinValue and DateTime.MaxValue, so a
            // range filter around the current time matches products without a start or end date.
            doc.Add(new("availablestart", product.AvailableStartDateTimeUtc ?? DateTime.MinValue));
            doc.Add(new("availableend", product.AvailableEndDateTimeUtc ?? DateTime.MaxValue));

            var deliveryTimeId = product.DeliveryTimeId ?? 0;
            // The product's own delivery time wins; the fallback applies only when it has none
            // (null or 0).
            if (deliveryTimeId == 0)
            {
                // Example: no own delivery time, stock managed, stock 0 and a configured fallback
                // of 4 give deliveryid 4; with stock 3, or with stock not managed, no deliveryid
                // field is written.
                if (_catalogSettings.DeliveryTimeIdForEmptyStock.HasValue && product.ManageInventoryMethod == ManageInventoryMethod.ManageStock && product.StockQuantity <= 0)
                {
                    deliveryTimeId = _catalogSettings.DeliveryTimeIdForEmptyStock.Value;
                }
            }

            if (deliveryTimeId > 0)
            {
                doc.Add(new("deliveryid", deliveryTimeId));
            }

            // Standard multi-language fields
            doc.Add(new IndexField("name", product.Name ?? string.Empty).Analyze(true));

            // name_na: non-analyzed copy of the name
            doc.Add(new IndexField("name_na", product.Name ?? string.Empty));

            // Identifier fields are written only when set; AddVariantSkuFields and
            // AddAssociatedProductSkuFieldsAsync can add more values under the same field names.
            if (!product.Sku.IsEmpty())
                doc.Add(new IndexField("sku", product.Sku).Analyze(true));

            if (!product.Gtin.IsEmpty())
                doc.Add(new IndexField("gtin", product.Gtin).Analyze(true));

            if (!product.ManufacturerPartNumber.IsEmpty())
                doc.Add(new IndexField("mpn", product.ManufacturerPartNumber).Analyze(true));

            // The short description is passed on with RemoveTags set on the field, whereas the
            // full and meta descriptions are converted with ExtractPlainText before indexing.
            if (!product.ShortDescription.IsEmpty())
                doc.Add(new IndexField("shortdescription", product.ShortDescription).Analyze(true).RemoveTags(true));

            // Indexed only when the setting is on, and skipped when nothing but whitespace is left
            // after HTML is stripped, e.g. markup holding only images.
            if (_settings.IndexFullDescription && !product.FullDescription.IsEmpty())
            {
                var plain = HtmlContentHelper.ExtractPlainText(product.FullDescription);
                if (!string.IsNullOrWhiteSpace(plain))
                    doc.Add(new IndexField("fulldescription", plain).Analyze(true));
            }

            // Unlike the full description, the meta description is indexed regardless of settings
            // whenever it has text after stripping.
            if (!product.MetaDescription.IsEmpty())
            {
                var plain = HtmlContentHelper.ExtractPlainText(product.MetaDescription);
                if (!string.IsNullOrWhiteSpace(plain))
                    doc.Add(new IndexField("metadescription", plain).Analyze(true));
            }

            return doc;
        }

        /// <summary>
        /// Runs once per loaded language in DisplayOrder and adds that language's translated name
        /// and descriptions as language-bound fields; missing or blank translations add nothing,
        /// except for the non-analyzed name, which is written for every language.
        /// </summary>
        private void AddLocalizedFields(IndexDocument doc, Product product, AcquireWriterContext context, LocalizedPropertyCollection localizedProperties)
        {
            foreach (var lang in context.Languages)
            {
                // Name (analyzed + non-analyzed copy per culture)
                var translatedName = localizedProperties.GetValue(lang.Id, product.Id, nameof(product.Name));
                if (!string.IsNullOrWhiteSpace(translatedName))
                {
                    doc.Add(new IndexField(lang, "name", translatedName).Analyze(true));
                }

                // When a language has no translated name, its name_na field gets the default name;
                // e.g. with no translation for culture de-DE and name "Shoe", name_na_de-DE is
                // "Shoe". So each culture's non-analyzed name field holds a value for every
                // product.
                doc.Add(new IndexField($"name_na_{lang.LanguageCulture}",
                    !translatedName.IsEmpty() ? translatedName : product.Name ?? string.Empty));

                // ShortDescription
                var translatedShortDesc = localizedProperties.GetValue(lang.Id, product.Id, nameof(product.ShortDescription));
                if (!string.IsNullOrWhiteSpace(translatedShortDesc))
                {
                    doc.Add(new IndexField(lang, "shortdescription", translatedShortDesc).Analyze(true).RemoveTags(true));
                }

                // FullDescription
                if (_settings.IndexFullDescription)
                {
                    // Full description translations follow the same setting as the default full
                    // description, so switching it off removes both.
                    var transFullDesc = localizedProperties.GetValue(lang.Id, product.Id, nameof(product.FullDescription));
                    if (!string.IsNullOrWhiteSpace(transFullDesc))
                    {
                        var plain = HtmlContentHelper.ExtractPlainText(transFullDesc);
                        if (!string.IsNullOrWhiteSpace(plain))
                        {
                            doc.Add(new IndexField(lang, "fulldescription", plain).Analyze(true));
                        }
                    }
                }

                // MetaDescription
                var transMetaDesc = localizedProperties.GetValue(lang.Id, product.Id, nameof(product.MetaDescription));
                if (!string.IsNullOrWhiteSpace(transMetaDesc))
                {
                    var plain = HtmlContentHelper.ExtractPlainText(transMetaDesc);
                    if (!string.IsNullOrWhiteSpace(plain))
                    {
                        doc.Add(new IndexField(lang, "metadescription", plain).Analyze(true));
                    }
                }

            }
        }

        /// <summary>
        /// Writes one price field and one even-price field per published currency, using the base
        /// price or the active special price converted by the currency's rate.
        /// </summary>
        private void AddPriceFields(IndexDocument doc, Product product, AcquireWriterContext context)
        {
            foreach (var currency in context.Currencies)
            {
                var price = product.Price;
                // The special price counts only inside its date window, checked against the
                // current UTC time at indexing, so the indexed price reflects the state at the
                // time the batch was built.
                if (product.SpecialPrice.HasValue)
                {
                    // Only apply special price if date range is valid
                    var now = DateTime.UtcNow;
                    // A missing start or end date leaves that side of the window open; with
                    // neither date set, any special price always applies.
                    if ((!product.SpecialPriceStartDateTimeUtc.HasValue || product.SpecialPriceStartDateTimeUtc.Value <= now) &&
                        (!product.SpecialPriceEndDateTimeUtc.HasValue || product.SpecialPriceEndDateTimeUtc.Value >= now))
                    {
                        price = product.SpecialPrice.Value;
                    }
                }

                // Example: price 20, an active special price of 15 and a rate of 1.1 give 16.5 in
                // that currency.
                price *= currency.Rate; // the price in this currency

                var currencyCode = currency.CurrencyCode.ToLowerInvariant();
                // Field names embed the lowercased currency code, e.g. price_c-eur, so every
                // currency has its own price field.
                doc.Add(new IndexField($"price_c-{currencyCode}", (double)price));

                // Even price facet: round price to a "nice" boundary for cleaner facet grouping
                var evenPrice = (int)FacetUtility.MakePriceEven((double)price);
                // The value from FacetUtility.MakePriceEven is truncated to int before it is
                // stored.
                doc.Add(new IndexField($"evenprice_c-{currencyCode}", evenPrice));
            }
        }

        /// <summary>
        /// Rounds up to a step that grows with the amount: 1 up to 10, 5 up to 100, 10 up to 1000
        /// and 50 beyond. Examples: 7.2 gives 8, 37 gives 40, 250.5 gives 260 and 1234 gives 1250;
        /// zero and negative prices give 0.
        /// </summary>
        private static decimal MakePriceEven(decimal price)
        {
            if (price <= 0) return 0;
            if (price <= 10) return Math.Ceiling(price);
            if (price <= 100) return Math.Ceiling(price / 5) * 5;
            if (price <= 1000) return Math.Ceiling(price / 10) * 10;
            return Math.Ceiling(price / 50) * 50;
        }

        /// <summary>
        /// Only assignments to categories that are in the context (not deleted) and published add
        /// fields; for each one the id, featured split, tree path, display order and category names
        /// up the tree are written.
        /// </summary>
        private void AddCategoryFields(IndexDocument doc, Product product, AcquireWriterContext context)
        {
            var hasCategory = false;

            if (product.ProductCategories != null)
            {
                foreach (var pc in product.ProductCategories)
                {
                    if (context.Categories.TryGetValue(pc.CategoryId, out var category) && category.Published)
                    {
                        hasCategory = true;
                        var catId = pc.CategoryId;
                        // Stored, so the category ids can be read back from the document and not
                        // just filtered on.
                        doc.Add(new IndexField("categoryid", catId).Store(true));

                        if (pc.IsFeaturedProduct)
                        {
                            doc.Add(new IndexField("featuredcategoryid", catId));
                        }
                        else
                        {
                            doc.Add(new IndexField("notfeaturedcategoryid", catId));
                        }

                        // A category without a TreePath still adds its id and names; only the
                        // three path fields are skipped.
                        if (category.TreePath != null)
                        {
                            doc.Add(new IndexField("categorypath", category.TreePath));

                            if (pc.IsFeaturedProduct)
                            {
                                doc.Add(new IndexField("featuredcategorypath", category.TreePath));
                            }
                            else
                            {
                                doc.Add(new IndexField("notfeaturedcategorypath", category.TreePath));
                            }
                        }

                        // Each category gets its own order field; e.g. a product at display order
                        // 3 in category 12 gets categoryorder12 = 3.
                        doc.Add(new IndexField($"categoryorder{catId}", pc.DisplayOrder));

                        // Walk up the category tree and add category names
                        var loopId = catId;
                        var currentCat = category;
                        // Walks from the assigned category up through its parents; it stops at a
                        // root (no parent or parent id 0), at a category listing itself as parent,
                        // or at a parent missing from the context, such as a deleted one.
                        while (true)
                        {
                            // Unpublished ancestors contribute no name, but the walk still climbs
                            // past them, so published categories above them do contribute.
                            if (currentCat.Published)
                            {
                                doc.Add(new IndexField("category", currentCat.Name ?? string.Empty).Analyze(true));
                            }

                            var parent = currentCat.ParentId ?? 0;
                            if (parent <= 0 || parent == loopId)
                            {
                                break;
                            }
                            loopId = parent;

                            if (!context.Categories.TryGetValue(loopId, out currentCat))
                            {
                                break;
                            }
                        }
                    }
                }
            }

            // Products without a published category get id 0 and empty paths, so filters for
            // uncategorized products have a value to match.
            if (!hasCategory)
            {
                doc.Add(new IndexField("categoryid", 0));
                doc.Add(new IndexField("featuredcategoryid", 0));
                doc.Add(new IndexField("notfeaturedcategoryid", 0));
                doc.Add(new IndexField("categorypath", string.Empty));
                doc.Add(new IndexField("featuredcategorypath", string.Empty));
                doc.Add(new IndexField("notfeaturedcategorypath", string.Empty));
            }
        }

        /// <summary>
        /// Follows the category logic without a tree walk: only assignments to loaded, published
        /// manufacturers add id, featured split, name and order fields, and products without one
        /// get 0 placeholders.
        /// </summary>
        private void AddManufacturerFields(IndexDocument doc, Product product, AcquireWriterContext context)
        {
            var hasManufacturer = false;

            if (product.ProductManufacturers != null)
            {
                foreach (var pm in product.ProductManufacturers)
                {
                    if (context.Manufacturers.TryGetValue(pm.ManufacturerId, out var manufacturer) && manufacturer.Published)
                    {
                        hasManufacturer = true;
                        var manufId = pm.ManufacturerId;

                        doc.Add(new IndexField("manufacturerid", manufId).Store(true));

                        if (pm.IsFeaturedProduct)
                        {
                            doc.Add(new IndexField("featuredmanufacturerid", manufId));
                        }
                        else
                        {
                            doc.Add(new IndexField("notfeaturedmanufacturerid", manufId));
                        }

                        doc.Add(new IndexField("manufacturer", manufacturer.Name ?? string.Empty).Analyze(true));
                        // Per-manufacturer order field, e.g. display order 2 at manufacturer 5
                        // gives manufacturerorder5 = 2.
                        doc.Add(new IndexField($"manufacturerorder{manufId}", pm.DisplayOrder));
                    }
                }
            }

            if (!hasManufacturer)
            {
                doc.Add(new IndexField("manufacturerid", 0));
                doc.Add(new IndexField("featuredmanufacturerid", 0));
                doc.Add(new IndexField("notfeaturedmanufacturerid", 0));
            }
        }

        /// <summary>
        /// Only published tags add their id and analyzed name; a product with none gets tagid 0.
        /// </summary>
        private void AddTagFields(IndexDocument doc, Product product)
        {
            var hasTag = false;

            if (product.ProductTags != null)
            {
                foreach (var tag in product.ProductTags)
                {
                    if (tag.Published)
                    {
                        hasTag = true;
                        doc.Add(new IndexField("tagid", tag.Id));
                        doc.Add(new IndexField("tagname", tag.Name ?? string.Empty).Analyze(true));
                    }
                }
            }

            if (!hasTag)
            {
                doc.Add(new IndexField("tagid", 0));
            }
        }

        /// <summary>
        /// Writes the store and role ids a product is restricted to, or 0 where no restriction is
        /// recorded.
        /// </summary>
        private void AddStoreMappings(IndexDocument doc, Product product, AcquireWriterContext context)
        {
            // Store mappings
            if (product.LimitedToStores && context.StoreMappings.ContainsKey(product.Id))
            {
                foreach (var storeId in context.StoreMappings[product.Id])
                {
                    doc.Add(new IndexField("storeid", storeId));
                }
            }
            else
            {
                // Store id 0 is written both for products not limited to stores and for limited
                // products without mapping rows.
                doc.Add(new IndexField("storeid", 0));
            }

            // Customer role mappings
            if (product.SubjectToAcl && context.CustomerRoleMappings is not null && context.CustomerRoleMappings.ContainsKey(product.Id))
            {
                foreach (var roleId in context.CustomerRoleMappings[product.Id])
                {
                    doc.Add(new IndexField("roleid", roleId));
                }
            }
            else
            {
                // Role id 0 is written both for products not subject to ACL and for those without
                // ACL records.
                doc.Add(new IndexField("roleid", 0));
            }
        }

        /// <summary>
        /// Gathers keywords from comma-separated MetaKeywords and from the newline-separated
        /// generic attribute values, dropping blanks and any keyword equal to the product name,
        /// case-insensitively. The set also removes duplicates regardless of case; e.g.
        /// MetaKeywords "Shoes, shoes ,Boots" on a product named "Boots" yields the single keyword
        /// "Shoes".
        /// </summary>
        private void AddKeywordFields(IndexDocument doc, Product product, AcquireWriterContext context, Dictionary<int, List<string>> keywordsByProductId)
        {
            // Keywords from MetaKeywords + GenericAttribute (multi-language)
            var allKeywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (!string.IsNullOrWhiteSpace(product.MetaKeywords))
            {
                foreach (var kw in product.MetaKeywords.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!kw.Equals(product.Name, StringComparison.OrdinalIgnoreCase))
                        allKeywords.Add(kw);
                }
            }

            if (keywordsByProductId.TryGetValue(product.Id, out var genericKeywords))
            {
                foreach (var kw in genericKeywords)
                {
                    if (!string.IsNullOrWhiteSpace(kw))
                    {
                        // Splitting on both CR and LF handles either line ending; a CRLF pair
                        // leaves an empty entry that RemoveEmptyEntries drops.
                        foreach (var k in kw.Split(['\r', '\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                        {
                            if (!k.Equals(product.Name, StringComparison.OrdinalIgnoreCase))
                                allKeywords.Add(k);
                        }
                    }
                }
            }

            foreach (var keyword in allKeywords)
            {
                // Keywords are stored as well as analyzed, so their values can be read back from
                // the document.
                doc.Add(new IndexField("keyword", keyword).Analyze(true).Store(true));
            }
        }

        /// <summary>
        /// Adds SKU, GTIN and MPN of each active attribute combination to the product's own
        /// identifier fields, so searching a variant's SKU finds the parent product; inactive
        /// combinations are skipped.
        /// </summary>
        private void AddVariantSkuFields(IndexDocument doc, Product product)
        {
            if (product.ProductVariantAttributeCombinations == null) return;

            foreach (var v in product.ProductVariantAttributeCombinations.Where(x => x.IsActive))
            {
                if (!v.Sku.IsEmpty()) doc.Add(new IndexField("sku", v.Sku).Analyze(true));
                if (!v.Gtin.IsEmpty()) doc.Add(new IndexField("gtin", v.Gtin).Analyze(true));
                if (!v.ManufacturerPartNumber.IsEmpty()) doc.Add(new IndexField("mpn", v.ManufacturerPartNumber).Analyze(true));
            }
        }

        /// <summary>
        /// Only grouped products are handled: the identifiers of their published, non-deleted
        /// children whose visibility value is ProductPage or higher are added to the parent's
        /// identifier fields, using one query per grouped product.
        /// </summary>
        private async Task AddAssociatedProductSkuFieldsAsync(IndexDocument doc, Product product, CancellationToken cancelToken)
        {
            if (product.ProductType != ProductType.GroupedProduct) return;

            var associated = await _db.Products
                .AsNoTracking()
                .Where(x => x.ParentGroupedProductId == product.Id && !x.Deleted && x.Published && x.Visibility >= ProductVisibility.ProductPage)
                .Select(x => new { x.Sku, x.Gtin, x.ManufacturerPartNumber })
                .ToListAsync(cancelToken);

            foreach (var p in associated)
            {
                if (!p.Sku.IsEmpty()) doc.Add(new IndexField("sku", p.Sku).Analyze(true));
                if (!p.Gtin.IsEmpty()) doc.Add(new IndexField("gtin", p.Gtin).Analyze(true));
                if (!p.ManufacturerPartNumber.IsEmpty()) doc.Add(new IndexField("mpn", p.ManufacturerPartNumber).Analyze(true));
            }
        }

        /// <summary>
        /// Builds one "c" document for every loaded category, unpublished ones included with their
        /// published flag. The data comes from the context cache, so the list is built
        /// synchronously and returned as a completed task.
        /// </summary>
        private Task<List<IIndexOperation>> BuildCategoryOperationsAsync(AcquireWriterContext context, CancellationToken cancelToken)
        {
            var operations = new List<IIndexOperation>();
            var translations = context.Translations?.GetValueOrDefault("Category");

            foreach (var cat in context.Categories.Values)
            {
                var doc = new IndexDocument(cat.Id, "c");
                doc.Add(new IndexField("name", cat.Name ?? string.Empty).Store(true));
                doc.Add(new IndexField("published", cat.Published));

                if (cat.ParentId.HasValue)
                {
                    // Root categories (null ParentId) get no parentid field.
                    doc.Add(new IndexField("parentid", cat.ParentId.Value).Store(true));
                }

                foreach (var lang in context.Languages)
                {
                    // When no category translations were loaded, translations is null and only the
                    // default name is indexed.
                    string? transName = translations?.GetValue(lang.Id, cat.Id, "Name");
                    if (!string.IsNullOrWhiteSpace(transName))
                    {
                        doc.Add(new IndexField(lang, "name", transName).Store(true));
                    }
                }

                operations.Add(new IndexOperation(doc));
            }

            return Task.FromResult(operations);
        }

        /// <summary>
        /// Same structure as the category documents, without a parent id: one "m" document per
        /// loaded manufacturer with its name, published flag and translated names.
        /// </summary>
        private Task<List<IIndexOperation>> BuildManufacturerOperationsAsync(AcquireWriterContext context, CancellationToken cancelToken)
        {
            var operations = new List<IIndexOperation>();
            var translations = context.Translations?.GetValueOrDefault("Manufacturer");

            foreach (var mf in context.Manufacturers.Values)
            {
                var doc = new IndexDocument(mf.Id, "m");
                doc.Add(new IndexField("name", mf.Name ?? string.Empty).Store(true));
                doc.Add(new IndexField("published", mf.Published));

                foreach (var lang in context.Languages)
                {
                    string? transName = translations?.GetValue(lang.Id, mf.Id, "Name");
                    if (!string.IsNullOrWhiteSpace(transName))
                    {
                        doc.Add(new IndexField(lang, "name", transName).Store(true));
                    }
                }

                operations.Add(new IndexOperation(doc));
            }

            return Task.FromResult(operations);
        }

        /// <summary>
        /// One "dt" document per delivery time, with no published flag, so all delivery times are
        /// written.
        /// </summary>
        private List<IIndexOperation> BuildDeliveryTimeOperations(AcquireWriterContext context)
        {
            var operations = new List<IIndexOperation>();
            var translations = context.Translations?.GetValueOrDefault("DeliveryTime");

            foreach (var dt in context.DeliveryTimes.Values)
            {
                var doc = new IndexDocument(dt.Id, "dt");
                doc.Add(new IndexField("name", dt.Name ?? string.Empty).Store(true));

                foreach (var lang in context.Languages)
                {
                    string? transName = translations?.GetValue(lang.Id, dt.Id, "Name");
                    if (!string.IsNullOrWhiteSpace(transName))
                    {
                        doc.Add(new IndexField(lang, "name", transName).Store(true));
                    }
                }

                operations.Add(new IndexOperation(doc));
            }

            return operations;
        }

        /// <summary>
        /// Adds one field per filterable specification option and the option names as analyzed
        /// text.
        /// </summary>
        private void AddSpecificationAttributeFields(IndexDocument doc, Product product)
        {
            if (product.ProductSpecificationAttributes == null) return;

            foreach (var psa in product.ProductSpecificationAttributes)
            {
                // AllowFiltering is compared with false, so a null value counts as allowed, just
                // like true.
                if (psa.AllowFiltering != false)
                {
                    // The field is named by the option id and holds that id; e.g. option 55 gives
                    // attr55 = 55.
                    doc.Add(new IndexField($"attr{psa.SpecificationAttributeOptionId}", psa.SpecificationAttributeOptionId));

                    var optionName = psa.SpecificationAttributeOption?.Name;
                    if (!string.IsNullOrWhiteSpace(optionName))
                    {
                        doc.Add(new IndexField("attrname", optionName).Analyze(true));
                    }
                }
            }
        }

        /// <summary>
        /// Only list-type variant attributes add fields: one per value, named after the attribute
        /// and the value's facet id, plus the value names as analyzed text.
        /// </summary>
        private void AddVariantAttributeFields(IndexDocument doc, Product product)
        {
            if (product.ProductVariantAttributes == null) return;

            foreach (var pva in product.ProductVariantAttributes)
            {
                if (pva.IsListTypeAttribute() && pva.ProductVariantAttributeValues != null)
                {
                    foreach (var value in pva.ProductVariantAttributeValues)
                    {
                        // The facet id is that of the first value with the same attribute and
                        // name, as recorded by BuildVariantValueOperationsAsync; values without an
                        // entry keep their own id. Example: "Red" for attribute 3 recorded as 12
                        // makes a product's value 40 write variant3_12 = 12.
                        var valueId = _variantValueIds.GetValueOrDefault((pva.ProductAttributeId, value.Name), value.Id);
                        doc.Add(new IndexField($"variant{pva.ProductAttributeId}_{valueId}", valueId));

                        if (!string.IsNullOrWhiteSpace(value.Name))
                        {
                            doc.Add(new IndexField("variantname", value.Name).Analyze(true));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds one "a" document per filterable specification attribute in DisplayOrder, storing
        /// its facet sorting, template hint and order as ints. Translations cost one query per
        /// attribute and language through GetLocalizedValueAsync.
        /// </summary>
        private async Task<List<IIndexOperation>> BuildSpecificationAttributeOperationsAsync(AcquireWriterContext context, CancellationToken cancelToken)
        {
            var operations = new List<IIndexOperation>();
            var attrs = await _db.SpecificationAttributes.AsNoTracking()
                .Where(x => x.AllowFiltering)
                .OrderBy(x => x.DisplayOrder)
                .ToListAsync(cancelToken);

            foreach (var attr in attrs)
            {
                var doc = new IndexDocument(attr.Id, "a");
                doc.Add(new IndexField("name", attr.Name ?? string.Empty).Store(true));
                doc.Add(new IndexField("sort", (int)attr.FacetSorting).Store(true));
                doc.Add(new IndexField("template", (int)attr.FacetTemplateHint).Store(true));
                doc.Add(new IndexField("order", attr.DisplayOrder).Store(true));

                foreach (var lang in context.Languages)
                {
                    string? transName = await GetLocalizedValueAsync(attr.Id, "SpecificationAttribute", "Name", lang.Id);
                    if (!string.IsNullOrWhiteSpace(transName))
                    {
                        doc.Add(new IndexField(lang, "name", transName).Store(true));
                    }
                }

                operations.Add(new IndexOperation(doc));
            }

            return operations;
        }

        /// <summary>
        /// Builds one "av" document per option of a filterable specification attribute, with its
        /// parent attribute id, name, order, color and a usage count.
        /// </summary>
        private async Task<List<IIndexOperation>> BuildSpecificationAttributeOptionOperationsAsync(AcquireWriterContext context, CancellationToken cancelToken)
        {
            var operations = new List<IIndexOperation>();

            // Get all options with their DisplayOrder for proper sorting
            var options = await _db.SpecificationAttributeOptions.AsNoTracking()
                .Include(x => x.SpecificationAttribute)
                .Where(x => x.SpecificationAttribute.AllowFiltering)
                .OrderBy(x => x.DisplayOrder)
                .ToListAsync(cancelToken);

            // Get product counts per option in one query (batch, avoids N+1)
            var productCounts = await _db.ProductSpecificationAttributes.AsNoTracking()
                .GroupBy(x => x.SpecificationAttributeOptionId)
                .Select(g => new { OptionId = g.Key, Count = g.Count() })
                .ToDictionaryAsync(x => x.OptionId, x => x.Count, cancelToken);

            // Counts come from one grouped query over every product specification row, with no
            // filter on the product; an option used by no product gets 0.
            foreach (var option in options)
            {
                var doc = new IndexDocument(option.Id, "av");
                doc.Add(new IndexField("parentid", option.SpecificationAttributeId).Store(true));
                doc.Add(new IndexField("name", option.Name ?? string.Empty).Store(true));
                doc.Add(new IndexField("order", option.DisplayOrder).Store(true));
                doc.Add(new IndexField("count", productCounts.TryGetValue(option.Id, out var cnt) ? cnt : 0).Store(true));

                // The color is written only when the option has one.
                if (!option.Color.IsEmpty())
                    doc.Add(new IndexField("color", option.Color).Store(true));

                foreach (var lang in context.Languages)
                {
                    // One translation query per option and language, so the number of queries
                    // grows with options times languages.
                    string? transName = await GetLocalizedValueAsync(option.Id, "SpecificationAttributeOption", "Name", lang.Id);
                    if (!string.IsNullOrWhiteSpace(transName))
                    {
                        doc.Add(new IndexField(lang, "name", transName).Store(true));
                    }
                }

                operations.Add(new IndexOperation(doc));
            }

            return operations;
        }

        /// <summary>
        /// Builds one "v" document per filterable product attribute in DisplayOrder; translations
        /// again cost one query per attribute and language.
        /// </summary>
        private async Task<List<IIndexOperation>> BuildProductAttributeOperationsAsync(AcquireWriterContext context, CancellationToken cancelToken)
        {
            var operations = new List<IIndexOperation>();
            var attrs = await _db.ProductAttributes.AsNoTracking()
                .Where(x => x.AllowFiltering)
                .OrderBy(x => x.DisplayOrder)
                .ToListAsync(cancelToken);

            foreach (var attr in attrs)
            {
                var doc = new IndexDocument(attr.Id, "v");
                doc.Add(new IndexField("name", attr.Name ?? string.Empty).Store(true));
                doc.Add(new IndexField("template", (int)attr.FacetTemplateHint).Store(true));
                doc.Add(new IndexField("order", attr.DisplayOrder).Store(true));

                foreach (var lang in context.Languages)
                {
                    string? transName = await GetLocalizedValueAsync(attr.Id, "ProductAttribute", "Name", lang.Id);
                    if (!string.IsNullOrWhiteSpace(transName))
                    {
                        doc.Add(new IndexField(lang, "name", transName).Store(true));
                    }
                }

                operations.Add(new IndexOperation(doc));
            }

            return operations;
        }

        /// <summary>
        /// Loads the values of filterable product attributes with list controls ordered by id, then
        /// groups them in memory by attribute and name, so equal-named values on different products
        /// form one facet value. For each group the lowest id becomes the document id and is
        /// recorded in _variantValueIds for the product fields.
        /// </summary>
        private async Task<List<IIndexOperation>> BuildVariantValueOperationsAsync(AcquireWriterContext context, CancellationToken cancelToken)
        {
            var operations = new List<IIndexOperation>();
            // Only these four control types take part; values of other control types get no "vv"
            // documents.
            var listControlTypeIds = new[] { (int)AttributeControlType.DropdownList, (int)AttributeControlType.RadioList, (int)AttributeControlType.Checkboxes, (int)AttributeControlType.ColorSquares };

            var values = (await _db.ProductVariantAttributeValues.AsNoTracking()
                .Include(x => x.ProductVariantAttribute)
                .ThenInclude(x => x.ProductAttribute)
                .Where(x => x.ProductVariantAttribute.ProductAttribute.AllowFiltering && listControlTypeIds.Contains(x.ProductVariantAttribute.AttributeControlTypeId))
                .OrderBy(x => x.Id)
                .ToListAsync(cancelToken))
                .GroupBy(x => new { x.ProductVariantAttribute.ProductAttributeId, x.Name })
                .ToList();

            foreach (var group in values)
            {
                var first = group.First();
                // Example: "Red" of attribute 3 on three products with value ids 12, 40 and 77
                // yields one document with id 12 and count 3, and all three products then write
                // variant3_12.
                _variantValueIds[(group.Key.ProductAttributeId, group.Key.Name)] = first.Id;
                var doc = new IndexDocument(first.Id, "vv");
                doc.Add(new IndexField("parentid", group.Key.ProductAttributeId).Store(true));
                doc.Add(new IndexField("name", group.Key.Name ?? string.Empty).Store(true));
                // Order, color and translations come from the first value of the group only; other
                // values in the group may hold different settings.
                doc.Add(new IndexField("order", first.DisplayOrder).Store(true));
                // The count is the number of values in the group, i.e. how many product attribute
                // entries carry this name, not how many distinct products do.
                doc.Add(new IndexField("count", group.Count()).Store(true));

                if (!first.Color.IsEmpty())
                    doc.Add(new IndexField("color", first.Color).Store(true));

                foreach (var lang in context.Languages)
                {
                    string? transName = await GetLocalizedValueAsync(first.Id, "ProductVariantAttributeValue", "Name", lang.Id);
                    if (!string.IsNullOrWhiteSpace(transName))
                    {
                        doc.Add(new IndexField(lang, "name", transName).Store(true));
                    }
                }

                operations.Add(new IndexOperation(doc));
            }

            return operations;
        }

        /// <summary>
        /// Runs one query per call and returns the first matching translation's value, or null when
        /// none exists; callers skip null and blank results.
        /// </summary>
        private async Task<string?> GetLocalizedValueAsync(int entityId, string entityName, string propertyName, int languageId)
        {
            var prop = await _db.LocalizedProperties.AsNoTracking()
                .FirstOrDefaultAsync(x => x.EntityId == entityId && x.LocaleKeyGroup == entityName && x.LocaleKey == propertyName && x.LanguageId == languageId);

            return prop?.LocaleValue;
        }

        /// <summary>
        /// Simple segmenter for small auxiliary index data (categories, manufacturers, etc.)
        /// </summary>
        private class SimpleSegmenter : IIndexDataSegmenter
        {
            /// <summary>
            /// The whole operation list forms a single segment: SegmentSize equals TotalDocuments
            /// and CurrentSegmentIndex is always 0.
            /// </summary>
            private readonly List<IIndexOperation> _ops;
            /// <summary>
            /// Marks the one segment as handed out, so the reader gets it once and then stops.
            /// </summary>
            private bool _consumed;

            public SimpleSegmenter(List<IIndexOperation> ops) => _ops = ops;

            public int TotalDocuments => _ops.Count;
            public int SegmentSize => _ops.Count;
            public int CurrentSegmentIndex => 0;

            public Task<IEnumerable<IIndexOperation>> GetCurrentSegmentAsync() => Task.FromResult<IEnumerable<IIndexOperation>>(_ops);

            /// <summary>
            /// Returns true on the first call when there are documents and false ever after; an
            /// empty list returns false at once.
            /// </summary>
            public bool ReadNextSegment()
            {
                if (_consumed) return false;
                _consumed = true;
                return _ops.Count > 0;
            }
        }
    }
}
