/*
 * Runs the module's admin translation actions end to end against stub servers. xUnit builds a new
 * instance for each test, so InitializeAsync gives every test fresh stub servers and a fresh shop
 * whose licence service always reports operational. It also aims the DeepL settings at the stub
 * and seeds one product, one attribute with one option, one menu and one language 1 "Common.Save"
 * resource. Tests post forms through a non-redirecting client, then read language 2 rows straight
 * from the database through new scopes; translated text is expected with a prefix such as "[DE] ".
 */
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using QUALARA.Licensing;
using QUALARA.TranslationService.Settings;
using Smartstore.Core.Catalog.Attributes;
using Smartstore.Core.Catalog.Products;
using Smartstore.Core.Configuration;
using Smartstore.Core.Data;
using Smartstore.Core.Localization;
using Xunit;

namespace QUALARA.Tests
{
    /// <summary>The translation jobs through the shop, behind the licence check, against the DeepL stand-in.</summary>
    public class TranslationJobTests : IAsyncLifetime
    {
        private StubServers _servers;
        private ShopFactory _shop;
        private HttpClient _client;

        public async Task InitializeAsync()
        {
            // The stub servers start first because their URL goes into the DeepL setting below.
            _servers = await StubServers.StartAsync();
            _shop = new ShopFactory { TestServices = s => s.AddScoped<IQualaraLicenseService, OperationalLicense>() };
            // Creating the client starts the host, so the seeding below runs against a started,
            // installed shop.
            _client = _shop.Client();
            _shop.Run(async sp =>
            {
                var factory = sp.GetRequiredService<ISettingFactory>();
                var settings = await factory.LoadSettingsAsync<TranslationSettings>();
                settings.DeepLAuthenticationKey = "test-key";
                settings.DeepLServerUrl = _servers.Url + "/deepl";
                await factory.SaveSettingsAsync(settings);

                var db = sp.GetRequiredService<SmartDbContext>();
                // FullDescription nests a tag inside a paragraph to check translation of each text
                // node. ShortDescription holds only empty editor markup, which the skip test
                // expects to stay untranslated.
                db.Products.Add(new Product { Name = "Wireless keyboard", FullDescription = "<p>Quiet <b>keys</b></p>", ShortDescription = "<p><br></p>" });
                var attribute = new ProductAttribute { Name = "Color" };
                db.ProductAttributes.Add(attribute);
                db.Menus.Add(new Smartstore.Core.Content.Menus.MenuEntity { SystemName = "Main", Title = "Main menu" });
                // Saved here so attribute.Id is set before the options set refers to it; the next
                // save does the same for set.Id.
                await db.SaveChangesAsync();
                var set = new ProductAttributeOptionsSet { Name = "Colors", ProductAttributeId = attribute.Id };
                db.ProductAttributeOptionsSets.Add(set);
                await db.SaveChangesAsync();
                db.ProductAttributeOptions.Add(new ProductAttributeOption { Name = "Red", ProductAttributeOptionsSetId = set.Id });
                // The UI resource that the UI tests expect to find translated into language 2 as
                // "[DE] Save".
                db.LocaleStringResources.Add(new LocaleStringResource { LanguageId = 1, ResourceName = "Common.Save", ResourceValue = "Save" });
                // The save count is returned only because Run needs a Task<T>.
                return await db.SaveChangesAsync();
            });
        }

        public async Task DisposeAsync()
        {
            _shop.Dispose();
            await _servers.DisposeAsync();
        }

        /// <summary>
        /// Posts form fields to an /Admin/Translation action and returns the response body whatever
        /// the status code. Unwrap turns the nested Task&lt;Task&lt;string&gt;&gt; from
        /// ContinueWith into a single task.
        /// </summary>
        private Task<string> PostAsync(string action, params (string, string)[] form)
            => _client.PostAsync("/Admin/Translation/" + action, new FormUrlEncodedContent(form.Select(x => new KeyValuePair<string, string>(x.Item1, x.Item2))))
                .ContinueWith(t => t.Result.Content.ReadAsStringAsync()).Unwrap();

        /// <summary>
        /// Each call opens its own scope and DbContext, so reads see what the shop saved rather
        /// than entities tracked by an earlier call.
        /// </summary>
        private T Db<T>(Func<SmartDbContext, T> fn) => _shop.Run(sp => Task.FromResult(fn(sp.GetRequiredService<SmartDbContext>())));

        /// <summary>
        /// Returns the first matching language 2 value, or null when there is none. Entity id is
        /// not filtered, which works because each key group has one seeded entity in these tests.
        /// </summary>
        private string German(string keyGroup, string key) => Db(db => db.LocalizedProperties
            .Where(x => x.LanguageId == 2 && x.LocaleKeyGroup == keyGroup && x.LocaleKey == key).Select(x => x.LocaleValue).FirstOrDefault());

        private string GermanResource(string name) => Db(db => db.LocaleStringResources
            .Where(x => x.LanguageId == 2 && x.ResourceName == name).Select(x => x.ResourceValue).FirstOrDefault());

        [Fact]
        public async Task Bulk_translation_of_UI_strings_only_leaves_content_alone()
        {
            // an empty target-language string is filled in place
            Db(db => { db.LocaleStringResources.Add(new LocaleStringResource { LanguageId = 2, ResourceName = "Common.Save", ResourceValue = "" }); return db.SaveChanges(); });
            // UI strings are on and content is off; the body only has to contain "true".
            Assert.Contains("true", await PostAsync("TranslateContent", ("translateUIData", "true"), ("translateContent", "false")));

            Assert.Equal("[DE] Save", GermanResource("Common.Save"));
            // The count of 1 shows that the existing empty row was updated and no second row was
            // added.
            Assert.Equal(1, Db(db => db.LocaleStringResources.Count(x => x.LanguageId == 2 && x.ResourceName == "Common.Save")));
            Assert.Null(German("Product", "Name"));
            // Progress is read after the post returns and must already report the run as
            // completed.
            Assert.Contains("\"completed\":true", await PostAsync("Progress"));
        }

        [Fact]
        public async Task Bulk_translation_of_content_keeps_html_and_counts_usage()
        {
            // The manufacturer's description has a tag with no wrapping element, unlike the
            // product's paragraph markup.
            Db(db => { db.Manufacturers.Add(new Smartstore.Core.Catalog.Brands.Manufacturer { Name = "Contoso", Description = "Quiet <b>keys</b>" }); return db.SaveChanges(); });
            Assert.Contains("true", await PostAsync("TranslateContent", ("translateUIData", "false"), ("translateContent", "true")));

            Assert.Equal("[DE] Wireless keyboard", German("Product", "Name"));
            // Each text node gets its own prefix while the tags stay in place: "Quiet" and "keys"
            // are translated separately.
            Assert.Equal("<p>[DE] Quiet <b>[DE] keys</b></p>", German("Product", "FullDescription"));
            Assert.Equal("[DE] Quiet <b>[DE] keys</b>", German("Manufacturer", "Description"));
            // Menu titles are stored under the key group "MenuRecord".
            Assert.Equal("[DE] Main menu", German("MenuRecord", "Title"));
            Assert.Null(GermanResource("Common.Save"));
            var progress = await PostAsync("Progress");
            Assert.Contains("\"progressMessage\":\"Translation started.\"", progress);
            Assert.Matches("\\d+ of \\d+ content values processed", progress);
            // Comparing the state with its Clone under strict equivalence means Clone must
            // reproduce every public member value.
            var state = _shop.Run(sp => Task.FromResult(sp.GetRequiredService<QUALARA.TranslationService.ITranslationService>().GetTaskProgress()));
            Assert.Equivalent(state, state.Clone(), strict: true);

            // The account-info action stores usage in the settings, which are then reloaded
            // through a new scope and checked.
            var usage = await PostAsync("GetDeepLAccountInfo");
            Assert.Contains("\"success\":true", usage);
            var settings = _shop.Run(sp => sp.GetRequiredService<ISettingFactory>().LoadSettingsAsync<TranslationSettings>());
            Assert.True(settings.DeepLAccountCount > 0);
            Assert.Equal(500000, settings.DeepLAccountLimit);
        }

        [Fact]
        public async Task Seo_slugs_are_written_for_the_translated_names()
        {
            // Only content is requested. The slug action then writes language 2 URL records from
            // the translated names.
            await PostAsync("TranslateContent", ("translateContent", "true"));
            Assert.Contains("true", await PostAsync("SetSeoUrlTags"));

            // The expected slug is "[DE] Wireless keyboard" in slug form: lower case, brackets
            // removed, spaces turned into hyphens.
            Assert.Equal("de-wireless-keyboard", Db(db => db.UrlRecords.Where(x => x.EntityName == "Product" && x.LanguageId == 2).Select(x => x.Slug).FirstOrDefault()));
        }

        [Fact]
        public async Task One_entity_is_translated_with_its_options()
        {
            var tab = await _client.GetStringAsync("/Admin/Translation/TranslateEntityTab?entityId=1&entityTypeName=ProductAttribute");
            Assert.Contains("ProductAttribute", tab);

            // The first run collects the master values; the entity translation then covers the attribute and its options.
            await PostAsync("TranslateContent", ("translateUIData", "true"));
            // The productId field carries the attribute's id 1 here, and includeOptions extends
            // the run to its option "Red".
            Assert.Contains("\"success\":true", await PostAsync("TranslateEntity", ("productId", "1"), ("entityTypeName", "ProductAttribute"), ("includeOptions", "true")));

            Assert.Equal("[DE] Color", German("ProductAttribute", "Name"));
            Assert.Equal("[DE] Red", German("ProductAttributeOption", "Name"));
            Assert.Null(German("Product", "Name"));
        }

        [Fact]
        public async Task Scheduled_ui_task_runs_from_the_scheduling_page()
        {
            // Finds the module's UI task by type-name prefix; First throws if no such task exists.
            var taskId = Db(db => db.TaskDescriptors.Where(x => x.Type.StartsWith("QUALARA.TranslationService.UiTranslationTask")).Select(x => x.Id).First());
            var run = await _client.PostAsync($"/Admin/Scheduling/RunJob/{taskId}", null);
            Assert.Equal(System.Net.HttpStatusCode.Redirect, run.StatusCode);

            // The edit page marks the last run as successful, and the UI string is translated just
            // as by the bulk action.
            Assert.Contains("id=\"last-success\">True<", await _client.GetStringAsync($"/Admin/Scheduling/Edit/{taskId}"));
            Assert.Equal("[DE] Save", GermanResource("Common.Save"));
        }
    
        [Fact]
        public async Task Rejected_instructions_are_remembered_per_language_and_codes_are_mapped()
        {
            Db(db =>
            {
                db.Languages.AddRange(
                    new Language { Name = "Polski", LanguageCulture = "pl-PL", UniqueSeoCode = "pl", Published = true, DisplayOrder = 3 },
                    new Language { Name = "Português", LanguageCulture = "pt-PT", UniqueSeoCode = "pt", Published = true, DisplayOrder = 4 });
                return db.SaveChanges();
            });

            await PostAsync("TranslateContent", ("translateUIData", "true"));

            Assert.Equal("[DE] Save", GermanResource("Common.Save"));
            // The pt language is sent with the target code pt-PT, which the expected prefix
            // reflects.
            Assert.Equal("[PT-PT] Save", Db(db => db.LocaleStringResources.Where(x => x.ResourceName == "Common.Save" && x.Language.UniqueSeoCode == "pt").Select(x => x.ResourceValue).First()));
            var settings = _shop.Run(sp => sp.GetRequiredService<ISettingFactory>().LoadSettingsAsync<TranslationSettings>());
            // After the run, the excluded-instructions setting ends with pl and pt-PT (the mapped
            // code), following nb,uk.
            Assert.Equal("nb,uk,pl,pt-PT", settings.DeepLInstructionsExcludedLanguages);
        }

        [Fact]
        public async Task Existing_translations_and_empty_editor_markup_are_skipped()
        {
            Db(db =>
            {
                db.LocaleStringResources.Add(new LocaleStringResource { LanguageId = 2, ResourceName = "Common.Save", ResourceValue = "Speichern" });
                return db.SaveChanges();
            });

            await PostAsync("TranslateContent", ("translateUIData", "true"), ("translateContent", "true"));

            Assert.Equal("Speichern", GermanResource("Common.Save"));
            // ShortDescription holds only "<p><br></p>", so no German property is written for it.
            Assert.Null(German("Product", "ShortDescription"));
            Assert.Equal("[DE] Wireless keyboard", German("Product", "Name"));
        }

        [Fact]
        public void Data_service_deletes_a_localized_property_for_good()
        {
            var id = Db(db =>
            {
                // An empty language 1 value for product 1 is inserted directly, so its generated
                // id can be looked up through the data service.
                var property = new LocalizedProperty { LanguageId = 1, LocaleKeyGroup = "Product", LocaleKey = "Name", EntityId = 1, LocaleValue = "" };
                db.LocalizedProperties.Add(property);
                db.SaveChanges();
                return property.Id;
            });
            _shop.Run(sp =>
            {
                var data = sp.GetRequiredService<QUALARA.TranslationService.Service.IExternalDataService>();
                // The row is fetched by id and deleted, both through the service and within one
                // scope.
                data.DeleteLocalizedProperty(data.GetLocalizedPropertyById(id));
                return Task.FromResult(0);
            });
            // A new scope confirms that no row with that id remains.
            Assert.False(Db(db => db.LocalizedProperties.Any(x => x.Id == id)));
        }

        [Fact]
        public async Task Abort_cancels_the_run_and_reports_it()
        {
            // No run was started, yet the abort succeeds, and Progress then reports a completed
            // run that did not succeed.
            Assert.Contains("true", await PostAsync("AbortTranslation"));
            var progress = await PostAsync("Progress");
            Assert.Contains("\"completed\":true", progress);
            Assert.Contains("\"success\":false", progress);
        }
    }
}
