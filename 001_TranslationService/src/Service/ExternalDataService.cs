/*
 * Reads Smartstore content and catalog data, and writes localized properties, languages and string
 * resources, all through one lazily created SmartDbContext. Blog posts, forum groups, forums, news
 * and page blocks are read with raw SQL over the context's connection into the nested carrier
 * classes. Each of these reads first probes for a column, so when the probe reports the column
 * absent the method returns an empty list. The other reads go through EF Core sets with
 * AsNoTracking, so the entities they return are detached from the context. Each write method calls
 * SaveChanges at once, so each insert, update or delete is committed on its own.
 */
using Microsoft.EntityFrameworkCore;
using Smartstore.Core.Data;
using System.Data;
using System.Data.Common;
using Smartstore.Data;
using Smartstore.Core.Localization;
using System;
using System.Linq;
using Smartstore.Core.Seo;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Smartstore.Core.Security;


namespace QUALARA.TranslationService.Service
{
    public class ExternalDataService : IExternalDataService
    {
        /// <summary>
        /// The context is created on the first access to Value. Every method then uses that same
        /// instance, so the raw commands and the EF queries go through the same context connection.
        /// </summary>
        private readonly Lazy<SmartDbContext> _db;

        /// <summary>
        /// Row shape for the raw BlogPost query. Text columns become strings, and Id comes from a
        /// direct int cast of the reader value.
        /// </summary>
        public class BlogPost
        {
            public int Id { get; set; }
            
            public string Title { get; set; }
            public string Intro { get; set; }
            public string Body { get; set; }
            public string MetaDescription { get; set; }
            public string MetaKeywords { get; set; }
            public string MetaTitle { get; set; }
        }

        /// <summary>
        /// Carrier for one Forums_Group row, filled by GetAllForumGroups.
        /// </summary>
        public class ForumGroup
        {
            public int Id { get; set; }

            public string Name { get; set; }
            public string Description { get; set; }
        }

        /// <summary>
        /// Carrier for one Forums_Forum row, filled by GetAllForums.
        /// </summary>
        public class Forum
        {
            public int Id { get; set; }

            public string Name { get; set; }
            public string Description { get; set; }
        }

        /// <summary>
        /// Carrier for one PageStoryBlock row. StoryId and IsPublished are cast directly from the
        /// reader, so a column of another type makes the cast throw and ends the read.
        /// </summary>
        public class PageStoryBlockTranslation
        {
            public int Id { get; set; }
            public bool IsPublished { get; set; }
            public int StoryId { get; set; }
            public string Title { get; set; }
            public string SubTitle { get; set; }
            public string Body { get; set; }
            public string TagLine { get; set; }
            public string Custom1 { get; set; }
            public string Custom2 { get; set; }
            public string Custom3 { get; set; }
            public string Custom4 { get; set; }
            public string Custom5 { get; set; }
        }

        /// <summary>
        /// Carrier for one PageBlock row, filled by GetPageBlockTranslation.
        /// </summary>
        public class PageBlockTranslation
        {
            public int Id { get; set; }
            public string Title { get; set; }
            public string SubTitle { get; set; }
            public string Body { get; set; }
            public bool IsPublished { get; set; }
        }

        /// <summary>
        /// Carrier for one News row. Full is read from the column of the same name, which the query
        /// selects in bracket-quoted form.
        /// </summary>
        public class NewsItem
        {
            public int Id { get; set; }

            public string Title { get; set; }
            public string Short { get; set; }
            public string Full { get; set; }
            public string MetaDescription { get; set; }
            public string MetaKeywords { get; set; }
            public string MetaTitle { get; set; }
        }

        public ExternalDataService(Lazy<SmartDbContext> db)
        {
            _db = db;
        }

        /// <summary>
        /// Loads every PageStoryBlock row when the table has a Body column. The list is created
        /// before the try so that the catch can return it. If reading fails on the fourth row, the
        /// three rows already read are returned instead of an exception.
        /// </summary>
        public IList<PageStoryBlockTranslation> GetPageStoryBlockTranslation()
        {
            var items = new List<PageStoryBlockTranslation>();
            try
            {
                // When the probe reports no such column, no SQL runs and the empty list is
                // returned.
                if (_db.Value.DataProvider.HasColumn("PageStoryBlock", "Body"))
                {
                    // The command is created on the context's own connection, so it reaches the
                    // same database as the EF queries in this class. The using disposes only the
                    // command.
                    using var cmd = _db.Value.Database.GetDbConnection().CreateCommand();
                    var columns = "Id, StoryId, IsPublished, TagLine, Title, SubTitle, Body, Custom1, Custom2, Custom3, Custom4, Custom5";
                    cmd.CommandText = $"Select {columns} From PageStoryBlock";
                    // The connection is opened only when it is not already open, because calling
                    // Open on an open connection throws.
                    if (cmd.Connection!.State != ConnectionState.Open)
                        cmd.Connection.Open();
                    using DbDataReader rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        // Fields are read by column name, so every name used here must appear in
                        // the SELECT list above.
                        if (rdr["Id"] != null)
                            items.Add(new PageStoryBlockTranslation
                            {
                                Body = rdr["Body"] == null ? "" : rdr["Body"].ToString(),
                                Id = (int)rdr["Id"],
                                IsPublished = (bool)rdr["IsPublished"],
                                Title = rdr["Title"] == null ? "" : rdr["Title"].ToString(),
                                SubTitle = rdr["SubTitle"] == null ? "" : rdr["SubTitle"].ToString(),
                                TagLine = rdr["TagLine"] == null ? "" : rdr["TagLine"].ToString(),
                                StoryId = (int)rdr["StoryId"],
                                Custom1 = rdr["Custom1"] == null ? "" : rdr["Custom1"].ToString(),
                                Custom2 = rdr["Custom2"] == null ? "" : rdr["Custom2"].ToString(),
                                Custom3 = rdr["Custom3"] == null ? "" : rdr["Custom3"].ToString(),
                                Custom4 = rdr["Custom4"] == null ? "" : rdr["Custom4"].ToString(),
                                Custom5 = rdr["Custom5"] == null ? "" : rdr["Custom5"].ToString()
                            });
                    }
                }
                return items;
            }
            catch (Exception)
            {
                return items;
            }
        }
        /// <summary>
        /// Follows the same pattern as GetPageStoryBlockTranslation, but for PageBlock. Rows read
        /// before any failure are still returned.
        /// </summary>
        public IList<PageBlockTranslation> GetPageBlockTranslation()
        {
            var items = new List<PageBlockTranslation>();
            try
            {
                if (_db.Value.DataProvider.HasColumn("PageBlock", "Body"))
                {
                    using var cmd = _db.Value.Database.GetDbConnection().CreateCommand();
                    var columns = "Id, IsPublished, Title, SubTitle, Body";
                    cmd.CommandText = $"Select {columns} From PageBlock";
                    if (cmd.Connection!.State != ConnectionState.Open)
                        cmd.Connection.Open();
                    using DbDataReader rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {

                        if (rdr["Id"] != null)
                            items.Add(new PageBlockTranslation
                            {
                                Id = (int)rdr["Id"],
                                IsPublished = (bool)rdr["IsPublished"],
                                Title = rdr["Title"] == null ? "" : rdr["Title"].ToString(),
                                SubTitle = rdr["SubTitle"] == null ? "" : rdr["SubTitle"].ToString(),
                                Body = rdr["Body"] == null ? "" : rdr["Body"].ToString()
                            });
                    }
                }
                return items;
            }
            catch (Exception)
            {
                return items;
            }
        }
        /// <summary>
        /// Reads BlogPost rows once the Body column is found. Intro, Body and the meta fields go
        /// into BlogPost carriers, and any exception returns the posts read so far.
        /// </summary>
        public IList<BlogPost> GetAllBlogPosts()
        {
            var blogItems = new List<BlogPost>();
            try
            {
                if (_db.Value.DataProvider.HasColumn("BlogPost", "Body"))
                {
                    using var cmd = _db.Value.Database.GetDbConnection().CreateCommand();
                    var columns = "Id, Intro, Title, Body, MetaDescription, MetaKeywords, MetaTitle";
                    cmd.CommandText = $"Select {columns} From BlogPost";
                    if (cmd.Connection!.State != ConnectionState.Open)
                        cmd.Connection.Open();
                    using DbDataReader rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        if (rdr["Id"] != null)
                            blogItems.Add(new BlogPost { Id = (int)rdr["Id"], Intro = rdr["Intro"] == null ? "" : rdr["Intro"].ToString(), Title = rdr["Title"] == null ? "" : rdr["Title"].ToString(), Body = rdr["Body"] == null ? "" : rdr["Body"].ToString(), MetaDescription = rdr["MetaDescription"] == null ? "" : rdr["MetaDescription"].ToString(), MetaKeywords = rdr["MetaKeywords"] == null ? "" : rdr["MetaKeywords"].ToString(), MetaTitle = rdr["MetaTitle"] == null ? "" : rdr["MetaTitle"].ToString() });
                    }
                }
                return blogItems;
            }
            catch (Exception)
            {
                return blogItems;
            }
        }

        /// <summary>
        /// Reads Forums_Group rows. The probe checks Name, one of the three selected columns, and
        /// any exception returns the groups read so far.
        /// </summary>
        public IList<ForumGroup> GetAllForumGroups()
        {
            var fgItems = new List<ForumGroup>();
            try
            {
                if (_db.Value.DataProvider.HasColumn("Forums_Group", "Name"))
                {
                    using var cmd = _db.Value.Database.GetDbConnection().CreateCommand();
                    var columns = "Id, Name, Description";
                    cmd.CommandText = $"Select {columns} From Forums_Group";
                    if (cmd.Connection!.State != ConnectionState.Open)
                        cmd.Connection.Open();
                    using DbDataReader rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        if (rdr["Id"] != null)
                            fgItems.Add(new ForumGroup { Id = (int)rdr["Id"], Name = rdr["Name"] == null ? "" : rdr["Name"].ToString(), Description = rdr["Description"] == null ? "" : rdr["Description"].ToString() });
                    }
                }
                return fgItems;
            }
            catch (Exception)
            {
                return fgItems;
            }
        }


        /// <summary>
        /// Reads Forums_Forum with the same probe, query shape and partial-result behaviour as
        /// GetAllForumGroups.
        /// </summary>
        public IList<Forum> GetAllForums()
        {
            var fItems = new List<Forum>();
            try
            {
                if (_db.Value.DataProvider.HasColumn("Forums_Forum", "Name"))
                {
                    using var cmd = _db.Value.Database.GetDbConnection().CreateCommand();
                    var columns = "Id, Name, Description";
                    cmd.CommandText = $"Select {columns} From Forums_Forum";
                    if (cmd.Connection!.State != ConnectionState.Open)
                        cmd.Connection.Open();
                    using DbDataReader rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        if (rdr["Id"] != null)
                            fItems.Add(new Forum { Id = (int)rdr["Id"], Name = rdr["Name"] == null ? "" : rdr["Name"].ToString(), Description = rdr["Description"] == null ? "" : rdr["Description"].ToString() });
                    }
                }
                return fItems;
            }
            catch (Exception)
            {
                return fItems;
            }
        }

        /// <summary>
        /// Returns every media file in one query. Because the entities are untracked, editing them
        /// has no effect on the database unless they are attached again.
        /// </summary>
        public IList<Smartstore.Core.Content.Media.MediaFile> GetAllMediaFiles()
        {
            return _db.Value.MediaFiles.AsNoTracking().ToList();
        }

        public IList<Smartstore.Core.Content.Topics.Topic> GetAllTopics()
        {
            return _db.Value.Topics.AsNoTracking().ToList();
        }

        /// <summary>
        /// Filters by the owning product inside the query, so only that product's attribute rows
        /// are loaded. An id with no match yields an empty list.
        /// </summary>
        public IList<Smartstore.Core.Catalog.Attributes.ProductVariantAttribute> GetAllProductVariantAttributes(int productId)
        {
            return _db.Value.ProductVariantAttributes.Where(a => a.ProductId == productId).AsNoTracking().ToList();
        }
        /// <summary>
        /// Loads only the values of one product variant attribute. An unknown id yields an empty
        /// list.
        /// </summary>
        public IList<Smartstore.Core.Catalog.Attributes.ProductVariantAttributeValue> GetAllProductVariantAttributeValues(int pvaId)
        {
            return _db.Value.ProductVariantAttributeValues.Where(a => a.ProductVariantAttributeId == pvaId).AsNoTracking().ToList();
        }


        public IList<Smartstore.Core.Catalog.Categories.Category> GetCategories()
        {
            return _db.Value.Categories.AsNoTracking().ToList();
        }

        /// <summary>
        /// This is an explicit interface implementation, so callers can reach it only through an
        /// IExternalDataService reference.
        /// </summary>
        IList<Smartstore.Core.Messaging.MessageTemplate> IExternalDataService.GetAllMessageTemplates()
        {
            return _db.Value.MessageTemplates.AsNoTracking().ToList();
        }
        /// <summary>
        /// Sorted by DisplayOrder, then by Name. For example, two attributes with DisplayOrder 1
        /// named Size and Color come back as Color, Size, ahead of any attribute with DisplayOrder
        /// 2.
        /// </summary>
        public IList<Smartstore.Core.Catalog.Attributes.ProductAttribute> GetAllProductAttributes()
        {
            return _db.Value.ProductAttributes.AsNoTracking().OrderBy(x => x.DisplayOrder).ThenBy(x => x.Name).ToList();
        }

        /// <summary>
        /// Returns the option sets of one product attribute, sorted by name.
        /// </summary>
        public IList<Smartstore.Core.Catalog.Attributes.ProductAttributeOptionsSet> GetProductAttributeOptionsSetList(int productAttributeId)
        {
            return _db.Value.ProductAttributeOptionsSets.AsNoTracking().Where(x => x.ProductAttributeId == productAttributeId).OrderBy(x => x.Name).ToList();
        }

        /// <summary>
        /// Returns the options of one specification attribute, sorted by name.
        /// </summary>
        public IList<Smartstore.Core.Catalog.Attributes.SpecificationAttributeOption> GetSpecificationAttributeOptionList(int specAttributeId)
        {
            return _db.Value.SpecificationAttributeOptions.AsNoTracking().Where(x => x.SpecificationAttributeId == specAttributeId).OrderBy(x => x.Name).ToList();
        }

        public IList<Smartstore.Core.Catalog.Attributes.SpecificationAttribute> GetSpecificationAttributes()
        {
            return _db.Value.SpecificationAttributes.AsNoTracking().OrderBy(x => x.Name).ToList();
        }

        public IList<Smartstore.Core.Catalog.Brands.Manufacturer> GetManufacturerList()
        {
            return _db.Value.Manufacturers.AsNoTracking().ToList();
        }

        public IList<Smartstore.Core.Common.DeliveryTime> GetDeliveryTimes()
        {
            return _db.Value.DeliveryTimes.AsNoTracking().ToList();
        }

        /// <summary>
        /// Reads News rows. Unlike the other raw readers, the probe checks Id, and rows are added
        /// without a per-row Id check.
        /// </summary>
        public IList<NewsItem> GetAllNews()
        {
            var newsItems = new List<NewsItem>();
            try
            {
                if (_db.Value.DataProvider.HasColumn("News", "Id"))
                {
                    using var cmd = _db.Value.Database.GetDbConnection().CreateCommand();
                    // Full is bracket-quoted because FULL is a reserved word in SQL Server syntax.
                    // The reader still looks the column up as Full.
                    var columns = "Id, Title, Short, [Full], MetaDescription, MetaKeywords, MetaTitle";
                    cmd.CommandText = $"Select {columns} From News";
                    if (cmd.Connection!.State != ConnectionState.Open)
                        cmd.Connection.Open();
                    using DbDataReader rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        newsItems.Add(new NewsItem { Id = (int)rdr["Id"], Title = rdr["Title"] == null ? "" : rdr["Title"].ToString(), Short = rdr["Short"] == null ? "" : rdr["Short"].ToString(), Full = rdr["Full"] == null ? "" : rdr["Full"].ToString(), MetaDescription = rdr["MetaDescription"] == null ? "" : rdr["MetaDescription"].ToString(), MetaKeywords = rdr["MetaKeywords"] == null ? "" : rdr["MetaKeywords"].ToString(), MetaTitle = rdr["MetaTitle"] == null ? "" : rdr["MetaTitle"].ToString() });
                    }
                }
                return newsItems;
            }
            catch (Exception)
            {
                return newsItems;
            }
        }

        /// <summary>
        /// Ordered by DisplayOrder only, so units with the same DisplayOrder come back in whatever
        /// order the database returns them.
        /// </summary>
        public IList<Smartstore.Core.Common.QuantityUnit> GetQuantityUnits()
        {
            return _db.Value.QuantityUnits.AsNoTracking().OrderBy(x => x.DisplayOrder).ToList();
        }

        public IList<Smartstore.Core.Common.MeasureWeight> GetMeasureWeights()
        {
            return _db.Value.MeasureWeights.AsNoTracking().OrderBy(x => x.DisplayOrder).ToList();
        }

        public IList<Smartstore.Core.Common.MeasureDimension> GetMeasureDimensions()
        {
            return _db.Value.MeasureDimensions.AsNoTracking().OrderBy(x => x.DisplayOrder).ToList();
        }

        public IList<Smartstore.Core.Content.Menus.MenuEntity> GetMenus()
        {
            return _db.Value.Menus.AsNoTracking().ToList();
        }

        /// <summary>
        /// Returns the items of one menu as a flat, unordered list.
        /// </summary>
        public IList<Smartstore.Core.Content.Menus.MenuItemEntity> GetMenuItems(int menuId)
        {
            return _db.Value.MenuItems.AsNoTracking().Where(x => x.MenuId == menuId).ToList();
        }

        public IList<Smartstore.Core.Common.Country> GetCountries()
        {
            return _db.Value.Countries.AsNoTracking().ToList();
        }

        /// <summary>
        /// Returns the states or provinces of one country. An unknown id yields an empty list.
        /// </summary>
        public IList<Smartstore.Core.Common.StateProvince> GetStateProvincesByCountryId(int countryId)
        {
            return _db.Value.StateProvinces.AsNoTracking().Where(i => i.CountryId == countryId).ToList();
        }

        public IList<Smartstore.Core.Common.Currency> GetCurrencies()
        {
            return _db.Value.Currencies.AsNoTracking().ToList();
        }

        /// <summary>
        /// Returns every localized value of one entity within one key group, across all languages
        /// and keys.
        /// </summary>
        public IList<LocalizedProperty> GetLocalizedProperties(int entityId, string localeKeyGroup)
        {
            return _db.Value.LocalizedProperties
                .Where(x => x.EntityId == entityId && x.LocaleKeyGroup == localeKeyGroup)
                .AsNoTracking()
                .ToList();
        }

        /// <summary>
        /// Returns null when no row has the given id.
        /// </summary>
        public LocalizedProperty GetLocalizedPropertyById(int id)
        {
            return _db.Value.LocalizedProperties
                .Where(x => x.Id == id)
                .AsNoTracking()
                .FirstOrDefault();
        }

        /// <summary>
        /// Looks up one translated value. Ordering by IsHidden puts false before true, so when both
        /// a visible and a hidden row match, the visible row's value is returned. No match returns
        /// null.
        /// </summary>
        public string GetLocalizedValue(int languageId, int entityId, string localeKeyGroup, string localeKey)
        {
            var localizedProperty = _db.Value.LocalizedProperties
                .Where(x => x.EntityId == entityId && x.LocaleKeyGroup == localeKeyGroup && x.LocaleKey == localeKey && x.LanguageId == languageId)
                .OrderBy(x => x.IsHidden)
                .AsNoTracking()
                .FirstOrDefault();

            return localizedProperty?.LocaleValue;
        }

        /// <summary>
        /// Remove on an untracked entity attaches it as Deleted, so an instance from the
        /// no-tracking reads above can be passed in directly. SaveChanges then commits the delete
        /// at once.
        /// </summary>
        public void DeleteLocalizedProperty(LocalizedProperty lp)
        {
            _db.Value.LocalizedProperties.Remove(lp);
            _db.Value.SaveChanges();
        }

        /// <summary>
        /// Update attaches the entity and marks every property as modified, so the whole row is
        /// written, not just the changed fields.
        /// </summary>
        public void UpdateLocalizedProperty(LocalizedProperty lp)
        {
            _db.Value.Update(lp);
            _db.Value.SaveChanges();
        }

        /// <summary>
        /// Adds the entity and saves at once, so inserting many properties costs one save per item.
        /// </summary>
        public void InsertLocalizedProperty(LocalizedProperty lp)
        {
            _db.Value.Add(lp);
            _db.Value.SaveChanges();
        }

        /// <summary>
        /// Adds the language and saves it at once.
        /// </summary>
        public void InsertLanguage(Language l)
        {
            _db.Value.Add(l);
            _db.Value.SaveChanges();
        }
        /// <summary>
        /// Runs a raw SQL update that copies CreatedOnUtc into TranslatedOnUtc for rows lacking
        /// UpdatedOnUtc, CreatedBy, TranslatedOnUtc and MasterChecksum. A row whose CreatedOnUtc is
        /// set no longer matches after the update, so running it again leaves that row alone.
        /// </summary>
        public bool MigrateLocalizedProperties()
        {
            try
            {
                using var cmd = _db.Value.Database.GetDbConnection().CreateCommand();
                cmd.CommandText = $"UPDATE LocalizedProperty SET TranslatedOnUtc = CreatedOnUtc WHERE UpdatedOnUtc is null and CreatedBy is null and TranslatedOnUtc is null and MasterChecksum is null";
                if (cmd.Connection!.State != ConnectionState.Open)
                    cmd.Connection.Open();
                // The affected-row count is discarded. A run that matches zero rows still returns
                // true, and only an exception yields false.
                cmd.ExecuteNonQuery();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns all string resources of one language, untracked.
        /// </summary>
        public IList<LocaleStringResource> GetAllLocaleStringResources(int languageId)
        {
            return _db.Value.LocaleStringResources
                .Where(i => i.LanguageId == languageId)
                .AsNoTracking()
                .ToList();
        }

        /// <summary>
        /// Returns the first resource with that name in the given language, or null if there is
        /// none.
        /// </summary>
        public LocaleStringResource GetLocaleStringResourceByName(string resourceName, int languageId)
        {
            return _db.Value.LocaleStringResources
                .Where(x => x.ResourceName == resourceName && x.LanguageId == languageId)
                .AsNoTracking()
                .FirstOrDefault();
        }

        /// <summary>
        /// This is an explicit interface implementation. It returns the resources with that name
        /// across every language.
        /// </summary>
        IList<LocaleStringResource> IExternalDataService.GetListLocaleStringResourceByName(string resourceName)
        {
            return _db.Value.LocaleStringResources
                .Where(x => x.ResourceName == resourceName)
                .AsNoTracking()
                .ToList();
        }

        /// <summary>
        /// Update marks every property as modified, and SaveChanges writes the change at once.
        /// </summary>
        public void UpdateLocaleStringResource(LocaleStringResource lsr)
        {
            _db.Value.Update(lsr);
            _db.Value.SaveChanges();
        }

        /// <summary>
        /// Adds the resource and saves it at once.
        /// </summary>
        public void InsertLocaleStringResource(LocaleStringResource lsr)
        {
            _db.Value.Add(lsr);
            _db.Value.SaveChanges();
        }

    }
}
