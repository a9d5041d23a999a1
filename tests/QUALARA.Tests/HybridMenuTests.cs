using System.Net;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using QUALARA.HybridSearch.Configuration;
using QUALARA.HybridSearch.Domain;
using QUALARA.HybridSearch.Domain.HybridMenu;
using QUALARA.HybridSearch.Services.HybridMenu;
using QUALARA.Licensing;
using Smartstore.Caching;
using Smartstore.Core.Catalog.Brands;
using Smartstore.Core.Catalog.Categories;
using Smartstore.Core.Catalog.Products;
using Smartstore.Core.Common;
using Smartstore.Core.Configuration;
using Smartstore.Core.Content.Menus;
using Smartstore.Core.Data;
using Smartstore.Web.Infrastructure;
using Xunit;

namespace QUALARA.Tests
{
    /// <summary>One shop behind the licence check: a category tree, products, manufacturers and the Main menu.</summary>
    public class HybridMenuShop : IAsyncLifetime
    {
        public StubServers Servers { get; private set; }
        public ShopFactory Shop { get; private set; }
        public HttpClient Client { get; private set; }
        public int Root, Child, Grandchild, MenuItemId, CloneSource;
        public int[] P = new int[4];

        public async Task InitializeAsync()
        {
            Servers = await StubServers.StartAsync();
            Shop = new ShopFactory { TestServices = s => s.AddScoped<IQualaraLicenseService, OperationalLicense>() };
            Client = Shop.Client();
            Shop.ChangeSettings<HybridSearchSettings>(s => { s.LicenseServerUrlOverride = Servers.Url + "/license"; s.HybridMenuEnabled = true; });
            Shop.Run(async sp =>
            {
                var db = sp.GetRequiredService<SmartDbContext>();
                var root = new Category { Name = "Computers", DisplayOrder = 1 };
                db.Categories.Add(root);
                await db.SaveChangesAsync();
                var child = new Category { Name = "Notebooks", ParentId = root.Id };
                db.Categories.Add(child);
                await db.SaveChangesAsync();
                var grandchild = new Category { Name = "Gaming", ParentId = child.Id };
                db.Categories.Add(grandchild);
                var products = new[] { "Keyboard", "Mouse", "Notebook", "Gamer" }.Select((n, i) => new Product { Name = n, Published = true, DisplayOrder = i }).ToArray();
                var source = new Product { Name = "Clone source", Published = true };
                db.Products.AddRange(products);
                db.Products.AddRange(source, new Product { Name = "Hidden source", Published = false });
                db.Manufacturers.AddRange(new Manufacturer { Name = "Zeta", DisplayOrder = 1 }, new Manufacturer { Name = "Alpha", DisplayOrder = 2 });
                var menu = new MenuEntity { SystemName = "Main", Title = "Main menu" };
                db.Menus.Add(menu);
                await db.SaveChangesAsync();
                // featured: Keyboard in Computers, Notebook in Notebooks
                db.ProductCategories.AddRange(
                    new ProductCategory { ProductId = products[0].Id, CategoryId = root.Id, IsFeaturedProduct = true },
                    new ProductCategory { ProductId = products[1].Id, CategoryId = root.Id },
                    new ProductCategory { ProductId = products[2].Id, CategoryId = child.Id, IsFeaturedProduct = true },
                    new ProductCategory { ProductId = products[3].Id, CategoryId = grandchild.Id });
                var item = new MenuItemEntity { MenuId = menu.Id, Title = "Sale", ProviderName = "url", Model = "/sale", DisplayOrder = 2 };
                db.MenuItems.AddRange(new MenuItemEntity { MenuId = menu.Id, ProviderName = "catalog", DisplayOrder = 1 }, item);
                await db.SaveChangesAsync();
                (Root, Child, Grandchild, MenuItemId, CloneSource) = (root.Id, child.Id, grandchild.Id, item.Id, source.Id);
                P = products.Select(x => x.Id).ToArray();
                return 0;
            });
        }


        public T Db<T>(Func<SmartDbContext, Task<T>> fn) => Shop.Run(sp => fn(sp.GetRequiredService<SmartDbContext>()));

        public int AddRecord(QualaraHybridMenuRecord record) => Db(async db =>
        {
            db.QualaraHybridMenuRecords().Add(record);
            await db.SaveChangesAsync();
            return record.Id;
        });

        public async Task DisposeAsync()
        {
            Shop.Dispose();
            await Servers.DisposeAsync();
        }
    }

    /// <summary>The hybrid menu jobs: admin tab, rotator products, storefront menu, caches and media, bulk clone, keywords tab.</summary>
    public class HybridMenuTests(HybridMenuShop f) : IClassFixture<HybridMenuShop>
    {
        private const string Admin = "/Admin/hybridsearch/";

        private static string Attr(string html, string name) => Regex.Match(html, "name=\"" + Regex.Escape(name) + "\" value=\"([^\"]*)\"").Groups[1].Value;

        [Theory]
        [InlineData("/Admin/Category/Edit/", "Category", "Name", "Notebooks")]
        [InlineData("/Admin/Menu/EditItem/", "MenuItem", "Title", "Sale")]
        public async Task Edit_page_shows_the_tab_and_saving_stores_the_record_with_localized_values(string page, string entityType, string nameField, string name)
        {
            var id = entityType == "Category" ? f.Child : f.MenuItemId;
            var (field, value) = entityType == "Category" ? ("ParentCategoryId", f.Root.ToString()) : ("Model", "/sale");
            var tabUrl = $"{Admin}HybridMenuTab?entityId={id}&entityType={entityType}";
            var edit = await f.Client.GetStringAsync(page + id);
            Assert.Contains($"data-url=\"{tabUrl.Replace("&", "&amp;")}\"", edit);

            // the browser posts every field of the page (the menu item's "Model" link among them), then the tab's
            const string P = "CustomProperties[hybridmenu].";
            var tab = await f.Client.GetStringAsync(tabUrl);
            var form = Regex.Matches(edit, "name=\"([^\"]+)\" value=\"([^\"]*)\"").GroupBy(m => m.Groups[1].Value).ToDictionary(g => g.Key, g => WebUtility.HtmlDecode(g.First().Groups[2].Value));
            foreach (var (k, v) in new Dictionary<string, string>
            {
                [nameField] = name, [field] = value, ["Published"] = "true",
                [P + "__Type__"] = Attr(tab, P + "__Type__"), [P + "EntityId"] = id.ToString(), [P + "EntityType"] = entityType,
                [P + "IsActive"] = "true", [P + "MaxItemsPerColumn"] = "9", [P + "Summary"] = "Master",
                [P + "Locales[0].LanguageId"] = "2", [P + "Locales[0].Summary"] = "Deutsch"
            }) form[k] = v;
            var post = await f.Client.PostAsync(page + id, new FormUrlEncodedContent(form));
            Assert.Equal(HttpStatusCode.Redirect, post.StatusCode);
            Assert.Equal(value, Attr(await f.Client.GetStringAsync(page + id), field));

            var record = f.Db(db => db.QualaraHybridMenuRecords().AsNoTracking().SingleAsync(x => x.EntityId == id && x.EntityType == entityType));
            Assert.True(record.IsActive);
            Assert.Equal((9, "Master"), (record.MaxItemsPerColumn, record.Summary));
            Assert.Equal("Deutsch", f.Db(db => db.LocalizedProperties.Where(x => x.EntityId == record.Id && x.LocaleKeyGroup == "QualaraHybridMenuRecord" && x.LocaleKey == "Summary" && x.LanguageId == 2).Select(x => x.LocaleValue).SingleAsync()));
            Assert.Contains(">\nDeutsch</textarea>", (await f.Client.GetStringAsync(tabUrl)).Replace("\r", ""));
        }

        [Fact]
        public async Task Record_defaults_when_none_is_stored_and_a_part_without_entity_is_not_saved()
        {
            var record = f.Shop.Run(sp => sp.GetRequiredService<IQualaraHybridMenuService>().ResolveAsync(4711, "Category"));
            Assert.Equal((0, false, TeaserType.None, true), (record.Id, record.IsActive, record.TeaserType, record.DisplayCategoryPicture));
            Assert.Equal((15, 8, 1, 7), (record.MaxItemsPerColumn, record.MaxSubItemsPerCategory, record.HtmlColumnSpan, record.MaxRotatorItems));
            Assert.Equal((AlignX.Right, AlignY.Bottom), (record.BgAlignX, record.BgAlignY));
            Assert.Equal("15", Attr(await f.Client.GetStringAsync(Admin + "HybridMenuTab?entityId=4711"), "CustomProperties[hybridmenu].MaxItemsPerColumn"));

            var tab = await f.Client.GetStringAsync(Admin + "HybridMenuTab?entityId=" + f.Grandchild);
            await f.Client.PostAsync("/Admin/Category/Edit/" + f.Grandchild, new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["Id"] = f.Grandchild.ToString(), ["Name"] = "Gaming", ["ParentCategoryId"] = f.Child.ToString(), ["Published"] = "true",
                ["CustomProperties[hybridmenu].__Type__"] = Attr(tab, "CustomProperties[hybridmenu].__Type__"), ["CustomProperties[hybridmenu].EntityId"] = "0"
            }));
            Assert.False(f.Db(db => db.QualaraHybridMenuRecords().AnyAsync(x => x.EntityId == 0)));
        }

        [Theory]
        [InlineData(TeaserRotatorItemSelectType.Custom, "2,0", true)]
        [InlineData(TeaserRotatorItemSelectType.Top, "0", true)]
        [InlineData(TeaserRotatorItemSelectType.Random, "0,1", false)]
        [InlineData(TeaserRotatorItemSelectType.DeepTop, "0,2", false)]
        [InlineData(TeaserRotatorItemSelectType.DeepRandom, "0,1,2,3", false)]
        [InlineData(TeaserRotatorItemSelectType.AIMatching, "", true)]
        public async Task Rotator_products_follow_the_teaser_selection_type(TeaserRotatorItemSelectType select, string expected, bool ordered)
        {
            var entityId = 1000 + (int)select;
            f.AddRecord(new QualaraHybridMenuRecord
            {
                EntityId = entityId, EntityType = "MenuItem", TeaserType = TeaserType.AIMatching, TeaserRotatorItemSelectType = select,
                TeaserRotatorProductIds = $"{f.P[2]},{f.P[0]}"
            });
            var json = await (await f.Client.PostAsync(Admin + "HybridMenuRotatorProducts", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["entityId"] = entityId.ToString(), ["entityType"] = "MenuItem", ["categoryId"] = f.Root.ToString()
            }))).Content.ReadAsStringAsync();

            var ids = Regex.Match(json, "\"ids\":\\[([^\\]]*)\\]").Groups[1].Value.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
            var want = expected.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(i => f.P[int.Parse(i)]).ToList();
            if (!ordered) (want, ids) = (want.Order().ToList(), ids.Order().ToList());
            Assert.Equal(want, ids);

            // Another teaser type answers nothing
            var html = 2000 + (int)select;
            f.AddRecord(new QualaraHybridMenuRecord { EntityId = html, EntityType = "MenuItem", TeaserType = TeaserType.Html, TeaserRotatorItemSelectType = select });
            Assert.Equal("", await (await f.Client.PostAsync(Admin + "HybridMenuRotatorProducts", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["entityId"] = html.ToString(), ["entityType"] = "MenuItem", ["categoryId"] = f.Root.ToString()
            }))).Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task Main_menu_renders_the_hybrid_menu_with_brands_and_diagnose_answers_the_pick()
        {
            f.Shop.ChangeSettings<HybridSearchSettings>(s => (s.HybridMenuDisplayBrandMenu, s.HybridMenuBrandLinkPlacement) = (true, BrandPlacement.Append));
            var home = await f.Client.GetStringAsync("/");
            Assert.Contains("id=\"hybridmenu\"", home);
            Assert.DoesNotContain("id=\"main-menu\"", home);
            Assert.Matches("(?s)data-id=\"category-" + f.Root + "\">\\s*<a[^>]*>Computers</a>.*data-id=\"category-" + f.Child + "\"", home);
            Assert.Contains("data-id=\"menuitem-" + f.MenuItemId + "\"", home);
            Assert.Matches("(?s)data-id=\"brand\".*data-id=\"brand-[0-9]+\">\\s*<a[^>]*>\\s*(Zeta|Alpha)", home);

            f.AddRecord(new QualaraHybridMenuRecord { EntityId = f.Root, EntityType = "Category", TeaserType = TeaserType.AIMatching, TeaserRotatorItemSelectType = TeaserRotatorItemSelectType.Custom, TeaserRotatorProductIds = f.P[1].ToString() });
            var diag = await f.Client.GetStringAsync(Admin + "DiagnoseKiMenu?testCategoryId=" + f.Root);
            Assert.Contains("\"teaserRotatorItemSelectType\":\"Custom\"", diag);
            Assert.Contains($"\"pickedProductIds\":[{f.P[1]}]", diag);
        }

        [Theory]
        [InlineData(BrandPlacement.Prepend, BrandDisplayType.Simple, BrandSortOrder.Alphabetical, BrandSortOrder.DisplayOrder, true, "Alpha", "Zeta")]
        [InlineData(BrandPlacement.Append, BrandDisplayType.Simple, BrandSortOrder.DisplayOrder, BrandSortOrder.Alphabetical, false, "Zeta", "Alpha")]
        [InlineData(BrandPlacement.Append, BrandDisplayType.Advanced, BrandSortOrder.DisplayOrder, BrandSortOrder.Alphabetical, false, "Alpha", "Zeta")]
        public async Task Brand_placement_and_sort_order(BrandPlacement placement, BrandDisplayType display, BrandSortOrder graphical, BrandSortOrder textual, bool first, string a, string b)
        {
            f.Shop.ChangeSettings<HybridSearchSettings>(s => (s.HybridMenuDisplayBrandMenu, s.HybridMenuBrandLinkPlacement, s.HybridMenuBrandDisplayType, s.HybridMenuBrandSortOrderGraphical, s.HybridMenuBrandSortOrderTextual)
                = (true, placement, display, graphical, textual));
            var roots = Regex.Matches(await f.Client.GetStringAsync("/"), "class=\"hm-item\" data-id=\"([^\"]+)\"").Select(m => m.Groups[1].Value).ToList();
            Assert.Equal(first ? 0 : roots.Count - 1, roots.IndexOf("brand"));
            Assert.Matches($"(?s)data-id=\"brand\".*>\\s*{a}\\s*<.*>\\s*{b}\\s*<", await f.Client.GetStringAsync("/"));
        }

        [Theory]
        [InlineData("record")]
        [InlineData("category")]
        [InlineData("menu")]
        [InlineData("menuitem")]
        public void Saving_a_record_category_menu_or_menu_item_clears_the_menu_cache(string entity)
        {
            const string key = "qualara:hybridmenu:record:Category:4242";
            f.Shop.Run(sp => sp.GetRequiredService<IQualaraHybridMenuService>().ResolveAsync(4242, "Category"));
            var cache = f.Shop.Services.GetRequiredService<ICacheManager>();
            Assert.True(cache.Contains(key));

            f.Db(async db =>
            {
                switch (entity)
                {
                    case "record": db.QualaraHybridMenuRecords().Add(new QualaraHybridMenuRecord { EntityId = 4343, EntityType = "Category" }); break;
                    case "category": (await db.Categories.FindAsync(f.Root)).DisplayOrder++; break;
                    case "menu": (await db.Menus.FirstAsync()).Title += "!"; break;
                    default: (await db.MenuItems.FindAsync(f.MenuItemId)).DisplayOrder++; break;
                }
                return await db.SaveChangesAsync();
            });
            Assert.False(cache.Contains(key));
        }

        [Fact]
        public void Media_album_hybridmenu_tracks_the_background_pictures()
        {
            var id = f.AddRecord(new QualaraHybridMenuRecord { EntityId = 4444, EntityType = "Category", BgPictureId = 42 });
            f.Shop.Run(async sp =>
            {
                var albums = sp.GetRequiredService<AlbumRegistry>();
                Assert.Contains(albums.GetAllAlbums(), a => a.Name == "hybridmenu" && a.CanDetectTracks);
                Assert.Equal((typeof(QualaraHybridMenuRecord), "BgPictureId"), albums.GetTrackedProperties("hybridmenu").Properties.Select(p => (p.EntityType, p.Property)).Single());
                var track = (await albums.DetectAllTracksAsync("hybridmenu")).Single(t => t.EntityId == id);
                Assert.Equal((42, "QualaraHybridMenuRecord"), (track.MediaFileId, track.EntityName));
                return 0;
            });
        }

        [Fact]
        public async Task Bulk_clone_copies_the_published_products()
        {
            var url = Admin + "BulkClone?copies=2&minProductId=" + f.CloneSource;
            // a mass creation: a plain link or a form of another site creates nothing
            Assert.Equal(HttpStatusCode.MethodNotAllowed, (await f.Client.GetAsync(url)).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await f.Client.PostAsync(url, null)).StatusCode);
            var token = Regex.Match(await f.Client.GetStringAsync(Admin + "Configure"), "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
            var answer = await (await f.Client.PostAsync(url, new FormUrlEncodedContent([new("__RequestVerificationToken", token)]))).Content.ReadAsStringAsync();
            Assert.StartsWith("BulkClone completed: 2 products created from 1 originals", answer);
            var clones = f.Db(db => db.Products.AsNoTracking().Where(x => x.Name.StartsWith("Clone source-")).ToListAsync());
            Assert.Equal(2, clones.Count);
            Assert.All(clones, c => Assert.True(c.Published && c.Id > f.CloneSource));
            Assert.False(f.Db(db => db.Products.AnyAsync(x => x.Name.StartsWith("Hidden source-"))));
        }

        [Fact]
        public async Task Product_edit_tab_answers_the_search_keywords()
        {
            f.Db(async db =>
            {
                db.GenericAttributes.Add(new GenericAttribute { KeyGroup = "Product", EntityId = f.P[0], Key = "HybridSearch.Product.Keywords", Value = "tastatur, keys" });
                return await db.SaveChangesAsync();
            });
            Assert.Contains("tastatur, keys</textarea>", await f.Client.GetStringAsync(Admin + "ProductEditTab?productId=" + f.P[0]));
            Assert.DoesNotContain("tastatur", await f.Client.GetStringAsync(Admin + "ProductEditTab?productId=" + f.P[1]));
        }
    }

    /// <summary>Without a licence (TrialExpired) the storefront keeps the default Main menu, without the brand entry.</summary>
    public class HybridMenuLicenceTests
    {
        [Fact]
        public async Task Without_a_licence_the_default_main_menu_stays()
        {
            await using var servers = await StubServers.StartAsync();
            using var shop = new ShopFactory();
            shop.ChangeSettings<HybridSearchSettings>(s => (s.LicenseServerUrlOverride, s.HybridMenuEnabled, s.HybridMenuDisplayBrandMenu) = (servers.Url + "/license", true, true));
            shop.Run(async sp =>
            {
                var db = sp.GetRequiredService<SmartDbContext>();
                var menu = new MenuEntity { SystemName = "Main", Title = "Main menu" };
                db.Menus.Add(menu);
                db.Manufacturers.Add(new Manufacturer { Name = "Zeta" });
                db.Categories.Add(new Category { Name = "Computers" });
                await db.SaveChangesAsync();
                db.MenuItems.Add(new MenuItemEntity { MenuId = menu.Id, ProviderName = "catalog" });
                return await db.SaveChangesAsync();
            });

            var home = await shop.Client().GetStringAsync("/");
            Assert.Contains("id=\"main-menu\"", home);
            Assert.Contains(">Computers</a>", home);
            Assert.DoesNotContain("hybridmenu", home);
            Assert.DoesNotContain("Zeta", home);
        }
    }
}
