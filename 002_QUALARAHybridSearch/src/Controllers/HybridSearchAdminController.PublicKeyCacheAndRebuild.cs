using System.Text.Json;
using QUALARA.HybridSearch.Configuration;
using QUALARA.HybridSearch.Services;
using QUALARA.HybridSearch.Services.OutputCache;
using QUALARA.HybridSearch.Services.Vector;
using QUALARA.HybridSearch.Tasks;
using QUALARA.Licensing;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Smartstore;
using Smartstore.ComponentModel;
using Smartstore.Core.Catalog.Search;
using Smartstore.Core.Configuration;
using Smartstore.Core.Search;
using Smartstore.Engine;
using Smartstore.Web.Controllers;

namespace QUALARA.HybridSearch.Controllers
{
    public partial class HybridSearchAdminController : AdminController
    {
        // ─── License PEM auto-fetch ──────────────────────────────────────────
        //
        // One-click helper for a new (rotated) license PEM. Reads the public
        // key from the license server's /crslicense/publickey endpoint (JSON
        // with a "publicKey" property), and on success writes the PEM into the
        // LicensePublicKeyOverride setting and flushes the license cache so the
        // new key takes effect without an app restart.
        //
        // All failures are returned as JSON with an error message the UI can
        // display.
        [HttpPost]
        public async Task<IActionResult> FetchLicensePublicKey(
            [FromServices] QualaraLicenseOptions options,
            [FromServices] ISettingFactory settingFactory)
        {
            // Every failure, including the 10-second timeout and network errors, is caught here
            // and returned as { ok = false, error } instead of an error page.
            try
            {
                // The publickey path is appended to the configured
                // LicenseServerUrl after trimming whitespace and any
                // trailing slash.
                var baseUrl = (options.LicenseServerUrl ?? string.Empty).Trim().TrimEnd('/');
                // A blank URL is rejected before any request is made. Without this check the
                // endpoint would be just the relative path "/crslicense/publickey".
                if (string.IsNullOrWhiteSpace(baseUrl))
                    return Json(new { ok = false, error = "LicenseServerUrl is empty." });

                var publicKeyEndpoint = baseUrl + "/crslicense/publickey";

                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

                // Read status + body together so any non-JSON / error path
                // (empty body, HTML error page, 5xx, etc.) can be diagnosed
                // from the admin UI.
                using var httpResponse = await http.GetAsync(publicKeyEndpoint);
                // The body is read before the status is checked, so failed responses can still
                // quote it in the error.
                var body = await httpResponse.Content.ReadAsStringAsync();

                if (!httpResponse.IsSuccessStatusCode)
                {
                    // The snippet is capped at 160 characters. Math.Min keeps Substring in range
                    // for short or empty bodies.
                    var snippet = body.Substring(0, Math.Min(160, body.Length));
                    return Json(new
                    {
                        ok = false,
                        error = $"HTTP {(int)httpResponse.StatusCode} from {publicKeyEndpoint} — body starts with: {snippet}"
                    });
                }

                // Parse defensively so an HTML error page or empty body
                // returns a useful message instead of a 500.
                JsonDocument document;
                try
                {
                    // JsonDocument.Parse throws JsonException on an empty body or an HTML page.
                    // That case is answered below with the parser message plus a snippet.
                    document = JsonDocument.Parse(body);
                }
                catch (JsonException ex)
                {
                    var snippet = body.Substring(0, Math.Min(160, body.Length));
                    return Json(new
                    {
                        ok = false,
                        error = $"Non-JSON response from {publicKeyEndpoint}: {ex.Message}. Body starts with: {snippet}"
                    });
                }

                // The document holds pooled buffers and is disposed after use. GetString returns a
                // new string, so publicKey stays valid after disposal.
                using (document)
                {
                    // If the root is not a JSON object, such as an array, TryGetProperty throws.
                    // The outer catch reports that.
                    if (!document.RootElement.TryGetProperty("publicKey", out var publicKeyElement))
                    {
                        var snippet = body.Substring(0, Math.Min(160, body.Length));
                        return Json(new
                        {
                            ok = false,
                            error = $"Response from {publicKeyEndpoint} missing 'publicKey' field. Body: {snippet}"
                        });
                    }

                    var publicKey = publicKeyElement.GetString();
                    // A JSON null value gives a null string and is rejected here along with blank
                    // keys. Nothing is saved in either case.
                    if (string.IsNullOrWhiteSpace(publicKey))
                        return Json(new { ok = false, error = $"Server at {publicKeyEndpoint} returned an empty publicKey." });

                    // Persist override + flush cache so the next admin/search request picks
                    // up the new key without requiring an app restart.
                    var hybridSettings = await settingFactory.LoadSettingsAsync<HybridSearchSettings>();
                    // The setting is saved before the cache is invalidated, so anything reloaded
                    // after the flush can see the persisted override.
                    hybridSettings.LicensePublicKeyOverride = publicKey;
                    await settingFactory.SaveSettingsAsync(hybridSettings);

                    _licenseService.InvalidateCache();

                    // The stored key is echoed back so the UI can show what was saved.
                    return Json(new { ok = true, publicKey });
                }
            }
            catch (Exception ex)
            {
                return Json(new { ok = false, error = ex.Message });
            }
        }

        // ─── Hybrid Cache Stats ──────────────────────────────────────────

        // Returns the current output-cache entry count + whether the output
        // cache is enabled. Lightweight read without executing a search.
        public async Task<IActionResult> CacheStats(
            [FromServices] MemoryOutputCacheProvider cacheProvider)
        {
            try
            {
                var entries = await cacheProvider.CountAsync();
                return Json(new
                {
                    enabled = _hybridSettings.OutputCacheEnabled,
                    entries
                });
            }
            catch
            {
                // Any failure reads as "disabled, zero entries", so the stats widget never gets an
                // error response.
                return Json(new { enabled = false, entries = 0 });
            }
        }

        // ── Cache Boost Benchmark ───────────────────────────────────────
        // Temporarily disables CacheBoost, runs N searches, re-enables, runs N
        // searches again and compares the timings.
        public async Task<IActionResult> TestCacheBoost(string term = "flasche", int runs = 10)
        {
            var result = new Dictionary<string, object>();
            // This is captured before anything is changed, so both the success path and the catch
            // path can restore it.
            var originalBoost = _hybridSettings.EnableCacheBoost;

            try
            {
                // With no catalog index the method returns before the setting is touched.
                if (!_indexProvider.GetIndexStore("Catalog").Exists)
                {
                    result["error"] = "Index does not exist.";
                    return Json(result);
                }

                // The clamp keeps Average, Min and Max off an empty list. For example, runs = 0
                // becomes 1 and runs = 50 becomes 20.
                runs = Math.Clamp(runs, 1, 20);

                // Warmup
                var warmup = new CatalogSearchQuery(
                    new[] { "name", "shortdescription", "sku" }, term, SearchMode.Contains, true, false);
                // Roles and store are read once, so every timed query in both phases carries
                // identical filters.
                var roleIds = Services.WorkContext.CurrentCustomer.CustomerRoleMappings
                    .Select(x => x.CustomerRoleId).ToArray();
                var storeId = Services.StoreContext.CurrentStore.Id;
                warmup.Slice(0, 10).BuildHits(true).BuildFacetMap(true).PublishedOnly(true)
                    .VisibleOnly(roleIds)
                    .HasStoreId(storeId);
                // The warmup result is discarded. It keeps first-call cost out of the Boost OFF
                // timings.
                await _catalogSearchService.SearchAsync(warmup);

                // ── Phase 1: Boost OFF ───────────────────────────────
                _hybridSettings.EnableCacheBoost = false;
                var timesOff = new List<long>();

                for (int i = 0; i < runs; i++)
                {
                    var query = new CatalogSearchQuery(
                        new[] { "name", "shortdescription", "sku" }, term, SearchMode.Contains, true, false);
                    query.Slice(0, 10).BuildHits(true).BuildFacetMap(true).PublishedOnly(true)
                        .VisibleOnly(roleIds)
                        .HasStoreId(storeId);

                    // The stopwatch covers both the search and the facet access below, so lazy
                    // facet building counts toward the timing.
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    var r = await _catalogSearchService.SearchAsync(query);
                    _ = r.Facets; // force lazy facet loading
                    sw.Stop();
                    timesOff.Add(sw.ElapsedMilliseconds);
                }

                // ── Phase 2: Boost ON ────────────────────────────────
                _hybridSettings.EnableCacheBoost = true;
                var timesOn = new List<long>();

                for (int i = 0; i < runs; i++)
                {
                    var query = new CatalogSearchQuery(
                        new[] { "name", "shortdescription", "sku" }, term, SearchMode.Contains, true, false);
                    query.Slice(0, 10).BuildHits(true).BuildFacetMap(true).PublishedOnly(true)
                        .VisibleOnly(roleIds)
                        .HasStoreId(storeId);

                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    var r = await _catalogSearchService.SearchAsync(query);
                    _ = r.Facets; // force lazy facet loading
                    sw.Stop();
                    timesOn.Add(sw.ElapsedMilliseconds);
                }

                result["term"] = term;
                result["runs"] = runs;
                result["cacheBoostOFF"] = new
                {
                    times = timesOff,
                    average = timesOff.Average(),
                    min = timesOff.Min(),
                    max = timesOff.Max()
                };
                result["cacheBoostON"] = new
                {
                    times = timesOn,
                    average = timesOn.Average(),
                    min = timesOn.Min(),
                    max = timesOn.Max()
                };
                // Speedup is the OFF average divided by the ON average, with the divisor floored
                // at 1 ms. Example: 40 / 8 gives "5.0x", and 40 with an ON average of 0 gives
                // "40.0x". An OFF average of 0 gives "N/A".
                result["speedup"] = timesOff.Average() > 0
                    ? $"{timesOff.Average() / Math.Max(timesOn.Average(), 1):F1}x"
                    : "N/A";

                // Restore original setting
                _hybridSettings.EnableCacheBoost = originalBoost;
            }
            catch (Exception ex)
            {
                _hybridSettings.EnableCacheBoost = originalBoost; // restore on error
                result["error"] = ex.ToString();
            }

            return Json(result);
        }

        public async Task<IActionResult> RebuildIndex()
        {
            try
            {
                await _indexingService.BuildIndexAsync("Catalog", null, "rebuild");
                return Json(new { success = true, message = T("Plugins.QUALARA.HybridSearch.IndexRebuilt").Value });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[QUALARA.HybridSearch] RebuildIndex failed: {Message}", ex.Message);
                return Json(new { success = false, message = ex.Message });
            }
        }

        // ─── Vector Index action ──────────────────────────────────────

        /// <summary>
        /// Manual one-shot rebuild of the vector index: drops the existing
        /// collection and runs the <see cref="VectorEmbeddingTask"/> to
        /// populate it again.
        /// </summary>
        public async Task<IActionResult> RebuildVectorIndex([FromServices] VectorEmbeddingTask task)
        {
            try
            {
                // When vector search is off, this returns before the collection is deleted.
                if (!_hybridSettings.EnableVectorSearch)
                {
                    return Json(new
                    {
                        success = false,
                        message = "Vektor-Suche ist nicht aktiviert. Bitte zuerst aktivieren und speichern."
                    });
                }

                // Drop any existing collection so the rebuild starts from a
                // clean slate.
                var store = HttpContext.RequestServices.GetRequiredService<IVectorStore>();
                // The delete runs before the task. If the task then fails, the collection stays
                // empty and only the exception message is returned.
                await store.DeleteCollectionAsync();

                // Run the embedding task to populate the collection again.
                await task.Run(null);

                return Json(new
                {
                    success = true,
                    message = "Vektor-Index wurde erfolgreich aufgebaut."
                });
            }
            catch (Exception ex)
            {
                return Json(new { success = false, message = ex.Message });
            }
        }
    }
}
