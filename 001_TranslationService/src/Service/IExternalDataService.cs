/*
 * Data-access contract used to read store entities and their localized values and to write
 * translations back. Most read methods return a whole list in one call. Several take a parent id,
 * so child lists are fetched per parent: variant attributes per product, values per variant
 * attribute, option sets per product attribute, options per specification attribute, menu items
 * per menu and state provinces per country. Localized properties and locale string resources can
 * be read, inserted and updated, and localized properties can also be deleted.
 */
using Smartstore.Core.Catalog.Attributes;
using Smartstore.Core.Catalog.Brands;
using Smartstore.Core.Catalog.Categories;
using Smartstore.Core.Common;
using Smartstore.Core.Content.Media;
using Smartstore.Core.Content.Menus;
using Smartstore.Core.Content.Topics;
using Smartstore.Core.Localization;
using Smartstore.Core.Messaging;

namespace QUALARA.TranslationService.Service
{
    public interface IExternalDataService
    {

        /// <summary>
        /// These first six methods return nested types declared on ExternalDataService rather than
        /// core store entities.
        /// </summary>
        IList<ExternalDataService.PageStoryBlockTranslation> GetPageStoryBlockTranslation();
        IList<ExternalDataService.PageBlockTranslation> GetPageBlockTranslation();
        IList<ExternalDataService.NewsItem> GetAllNews();
        IList<ExternalDataService.BlogPost> GetAllBlogPosts();
        IList<ExternalDataService.ForumGroup> GetAllForumGroups();
        IList<ExternalDataService.Forum> GetAllForums();
        IList<Topic> GetAllTopics();
        IList<MediaFile> GetAllMediaFiles();
        IList<ProductVariantAttribute> GetAllProductVariantAttributes(int productId);
        IList<ProductVariantAttributeValue> GetAllProductVariantAttributeValues(int pvaId);
        IList<Category> GetCategories();
        IList<MessageTemplate> GetAllMessageTemplates();
        IList<ProductAttribute> GetAllProductAttributes();
        IList<ProductAttributeOptionsSet> GetProductAttributeOptionsSetList(int productAttributeId);
        IList<Manufacturer> GetManufacturerList();
        IList<DeliveryTime> GetDeliveryTimes();
        IList<SpecificationAttributeOption> GetSpecificationAttributeOptionList(int specAttributeId);
        IList<SpecificationAttribute> GetSpecificationAttributes();
        IList<QuantityUnit> GetQuantityUnits();
        IList<MeasureWeight> GetMeasureWeights();
        IList<MeasureDimension> GetMeasureDimensions();
        IList<MenuEntity> GetMenus();
        IList<MenuItemEntity> GetMenuItems(int menuId);
        IList<Country> GetCountries();
        IList<StateProvince> GetStateProvincesByCountryId(int countryId);
        IList<Currency> GetCurrencies();
        /// <summary>
        /// Looked up by the entity id and locale key group pair, which GetLocalizedValue also takes
        /// together with a language id and a locale key.
        /// </summary>
        IList<LocalizedProperty> GetLocalizedProperties(int entityId, string localeKeyGroup);
        void DeleteLocalizedProperty(LocalizedProperty lp);
        LocalizedProperty GetLocalizedPropertyById(int id);
        string GetLocalizedValue(int languageId, int entityId, string localeKeyGroup, string localeKey);
        void UpdateLocalizedProperty(LocalizedProperty lp);
        void InsertLocalizedProperty(LocalizedProperty lp);
        void InsertLanguage(Language l);
        bool MigrateLocalizedProperties();
        /// <summary>
        /// Lists resources for one language; GetListLocaleStringResourceByName takes a name but no
        /// language id.
        /// </summary>
        IList<LocaleStringResource> GetAllLocaleStringResources(int languageId);
        LocaleStringResource GetLocaleStringResourceByName(string resourceName, int languageId);
        IList<LocaleStringResource> GetListLocaleStringResourceByName(string resourceName);
        void UpdateLocaleStringResource(LocaleStringResource lsr);
        void InsertLocaleStringResource(LocaleStringResource lsr);
    }
}
