// Stand-in for Smartstore's catalog services (Smartstore.Core.Catalog.*): catalog settings, the catalog search query
// and its factory (from the request), the alias mapper, category tree, product cloner and price calculation.
using System.Globalization;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Smartstore.Collections;
using Smartstore.Core.Catalog.Brands;
using Smartstore.Core.Catalog.Categories;
using Smartstore.Core.Catalog.Products;
using Smartstore.Core.Common;
using Smartstore.Core.Configuration;
using Smartstore.Core.Data;
using Smartstore.Core.Identity;
using Smartstore.Core.Search;

namespace Smartstore.Core.Catalog
{
    public class CatalogSettings : ISettings
    {
        public int? DeliveryTimeIdForEmptyStock { get; set; }
        public int DefaultProductListPageSize { get; set; } = 12;
        public bool ShowProductsFromSubcategories { get; set; }
        public bool IncludeFeaturedProductsInNormalLists { get; set; }
    }
}

namespace Smartstore.Core.Catalog.Search
{
    public class CatalogSearchQuery : SearchQuery<CatalogSearchQuery>
    {
        public CatalogSearchQuery() : base((string[])null, null) { }

        public CatalogSearchQuery(string field, string term, SearchMode mode = SearchMode.Contains, bool escape = false, bool isFuzzySearch = false)
            : base(field.HasValue() ? [field] : null, term, mode, escape, isFuzzySearch) { }

        public CatalogSearchQuery(string[] fields, string term, SearchMode mode = SearchMode.Contains, bool escape = false, bool isFuzzySearch = false, bool searchInStoreNames = false, bool searchInUrls = false)
            : base(fields, term, mode, escape, isFuzzySearch) { }

        /// <summary>Only products not deleted.</summary>
        public CatalogSearchQuery VisibleOnly()
            => WithFilter(SearchFilter.ByField("deleted", false).Mandatory().ExactMatch().NotAnalyzed());

        /// <summary>Only visible products for the customer roles (the stand-in has no ACL: roles do not narrow it).</summary>
        public CatalogSearchQuery VisibleOnly(int[] allowedCustomerRoleIds) => VisibleOnly();

        /// <summary>Only products whose visibility is <paramref name="visibility"/> or more visible.</summary>
        public CatalogSearchQuery WithVisibility(Smartstore.Core.Catalog.Products.ProductVisibility visibility)
            => WithFilter(SearchFilter.ByRange("visibility", (int?)null, (int)visibility).Mandatory());

        public CatalogSearchQuery PublishedOnly(bool value)
            => WithFilter(SearchFilter.ByField("published", value).Mandatory().ExactMatch().NotAnalyzed());

        /// <summary>Only products in one of the categories (featured in it, not featured, or either: null).</summary>
        public CatalogSearchQuery WithCategoryIds(bool? featuredOnly, params int[] ids)
        {
            var fieldName = featuredOnly == true ? "featuredcategoryid" : featuredOnly == false ? "notfeaturedcategoryid" : "categoryid";
            var filters = (ids ?? []).Where(x => x != 0).Distinct()
                .Select(x => (ISearchFilter)SearchFilter.ByField(fieldName, x).ExactMatch().NotAnalyzed()).ToArray();
            if (filters.Length == 1)
                return WithFilter(((SearchFilter)filters[0]).Mandatory());
            return filters.Length == 0 ? this : WithFilter(SearchFilter.Combined(fieldName, filters).Mandatory());
        }
    }
}

namespace Smartstore.Core.Catalog.Search.Modelling
{
    using Smartstore.Core.Catalog.Search;

    public interface ICatalogSearchQueryFactory
    {
        CatalogSearchQuery Current { get; }
        Task<CatalogSearchQuery> CreateFromQueryAsync();
    }

    /// <summary>Maps the aliases of attributes and options (URL parameters) to their ids.</summary>
    public interface ICatalogSearchQueryAliasMapper
    {
        int GetAttributeIdByAlias(string attributeAlias, int languageId = 0);
        int GetAttributeOptionIdByAlias(string optionAlias, int attributeId, int languageId = 0);
        int GetVariantIdByAlias(string variantAlias, int languageId = 0);
        int GetVariantOptionIdByAlias(string optionAlias, int variantId, int languageId = 0);
    }

    /// <summary>Looks the aliases up in the attribute tables (case-insensitive).</summary>
    public class CatalogSearchQueryAliasMapper(SmartDbContext db) : ICatalogSearchQueryAliasMapper
    {
        /// <summary>
        /// languageId is ignored here, and every lookup goes to the database; Smartstore's mapper
        /// also resolves localized aliases for the given language and caches the result.
        /// </summary>
        public int GetAttributeIdByAlias(string attributeAlias, int languageId = 0)
        {
            var a = attributeAlias?.ToLower();
            return a.IsEmpty() ? 0 : db.SpecificationAttributes.AsNoTracking().Where(x => x.Alias.ToLower() == a).Select(x => x.Id).FirstOrDefault();
        }

        public int GetAttributeOptionIdByAlias(string optionAlias, int attributeId, int languageId = 0)
        {
            var a = optionAlias?.ToLower();
            return a.IsEmpty() ? 0 : db.SpecificationAttributeOptions.AsNoTracking()
                .Where(x => x.SpecificationAttributeId == attributeId && x.Alias.ToLower() == a).Select(x => x.Id).FirstOrDefault();
        }

        public int GetVariantIdByAlias(string variantAlias, int languageId = 0)
        {
            var a = variantAlias?.ToLower();
            return a.IsEmpty() ? 0 : db.ProductAttributes.AsNoTracking().Where(x => x.Alias.ToLower() == a).Select(x => x.Id).FirstOrDefault();
        }

        public int GetVariantOptionIdByAlias(string optionAlias, int variantId, int languageId = 0)
        {
            var a = optionAlias?.ToLower();
            return a.IsEmpty() ? 0 : db.ProductVariantAttributeValues.AsNoTracking()
                .Where(x => x.Alias.ToLower() == a && db.ProductVariantAttributes.Any(v => v.Id == x.ProductVariantAttributeId && v.ProductAttributeId == variantId))
                .Select(x => x.Id).FirstOrDefault();
        }
    }

    /// <summary>
    /// Builds the catalog search query of the current request: term (q), paging (i, s), sorting (o), category (c),
    /// manufacturer (m); then lets subclasses add to it in <see cref="OnConvertedAsync"/>.
    /// </summary>
    public class CatalogSearchQueryFactory : ICatalogSearchQueryFactory
    {
        protected readonly IHttpContextAccessor _httpContextAccessor;
        protected readonly ICommonServices _services;
        protected readonly ICatalogSearchQueryAliasMapper _catalogSearchQueryAliasMapper;
        protected readonly CatalogSettings _catalogSettings;
        protected readonly SearchSettings _searchSettings;

        public CatalogSearchQueryFactory(
            IHttpContextAccessor httpContextAccessor,
            ICommonServices services,
            ICatalogSearchQueryAliasMapper catalogSearchQueryAliasMapper,
            CatalogSettings catalogSettings,
            SearchSettings searchSettings)
        {
            _httpContextAccessor = httpContextAccessor;
            _services = services;
            _catalogSearchQueryAliasMapper = catalogSearchQueryAliasMapper;
            _catalogSettings = catalogSettings;
            _searchSettings = searchSettings;
        }

        public CatalogSearchQuery Current { get; private set; }

        /// <summary>
        /// Smartstore's factory also converts price, rating, availability, delivery time,
        /// new-arrival, attribute and variant parameters, resolving the last two through the alias
        /// mapper; none of those are read here.
        /// </summary>
        public async Task<CatalogSearchQuery> CreateFromQueryAsync()
        {
            var request = _httpContextAccessor.HttpContext?.Request;
            if (request == null)
                return null;

            var q = request.Query;
            var path = request.Path.Value ?? string.Empty;
            var origin = path.Contains("instantsearch", StringComparison.OrdinalIgnoreCase) ? "Search/InstantSearch" : "Search/Search";
            var term = q["q"].ToString().Trim();
            var fields = new List<string> { "name" };
            fields.AddRange(_searchSettings.SearchFields ?? []);

            var query = new CatalogSearchQuery(fields.Distinct().ToArray(), term, _searchSettings.SearchMode)
                .OriginatesFrom(origin)
                .WithLanguage(_services.WorkContext.WorkingLanguage)
                .WithCurrency(_services.WorkContext.WorkingCurrency)
                .VisibleOnly().PublishedOnly(true)
                .BuildFacetMap(origin != "Search/InstantSearch");
            if (origin != "Search/InstantSearch")
                query.CheckSpelling(_searchSettings.SpellCheckerMaxSuggestions, _searchSettings.SpellCheckerMinQueryLength, _searchSettings.SpellCheckerMaxHitCount);

            var pageSize = int.TryParse(q["s"], out var s) && s > 0 ? s : (origin == "Search/InstantSearch" ? _searchSettings.InstantSearchNumberOfProducts : _catalogSettings.DefaultProductListPageSize);
            var pageIndex = int.TryParse(q["i"], out var i) && i > 1 ? i - 1 : 0;
            query.Slice(pageIndex * pageSize, pageSize);

            if (term.HasValue())
            {
                var filters = query.Fields.Select(f => (ISearchFilter)SearchFilter.ByField(f, term, _searchSettings.SearchMode)).ToArray();
                query.WithFilter(SearchFilter.Combined("searchterm", filters).Mandatory());
            }

            if (int.TryParse(q["c"], out var categoryId) && categoryId > 0)
                query.WithFilter(SearchFilter.ByField("categoryid", categoryId).Mandatory().ExactMatch().NotAnalyzed());
            if (int.TryParse(q["m"], out var manufacturerId) && manufacturerId > 0)
                query.WithFilter(SearchFilter.ByField("manufacturerid", manufacturerId).Mandatory().ExactMatch().NotAnalyzed());

            // The search page's category and manufacturer facets (the selected one marked)
            if (origin == "Search/Search")
            {
                foreach (var (key, label, selected, order) in new[] { ("categoryid", "Categories", categoryId, 1), ("manufacturerid", "Manufacturers", manufacturerId, 2) })
                {
                    var descriptor = new Smartstore.Core.Search.Facets.FacetDescriptor(key)
                    {
                        Label = label,
                        DisplayOrder = order,
                        MinHitCount = _searchSettings.FilterMinHitCount,
                        MaxChoicesCount = _searchSettings.FilterMaxChoicesCount
                    };
                    if (selected > 0)
                        descriptor.AddValue(new Smartstore.Core.Search.Facets.FacetValue(selected, IndexTypeCode.Int32) { IsSelected = true });
                    query.WithFacet(descriptor);
                }
            }

            switch (q["o"].ToString())
            {
                case "5": query.SortBy(SearchSort.ByStringField("name")); break;
                case "6": query.SortBy(SearchSort.ByStringField("name", true)); break;
                case "10": query.SortBy(SearchSort.ByDoubleField("price")); break;
                case "11": query.SortBy(SearchSort.ByDoubleField("price", true)); break;
                case "15": query.SortBy(SearchSort.ByDateTimeField("createdon", true)); break;
            }

            await OnConvertedAsync(query, origin);
            Current = query;
            return query;
        }

        /// <summary>Called after the request was converted into <paramref name="query"/>.</summary>
        protected virtual Task OnConvertedAsync(CatalogSearchQuery query, string origin) => Task.CompletedTask;
    }
}

namespace Smartstore.Core.Catalog.Categories
{
    public interface ICategoryNode
    {
        int Id { get; }
        int ParentId { get; }
        string Name { get; }
        bool Published { get; }
        int DisplayOrder { get; }
    }

    public class CategoryNode : ICategoryNode
    {
        public int Id { get; init; }
        public int ParentId { get; init; }
        public string Name { get; init; }
        public bool Published { get; init; }
        public int DisplayOrder { get; init; }
    }

    public interface ICategoryService
    {
        /// <summary>The category tree below <paramref name="rootCategoryId"/> (0: all roots under an empty node).</summary>
        Task<TreeNode<ICategoryNode>> GetCategoryTreeAsync(int rootCategoryId = 0, bool includeHidden = false, int storeId = 0);
    }

    public class CategoryService(SmartDbContext db) : ICategoryService
    {
        /// <summary>
        /// storeId is ignored, so categories limited to other stores still appear; Smartstore
        /// narrows the tree by store mapping.
        /// </summary>
        public async Task<TreeNode<ICategoryNode>> GetCategoryTreeAsync(int rootCategoryId = 0, bool includeHidden = false, int storeId = 0)
        {
            var all = await db.Categories.AsNoTracking()
                .Where(x => !x.Deleted && (includeHidden || x.Published))
                .OrderBy(x => x.ParentId).ThenBy(x => x.DisplayOrder)
                .Select(x => new CategoryNode { Id = x.Id, ParentId = x.ParentId ?? 0, Name = x.Name, Published = x.Published, DisplayOrder = x.DisplayOrder })
                .ToListAsync();

            var byParent = all.ToLookup(x => x.ParentId);
            var rootValue = all.FirstOrDefault(x => x.Id == rootCategoryId) ?? new CategoryNode { Id = rootCategoryId, Name = "Home", Published = true };
            if (rootCategoryId > 0 && rootValue.Id != rootCategoryId)
                return null;

            var root = new TreeNode<ICategoryNode>(rootValue);
            void AddChildren(TreeNode<ICategoryNode> node)
            {
                foreach (var child in byParent[node.Value.Id].Where(x => x.Id != node.Value.Id))
                    AddChildren(node.Append(child));
            }
            AddChildren(root);
            return root;
        }
    }
}

namespace Smartstore.Core.Catalog.Products
{
    public interface IProductCloner
    {
        Task<Product> CloneProductAsync(Product product, string cloneName, bool isPublished, bool copyAssociatedProducts = true);
    }

    /// <summary>Copies a product with its category, manufacturer and picture mappings.</summary>
    public class ProductCloner(SmartDbContext db) : IProductCloner
    {
        public async Task<Product> CloneProductAsync(Product product, string cloneName, bool isPublished, bool copyAssociatedProducts = true)
        {
            // copyAssociatedProducts is ignored, and localized values, URL slugs, attributes, tier
            // prices and specification mappings are not copied, all of which Smartstore's cloner
            // copies.
            var clone = (Product)db.Entry(product).CurrentValues.ToObject();
            clone.Id = 0;
            clone.Name = cloneName;
            clone.Published = isPublished;
            clone.CreatedOnUtc = clone.UpdatedOnUtc = DateTime.UtcNow;
            db.Products.Add(clone);
            await db.SaveChangesAsync();

            var categories = await db.ProductCategories.AsNoTracking().Where(x => x.ProductId == product.Id).ToListAsync();
            db.ProductCategories.AddRange(categories.Select(x => new ProductCategory { ProductId = clone.Id, CategoryId = x.CategoryId, DisplayOrder = x.DisplayOrder }));
            var manufacturers = await db.ProductManufacturers.AsNoTracking().Where(x => x.ProductId == product.Id).ToListAsync();
            db.ProductManufacturers.AddRange(manufacturers.Select(x => new ProductManufacturer { ProductId = clone.Id, ManufacturerId = x.ManufacturerId, DisplayOrder = x.DisplayOrder, IsFeaturedProduct = x.IsFeaturedProduct }));
            var media = await db.ProductMediaFiles.AsNoTracking().Where(x => x.ProductId == product.Id).ToListAsync();
            db.ProductMediaFiles.AddRange(media.Select(x => new Smartstore.Core.Content.Media.ProductMediaFile { ProductId = clone.Id, MediaFileId = x.MediaFileId, DisplayOrder = x.DisplayOrder }));
            await db.SaveChangesAsync();
            return clone;
        }
    }
}

namespace Smartstore.Core.Catalog.Pricing
{
    public class PriceCalculationOptions
    {
        public bool IgnoreDiscounts { get; set; }
        public Customer Customer { get; set; }
        public Currency TargetCurrency { get; set; }
        public object BatchContext { get; set; }
    }

    public class PriceCalculationContext(Product product, PriceCalculationOptions options)
    {
        public Product Product { get; } = product;
        public PriceCalculationOptions Options { get; } = options;
        public int Quantity { get; set; } = 1;
    }

    public class CalculatedPrice
    {
        public Money FinalPrice { get; init; }
        public Money? RegularPrice { get; init; }
    }

    public interface IPriceCalculationService
    {
        PriceCalculationOptions CreateDefaultOptions(bool includeDiscounts, Customer customer = null, Currency currency = null, object batchContext = null);
        Task<CalculatedPrice> CalculatePriceAsync(PriceCalculationContext context);
    }

    /// <summary>Price, or the special price in its period; the regular price when a special price applies.</summary>
    public class PriceCalculationService(Smartstore.Core.Common.Services.ICurrencyService currencyService) : IPriceCalculationService
    {
        public PriceCalculationOptions CreateDefaultOptions(bool includeDiscounts, Customer customer = null, Currency currency = null, object batchContext = null)
            => new() { IgnoreDiscounts = !includeDiscounts, Customer = customer, TargetCurrency = currency ?? currencyService.PrimaryCurrency, BatchContext = batchContext };

        public Task<CalculatedPrice> CalculatePriceAsync(PriceCalculationContext context)
        {
            // Discounts, tier prices, attribute surcharges, tax, quantity, customer and batch
            // context play no part here, whereas Smartstore's calculator applies them in its
            // pipeline.
            var p = context.Product;
            var now = DateTime.UtcNow;
            var currency = context.Options.TargetCurrency ?? currencyService.PrimaryCurrency;
            var special = p.SpecialPrice.HasValue
                && (!p.SpecialPriceStartDateTimeUtc.HasValue || p.SpecialPriceStartDateTimeUtc <= now)
                && (!p.SpecialPriceEndDateTimeUtc.HasValue || p.SpecialPriceEndDateTimeUtc >= now);
            var rate = currency?.Rate > 0 ? currency.Rate : 1m;
            var final = (special ? p.SpecialPrice.Value : p.Price) * rate;
            return Task.FromResult(new CalculatedPrice
            {
                FinalPrice = new Money(final, currency),
                RegularPrice = special ? new Money(p.Price * rate, currency) : null
            });
        }
    }
}

namespace Smartstore.Core.Common
{
    /// <summary>An amount in a currency.</summary>
    public readonly struct Money(decimal amount, Currency currency)
    {
        public decimal Amount { get; } = amount;
        public Currency Currency { get; } = currency;
        /// <summary>
        /// Always uses the invariant culture and ignores showTax and language, whereas Smartstore
        /// formats money with the currency's own display format and symbol.
        /// </summary>
        public override string ToString() => ToString(true, false, null);

        /// <summary>The amount with two decimals, and the currency code unless <paramref name="showCurrency"/> is false.</summary>
        public string ToString(bool? showCurrency, bool? showTax, Smartstore.Core.Localization.Language language)
            => Amount.ToString("0.00", CultureInfo.InvariantCulture) + (showCurrency == false || Currency == null ? "" : " " + Currency.CurrencyCode);
    }
}
