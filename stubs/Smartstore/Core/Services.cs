// Stand-in for Smartstore's core services (Smartstore.Core.*): the common services bag, work and store context,
// SEO slugs, catalog search, and the small services and settings classes that the modules inject.
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Smartstore.Core.Catalog.Products;
using Smartstore.Core.Configuration;
using Smartstore.Core.Data;
using Smartstore.Core.Identity;
using Smartstore.Core.Localization;
using Smartstore.Core.Seo;
using Smartstore.Core.Stores;
using Smartstore.Domain;

namespace Smartstore.Core
{
    public interface IWorkContext
    {
        Customer CurrentCustomer { get; }
        Language WorkingLanguage { get; }
        Smartstore.Core.Common.Currency WorkingCurrency { get; }
    }

    public class WorkContext(SmartDbContext db, ILanguageService languageService) : IWorkContext
    {
        private Language _language;
        public Customer CurrentCustomer => db.Customers.AsNoTracking().OrderBy(x => x.Id).FirstOrDefault();
        public Language WorkingLanguage => _language ??= db.Languages.AsNoTracking().FirstOrDefault(x => x.Id == languageService.GetMasterLanguageId());
        public Smartstore.Core.Common.Currency WorkingCurrency => _currency ??= db.Currencies.AsNoTracking().OrderBy(x => x.DisplayOrder).FirstOrDefault(x => x.Published);
        private Smartstore.Core.Common.Currency _currency;
    }

    public interface ICommonServices
    {
        IServiceProvider Container { get; }
        SmartDbContext DbContext { get; }
        ISettingFactory SettingFactory { get; }
        ISettingService Settings { get; }
        IWorkContext WorkContext { get; }
        IStoreContext StoreContext { get; }
        ILocalizationService Localization { get; }
        Smartstore.Core.Security.IPermissionService Permissions { get; }
        Smartstore.Core.Content.Media.IMediaService MediaService { get; }
    }

    public class CommonServices(IServiceProvider container) : ICommonServices
    {
        private T Get<T>() => (T)container.GetService(typeof(T));
        public IServiceProvider Container => container;
        public SmartDbContext DbContext => Get<SmartDbContext>();
        public ISettingFactory SettingFactory => Get<ISettingFactory>();
        public ISettingService Settings => Get<ISettingService>();
        public IWorkContext WorkContext => Get<IWorkContext>();
        public IStoreContext StoreContext => Get<IStoreContext>();
        public ILocalizationService Localization => Get<ILocalizationService>();
        public Smartstore.Core.Security.IPermissionService Permissions => Get<Smartstore.Core.Security.IPermissionService>();
        public Smartstore.Core.Content.Media.IMediaService MediaService => Get<Smartstore.Core.Content.Media.IMediaService>();
    }
}

namespace Smartstore.Core.Stores
{
    public interface IStoreContext
    {
        Store CurrentStore { get; }
        int CurrentStoreIdIfMultiStoreMode { get; }
    }

    public class StoreContext(SmartDbContext db) : IStoreContext
    {
        private Store _store;
        public Store CurrentStore => _store ??= db.Stores.AsNoTracking().OrderBy(x => x.Id).FirstOrDefault();
        public int CurrentStoreIdIfMultiStoreMode => db.Stores.Count() > 1 ? CurrentStore?.Id ?? 0 : 0;
    }
}

namespace Smartstore.Core.Seo
{
    public class SeoSettings : ISettings
    {
        public bool ConvertNonWesternChars { get; set; }
        public bool AllowUnicodeCharsInUrls { get; set; } = true;
    }

    public class ValidateSlugResult
    {
        public BaseEntity Source { get; init; }
        public string Slug { get; set; }
        public int? LanguageId { get; init; }
        public UrlRecord Found { get; set; }
    }

    public static class SlugExtensions
    {
        /// <summary>Builds a slug from <paramref name="seName"/> or else <paramref name="displayName"/>.</summary>
        public static ValidateSlugResult ValidateSlug<T>(this T entity, string seName, string displayName, bool ensureNotEmpty, int? languageId = null)
            where T : BaseEntity, ISlugSupported
        {
            var slug = SeoHelper.BuildSlug(seName.HasValue() ? seName : displayName);
            if (slug.IsEmpty() && ensureNotEmpty) slug = entity.Id.ToString();
            return new ValidateSlugResult { Source = entity, Slug = slug, LanguageId = languageId };
        }
    }

    public static class SeoHelper
    {
        public static string BuildSlug(string name)
        {
            if (name.IsEmpty()) return string.Empty;
            var s = name.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormKC);
            s = Regex.Replace(s, @"[^\p{L}\p{Nd}]+", "-").Trim('-');
            return s;
        }
    }

    public interface IUrlService
    {
        Task<UrlRecord> ApplySlugAsync(ValidateSlugResult result, bool save = true);
        Task<string> GetActiveSlugAsync(int entityId, string entityName, int languageId);
    }

    public class UrlService(SmartDbContext db) : IUrlService
    {
        public async Task<UrlRecord> ApplySlugAsync(ValidateSlugResult result, bool save = true)
        {
            if (result?.Source == null || result.Slug.IsEmpty()) return null;
            var entityName = result.Source.GetEntityName();
            var langId = result.LanguageId ?? 0;

            // Make the slug unique over other entities
            var slug = result.Slug;
            for (var i = 2; await db.UrlRecords.AnyAsync(x => x.Slug == slug && !(x.EntityId == result.Source.Id && x.EntityName == entityName)); i++)
                slug = result.Slug + "-" + i;

            var active = await db.UrlRecords.Where(x => x.EntityId == result.Source.Id && x.EntityName == entityName && x.LanguageId == langId).ToListAsync();
            var record = active.FirstOrDefault(x => x.Slug == slug);
            active.Where(x => x != record).Each(x => x.IsActive = false);
            if (record == null)
            {
                record = new UrlRecord { EntityId = result.Source.Id, EntityName = entityName, LanguageId = langId, Slug = slug, IsActive = true };
                db.UrlRecords.Add(record);
            }
            record.IsActive = true;
            if (save) await db.SaveChangesAsync();
            result.Found = record;
            return record;
        }

        public Task<string> GetActiveSlugAsync(int entityId, string entityName, int languageId)
            => db.UrlRecords.Where(x => x.EntityId == entityId && x.EntityName == entityName && x.LanguageId == languageId && x.IsActive)
                .Select(x => x.Slug).FirstOrDefaultAsync();
    }
}

namespace Smartstore.Core.Catalog.Search
{
    public class CatalogSearchResult
    {
        private readonly Func<Task<IList<Product>>> _hitsFactory;
        public CatalogSearchResult(CatalogSearchQuery query, int totalHitsCount, Func<Task<IList<Product>>> hitsFactory)
        {
            Query = query;
            TotalHitsCount = totalHitsCount;
            _hitsFactory = hitsFactory;
        }
        public CatalogSearchQuery Query { get; }
        public int TotalHitsCount { get; }

        /// <summary>The search engine that produced the result (null for the database search).</summary>
        public Smartstore.Core.Search.ISearchEngine Engine { get; init; }

        /// <summary>The facet groups of the result by key.</summary>
        public IDictionary<string, Smartstore.Core.Search.Facets.FacetGroup> Facets { get; init; } = new Dictionary<string, Smartstore.Core.Search.Facets.FacetGroup>();

        /// <summary>The ids of the products on the page, in hit order.</summary>
        public int[] HitsEntityIds { get; init; } = [];

        /// <summary>Spelling suggestions of the search engine for the term.</summary>
        public string[] SpellCheckerSuggestions { get; init; } = [];
        public Task<IList<Product>> GetHitsAsync() => _hitsFactory();
    }

    public interface ICatalogSearchService
    {
        Task<CatalogSearchResult> SearchAsync(CatalogSearchQuery searchQuery, bool direct = false);
    }

    /// <summary>
    /// The shop's catalog search: the engine of the active index provider of the "Catalog" scope when its index exists,
    /// else the database search.
    /// </summary>
    public class CatalogSearchService(Smartstore.Core.Search.Indexing.IIndexManager indexManager, LinqCatalogSearchService linqSearch, SmartDbContext db) : ICatalogSearchService
    {
        public async Task<CatalogSearchResult> SearchAsync(CatalogSearchQuery searchQuery, bool direct = false)
        {
            var provider = direct ? null : indexManager.GetIndexProvider("Catalog");
            var store = provider?.GetIndexStore("Catalog");
            if (store == null || !store.Exists)
                return await linqSearch.SearchAsync(searchQuery);

            var engine = provider.GetSearchEngine(store, searchQuery);
            var flags = searchQuery.ResultFlags;
            var count = 0;
            int[] ids = [];
            if (flags.HasFlag(Smartstore.Core.Search.SearchResultFlags.WithHits) && searchQuery.Take > 0)
            {
                count = await engine.CountAsync();
                ids = (await engine.SearchAsync()).Select(x => x.EntityId).ToArray();
            }

            return new CatalogSearchResult(searchQuery, count, async () =>
            {
                var products = await db.Products.AsNoTracking().Where(x => ids.Contains(x.Id)).ToDictionaryAsync(x => x.Id);
                return ids.Where(products.ContainsKey).Select(x => products[x]).ToList();
            })
            {
                Engine = engine,
                HitsEntityIds = ids,
                Facets = flags.HasFlag(Smartstore.Core.Search.SearchResultFlags.WithFacets) && searchQuery.FacetDescriptors.Count > 0
                    ? await engine.GetFacetMapAsync() : new Dictionary<string, Smartstore.Core.Search.Facets.FacetGroup>(),
                SpellCheckerSuggestions = flags.HasFlag(Smartstore.Core.Search.SearchResultFlags.WithSuggestions) ? await engine.CheckSpellingAsync() ?? [] : []
            };
        }
    }

    /// <summary>Database search (LINQ): published products whose name or SKU contains the term.</summary>
    public class LinqCatalogSearchService(SmartDbContext db) : ICatalogSearchService
    {
        public async Task<CatalogSearchResult> SearchAsync(CatalogSearchQuery searchQuery, bool direct = false)
        {
            var q = db.Products.AsNoTracking().Where(x => !x.Deleted && x.Published);
            if (searchQuery.Term.HasValue())
            {
                var term = searchQuery.Term.ToLower();
                q = q.Where(x => x.Name.ToLower().Contains(term) || (x.Sku != null && x.Sku.ToLower().Contains(term)));
            }
            var count = await q.CountAsync();
            var page = q.OrderBy(x => x.DisplayOrder).ThenBy(x => x.Id).Skip(searchQuery.Skip).Take(searchQuery.Take);
            return new CatalogSearchResult(searchQuery, count, async () => await page.ToListAsync()) { HitsEntityIds = await page.Select(x => x.Id).ToArrayAsync() };
        }
    }
}

namespace Smartstore.Core.Identity
{
    public static class SystemCustomerRoleNames
    {
        public const string Administrators = "Administrators";
        public const string Registered = "Registered";
        public const string Guests = "Guests";
    }

    public class CustomerSettings : ISettings
    {
        public bool CompanyEnabled { get; set; }
    }

    public interface ICookieConsentManager
    {
        Task<IList<CookieInfo>> GetCookieInfosAsync(bool withUserCookies = false);
    }

    public class CookieInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }

    /// <summary>The host has no cookie providers: no cookie infos.</summary>
    public class CookieConsentManager : ICookieConsentManager
    {
        public Task<IList<CookieInfo>> GetCookieInfosAsync(bool withUserCookies = false) => Task.FromResult<IList<CookieInfo>>(new List<CookieInfo>());
    }
}

namespace Smartstore.Core.Common.Services
{
    using Smartstore.Core.Common;

    public interface IDeliveryTimeService { }
    public interface IMeasureService { }
    public interface ICurrencyService { Currency PrimaryCurrency { get; } }

    public class DeliveryTimeService : IDeliveryTimeService { }
    public class MeasureService : IMeasureService { }
    public class CurrencyService(SmartDbContext db) : ICurrencyService
    {
        public Currency PrimaryCurrency => db.Currencies.AsNoTracking().OrderBy(x => x.DisplayOrder).FirstOrDefault();
    }
}

namespace Smartstore.Core.Content.Menus
{
    public interface IMenuStorage { }
    public class MenuStorage : IMenuStorage { }
}

namespace Smartstore.Core.Catalog.Brands
{
    public interface IManufacturerService { }
    public class ManufacturerService : IManufacturerService { }
}

namespace Smartstore.Core.Checkout.Shipping
{
    public class ShippingMethod : BaseEntity
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public int DisplayOrder { get; set; }
    }

    public interface IShippingService
    {
        Task<List<ShippingMethod>> GetAllShippingMethodsAsync(int storeId = 0);
    }

    public class ShippingService(SmartDbContext db) : IShippingService
    {
        public Task<List<ShippingMethod>> GetAllShippingMethodsAsync(int storeId = 0)
            => db.Set<ShippingMethod>().AsNoTracking().OrderBy(x => x.DisplayOrder).ToListAsync();
    }
}

namespace Smartstore.Core.Checkout.Orders
{
    public interface IOrderService { }
    public class OrderService : IOrderService { }
}

namespace Smartstore.Core.Checkout.Cart
{
    public class ShoppingCartSettings : ISettings
    {
        public bool ShowProductImagesOnShoppingCart { get; set; } = true;
    }
}

namespace Smartstore.Core.Widgets
{
    public class WidgetSettings : ISettings
    {
        public List<string> ActiveWidgetSystemNames { get; set; } = new();
    }

    public interface IWidgetService { }
    public class WidgetService : IWidgetService { }
}

namespace Smartstore.Core.Catalog.Attributes
{
    /// <summary>Variant attribute selection of a product request.</summary>
    public class ProductVariantQuery
    {
        public int ProductId { get; set; }
    }
}
