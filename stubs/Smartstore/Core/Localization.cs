// Stand-in for Smartstore's localization services (Smartstore.Core.Localization): languages, string resources,
// localized entity values, the Localizer delegate and the localized entity descriptors and loader.
using System.Linq.Dynamic.Core;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Smartstore.Core.Data;
using Smartstore.Domain;

namespace Smartstore.Core.Localization
{
    public class LocalizedString
    {
        public LocalizedString(string name, string value) { Name = name; Value = value; }
        public string Name { get; }
        public string Value { get; }
        public static implicit operator string(LocalizedString s) => s?.Value;
        public override string ToString() => Value;
    }

    public delegate LocalizedString Localizer(string key, params object[] args);

    public static class NullLocalizer
    {
        public static Localizer Instance { get; } = (key, args) => new LocalizedString(key, args?.Length > 0 ? string.Format(key, args) : key);
    }

    public interface ILanguageService
    {
        int GetMasterLanguageId(int storeId = 0);
        List<Language> GetAllLanguages(bool includeHidden = false, int storeId = 0);
        Task<List<Language>> GetAllLanguagesAsync(bool includeHidden = false, int storeId = 0);
    }

    public class LanguageService(SmartDbContext db) : ILanguageService
    {
        public int GetMasterLanguageId(int storeId = 0)
        {
            var store = db.Stores.AsNoTracking().OrderBy(x => x.Id).FirstOrDefault(x => storeId == 0 || x.Id == storeId);
            if (store != null && store.DefaultLanguageId > 0) return store.DefaultLanguageId;
            return db.Languages.AsNoTracking().Where(x => x.Published).OrderBy(x => x.DisplayOrder).Select(x => x.Id).FirstOrDefault();
        }

        /// <summary>
        /// Here and in GetAllLanguagesAsync the storeId argument is ignored, so every language
        /// (published ones, or all when includeHidden) comes back whatever the store; Smartstore
        /// narrows the list to the languages mapped to that store when a store id is given.
        /// </summary>
        public List<Language> GetAllLanguages(bool includeHidden = false, int storeId = 0)
            => db.Languages.AsNoTracking().Where(x => includeHidden || x.Published).OrderBy(x => x.DisplayOrder).ToList();

        public Task<List<Language>> GetAllLanguagesAsync(bool includeHidden = false, int storeId = 0)
            => db.Languages.AsNoTracking().Where(x => includeHidden || x.Published).OrderBy(x => x.DisplayOrder).ToListAsync();
    }

    public interface ILocalizationService
    {
        string GetResource(string resourceKey, int languageId = 0, bool logIfNotFound = true, string defaultValue = "", bool returnEmptyIfNotFound = false);
        Task<int> ImportResourcesFromXmlAsync(Language language, System.Xml.Linq.XDocument xml, string rootKey = null, bool sourceIsPlugin = true);
        Task DeleteLocaleStringResourcesAsync(string keyPrefix);
    }

    public class LocalizationService(SmartDbContext db, ILanguageService languageService) : ILocalizationService
    {
        /// <summary>
        /// logIfNotFound is ignored and a missing key is never logged, unlike Smartstore, which
        /// logs unknown resource keys when logIfNotFound is set; every call also queries the
        /// database directly instead of a resource cache.
        /// </summary>
        public string GetResource(string resourceKey, int languageId = 0, bool logIfNotFound = true, string defaultValue = "", bool returnEmptyIfNotFound = false)
        {
            if (languageId == 0) languageId = languageService.GetMasterLanguageId();
            var key = resourceKey?.Trim().ToLowerInvariant();
            var value = db.LocaleStringResources.AsNoTracking()
                .Where(x => x.LanguageId == languageId && x.ResourceName.ToLower() == key)
                .Select(x => x.ResourceValue).FirstOrDefault();
            if (value != null) return value;
            return returnEmptyIfNotFound ? string.Empty : (defaultValue.HasValue() ? defaultValue : resourceKey);
        }

        public async Task<int> ImportResourcesFromXmlAsync(Language language, System.Xml.Linq.XDocument xml, string rootKey = null, bool sourceIsPlugin = true)
        {
            var count = 0;
            foreach (var el in xml.Root.Elements("LocaleResource"))
            {
                var name = el.Attribute("Name")?.Value;
                if (name.IsEmpty()) continue;
                var value = el.Element("Value")?.Value ?? string.Empty;
                var existing = await db.LocaleStringResources.FirstOrDefaultAsync(x => x.LanguageId == language.Id && x.ResourceName == name);
                if (existing == null)
                    db.LocaleStringResources.Add(new LocaleStringResource { LanguageId = language.Id, ResourceName = name, ResourceValue = value, IsFromPlugin = sourceIsPlugin });
                else
                    existing.ResourceValue = value;
                count++;
            }
            await db.SaveChangesAsync();
            return count;
        }

        public async Task DeleteLocaleStringResourcesAsync(string keyPrefix)
        {
            var prefix = keyPrefix.ToLowerInvariant();
            await db.LocaleStringResources.Where(x => x.ResourceName.ToLower().StartsWith(prefix)).ExecuteDeleteAsync();
        }
    }

    public interface ILocalizedEntityService
    {
        string GetLocalizedValue(int languageId, int entityId, string localeKeyGroup, string localeKey);
        Task<string> GetLocalizedValueAsync(int languageId, int entityId, string localeKeyGroup, string localeKey);
        Task ApplyLocalizedValueAsync<T>(T entity, System.Linq.Expressions.Expression<Func<T, string>> keySelector, string value, int languageId) where T : BaseEntity;
        Task<LocalizedPropertyCollection> GetLocalizedPropertyCollectionAsync(string keyGroup, int[] entityIds = null);
    }

    public class LocalizedEntityService(SmartDbContext db) : ILocalizedEntityService
    {
        public Task<string> GetLocalizedValueAsync(int languageId, int entityId, string localeKeyGroup, string localeKey)
            => Task.FromResult(GetLocalizedValue(languageId, entityId, localeKeyGroup, localeKey));

        public string GetLocalizedValue(int languageId, int entityId, string localeKeyGroup, string localeKey)
            => db.LocalizedProperties.AsNoTracking()
                .Where(x => x.LanguageId == languageId && x.EntityId == entityId && x.LocaleKeyGroup == localeKeyGroup && x.LocaleKey == localeKey)
                .Select(x => x.LocaleValue).FirstOrDefault() ?? string.Empty;

        public async Task ApplyLocalizedValueAsync<T>(T entity, System.Linq.Expressions.Expression<Func<T, string>> keySelector, string value, int languageId) where T : BaseEntity
        {
            var key = ((System.Linq.Expressions.MemberExpression)keySelector.Body).Member.Name;
            var group = typeof(T).Name;
            var prop = await db.LocalizedProperties.FirstOrDefaultAsync(x => x.LanguageId == languageId && x.EntityId == entity.Id && x.LocaleKeyGroup == group && x.LocaleKey == key);
            // The value is written as given even when it is empty, so an empty string creates or
            // keeps a row; Smartstore deletes an existing entry for an empty value and inserts
            // none.
            if (prop == null)
                db.LocalizedProperties.Add(new LocalizedProperty { LanguageId = languageId, EntityId = entity.Id, LocaleKeyGroup = group, LocaleKey = key, LocaleValue = value, CreatedOnUtc = DateTime.UtcNow });
            else
                prop.LocaleValue = value;
            await db.SaveChangesAsync();
        }

        public async Task<LocalizedPropertyCollection> GetLocalizedPropertyCollectionAsync(string keyGroup, int[] entityIds = null)
        {
            var q = db.LocalizedProperties.AsNoTracking().Where(x => x.LocaleKeyGroup == keyGroup);
            if (entityIds != null) q = q.Where(x => entityIds.Contains(x.EntityId));
            return new LocalizedPropertyCollection(keyGroup, await q.ToListAsync());
        }
    }

    /// <summary>Describes the localizable properties of one entity type (key group).</summary>
    public class LocalizedEntityDescriptor
    {
        public Type EntityType { get; init; }
        public string KeyGroup { get; init; }
        public IReadOnlyList<PropertyInfo> Properties { get; init; }
        public System.Linq.Expressions.LambdaExpression FilterPredicate { get; init; }
    }

    public delegate Task<IList<dynamic>> LoadLocalizedEntityDelegate(SmartDbContext db);

    public interface ILocalizedEntityDescriptorProvider
    {
        IReadOnlyDictionary<Type, LocalizedEntityDescriptor> GetDescriptors();
        IReadOnlyList<LoadLocalizedEntityDelegate> GetDelegates();
    }

    /// <summary>Finds entity types with [LocalizedProperty]-style localizable string properties: the host's list.</summary>
    public class LocalizedEntityDescriptorProvider : ILocalizedEntityDescriptorProvider
    {
        private static readonly Dictionary<Type, string[]> _map = new()
        {
            [typeof(Catalog.Products.Product)] = ["Name", "ShortDescription", "FullDescription", "MetaKeywords", "MetaDescription", "MetaTitle"],
            [typeof(Catalog.Categories.Category)] = ["Name", "FullName", "Description", "BottomDescription", "MetaKeywords", "MetaDescription", "MetaTitle"],
            [typeof(Catalog.Brands.Manufacturer)] = ["Name", "Description", "BottomDescription", "MetaKeywords", "MetaDescription", "MetaTitle"],
            [typeof(Content.Topics.Topic)] = ["Title", "ShortTitle", "Intro", "Body", "MetaKeywords", "MetaDescription", "MetaTitle"],
            [typeof(Catalog.Attributes.ProductAttribute)] = ["Name", "Description"],
            [typeof(Catalog.Attributes.ProductAttributeOption)] = ["Name", "Alias"],
            [typeof(Catalog.Attributes.SpecificationAttribute)] = ["Name"],
            [typeof(Catalog.Attributes.SpecificationAttributeOption)] = ["Name"],
            [typeof(Checkout.Attributes.CheckoutAttribute)] = ["Name", "TextPrompt"],
            [typeof(Checkout.Attributes.CheckoutAttributeValue)] = ["Name"],
            [typeof(Catalog.Attributes.ProductVariantAttributeValue)] = ["Name", "Alias"],
            [typeof(Content.Menus.MenuEntity)] = ["Title"],
            [typeof(Content.Menus.MenuItemEntity)] = ["Title", "ShortDescription"],
            [typeof(Content.Media.MediaFile)] = ["Alt", "Title"],
            [typeof(Messaging.MessageTemplate)] = ["Subject", "Body", "BccEmailAddresses"],
            [typeof(Common.Country)] = ["Name"],
            [typeof(Common.StateProvince)] = ["Name"],
            [typeof(Common.Currency)] = ["Name"],
            [typeof(Common.DeliveryTime)] = ["Name"],
            [typeof(Common.QuantityUnit)] = ["Name", "NamePlural", "Description"],
            [typeof(Common.MeasureWeight)] = ["Name"],
            [typeof(Common.MeasureDimension)] = ["Name"],
            [typeof(Checkout.Shipping.ShippingMethod)] = ["Name", "Description"],
        };

        // Smartstore names the menu key groups after their tables
        private static readonly Dictionary<Type, string> _keyGroups = new()
        {
            [typeof(Content.Menus.MenuEntity)] = "MenuRecord",
            [typeof(Content.Menus.MenuItemEntity)] = "MenuItemRecord",
        };

        private readonly Dictionary<Type, LocalizedEntityDescriptor> _descriptors = _map.ToDictionary(
            x => x.Key,
            x => new LocalizedEntityDescriptor
            {
                EntityType = x.Key,
                KeyGroup = _keyGroups.GetValueOrDefault(x.Key, x.Key.Name),
                Properties = x.Value.Select(p => x.Key.GetProperty(p)).ToList()
            });

        public IReadOnlyDictionary<Type, LocalizedEntityDescriptor> GetDescriptors() => _descriptors;
        public IReadOnlyList<LoadLocalizedEntityDelegate> GetDelegates() => [];
    }

    public interface ILocalizedEntityLoader
    {
        DynamicFastPager LoadGroupPaged(LocalizedEntityDescriptor descriptor, int pageSize = 1000);
        Task<IList<dynamic>> LoadByDelegateAsync(LoadLocalizedEntityDelegate @delegate);
    }

    /// <summary>Pages through an entity set, shaping each row as a DynamicClass with Id and the localizable properties.</summary>
    public class DynamicFastPager
    {
        private readonly IQueryable _query;
        private readonly string _selector;
        private readonly int _pageSize;
        private int _maxId;

        public DynamicFastPager(IQueryable query, string selector, int pageSize)
        {
            _query = query;
            _selector = selector;
            _pageSize = pageSize;
        }

        public async Task<IList<object>> ReadNextPageAsync(CancellationToken cancelToken = default)
        {
            var page = await _query.Where("Id > @0", _maxId).OrderBy("Id").Take(_pageSize).Select(_selector).ToDynamicListAsync(cancelToken);
            if (page.Count == 0) return null;
            _maxId = (int)((DynamicClass)page[^1])["Id"];
            return page.Cast<object>().ToList();
        }
    }

    public class LocalizedEntityLoader(SmartDbContext db) : ILocalizedEntityLoader
    {
        public DynamicFastPager LoadGroupPaged(LocalizedEntityDescriptor descriptor, int pageSize = 1000)
        {
            // descriptor.FilterPredicate is never applied, so the pager walks every row of the
            // entity set, unlike Smartstore's loader, which restricts the query by that predicate
            // when one is set.
            var set = (IQueryable)typeof(DbContext).GetMethod(nameof(DbContext.Set), Type.EmptyTypes).MakeGenericMethod(descriptor.EntityType).Invoke(db, null);
            var selector = "new(Id, " + string.Join(", ", descriptor.Properties.Select(p => p.Name)) + ")";
            return new DynamicFastPager(set, selector, pageSize);
        }

        public Task<IList<dynamic>> LoadByDelegateAsync(LoadLocalizedEntityDelegate @delegate) => @delegate(db);
    }
}
