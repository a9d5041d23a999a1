/*
 * Serves the hybrid-search admin pages: the settings form, a reset to tuned defaults, and index
 * diagnostics. The GET Configure action maps the stored settings into a view model and gathers
 * license and trial state for the view. Both save paths persist the settings, refresh the logging
 * gate, set a TempData marker and redirect with justSaved=1. On that redirect the GET action skips
 * the license heartbeat and public-key fetch. The index actions (progress, status, report) read
 * the catalog index store and return JSON or a view; any exception becomes a message in the
 * response rather than a failed request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QUALARA.HybridSearch.Configuration;
using QUALARA.HybridSearch.Models;
using QUALARA.HybridSearch.Services;
using QUALARA.HybridSearch.Services.Embedding;
using QUALARA.HybridSearch.Services.Indexing;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Util;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Smartstore.ComponentModel;
using Smartstore.Core.Catalog;
using Smartstore.Core.Catalog.Products;
using Smartstore.Core.Configuration;
using Smartstore.Core.Data;
using Smartstore.Core.Search.Indexing;
using Smartstore.Core.Security;
using Smartstore.Web.Controllers;
using Smartstore.Web.Modelling.Settings;

namespace QUALARA.HybridSearch.Controllers
{
    public partial class HybridSearchAdminController : AdminController
    {
        /// <summary>
        /// Renders the settings form; settings arrive already loaded by the LoadSetting filter.
        /// </summary>
        [HttpGet]
        [LoadSetting]
        [Permission(Permissions.Configuration.Setting.Read)]
        public async Task<IActionResult> Configure(HybridSearchSettings settings, [FromQuery] int justSaved = 0)
        {
            var model = MiniMapper.Map<HybridSearchSettings, ConfigurationModel>(settings);

            // Tells the view whether the BGE-M3 model is available for the current settings.
            ViewBag.HasBgeModel = HasBgeM3Model(settings);

            // Suppress license-server round-trips on the redirect that follows a save.
            // The ?justSaved=1 query param is checked first; TempData is kept as a
            // fallback for the standard redirect.
            var skipLicenseCalls = justSaved == 1
                || TempData["HybridSearch_JustSaved"] != null;

            // When neither LicensePublicKeyOverride nor the license options hold a public
            // key, try to fetch one and reload the page on success. Skipped after a save.
            if (!skipLicenseCalls
                && string.IsNullOrWhiteSpace(settings.LicensePublicKeyOverride)
                && string.IsNullOrWhiteSpace(Module.LicenseOptions.PublicKey))
            {
                // Runs only when the fetch reports success; otherwise the page renders without a
                // public key.
                if (await TryAutoFetchPublicKeyAsync(settings))
                {
                    return RedirectToAction("Configure");
                }
            }

            // After a save, no heartbeat is sent; a local result with Sent=false is built instead.
            // It still reads the current state from GetStatusAsync, so the diagnostics panel
            // always has a StateAtCall value.
            var heartbeat = skipLicenseCalls
                ? new QUALARA.Licensing.TriggerHeartbeatResult
                  {
                      Sent = false,
                      Status = "skipped-post-save",
                      StateAtCall = (await _licenseService.GetStatusAsync()).State,
                  }
                : await _licenseService.TriggerHeartbeatAsync();

            var trialInfo = await _trialService.GetTrialInfoAsync();
            ViewBag.TrialInfo = trialInfo;

            // Expose basic license state + diagnostics to the Configure view, including
            // whether a public key is available.
            var options = HttpContext.RequestServices.GetService(typeof(QUALARA.Licensing.QualaraLicenseOptions))
                as QUALARA.Licensing.QualaraLicenseOptions;
            // Read autoActivationSuppressed for the banner. Falls back to false when the
            // store service isn't registered.
            var store = HttpContext.RequestServices.GetService(typeof(QUALARA.Licensing.Storage.ILicenseStateStore))
                as QUALARA.Licensing.Storage.ILicenseStateStore;
            // Short-circuits on a null store, so the store is never read when the service is not
            // registered.
            bool autoSuppressed = store is not null
                && await store.ReadAutoActivationSuppressedAsync();
            // Read after the heartbeat call, so the view gets the state as it stands once that
            // call has returned.
            var status = await _licenseService.GetStatusAsync();
            // Each Is* flag compares against the single status.State value, so at most one is
            // true. Nullable strings are turned into empty strings so the view needs no null
            // checks.
            ViewBag.LicenseStatusVm = new LicenseStatusVm
            {
                StateName = GetLicenseStateLabel(status.State),
                IsLicensed = status.State == QUALARA.Licensing.LicenseState.Licensed,
                IsLicensedInGrace = status.State == QUALARA.Licensing.LicenseState.LicensedInGrace,
                IsLicensedExpired = status.State == QUALARA.Licensing.LicenseState.LicensedExpired,
                IsRemoteKilled = status.State == QUALARA.Licensing.LicenseState.RemoteKilled,
                IsTrialActive = status.State == QUALARA.Licensing.LicenseState.TrialActive,
                IsTrialExpired = status.State == QUALARA.Licensing.LicenseState.TrialExpired,
                DisplayLicenseKey = status.DisplayLicenseKey ?? string.Empty,
                ValidUntilUtc = status.ValidUntilUtc,
                GraceRemainingDays = status.GraceRemainingDays,
                TrialRemainingDays = status.TrialRemainingDays,
                TrialDays = status.TrialDays,
                RemoteKillReason = status.RemoteKillReason ?? string.Empty,
                LastServerPingUtc = status.LastServerPingUtc,
                HasPublicKey = !string.IsNullOrWhiteSpace(options?.PublicKey),
                LicenseServerUrl = options?.LicenseServerUrl ?? string.Empty,
                AutoActivationSuppressed = autoSuppressed,
                LastHeartbeat = new HeartbeatDiagnostics
                {
                    Sent = heartbeat.Sent,
                    Status = heartbeat.Status ?? string.Empty,
                    KillApplied = heartbeat.KillApplied,
                    KillReason = heartbeat.KillReason ?? string.Empty,
                    AutoActivated = heartbeat.AutoActivated,
                    AutoActivationLicenseKey = heartbeat.AutoActivationLicenseKey ?? string.Empty,
                    Error = heartbeat.Error ?? string.Empty,
                    StateAtCall = GetLicenseStateLabel(heartbeat.StateAtCall),
                },
            };

            return View(model);
        }

        /// <summary>
        /// Saves the posted form; the redirect afterwards lets the GET action skip license network
        /// calls.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [LoadSetting]
        [Permission(Permissions.Configuration.Setting.Update)]
        public async Task<IActionResult> Configure(
            ConfigurationModel model,
            HybridSearchSettings settings,
            [FromServices] OnnxEmbeddingService embeddingService,
            [FromServices] ISettingFactory settingFactory)
        {
            // Empty API key fields are skipped if the admin didn't intend to change them:
            // the previously stored value is restored.
            if (!ModelState.IsValid)
            {
                // Re-renders through the GET action with justSaved=0. The view model is rebuilt
                // from the loaded settings, not from the posted model, and license calls run as
                // usual.
                return await Configure(settings, 0);
            }

            // Captured before mapping, because MiniMapper.Map copies every model value onto
            // settings, including empty key fields.
            var existingQdrantKey = settings.QdrantApiKey;
            var existingRemoteKey = settings.RemoteEmbeddingApiKey;

            MiniMapper.Map(model, settings);

            // Example: the Qdrant key field is left blank, so model.QdrantApiKey is "" and the map
            // sets settings.QdrantApiKey to "". This branch then puts the stored key back. A blank
            // field therefore never clears a saved key.
            if (string.IsNullOrEmpty(model.QdrantApiKey))
            {
                settings.QdrantApiKey = existingQdrantKey;
            }

            if (string.IsNullOrEmpty(model.RemoteEmbeddingApiKey))
            {
                settings.RemoteEmbeddingApiKey = existingRemoteKey;
            }

            // The logging gate is refreshed after the save so the debug-logging flag takes effect
            // at once.
            await settingFactory.SaveSettingsAsync(settings);
            HybridSearchLoggingGate.Refresh(settings.EnableDebugLogging);

            // Hot-reload: rebuild the embedding service against the new settings.
            embeddingService.Reload(settings);

            // Fallback marker; the GET action also honours it when the justSaved query value is
            // absent.
            TempData["HybridSearch_JustSaved"] = "1";

            NotifySuccess(T("Admin.Common.DataSuccessfullySaved"), true);
            return RedirectToAction("Configure", new { justSaved = 1 });
        }

        // Restore every hybrid-search setting to the tuned defaults:
        //   1) Build a fresh tuned baseline via Module.BuildTunedDefaults() and MiniMapper.Map
        //      it onto the caller-supplied (request-bound) settings instance.
        //   2) Persist via the standard save path.
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Permission(Permissions.Configuration.Setting.Update)]
        public async Task<IActionResult> ResetToTunedDefaults(
            HybridSearchSettings settings,
            [FromServices] ISettingFactory settingFactory,
            [FromServices] Smartstore.Engine.IApplicationContext appContext)
        {
            // The baseline depends on whether the BGE-M3 model exists under the content root. If
            // appContext or its ContentRoot is null, a null path is passed on.
            var tuned = Module.BuildTunedDefaults(
                Module.HasBgeM3ModelOnDisk(appContext?.ContentRoot?.Root));

            // Tuned values overwrite the request-bound instance in place, and that same instance
            // is what gets saved.
            MiniMapper.Map(tuned, settings);

            await settingFactory.SaveSettingsAsync(settings);
            HybridSearchLoggingGate.Refresh(settings.EnableDebugLogging);

            TempData["HybridSearch_JustSaved"] = "1";

            NotifySuccess(T("Plugins.QUALARA.HybridSearch.Setup.ResetDefaults.Success"), true);
            return RedirectToAction("Configure", new { justSaved = 1 });
        }

        // ---------------------------------------------------------------
        // Index actions
        // ---------------------------------------------------------------

        [HttpGet]
        [Permission(Permissions.Configuration.Setting.Read)]
        public IActionResult IndexProgress()
        {
            // Returns the indexing service's current progress tuple; meant to be polled.
            var (percent, message, isRunning) = LuceneIndexingService.GetProgress();
            return Json(new { percent, message, isRunning });
        }

        /// <summary>
        /// Product edit tab; productId 0 skips the database lookup and shows an empty keyword
        /// field.
        /// </summary>
        [Permission(Permissions.Catalog.Product.Read)]
        public async Task<IActionResult> ProductEditTab(int productId)
        {
            var model = new ProductEditSearchModel
            {
                Id = productId
            };

            if (productId != 0)
            {
                var entity = await _db.Products.AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == productId);

                if (entity != null)
                {
                    // Keywords are stored as a generic attribute on the product under this key.
                    model.Keywords = entity.GenericAttributes.Get<string>("HybridSearch.Product.Keywords");
                }
            }

            // Prefixes field names so the tab's inputs post back under the product form's
            // CustomProperties["hybridsearch"] entry.
            ViewData.TemplateInfo.HtmlFieldPrefix = "CustomProperties[hybridsearch]";
            return View(model);
        }

        // ---------------------------------------------------------------
        // Index Debug — single action returning a view with Lucene document fields
        // ---------------------------------------------------------------
        [HttpGet]
        [Permission(Permissions.Configuration.Setting.Read)]
        public IActionResult SearchReport(string scope = "Catalog", int entityId = 0)
        {
            // The view receives this dictionary; its keys vary by path (indexExists,
            // documentCount, fields, entityId, entityDocument, error).
            var result = new Dictionary<string, object>();

            try
            {
                // A null scope falls back to "Catalog".
                var store = _indexProvider.GetIndexStore(scope ?? "Catalog");
                result["indexExists"] = store.Exists;

                if (!store.Exists)
                {
                    result["documentCount"] = 0;
                    result["fields"] = Array.Empty<string>();
                    return View(result);
                }

                result["documentCount"] = store.GetDocumentCount();

                // Field names are sorted for display.
                result["fields"] = store.GetAllFields()
                    .OrderBy(f => f)
                    .ToList();

                // Optional: resolve a single EntityId and return all its fields inline.
                if (entityId > 0 && store is QUALARA.HybridSearch.Services.Indexing.LuceneIndexStore luceneStore)
                {
                    // Null when no searcher is available or no document has this id.
                    var doc = GetDocumentFields(luceneStore, entityId);
                    result["entityId"] = entityId;
                    result["entityDocument"] = doc;
                }
            }
            catch (Exception ex)
            {
                result["error"] = ex.Message;
            }

            return View(result);
        }

        /// <summary>
        /// Looks up one document by its numeric id field and returns its stored fields as strings.
        /// </summary>
        private Dictionary<string, string> GetDocumentFields(QUALARA.HybridSearch.Services.Indexing.LuceneIndexStore store, int entityId)
        {
            var searcher = store.AcquireSearcher();
            // The finally block below is only entered once a searcher was acquired, so a null
            // searcher is never released.
            if (searcher is null) return null;
            try
            {
                var bytesRef = new BytesRef();
                // The id field is matched as an Int32 numeric term, so the value is prefix-coded
                // with shift 0 to hit the exact value. A plain string term would not match.
                NumericUtils.Int32ToPrefixCoded(entityId, 0, bytesRef);
                var q = new TermQuery(new Term("id", bytesRef));
                // Only the first hit is used.
                var topDocs = searcher.Search(q, 1);

                if (topDocs.TotalHits == 0) return null;

                var doc = searcher.IndexReader.Document(topDocs.ScoreDocs[0].Doc);
                var fields = new Dictionary<string, string>();
                foreach (var field in doc.Fields)
                {
                    var value = field.GetStringValue();
                    // Long values are cut for display. Example: a 350-character value becomes its
                    // first 200 characters plus "...".
                    if (value is not null && value.Length > 200)
                    {
                        value = value.Substring(0, 200) + "...";
                    }
                    // A repeated field name keeps its last value. Fields with no string value show
                    // "(null)".
                    fields[field.Name] = value ?? "(null)";
                }
                return fields;
            }
            finally
            {
                // Releasing in finally returns the searcher even if the search or the document
                // read throws.
                store.ReleaseSearcher(searcher);
            }
        }

        // Index status probe (for AJAX polling).
        [HttpGet]
        [Permission(Permissions.Configuration.Setting.Read)]
        public async Task<IActionResult> IndexStatus()
        {
            // Catalog index summary for AJAX polling; errors are reported through Status, not an
            // HTTP error.
            var model = new IndexStatusModel();
            try
            {
                var store = _indexProvider.GetIndexStore("Catalog");
                model.Exists = store.Exists;
                if (store.Exists)
                {
                    // Per-type counts, assigned to the product, category and manufacturer
                    // properties in that order. TotalDocuments counts all types.
                    model.ProductCount = store.GetDocumentCount("p");
                    model.CategoryCount = store.GetDocumentCount("c");
                    model.ManufacturerCount = store.GetDocumentCount("m");
                    model.TotalDocuments = store.GetDocumentCount();

                    // For the Lucene store, sum the file sizes of the index directory.
                    if (store is QUALARA.HybridSearch.Services.Indexing.LuceneIndexStore luceneStore)
                    {
                        var indexPath = luceneStore.IndexPath;
                        // If the directory is missing, the size fields keep their defaults.
                        if (System.IO.Directory.Exists(indexPath))
                        {
                            // Recursive sum of file lengths. Example: files of 1,000, 2,000 and
                            // 500 bytes give 3,500.
                            var indexSize = new System.IO.DirectoryInfo(indexPath).EnumerateFiles("*", System.IO.SearchOption.AllDirectories).Sum(f => f.Length);
                            model.IndexSizeBytes = indexSize;
                            model.IndexSizeFormatted = Smartstore.Utilities.Prettifier.HumanizeBytes(indexSize);
                        }
                    }
                    else
                    {
                        var indexSize = await store.GetIndexSizeAsync();
                        model.IndexSizeBytes = indexSize;
                        model.IndexSizeFormatted = Smartstore.Utilities.Prettifier.HumanizeBytes(indexSize);
                    }
                    // Null when the indexing service has no info for "Catalog".
                    model.LastIndexedDate = (await _indexingService.GetIndexInfoAsync("Catalog"))?.LastIndexedUtc;
                    model.Status = "Active";
                }
                else
                {
                    model.Status = "NotExists";
                }
            }
            catch (Exception ex)
            {
                // Values set before the exception stay in the model alongside the error status.
                model.Status = "Error: " + ex.Message;
            }

            return Json(model);
        }
    }
}
