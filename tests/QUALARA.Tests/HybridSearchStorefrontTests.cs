/*
 * Checks HybridSearch's storefront filters and output cache in two shops. StorefrontShop, shared
 * by every test in HybridSearchStorefrontTests, puts OperationalLicense in place of the licence
 * service, turns on the output cache with a 120-second duration and the search time, seeds three
 * keyboard products with pictures, a category and a manufacturer, and then rebuilds the catalog
 * search index. Ids maps role names to the saved database ids so tests can build the HTML they
 * expect. Some tests go through HTTP; others build a DefaultHttpContext and call a filter or the
 * cache provider directly inside Shop.Run. HybridSearchUnlicensedStorefrontTests builds its own
 * shop without that licence service and checks that storefront pages pass through unchanged. Both
 * fixtures reset OutputCacheFilter's route cache when they start and when they end, because that
 * cache belongs to the filter class and not to any one shop.
 */
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using QUALARA.HybridSearch.Configuration;
using QUALARA.HybridSearch.Filters;
using QUALARA.HybridSearch.Services.OutputCache;
using QUALARA.Licensing;
using Smartstore.Core.Catalog.Brands;
using Smartstore.Core.Catalog.Categories;
using Smartstore.Core.Catalog.Products;
using Smartstore.Core.Configuration;
using Smartstore.Core.Content.Media;
using Smartstore.Core.Data;
using Smartstore.Core.OutputCache;
using Smartstore.Core.Search.Indexing;
using Smartstore.Core.Widgets;
using Xunit;

namespace QUALARA.Tests
{
    /// <summary>The shop behind the licence check with a small indexed catalog, output cache and search time on.</summary>
    public class StorefrontShop : IAsyncLifetime
    {
        public StubServers Servers { get; private set; }
        public ShopFactory Shop { get; private set; }
        public HttpClient Client { get; private set; }
        /// <summary>
        /// Filled inside Shop.Run after the rows are saved, so every value is a real id.
        /// </summary>
        public Dictionary<string, int> Ids { get; } = new();

        public async Task InitializeAsync()
        {
            // Cleared before the shop starts so the cacheable routes come from this shop's
            // settings.
            OutputCacheFilter.ResetRouteCache();
            Servers = await StubServers.StartAsync();
            // The scoped OperationalLicense takes the place of the shop's licence service, which
            // puts the storefront filters to work.
            Shop = new ShopFactory { TestServices = s => s.AddScoped<IQualaraLicenseService, OperationalLicense>() };
            Client = Shop.Client();
            // The tuple assignment sets four settings in one lambda; the duration of 120 is what
            // the cache key and expiry tests expect.
            Shop.ChangeSettings<HybridSearchSettings>(s => (s.LicenseServerUrlOverride, s.OutputCacheEnabled, s.OutputCacheDuration, s.ShowSearchTime) = (Servers.Url + "/license", true, 120, true));
            Shop.Run(async sp =>
            {
                var db = sp.GetRequiredService<SmartDbContext>();
                var category = new Category { Name = "Keyboards", Published = true };
                var manufacturer = new Manufacturer { Name = "Contoso", Published = true };
                // Files are kept in this order: files[0] is the main picture, and files[2] gets
                // DisplayOrder 1 so it becomes the gallery product's first picture.
                var files = new[] { "main.png", "second.png", "first.png" }.Select(x => new MediaFile { Name = x, MimeType = "image/png" }).ToArray();
                db.AddRange(category, manufacturer);
                db.MediaFiles.AddRange(files);
                // Saved before the products so the media file ids exist when MainPictureId uses
                // one.
                await db.SaveChangesAsync();
                // Three picture cases for the backfill test: a main picture, only gallery
                // pictures, and none; the gallery product's special price of 15 against 20 is a
                // 25% saving.
                var main = new Product { Name = "Wireless keyboard", Published = true, Price = 49.90m, MainPictureId = files[0].Id };
                var gallery = new Product { Name = "Wired keyboard", Published = true, Price = 20m, SpecialPrice = 15m };
                var plain = new Product { Name = "Keyboard cover", Published = true, Price = 5m };
                db.Products.AddRange(main, gallery, plain);
                // Product ids are needed before the link rows below can be written.
                await db.SaveChangesAsync();
                db.ProductMediaFiles.AddRange(
                    new ProductMediaFile { ProductId = gallery.Id, MediaFileId = files[1].Id, DisplayOrder = 2 },
                    new ProductMediaFile { ProductId = gallery.Id, MediaFileId = files[2].Id, DisplayOrder = 1 });
                // Only the main product is linked to the category and the manufacturer, so these
                // are the top entities for "keyboard".
                db.Add(new ProductCategory { ProductId = main.Id, CategoryId = category.Id });
                db.Add(new ProductManufacturer { ProductId = main.Id, ManufacturerId = manufacturer.Id });
                await db.SaveChangesAsync();
                (Ids["category"], Ids["manufacturer"], Ids["main"], Ids["gallery"], Ids["plain"]) = (category.Id, manufacturer.Id, main.Id, gallery.Id, plain.Id);
                (Ids["mainFile"], Ids["firstFile"]) = (files[0].Id, files[2].Id);

                // The catalog index is rebuilt after every row is saved, so searches find all
                // three products.
                await sp.GetRequiredService<IIndexingService>().BuildIndexAsync("Catalog", null, "rebuild");
                // Run needs a result.
                return 0;
            });
        }

        public async Task DisposeAsync()
        {
            Shop.Dispose();
            await Servers.DisposeAsync();
            // Reset again after disposal so the next shop starts from an empty route cache.
            OutputCacheFilter.ResetRouteCache();
        }
    }

    /// <summary>The storefront filters and the output cache of HybridSearch, behind the licence check.</summary>
    public class HybridSearchStorefrontTests(StorefrontShop fixture) : IClassFixture<StorefrontShop>
    {
        private readonly HttpClient _client = fixture.Client;

        private int Id(string name) => fixture.Ids[name];

        /// <summary>
        /// Shop.Run returns the delegate's result, so it is wrapped in a finished task for tests to
        /// await.
        /// </summary>
        private Task<T> Run<T>(Func<IServiceProvider, Task<T>> fn) => Task.FromResult(fixture.Shop.Run(fn));

        /// <summary>
        /// Null when the response has no X-OutputCache header.
        /// </summary>
        private static string CacheHeader(HttpResponseMessage response)
            => response.Headers.TryGetValues("X-OutputCache", out var values) ? values.First() : null;

        [Fact]
        public async Task Output_cache_stores_a_whitelisted_page_serves_it_again_and_is_emptied_by_ClearOutputCache()
        {
            // Cleared first so the entry count below holds only this test's pages.
            Assert.Contains("\"success\":true", await (await _client.PostAsync("/Admin/hybridsearch/ClearOutputCache", null)).Content.ReadAsStringAsync());

            // Each test uses its own t value so its cache keys differ from those of other tests.
            var first = await _client.GetAsync("/?t=cache");
            var second = await _client.GetAsync("/?t=cache");
            var other = await _client.GetAsync("/?t=other");
            // A stored miss is reported as "MISS (stored)", so only the prefix is checked.
            Assert.StartsWith("MISS", CacheHeader(first));
            Assert.Equal("HIT", CacheHeader(second));
            Assert.Equal(await first.Content.ReadAsStringAsync(), await second.Content.ReadAsStringAsync());
            Assert.StartsWith("MISS", CacheHeader(other));
            // Two entries: the cache page and the other page; the second request was a hit and
            // stored nothing new.
            Assert.Contains("\"entries\":2", await _client.GetStringAsync("/Admin/hybridsearch/CacheStats"));
            // another store's host with the same path has its own page
            var otherStore = new HttpRequestMessage(HttpMethod.Get, "/?t=cache");
            // Same path under another host; the cache keeps a separate page per store.
            otherStore.Headers.Host = "store2.example";
            Assert.StartsWith("MISS", CacheHeader(await _client.SendAsync(otherStore)));

            Assert.Contains("\"success\":true", await (await _client.PostAsync("/Admin/hybridsearch/ClearOutputCache", null)).Content.ReadAsStringAsync());
            Assert.Contains("\"entries\":0", await _client.GetStringAsync("/Admin/hybridsearch/CacheStats"));
            // After clearing, the same URL misses again.
            Assert.StartsWith("MISS", CacheHeader(await _client.GetAsync("/?t=cache")));
        }

        [Fact]
        public async Task Cache_key_holds_route_path_query_language_and_currency()
        {
            await _client.GetAsync("/?t=key");
            // AllAsync(0, 100) reads the first 100 entries in a service scope.
            var items = await Run(async sp => (await sp.GetRequiredService<MemoryOutputCacheProvider>().AllAsync(0, 100)).ToList());
            var item = items.Single(x => x.QueryString == "?t=key");
            // The key is "oc:", the route, a colon and 16 hex digits; only its shape is checked,
            // not the hash value.
            Assert.Matches("^oc:Home/Index:[0-9A-F]{16}$", item.CacheKey);
            Assert.Equal("Home/Index", item.RouteKey);
            Assert.Equal("/?t=key", item.Url);
            Assert.True(item.LanguageId > 0 && item.CurrencyId > 0);
            // The duration comes from the 120-second setting, not from a default.
            Assert.Equal(120, item.Duration);
        }

        /// <summary>
        /// Rows give the three switches and the expected routes in order: manufacturers off drops
        /// both manufacturer routes, search off drops Search/Search, and a disabled cache yields no
        /// routes at all.
        /// </summary>
        [Theory]
        [InlineData(true, true, true, "Home/Index,Catalog/Category,Product/ProductDetails,Catalog/Manufacturer,Catalog/ManufacturerAll,Search/Search,Topic/TopicDetails,Catalog/ProductsByTag,Catalog/RecentlyAddedProducts")]
        [InlineData(true, false, false, "Home/Index,Catalog/Category,Product/ProductDetails,Topic/TopicDetails,Catalog/ProductsByTag,Catalog/RecentlyAddedProducts")]
        [InlineData(false, true, true, "")]
        public async Task Cacheable_routes_follow_the_page_switches(bool enabled, bool manufacturers, bool search, string expected)
        {
            var settings = new HybridSearchSettings { OutputCacheEnabled = enabled, OutputCacheManufacturerPages = manufacturers, OutputCacheSearchResults = search };
            // The route provider type is looked up by name in the provider's assembly instead of
            // being referenced directly.
            var type = typeof(MemoryOutputCacheProvider).Assembly.GetType("QUALARA.HybridSearch.Services.OutputCache.CacheableRoutes");
            // The settings object is passed explicitly; the type's other constructor arguments
            // come from the service provider.
            var routes = await Run(sp => Task.FromResult(((ICacheableRouteProvider)ActivatorUtilities.CreateInstance(sp, type, settings)).GetCacheableRoutes().ToList()));
            Assert.Equal(expected, string.Join(",", routes));
        }

        /// <summary>
        /// Rows give the request method, an optional area route value, the body size and whether
        /// the page is stored; only the plain GET with a 100-byte body is stored.
        /// </summary>
        [Theory]
        [InlineData("GET", null, 100, true)]
        [InlineData("POST", null, 100, false)]
        [InlineData("GET", "Admin", 100, false)]
        [InlineData("GET", null, 5_000_000, false)]
        public async Task Output_cache_never_stores_posts_admin_pages_or_large_pages(string method, string area, int size, bool stored)
        {
            // The path differs per row so the lookup below finds only this row's entry.
            var path = $"/rules-{method}-{area}-{size}";
            var header = await Run(async sp =>
            {
                var http = new DefaultHttpContext { RequestServices = sp };
                http.Request.Method = method;
                http.Request.Path = path;
                // A MemoryStream body lets the test measure what the filter let through.
                http.Response.Body = new MemoryStream();
                var route = new RouteData();
                route.Values["controller"] = "Home";
                route.Values["action"] = "Index";
                if (area != null) route.Values["area"] = area;
                var context = new ResultExecutingContext(new ActionContext(http, route, new ActionDescriptor()), new List<IFilterMetadata>(), new ViewResult(), null);
                // The next delegate writes the page body, standing for the view being rendered.
                await ActivatorUtilities.CreateInstance<OutputCacheFilter>(sp).OnResultExecutionAsync(context, async () =>
                {
                    await http.Response.WriteAsync(new string('x', size));
                    return new ResultExecutedContext(context, context.Filters, context.Result, null);
                });
                // The whole body reaches the response whether or not it is stored.
                Assert.Equal(size, http.Response.Body.Length);
                return http.Response.Headers["X-OutputCache"].ToString();
            });
            var cached = await Run(async sp => (await sp.GetRequiredService<MemoryOutputCacheProvider>().AllAsync(0, 100)).Any(x => x.Url == path));
            Assert.Equal(stored, cached);
            // The header says "MISS (stored)" only when the page was stored and stays empty
            // otherwise.
            Assert.Equal(stored ? "MISS (stored)" : "", header);
        }

        [Fact]
        public async Task Cached_pages_expire_after_the_output_cache_duration()
        {
            var (fresh, expired, duration) = await Run(async sp =>
            {
                var provider = sp.GetRequiredService<MemoryOutputCacheProvider>();
                // Cached 110 seconds ago with Duration 100; the provider replaces the duration
                // with the 120-second setting, so the page is still fresh, and item.Duration reads
                // 120 afterwards.
                var item = new OutputCacheItem { CachedOnUtc = DateTime.UtcNow.AddSeconds(-110), Duration = 100, Content = "x" };
                await provider.SetAsync("oc:test:fresh", item);
                // Cached 130 seconds ago; its Duration of 9999 is replaced by 120 as well, so the
                // entry has expired.
                await provider.SetAsync("oc:test:old", new OutputCacheItem { CachedOnUtc = DateTime.UtcNow.AddSeconds(-130), Duration = 9999, Content = "x" });
                return (await provider.GetAsync("oc:test:fresh"), await provider.ExistsAsync("oc:test:old"), item.Duration);
            });
            Assert.NotNull(fresh);
            Assert.False(expired);
            Assert.Equal(120, duration);
        }

        [Fact]
        public async Task Output_cache_lock_is_held_by_one_caller_at_a_time()
        {
            var gate = await Run(sp => Task.FromResult(sp.GetRequiredService<MemoryOutputCacheProvider>().GetLock("oc:test:lock")));
            // A free lock is taken at once even with a zero timeout.
            var handle = gate.Acquire(TimeSpan.Zero);
            // While the handle is held, a second acquire on the same gate times out, both
            // synchronously and asynchronously.
            Assert.Throws<TimeoutException>(() => gate.Acquire(TimeSpan.FromMilliseconds(10)));
            await Assert.ThrowsAsync<TimeoutException>(() => gate.AcquireAsync(TimeSpan.FromMilliseconds(10)));
            handle.Release();
            // After release the lock can be taken again at once.
            gate.Acquire(TimeSpan.Zero).Release();
        }

        [Fact]
        public async Task GlobalAssetsFilter_puts_css_js_and_search_time_into_the_page_zones()
        {
            // A unique t value keeps this page apart from any page cached by another test.
            var page = await _client.GetStringAsync("/search?q=keyboard&t=assets");
            var head = page[..page.IndexOf("</head>")];
            // The stylesheet goes into the head with a version query.
            Assert.Matches("<link rel=\"stylesheet\" href=\"/Modules/QUALARA.HybridSearch/css/hybridsearch.css\\?v=[^\"]+\" />", head);
            // The script is placed right before the closing body tag.
            Assert.Matches("<script src=\"/Modules/QUALARA.HybridSearch/js/facet-fix.js\\?v=[^\"]+\"></script>\\s*</body>", page);
            // Hits: 3 counts all three seeded products.
            Assert.Matches("class=\"hs-search-timing[^\"]*\"[\\s\\S]*Search: \\d+ms[^<]*Hits: 3", page);
            Assert.Equal(HttpStatusCode.OK, (await _client.GetAsync("/Modules/QUALARA.HybridSearch/css/hybridsearch.css")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await _client.GetAsync("/Modules/QUALARA.HybridSearch/js/facet-fix.js")).StatusCode);
        }

        [Fact]
        public async Task GlobalAssetsFilter_marks_vector_only_hits()
        {
            var script = await Run(sp =>
            {
                var http = new DefaultHttpContext { RequestServices = sp };
                http.Request.Path = "/search";
                // Product 1 is found only by the vector search and product 2 by both; the filter
                // reads these two sets from HttpContext.Items.
                http.Items["HybridSearch_VectorProductIds"] = new HashSet<int> { 1, 2 };
                http.Items["HybridSearch_LuceneProductIds"] = new HashSet<int> { 2 };
                // The settings are passed in directly, turning vector search and the search time
                // on for this call only.
                var settings = new HybridSearchSettings { EnableVectorSearch = true, ShowSearchTime = true };
                var context = new ResultExecutingContext(new ActionContext(http, new RouteData(), new ActionDescriptor()), new List<IFilterMetadata>(), new ViewResult(), null);
                ActivatorUtilities.CreateInstance<GlobalAssetsFilter>(sp, settings).OnResultExecuting(context);
                // The filter's output is read back from the widgets registered in the "end" zone
                // of the same scope.
                return Task.FromResult(string.Join("\n", sp.GetRequiredService<IWidgetProvider>().GetHtml("end").Select(x => x.ToString())));
            });
            // Both id sets are written into the script.
            Assert.Contains("var kiIds = new Set([1,2]);", script);
            Assert.Contains("var luceneIds = new Set([2]);", script);
            Assert.Contains("hs-ki-badge", script);
        }

        [Fact]
        public async Task TopEntitiesFilter_adds_the_top_category_and_manufacturer_groups_to_instant_search()
        {
            var html = await _client.GetStringAsync("/instantsearch?q=keyboard");
            Assert.Contains("data-group=\"TopCategories\"", html);
            // The link carries the query and c with the category id, with & encoded as &amp;.
            Assert.Contains($"<a href=\"/search?q=keyboard&amp;c={Id("category")}\">Keyboards</a>", html);
            Assert.Contains("data-group=\"TopManufacturers\"", html);
            // The manufacturer link uses m in the same way.
            Assert.Contains($"<a href=\"/search?q=keyboard&amp;m={Id("manufacturer")}\">Contoso</a>", html);
        }

        [Fact]
        public async Task InstantSearchLayoutFilter_renders_the_module_view_with_pictures_live_prices_and_search_time()
        {
            var html = await _client.GetStringAsync("/instantsearch?q=keyboard");
            Assert.Contains("class=\"hs-instantsearch\"", html);
            // The default instant search markup is replaced, not extended.
            Assert.DoesNotContain("class=\"instasearch\"", html);
            // The gallery product shows first.png because DisplayOrder 1 comes before 2.
            Assert.Contains($"<img src=\"/media/{Id("firstFile")}/first.png\"", html);
            Assert.Contains("<span class=\"hs-price\">49.90 EUR</span>", html);
            // The saving is (20 - 15) / 20 = 25%, shown after the old price.
            Assert.Matches("<span class=\"hs-price\">15.00 EUR</span>\\s*<del class=\"hs-old-price\">20.00 EUR</del>\\s*<span class=\"hs-saving\">-25%</span>", html);
            Assert.Matches("<div class=\"hs-search-timing\">\\d+ ms</div>", html);
        }

        [Fact]
        public async Task SearchResultImageBackfillFilter_gives_results_the_main_or_first_picture()
        {
            var html = await _client.GetStringAsync("/search?q=keyboard&t=images");
            // A product with a main picture keeps that picture.
            Assert.Matches($"class=\"art\" data-id=\"{Id("main")}\">\\s*<img src=\"/media/{Id("mainFile")}/main.png\"", html);
            // A product with only gallery pictures gets the one with the lowest DisplayOrder.
            Assert.Matches($"class=\"art\" data-id=\"{Id("gallery")}\">\\s*<img src=\"/media/{Id("firstFile")}/first.png\"", html);
            // A product with no picture gets no image; a span follows the tag directly.
            Assert.Contains($"class=\"art\" data-id=\"{Id("plain")}\"><span", html);
        }
    }

    /// <summary>The running shop's case: no licence; only the admin search settings filter changes its page.</summary>
    public class HybridSearchUnlicensedStorefrontTests : IAsyncLifetime
    {
        private StubServers _servers;
        private ShopFactory _shop;

        public async Task InitializeAsync()
        {
            OutputCacheFilter.ResetRouteCache();
            _servers = await StubServers.StartAsync();
            // No TestServices here, so the shop keeps its own licence service; the cache and
            // search time settings are on, yet the storefront must ignore them.
            _shop = new ShopFactory();
            _shop.ChangeSettings<HybridSearchSettings>(s => (s.LicenseServerUrlOverride, s.OutputCacheEnabled, s.ShowSearchTime) = (_servers.Url + "/license", true, true));
        }

        public async Task DisposeAsync()
        {
            _shop.Dispose();
            await _servers.DisposeAsync();
            OutputCacheFilter.ResetRouteCache();
        }

        [Fact]
        public async Task SearchSettingsFilter_works_without_licence_while_the_storefront_filters_pass_pages_through()
        {
            var client = _shop.Client();
            var settingsPage = await client.GetStringAsync("/Admin/Search/SearchSettings");
            // The settings filter lists these search fields as checkboxes even without a licence.
            foreach (var field in new[] { "shortdescription", "fulldescription", "tagname", "keyword", "manufacturer", "category", "sku", "gtin", "mpn", "attrname", "variantname" })
                Assert.Contains($"name=\"SearchFields\" value=\"{field}\"", settingsPage);
            Assert.DoesNotContain("id=\"megasearch-hint\"", settingsPage);
            Assert.DoesNotContain("id=\"search-fields-note\"", settingsPage);

            var home = await client.GetAsync("/");
            // A second request to the same URL carries no cache header, so the output cache did
            // not handle it.
            Assert.Null(CacheHeader(await client.GetAsync("/")));
            // No module assets are injected into the page.
            Assert.DoesNotContain("QUALARA.HybridSearch", await home.Content.ReadAsStringAsync());
            // The default instant search markup comes back unchanged.
            Assert.Contains("class=\"instasearch\"", await client.GetStringAsync("/instantsearch?q=keyboard"));
        }

        /// <summary>
        /// Null when the response has no X-OutputCache header.
        /// </summary>
        private static string CacheHeader(HttpResponseMessage response)
            => response.Headers.TryGetValues("X-OutputCache", out var values) ? values.First() : null;
    }
}
