/*
 * Seeds one shop with three orders for two customers and their addresses, builds the order index
 * through the admin endpoints, and then checks the index status, the index jobs and the admin
 * order search as JSON. OrderShop is a class fixture shared by every test in
 * HybridSearchOrderTests, so its data and index are built once before the first test runs. The
 * test that deletes the index must leave it rebuilt, because the other tests query the same index.
 * PostAsync fetches an antiforgery token on its first call and reuses it for every later post.
 * Query escapes the search text and reads the AdminSearchQuery answer, whose results, customers
 * and addresses lists are checked separately.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using QUALARA.HybridSearch.Configuration;
using Smartstore.Core.Catalog.Products;
using Smartstore.Core.Checkout.Orders;
using Smartstore.Core.Common;
using Smartstore.Core.Configuration;
using Smartstore.Core.Data;
using Smartstore.Core.Identity;
using Xunit;

namespace QUALARA.Tests
{
    /// <summary>One shop with orders, customers and addresses, its order index built (admin tools: no licence needed).</summary>
    public class OrderShop : IAsyncLifetime
    {
        /// <summary>
        /// Action names are appended straight after this path, so it must keep its trailing slash.
        /// </summary>
        public const string Admin = "/Admin/hybridsearch/";
        private StubServers _servers;
        /// <summary>
        /// Null until the first PostAsync; after that it is reused for every post the fixture
        /// makes.
        /// </summary>
        private string _token;
        public ShopFactory Shop { get; private set; }
        public HttpClient Client { get; private set; }

        public async Task InitializeAsync()
        {
            // The servers start before the shop so their URL is known when the licence setting is
            // written.
            _servers = await StubServers.StartAsync();
            Shop = new ShopFactory();
            Client = Shop.Client();
            Shop.ChangeSettings<HybridSearchSettings>(s => s.LicenseServerUrlOverride = _servers.Url + "/license");
            Shop.Run(async sp =>
            {
                var db = sp.GetRequiredService<SmartDbContext>();
                var notebook = new Product { Name = "Gaming notebook", Sku = "NB-1" };
                var keyboard = new Product { Name = "Wireless keyboard", Sku = "KB-1" };
                // One country object is shared by all three addresses.
                var germany = new Country { Name = "Germany", TwoLetterIsoCode = "DE" };
                // Street, zip and country are the same for every address, so only the name, city
                // and email tell addresses apart in a search.
                Address Addr(string first, string last, string city, string email) => new()
                {
                    FirstName = first, LastName = last, City = city, Email = email, Address1 = "Hauptstr. 1", ZipPostalCode = "10000", Country = germany
                };
                var munich = Addr("Max", "Becker", "München", "max.becker@example.com");
                // Same person and email as munich but a different city, so one customer owns two
                // addresses; the address count of three and the two city hits for the surname
                // depend on this.
                var hamburg = Addr("Max", "Becker", "Hamburg", "max.becker@example.com");
                var vienna = Addr("Anna", "Schmidt", "Wien", "anna.schmidt@example.net");
                // The customer numbers are what the customer search tests look for, and the
                // addresses added here are owned by the customer, which the ownertype check
                // expects.
                var max = new Customer { FirstName = "Max", LastName = "Becker", Email = "max.becker@example.com", CustomerNumber = "C-100", Addresses = { munich, hamburg } };
                var anna = new Customer { FirstName = "Anna", LastName = "Schmidt", Email = "anna.schmidt@example.net", CustomerNumber = "C-101", Addresses = { vienna } };
                // Every line price and the order total are quantity times 10, so a line with
                // quantity 2 shows 20.00 in the item string.
                Order NewOrder(string number, Customer customer, Address billing, Address shipping, params (Product Product, int Qty)[] items) => new()
                {
                    OrderNumber = number, StoreId = 1, Customer = customer, BillingAddress = billing, ShippingAddress = shipping,
                    OrderTotal = items.Sum(x => x.Qty * 10m), PaymentMethodSystemName = "Payments.Invoice",
                    OrderItems = items.Select(x => new OrderItem { Product = x.Product, Sku = x.Product.Sku, Quantity = x.Qty, PriceInclTax = x.Qty * 10m }).ToList()
                };
                // 2001 holds both products and ships to Hamburg, 2002 belongs to the second
                // customer, and 2003 repeats the notebook; hence "KB-1" finds 2001 and 2002,
                // "Gaming" finds 2001 and 2003, and only 2001 matches Hamburg.
                db.Set<Order>().AddRange(
                    NewOrder("2001", max, munich, hamburg, (notebook, 1), (keyboard, 2)),
                    NewOrder("2002", anna, vienna, null, (keyboard, 1)),
                    NewOrder("2003", max, munich, null, (notebook, 1)));
                // Run needs a result, so the count of saved rows is returned and ignored.
                return await db.SaveChangesAsync();
            });
            // The index is built once here; every test expects it to exist with these three orders
            // unless the test deletes it itself.
            Assert.Contains("\"success\":true", await PostAsync("RebuildOrderIndex"));
        }

        public async Task DisposeAsync()
        {
            Shop.Dispose();
            await _servers.DisposeAsync();
        }

        public async Task<string> PostAsync(string action)
        {
            if (_token == null)
            {
                // The token is read from the hidden field of the AdminSearch page, fetched only on
                // the first post.
                var page = await Client.GetStringAsync(Admin + "AdminSearch");
                _token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
            }
            // Only the token is posted; the index actions take no other form fields.
            var response = await Client.PostAsync(Admin + action, new FormUrlEncodedContent([new("__RequestVerificationToken", _token)]));
            // The body is returned whatever the status code, and callers look for "success":true
            // in it.
            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// The GET body is parsed as JSON, so a non-JSON answer makes the test fail here.
        /// </summary>
        public async Task<JsonElement> GetJsonAsync(string pathAndQuery)
            => JsonDocument.Parse(await Client.GetStringAsync(Admin + pathAndQuery)).RootElement;
    }

    /// <summary>The order index jobs and the admin order search through the shop as it loads the module.</summary>
    public class HybridSearchOrderTests : IClassFixture<OrderShop>
    {
        /// <summary>
        /// The fixture is shared, so an index change made by one test is seen by the others.
        /// </summary>
        private readonly OrderShop _shop;

        public HybridSearchOrderTests(OrderShop shop) => _shop = shop;

        /// <summary>
        /// Escaping keeps spaces and '@' intact in the query string; a two-word query's space
        /// becomes %20.
        /// </summary>
        private Task<JsonElement> Query(string q) => _shop.GetJsonAsync("AdminSearchQuery?q=" + Uri.EscapeDataString(q));

        /// <summary>
        /// ToString turns numbers and strings alike into text, which is why matchCount is compared
        /// as "2" and "1".
        /// </summary>
        private static string[] Strings(JsonElement list, string property)
            => list.EnumerateArray().Select(x => x.GetProperty(property).ToString()).ToArray();

        private async Task AssertCounts(int orders, int customers, int addresses)
        {
            // Reads the order index status endpoint and checks that the index exists and holds the
            // given counts.
            var status = await _shop.GetJsonAsync("OrderIndexStatus");
            Assert.True(status.GetProperty("exists").GetBoolean());
            Assert.Equal(orders, status.GetProperty("orders").GetInt32());
            // the shop's admin is a customer too
            Assert.Equal(customers, status.GetProperty("customers").GetInt32());
            Assert.Equal(addresses, status.GetProperty("addresses").GetInt32());
            // Only the unit of the size text is checked, not its value.
            Assert.EndsWith("KB", status.GetProperty("size").GetString());
        }

        [Fact]
        public async Task Rebuild_and_update_index_orders_customers_and_addresses_once()
        {
            // Three orders, three customers (two seeded plus the admin) and three addresses (two
            // for the first customer, one for the second).
            await AssertCounts(3, 3, 3);
            // Updating an index that is already complete must not add duplicates, so the counts
            // stay the same.
            Assert.Contains("\"success\":true", await _shop.PostAsync("UpdateOrderIndex"));
            await AssertCounts(3, 3, 3);
        }

        [Fact]
        public async Task Delete_index_then_the_search_answers_its_error_and_the_scheduled_task_builds_it_again()
        {
            Assert.Contains("\"success\":true", await _shop.PostAsync("DeleteOrderIndex"));
            Assert.False((await _shop.GetJsonAsync("OrderIndexStatus")).GetProperty("exists").GetBoolean());
            // Without an index the search answers with an error property instead of result lists.
            Assert.Contains("build the index first", (await Query("2001")).GetProperty("error").GetString());

            // This action redirects to the scheduler's edit page of the order indexing task, whose
            // id is the last path segment.
            var open = await _shop.Client.GetAsync(OrderShop.Admin + "OpenOrderScheduledTask");
            Assert.Equal(HttpStatusCode.Redirect, open.StatusCode);
            // OriginalString keeps the relative path as sent, so the pattern can match it from its
            // start.
            var edit = open.Headers.Location!.OriginalString;
            Assert.Matches("^/Admin/Scheduling/Edit/\\d+$", edit);
            var page = await _shop.Client.GetStringAsync(edit);
            Assert.Contains("OrderIndexingTask", page);

            // The RunJob post needs the edit page's own antiforgery token.
            var token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
            // The RunJob URL is made by swapping the Edit segment; its response is not checked,
            // and the counts that follow show that the index was built again.
            await _shop.Client.PostAsync(edit.Replace("/Edit/", "/RunJob/"), new FormUrlEncodedContent([new("__RequestVerificationToken", token)]));
            await AssertCounts(3, 3, 3);
        }

        [Fact]
        public async Task Admin_search_page_calls_the_query_and_runs_the_order_index_actions()
        {
            var page = await _shop.Client.GetStringAsync(OrderShop.Admin + "AdminSearch");
            // Each action URL must be followed by a quote, so it has to appear whole, not as the
            // prefix of a longer name.
            foreach (var action in new[] { "AdminSearchQuery", "RebuildOrderIndex", "UpdateOrderIndex", "DeleteOrderIndex", "OrderIndexStatus", "OpenOrderScheduledTask" })
                Assert.Contains(OrderShop.Admin + action + "\"", page);
        }

        [Fact]
        public async Task Search_answers_orders_with_items_and_matched_fields()
        {
            var result = await Query("2001");
            var order = Assert.Single(result.GetProperty("results").EnumerateArray());
            Assert.Equal("2001", order.GetProperty("ordernumber").GetString());
            Assert.Equal("Max Becker", order.GetProperty("customername").GetString());
            // Items are joined by ";;" and their fields by "|": name, SKU, quantity and line
            // price, with 2 × 10 = 20.00 for the keyboard.
            Assert.Equal("Gaming notebook|NB-1|1|10.00;;Wireless keyboard|KB-1|2|20.00", order.GetProperty("orderitems").GetString());
            // Only the order number field matched, shown with its label.
            Assert.Equal(["Bestellnr: 2001"], order.GetProperty("matched").EnumerateArray().Select(x => x.GetString()));
        }

        /// <summary>
        /// Each row gives the query, the expected order numbers in ascending order and a prefix
        /// that one matched label of every result must start with; the SKU row checks only the
        /// label.
        /// </summary>
        [Theory]
        [InlineData("2003", "2003", "Bestellnr: 2003")]
        [InlineData("Schmidt", "2002", "Kunde: Anna Schmidt")]
        [InlineData("anna.schmidt@example.net", "2002", "E-Mail: anna.schmidt@example.net")]
        [InlineData("Wien", "2002", "Stadt (Rechnung): Wien")]
        [InlineData("KB-1", "2001,2002", "SKU: ")]
        [InlineData("Gaming", "2001,2003", "Produkt: Gaming notebook")]
        public async Task Search_matches_order_number_names_email_city_and_skus(string q, string orderNumbers, string matched)
        {
            var orders = (await Query(q)).GetProperty("results");
            // Sorted, because ranking is not part of this check.
            Assert.Equal(orderNumbers.Split(','), Strings(orders, "ordernumber").Order());
            Assert.All(orders.EnumerateArray(), o => Assert.Contains(o.GetProperty("matched").EnumerateArray(), m => m.GetString()!.StartsWith(matched)));
        }

        [Fact]
        public async Task Multi_term_query_ranks_orders_matching_more_terms_first()
        {
            // 2001 matches both the surname and its Hamburg shipping address, 2003 only the
            // surname, so 2001 comes first with matchCount 2.
            var orders = (await Query("Becker Hamburg")).GetProperty("results");
            Assert.Equal(["2001", "2003"], Strings(orders, "ordernumber"));
            Assert.Equal(["2", "1"], Strings(orders, "matchCount"));
            // Here 2003 matches its own number and the surname while 2001 matches only the
            // surname, so the order flips.
            Assert.Equal(["2003", "2001"], Strings((await Query("Becker 2003")).GetProperty("results"), "ordernumber"));
        }

        [Fact]
        public async Task Customers_and_addresses_are_kept_apart_from_orders()
        {
            var result = await Query("Becker");
            Assert.Equal(["2001", "2003"], Strings(result.GetProperty("results"), "ordernumber").Order());
            // Only one customer has this surname.
            var customer = Assert.Single(result.GetProperty("customers").EnumerateArray());
            Assert.Equal("C-100", customer.GetProperty("customernumber").GetString());
            // Customer documents carry no order fields.
            Assert.False(customer.TryGetProperty("ordernumber", out _));
            // Both of that customer's addresses come back; the other customer's address does not.
            Assert.Equal(["Hamburg", "München"], Strings(result.GetProperty("addresses"), "city").Order());
            // Every address hit is owned by a customer.
            Assert.All(result.GetProperty("addresses").EnumerateArray(), a => Assert.Equal("customer", a.GetProperty("ownertype").GetString()));

            // a customer number only the customer document holds finds the customer alone
            var byNumber = await Query("C-101");
            // The customer number is held only by the customer document, so no orders or addresses
            // match it.
            Assert.Equal(["C-101"], Strings(byNumber.GetProperty("customers"), "customernumber"));
            Assert.Empty(byNumber.GetProperty("results").EnumerateArray());
            Assert.Empty(byNumber.GetProperty("addresses").EnumerateArray());
        }

        [Theory]
        [InlineData("")]
        [InlineData("x")]
        public async Task Query_under_two_characters_answers_empty_lists(string q)
        {
            // The empty and one-character rows both get three empty lists.
            var result = await Query(q);
            foreach (var list in new[] { "results", "customers", "addresses" })
                Assert.Empty(result.GetProperty(list).EnumerateArray());
        }
    }
}
