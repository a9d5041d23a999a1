/*
 * An admin area controller under the route Admin/hybridsearch/{action} that returns JSON for the
 * admin UI's license actions, the management of the "Order" search index, and a quick admin search
 * over that index. Search hits are sorted into three lists by their doctype value: "o" for orders,
 * "cu" for customers and "ad" for addresses. The index status action counts documents by the same
 * three doctypes. Private helpers look for embedding model files on disk and fetch a license
 * public key from a server, then save it into stored settings. Exceptions in the action bodies are
 * caught and returned as an error text in the JSON.
 */
using QUALARA.HybridSearch.Configuration;
using Smartstore.Core.Data;
using Smartstore.Core.Search;
using Smartstore.Core.Search.Indexing;
using Smartstore.Scheduling;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Smartstore.Core.Catalog.Search;
using Smartstore.Engine;
using Smartstore.Web.Controllers;
using Smartstore.Utilities;
using Smartstore.Core.Configuration;
using Smartstore.Core.Security;
using Smartstore.Caching;

namespace QUALARA.HybridSearch.Controllers
{
    [Area("Admin")]
    [Route("[area]/hybridsearch/[action]/{id?}")]
    public partial class HybridSearchAdminController : AdminController
    {
        /// <summary>
        /// Builds, updates and deletes the "Order" index by name; the read-only actions look the
        /// index up through _indexProvider.
        /// </summary>
        private readonly IIndexingService _indexingService;
        /// <summary>
        /// Gives the index store that the search and status actions read, and the search engine
        /// that runs queries against it.
        /// </summary>
        private readonly IIndexProvider _indexProvider;
        private readonly ICatalogSearchService _catalogSearchService;
        private readonly IIndexManager _indexManager;
        private readonly SmartDbContext _db;
        /// <summary>
        /// The injected settings instance, passed to the model-file check;
        /// TryAutoFetchPublicKeyAsync loads and saves its own copy instead.
        /// </summary>
        private readonly HybridSearchSettings _hybridSettings;
        private readonly QUALARA.HybridSearch.Services.TrialService _trialService;
        /// <summary>
        /// License operations; a license write is followed by InvalidateCache so that the next read
        /// does not return the old state.
        /// </summary>
        private readonly QUALARA.Licensing.IQualaraLicenseService _licenseService;

        public HybridSearchAdminController(
            IIndexingService indexingService,
            IIndexProvider indexProvider,
            ICatalogSearchService catalogSearchService,
            IIndexManager indexManager,
            SmartDbContext db,
            HybridSearchSettings hybridSettings,
            QUALARA.HybridSearch.Services.TrialService trialService,
            QUALARA.Licensing.IQualaraLicenseService licenseService)
        {
            _indexingService = indexingService;
            _indexProvider = indexProvider;
            _catalogSearchService = catalogSearchService;
            _indexManager = indexManager;
            _db = db;
            _hybridSettings = hybridSettings;
            _trialService = trialService;
            _licenseService = licenseService;
        }

        [HttpPost]
        public async Task<IActionResult> RemoveLicense()
        {
            try
            {
                await _licenseService.RemoveLicenseAsync();
                return Json(new { success = true });
            }
            catch (Exception ex)
            {
                // Failures come back as HTTP 200 with success=false, so the client must check the
                // flag rather than the status code.
                return Json(new { success = false, error = ex.Message });
            }
        }

        [HttpPost]
        public async Task<IActionResult> ActivateLicense(string licenseKey)
        {
            // An empty or whitespace key is refused before the service is called.
            if (string.IsNullOrWhiteSpace(licenseKey))
                return Json(new { success = false, error = "Please enter a license key." });

            try
            {
                // Leading and trailing spaces are trimmed, so a key pasted with spaces still goes
                // to the service in its bare form.
                var result = await _licenseService.ActivateAsync(licenseKey.Trim());
                if (result.Success)
                {
                    // Both dates are formatted as yyyy-MM-dd; a missing date becomes null in the
                    // JSON instead of raising an error.
                    return Json(new
                    {
                        success = true,
                        validFromUtc = result.ValidFromUtc?.ToString("yyyy-MM-dd"),
                        validUntilUtc = result.ValidUntilUtc?.ToString("yyyy-MM-dd")
                    });
                }

                return Json(new { success = false, error = result.Error });
            }
            catch (Exception ex)
            {
                return Json(new { success = false, error = ex.Message });
            }
        }

        /// <summary>
        /// Clears the user's "never auto-activate" sticky flag and invalidates the license cache.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> AllowAutoActivation([FromServices] QUALARA.Licensing.Storage.ILicenseStateStore store)
        {
            try
            {
                // The flag is written first and the cache cleared after, so the next license read
                // sees the cleared flag.
                await store.WriteAutoActivationSuppressedAsync(false);
                _licenseService.InvalidateCache();
                return Json(new { success = true });
            }
            catch (Exception ex)
            {
                return Json(new { success = false, error = ex.Message });
            }
        }

        /// <summary>
        /// Checks the candidate directories in a fixed order and returns true at the first one that
        /// holds a model file: the configured path as given, the configured path under the content
        /// root, the default directory inside the module, and then App_Data/Models/bge-m3-onnx
        /// directly under the content root. Any exception gives false.
        /// </summary>
        private bool HasBgeM3Model(HybridSearchSettings settings)
        {
            try
            {
                // The content root is resolved from the request's service provider, so this helper
                // works only while a request is running.
                var contentRoot = (HttpContext.RequestServices.GetService(typeof(IApplicationContext)) as IApplicationContext)
                                  ?.ContentRoot?.Root;
                // Without a content root none of the relative candidates can be built, so the
                // check stops here with false.
                if (string.IsNullOrEmpty(contentRoot)) return false;

                // Admin-configured path (any shape). Could be relative ("App_Data/foo") or absolute.
                var configured = settings?.OnnxModelPath;
                if (!string.IsNullOrWhiteSpace(configured))
                {
                    if (ContainsBgeModel(configured)) return true;
                    // Path.Combine returns the second argument unchanged when it is rooted, so for
                    // an absolute configured path this call checks the same directory again.
                    if (ContainsBgeModel(System.IO.Path.Combine(contentRoot, configured))) return true;
                }

                // Default direct path the OnnxEmbeddingService looks for. Same ContainsBgeModel
                // semantics so a missing dir falls through to the next candidate.
                if (ContainsBgeModel(System.IO.Path.Combine(contentRoot, "Modules", "QUALARA.HybridSearch", "App_Data", "Models", "bge-m3-onnx"))) return true;

                // Legacy pre-rename fallback (App_Data/Models/bge-m3-onnx without the module prefix).
                if (ContainsBgeModel(System.IO.Path.Combine(contentRoot, "App_Data", "Models", "bge-m3-onnx"))) return true;
            }
            catch
            {
                // Swallow — never let a filesystem permission/IO error break the settings GET.
            }
            return false;
        }

        /// <summary>
        /// A directory counts as holding the model when it exists and contains any one of three
        /// file names; a blank or missing path gives false rather than an exception.
        /// </summary>
        private static bool ContainsBgeModel(string dir)
        {
            if (string.IsNullOrWhiteSpace(dir)) return false;
            if (!System.IO.Directory.Exists(dir)) return false;
            return System.IO.File.Exists(System.IO.Path.Combine(dir, "bge_m3_model.onnx"))
                || System.IO.File.Exists(System.IO.Path.Combine(dir, "bge_m3_model.onnx_data"))
                || System.IO.File.Exists(System.IO.Path.Combine(dir, "model.onnx"));
        }

        /// <summary>
        /// Fetches a public key from the license server, stores it in LicensePublicKeyOverride and
        /// clears the license cache. It returns true only if every step succeeds; a bad status,
        /// missing or blank publicKey, timeout or parse error all give false.
        /// </summary>
        private async Task<bool> TryAutoFetchPublicKeyAsync(HybridSearchSettings settings)
        {
            try
            {
                // The per-store override wins over the module's default URL. Trailing slashes are
                // trimmed so that the appended path has exactly one slash, and a blank result
                // stops the call before any request is made.
                var baseUrl = (settings?.LicenseServerUrlOverride ?? Module.LicenseOptions.LicenseServerUrl ?? string.Empty).Trim().TrimEnd('/');
                if (string.IsNullOrWhiteSpace(baseUrl)) return false;

                // A 5-second timeout limits how long the calling request can wait for the server.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                using var resp = await http.GetAsync(baseUrl + "/crslicense/publickey");
                if (!resp.IsSuccessStatusCode) return false;

                var json = await resp.Content.ReadAsStringAsync();
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                // The response must be a JSON object with a "publicKey" string property; any other
                // shape gives false.
                if (!doc.RootElement.TryGetProperty("publicKey", out var keyEl)) return false;
                var pubKey = keyEl.GetString();
                if (string.IsNullOrWhiteSpace(pubKey)) return false;

                // The settings are loaded fresh through the setting factory and saved back, so the
                // key is stored persistently; the injected _hybridSettings instance is not
                // changed.
                var factory = HttpContext.RequestServices.GetRequiredService<ISettingFactory>();
                var cur = await factory.LoadSettingsAsync<HybridSearchSettings>();
                cur.LicensePublicKeyOverride = pubKey;
                await factory.SaveSettingsAsync(cur);
                // The cache is cleared after the save so that the next license check uses the new
                // key.
                _licenseService.InvalidateCache();
                return true;
            }
            catch
            {
                // Swallow — caller expects a bool, never an exception, because it's a render-time auto-fix.
                return false;
            }
        }

        [HttpGet]
        [Permission("configuration.setting.read")]
        public IActionResult AdminSearch()
        {
            return View();
        }

        /// <summary>
        /// A query shorter than 2 characters gets the three empty lists straight away. Otherwise up
        /// to 50 index hits are read and split by doctype. The JSON holds up to 20 orders ranked by
        /// combinedScore and then by id, both descending, up to 5 customers and 5 addresses in hit
        /// order, and totalHits, which is the number of hits read (at most 50).
        /// </summary>
        [HttpGet]
        [Permission("configuration.setting.read")]
        public IActionResult AdminSearchQuery(string q)
        {
            // The early empty reply has the same three list names as the success reply, so the
            // client can read it the same way.
            if (string.IsNullOrWhiteSpace(q) || q.Length < 2)
                return Json(new { results = Array.Empty<object>(), customers = Array.Empty<object>(), addresses = Array.Empty<object>() });

            try
            {
                // Search the Order index (which now includes doctype "cu" for customers and "ad" for addresses)
                var ordersIndex = _indexProvider.GetIndexStore("Order");
                // A missing or not yet built index returns an error object instead of empty lists.
                if (ordersIndex == null || !ordersIndex.Exists)
                    return Json(new { error = "Order index not found. Please build the index first." });

                // These fields cover both order documents and customer and address documents, so a
                // single query can match all three doctypes.
                var fields = new[]
                {
                    "ordernumber", "customername", "customeremail",
                    "billingname", "billingcity", "billingzip", "billingcompany",
                    "shippingcity", "productnames", "productskus", "ponumber",
                    "paymentmethod", "name", "email", "company", "customernumber",
                    "username", "phone", "city", "street", "zip", "country"
                };

                // Terms shorter than 2 characters are dropped. Example: "Berlin a 12345" gives
                // ["Berlin", "12345"].
                var terms = q.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Where(t => t.Length >= 2).ToArray();
                ISearchQuery query;
                // With zero or one kept term, the whole trimmed input is used as a single Contains
                // text. Example: "ab c" keeps only "ab", but the query searches for "ab c".
                if (terms.Length <= 1)
                    query = new SearchQuery(fields, q.Trim(), SearchMode.Contains)
                        .Slice(0, 50)
                        .BuildHits();
                else
                {
                    // With several terms, the first is the main text query and each later term is
                    // added as a filter below.
                    query = new SearchQuery(fields, terms[0], SearchMode.Contains)
                        .Slice(0, 50)
                        .BuildHits();
                    for (int i = 1; i < terms.Length; i++)
                    {
                        // Each later term gets a combined filter over all fields, named term_1,
                        // term_2 and so on. Example: "Mueller Berlin" searches for "Mueller" and
                        // filters by "Berlin" in any field, so a hit matches every term, each in
                        // some field.
                        var anyMatch = fields.Select(f => SearchFilter.ByField(f, terms[i], SearchMode.Contains)).ToArray();
                        ((SearchQuery)query).WithFilter(SearchFilter.Combined("term_" + i, anyMatch));
                    }
                }

                var hits = _indexProvider.GetSearchEngine(ordersIndex, query).Search().ToList();

                var orders = new List<object>();
                var customers = new List<object>();
                var addresses = new List<object>();

                foreach (var h in hits)
                {
                    // The doctype decides which list a hit goes into; hits with any other doctype
                    // are counted in totalHits but not returned.
                    var dt = h.GetString("doctype");
                    if (dt == "o")
                    {
                        var m = new List<string>();
                        // When every term was dropped as too short, the whole trimmed input is
                        // used for labelling and scoring instead.
                        var searchTerms = (terms.Length > 0) ? terms : new[] { q.Trim() };

                        // Pairs of a stored field and its German display label. billingfull and
                        // shippingfull are not in the searched fields, so they can add labels and
                        // score even when the query matched elsewhere.
                        var matchFields = new[] {
                            ("ordernumber", "Bestellnr"), ("customername", "Kunde"), ("customeremail", "E-Mail"),
                            ("billingfull", "Rechnungsadresse"), ("shippingfull", "Versandadresse"), ("billingcompany", "Firma (Rechnung)"),
                            ("billingcity", "Stadt (Rechnung)"), ("billingzip", "PLZ"), ("productnames", "Produkt"),
                            ("productskus", "SKU"), ("ponumber", "Bestellreferenz"), ("paymentmethod", "Zahlungsart")
                        };

                        // Every labelled field whose value contains any term, ignoring case, is
                        // listed as "label: value" under matched.
                        foreach (var (fKey, fLabel) in matchFields)
                        {
                            var val = h.GetString(fKey);
                            if (val != null && searchTerms.Any(t => val.Contains(t, StringComparison.OrdinalIgnoreCase)))
                                m.Add($"{fLabel}: {val}");
                        }

                        // Evaluate match quality per term: +1000 points per distinct searched term found in the document
                        int matchedTermsCount = 0;
                        // Counts each search term at most once per document. Terms are not
                        // deduplicated, so "Berlin Berlin" can count 2.
                        foreach (var t in searchTerms)
                        {
                            foreach (var (fKey, _) in matchFields)
                            {
                                var val = h.GetString(fKey);
                                if (val != null && val.Contains(t, StringComparison.OrdinalIgnoreCase))
                                {
                                    matchedTermsCount++;
                                    break; // count term once per document
                                }
                            }
                        }
                        // 1000 points per matched term keep documents that match more terms above
                        // those that match fewer, as long as the engine score stays below 1000.
                        // Example: 2 terms and score 3.5 give 2003.5, which ranks above 1 term and
                        // score 9 (1009).
                        double combinedScore = (matchedTermsCount * 1000d) + h.Score;

                        orders.Add(new
                        {
                            id = h.EntityId,
                            ordernumber = h.GetString("ordernumber"),
                            ordertotal = h.GetString("ordertotalstr"),
                            orderstatus = h.GetString("orderstatusstr"),
                            paymentstatus = h.GetString("paymentstatusstr"),
                            shippingstatus = h.GetString("shippingstatusstr"),
                            customerid = h.GetString("customerid"),
                            customername = h.GetString("customername"),
                            customeremail = h.GetString("customeremail"),
                            billingfull = h.GetString("billingfull"),
                            shippingfull = h.GetString("shippingfull"),
                            createdonstr = h.GetString("createdonstr"),
                            orderitems = h.GetString("orderitems"),
                            matched = m,
                            matchCount = matchedTermsCount,
                            combinedScore = combinedScore
                        });
                    }
                    else if (dt == "cu")
                    {
                        customers.Add(new
                        {
                            id = h.EntityId,
                            name = h.GetString("name"),
                            email = h.GetString("email"),
                            customernumber = h.GetString("customernumber"),
                            city = h.GetString("city"),
                            score = h.Score
                        });
                    }
                    else if (dt == "ad")
                    {
                        addresses.Add(new
                        {
                            id = h.EntityId,
                            name = h.GetString("name"),
                            city = h.GetString("city"),
                            email = h.GetString("email"),
                            ownertype = h.GetString("ownertype"),
                            ownerid = h.GetString("ownerid"),
                            score = h.Score
                        });
                    }
                }

                // The orders are anonymous objects, so dynamic is used to read combinedScore and
                // id when sorting.
                return Json(new
                {
                    results = orders.OrderByDescending(o => ((dynamic)o).combinedScore).ThenByDescending(o => ((dynamic)o).id).Take(20),
                    customers = customers.Take(5),
                    addresses = addresses.Take(5),
                    totalHits = hits.Count
                });
            }
            catch (Exception ex)
            {
                // An error reply has no result lists, so the client has to check the error field
                // first.
                return Json(new { error = ex.Message });
            }
        }

        [HttpPost]
        [Permission("configuration.setting.update")]
        public async Task<IActionResult> RebuildOrderIndex()
        {
            try
            {
                // Runs a full rebuild of the "Order" index in "rebuild" mode; UpdateOrderIndex
                // makes the same call with "update". The call is awaited, so the request lasts
                // until the build finishes or throws.
                await _indexingService.BuildIndexAsync("Order", null, "rebuild");
                return Json(new { success = true, message = "Order-Index wurde erfolgreich erstellt." });
            }
            catch (Exception ex)
            {
                return Json(new { success = false, message = ex.Message });
            }
        }

        [HttpPost]
        [Permission("configuration.setting.update")]
        public async Task<IActionResult> UpdateOrderIndex()
        {
            try
            {
                await _indexingService.BuildIndexAsync("Order", null, "update");
                return Json(new { success = true, message = "Order-Index wurde aktualisiert." });
            }
            catch (Exception ex)
            {
                return Json(new { success = false, message = ex.Message });
            }
        }

        [HttpPost]
        [Permission("configuration.setting.update")]
        public async Task<IActionResult> DeleteOrderIndex()
        {
            try
            {
                // Deletes the "Order" index; the search and status actions then report that no
                // index exists until it is rebuilt.
                await _indexingService.DeleteIndexAsync("Order");
                return Json(new { success = true, message = "Order-Index wurde geloescht." });
            }
            catch (Exception ex)
            {
                return Json(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Reports whether the "Order" index exists, its document counts by doctype and its size as
        /// readable text; an exception is reported as exists=false together with the error.
        /// </summary>
        [HttpGet]
        [Permission("configuration.setting.read")]
        public async Task<IActionResult> OrderIndexStatus()
        {
            try
            {
                var store = _indexProvider.GetIndexStore("Order");
                if (store == null || !store.Exists)
                    return Json(new { exists = false });

                var orders = store.GetDocumentCount("o");
                var customers = store.GetDocumentCount("cu");
                var addresses = store.GetDocumentCount("ad");
                // A null doctype counts every document, so total can be larger than the sum of the
                // three counts if other doctypes are present.
                var total = store.GetDocumentCount(null);
                var sizeBytes = await store.GetIndexSizeAsync();

                return Json(new
                {
                    exists = true,
                    orders,
                    customers,
                    addresses,
                    total,
                    size = Prettifier.HumanizeBytes(sizeBytes)
                });
            }
            catch (Exception ex)
            {
                return Json(new { exists = false, error = ex.Message });
            }
        }

        [HttpGet]
        [Permission("configuration.setting.read")]
        public async Task<IActionResult> OpenOrderScheduledTask()
        {
            // Finds the first task whose type name contains both the order indexing task name and
            // this module's namespace; the read is not tracked, since it only supplies an id.
            var task = await _db.TaskDescriptors.AsNoTracking()
                .FirstOrDefaultAsync(x => x.Type.Contains("OrderIndexingTask") && x.Type.Contains("QUALARA.HybridSearch"));
            if (task != null)
                return RedirectToAction("Edit", "Scheduling", new { area = "Admin", id = task.Id });
            // If no task matches, the admin is sent to the full scheduled task list instead of an
            // error.
            return RedirectToAction("List", "Scheduling", new { area = "Admin" });
        }
    }
}
