/*
 * Serves the admin back end of a translation module on the Smartstore platform: a settings page
 * that also drives license checks, AJAX endpoints to activate or remove a license and fetch an RSA
 * public key, and endpoints that start, watch and abort bulk translation runs. The settings GET
 * copies stored settings into a view model. It may fetch a missing public key and redirect, then
 * triggers a license heartbeat and reads the resulting status into a view-bag summary. Bulk-run
 * progress lives in a TaskProgress object in the platform's async state, which Progress reads and
 * TranslateContent and AbortTranslation update. One static cancellation source links a running
 * translation to the abort endpoint.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QUALARA.Licensing;
using QUALARA.Licensing.Storage;
using QUALARA.TranslationService.Models;
using QUALARA.TranslationService.Settings;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Smartstore.Core;
using Smartstore.Core.Catalog.Attributes;
using Smartstore.Core.Checkout.Cart;
using Smartstore.Core.Checkout.Orders;
using Smartstore.Core.Configuration;
using Smartstore.Core.Identity;
using Smartstore.Core.Security;
using Smartstore.Core.Stores;
using Smartstore.Core.Widgets;
using Smartstore.Scheduling;
using Smartstore.Threading;
using Smartstore.Web.Controllers;
using Smartstore.Web.Modelling;
using Smartstore.Web.Modelling.Settings;

namespace QUALARA.TranslationService.Controllers
{
    [Area("Admin")]
    public class TranslationController : ModuleController
    {
        /// <summary>
        /// Static, so one source is shared by every request and controller instance.
        /// TranslateContent replaces it at the start of each run, and AbortTranslation cancels
        /// whichever instance is current, so an abort reaches only the most recently started run.
        /// </summary>
        private static CancellationTokenSource CancellationSource = new();

        /// <summary>
        /// Injected directly rather than lazily, unlike most dependencies below. The Configure
        /// actions use their own settings parameters instead of this field.
        /// </summary>
        private readonly TranslationSettings _settings;
        /// <summary>
        /// The Lazy wrappers defer resolving each service until its first .Value access, so actions
        /// that never touch a service don't build it.
        /// </summary>
        private readonly Lazy<ICommonServices> _services;
        private readonly Lazy<WidgetSettings> _widgetSettings;
        private readonly Lazy<IWidgetService> _widgetService;
        private readonly Lazy<ITranslationService> _translationService;
        private readonly Lazy<IWorkContext> _workContext;
        private readonly Lazy<CustomerSettings> _customerSettings;
        private readonly Lazy<ShoppingCartSettings> _shoppingCartSettings;
        private readonly Lazy<IAsyncState> _asyncState;
        private readonly Lazy<ITaskStore> _taskStore;
        private readonly Lazy<IUrlHelper> _urlHelper;
        /// <summary>
        /// License service used for heartbeats, status reads, activation, removal and cache
        /// invalidation after the key or the suppression flag changes.
        /// </summary>
        private readonly IQualaraLicenseService _licenseService;

        /// <summary>
        /// Two injected dependencies, the order service and the store context, are accepted here
        /// but not kept in fields.
        /// </summary>
        public TranslationController(
            TranslationSettings settings,
            Lazy<ICommonServices> services,
            Lazy<WidgetSettings> widgetSettings,
            Lazy<IWidgetService> widgetService,
            Lazy<ITranslationService> translationService,
            Lazy<IOrderService> orderService,
            Lazy<IStoreContext> storeContext,
            Lazy<IWorkContext> workContext,
            Lazy<CustomerSettings> customerSettings,
            Lazy<ShoppingCartSettings> shoppingCartSettings,
            Lazy<IAsyncState> asyncState,
            Lazy<ITaskStore> taskStore,
            Lazy<IUrlHelper> urlHelper,
            IQualaraLicenseService licenseService)
        {
            _settings = settings;
            _services = services;
            _widgetSettings = widgetSettings;
            _widgetService = widgetService;
            _translationService = translationService;
            _workContext = workContext;
            _customerSettings = customerSettings;
            _shoppingCartSettings = shoppingCartSettings;
            _asyncState = asyncState;
            _taskStore = taskStore;
            _urlHelper = urlHelper;
            _licenseService = licenseService;
        }

        /// <summary>
        /// Starts as the no-op logger so Info and Error calls never hit null. A non-null logger
        /// assigned to this property replaces it.
        /// </summary>
        public ILogger Logger { get; set; } = NullLogger.Instance;

        /// <summary>
        /// Maps the licensing-service LicenseState enum to the string names the
        /// view's JS template and badges expect.
        /// </summary>
        internal static string FormatLicenseState(QUALARA.Licensing.LicenseState s)
            => s == QUALARA.Licensing.LicenseState.ServerLocked ? "ServerLocked" : s.ToString();

        /// <summary>
        /// Renders the default view with no model.
        /// </summary>
        public ActionResult Index()
        {
            return View();
        }

        /// <summary>
        /// LoadSetting fills the settings parameter from stored settings before the body runs. Read
        /// permission is enough to view the page, but the page still writes the public key when it
        /// fetches a missing one.
        /// </summary>
        [AuthorizeAdmin, Permission(DevToolsPermissions.Read)]
        [LoadSetting]
        public async Task<ActionResult> Configure(TranslationSettings settings)
        {
            // The remaining-character figure is derived rather than stored. For example, a limit
            // of 500000 and a count of 120000 give 380000. Both Google translation and the smart
            // translator are shown as off, whatever is stored.
            var model = new TranslationSettingsModel
            {
                QualaraDataServicesUrl = settings.QualaraDataServicesUrl,
                QualaraDataServicesUsername = settings.QualaraDataServicesUsername,
                QualaraDataServicesPassword = settings.QualaraDataServicesPassword,
                DeepLAuthenticationKey = settings.DeepLAuthenticationKey,
                DeepLAccountUrl = "https://www.deepl.com/de/pro-account/usage",
                DeepLAccountLimit = settings.DeepLAccountLimit,
                DeepLAccountLimitReached = settings.DeepLAccountLimitReached,
                DeepLAccountCount = settings.DeepLAccountCount,
                DeepLRemainingChars = settings.DeepLAccountLimit - settings.DeepLAccountCount,
                DeepLEnabled = settings.DeepLEnabled,
                GoogleTranslationEnabled = false,
                TextImprovemenEnabled = settings.TextImprovemenEnabled,
                DeepLSupportedLanguages = settings.DeepLSupportedLanguages,
                DeepLServiceRanking = settings.DeepLServiceRanking,
                GoogleAuthenticationKey = settings.GoogleAuthenticationKey,
                GoogleSupportedLanguages = settings.GoogleSupportedLanguages,
                GoogleServiceRanking = settings.GoogleServiceRanking,
                EnableTranslationLog = settings.EnableTranslationLog,
                SmartTranslatorEnabled = false,
                TranslateUnpublishedContent = settings.TranslateUnpublishedContent,
                AutoDetectSourceLanguage = settings.AutoDetectSourceLanguage,
                HtmlContentIgnoreTags = settings.HtmlContentIgnoreTags,
                LimitToLanguageCodes = settings.LimitToLanguageCodes,
                TranslateAllShops = settings.TranslateAllShops,
                ForceCollectData = settings.ForceCollectData,
                SendRawToDeepL = settings.SendRawToDeepL,
                AbortOnError = settings.AbortOnError,
                CreateDefaultRessourcesProduct = settings.CreateDefaultRessourcesProduct,
                CreateDefaultRessourcesCategory = settings.CreateDefaultRessourcesCategory,
                CreateDefaultRessourcesOthers = settings.CreateDefaultRessourcesOthers,
                PluginLicenseKey = settings.PluginLicenseKey,
                GlossaryId = settings.GlossaryId,
                DeepLInstructions = settings.DeepLInstructions,
                DeepLInstructionsExcludedLanguages = settings.DeepLInstructionsExcludedLanguages,
                DeepLResultMasking = settings.DeepLResultMasking,
                LicenseServerUrlOverride = settings.LicenseServerUrlOverride,
                LicensePublicKeyOverride = settings.LicensePublicKeyOverride,
            };
            // Auto-fetch the RSA public key BEFORE heartbeat. Without a key the
            // license service can't verify a stored signed tuple. Fetching
            // the key first means the very first heartbeat verifies
            // against the right key.
            var keyWasMissing = string.IsNullOrWhiteSpace(settings.LicensePublicKeyOverride)
                                && string.IsNullOrWhiteSpace(Module.LicenseOptions.PublicKey);
            // The key counts as missing only when both the settings override and the module's own
            // license options are blank. After a successful fetch the action redirects to itself,
            // so a fresh request loads the saved key before any heartbeat runs. If the fetch
            // fails, the page goes on without a key.
            if (keyWasMissing && await TryAutoFetchPublicKeyAsync(settings))
            {
                // Re-read settings so the new key is in effect for the
                // heartbeat below.
                return RedirectToAction("Configure");
            }
            // Drive a heartbeat on every admin settings GET so the page reflects the
            // server's current state right away.
            var heartbeat = await _licenseService.TriggerHeartbeatAsync(default);
            // Surfaces public key presence + effective license server URL.
            var cfg = HttpContext.RequestServices.GetService(typeof(QUALARA.Licensing.QualaraLicenseOptions)) as QUALARA.Licensing.QualaraLicenseOptions;
            // Auto-activation suppression flag; false when no state store is registered.
            var stateStore = HttpContext.RequestServices.GetService(typeof(QUALARA.Licensing.Storage.ILicenseStateStore)) as QUALARA.Licensing.Storage.ILicenseStateStore;
            // A missing state store yields false rather than an error, so the page still renders
            // when no store is registered.
            var autoSuppressed = stateStore != null && await stateStore.ReadAutoActivationSuppressedAsync(default);
            // Status is read after the heartbeat, so it reflects whatever that heartbeat just
            // changed, such as a server lock or an auto-activation.
            var info = await _licenseService.GetStatusAsync(default);
            // Each Is* flag is true for exactly one license state, so the view can pick one badge.
            // Null strings become empty strings so the template never sees null.
            ViewBag.LicenseStatusVm = new LicenseStatusVm
            {
                StateName = FormatLicenseState(info.State),
                IsLicensed = info.State == QUALARA.Licensing.LicenseState.LicensedActive,
                IsLicensedInGrace = info.State == QUALARA.Licensing.LicenseState.LicensedInGrace,
                IsLicensedExpired = info.State == QUALARA.Licensing.LicenseState.LicensedExpired,
                IsRemoteKilled = info.State == QUALARA.Licensing.LicenseState.ServerLocked,
                IsTrialActive = info.State == QUALARA.Licensing.LicenseState.Trial,
                IsTrialExpired = info.State == QUALARA.Licensing.LicenseState.TrialExpired,
                DisplayLicenseKey = info.DisplayLicenseKey ?? string.Empty,
                ValidUntilUtc = info.ValidUntilUtc,
                GraceRemainingDays = info.GraceRemainingDays,
                TrialRemainingDays = info.TrialRemainingDays,
                TrialDays = info.TrialDays,
                RemoteKillReason = info.RemoteKillReason ?? string.Empty,
                LastServerPingUtc = info.LastServerPingUtc,
                HasPublicKey = !string.IsNullOrWhiteSpace(cfg?.PublicKey),
                LicenseServerUrl = cfg?.LicenseServerUrl ?? string.Empty,
                AutoActivationSuppressed = autoSuppressed,
                // Diagnostics overlay: shows what the Configure page's heartbeat
                // reported back from the license server.
                LastHeartbeat = new QUALARA.TranslationService.Models.HeartbeatDiagnostics
                {
                    Sent = heartbeat.Sent,
                    Status = heartbeat.Status ?? string.Empty,
                    KillApplied = heartbeat.KillApplied,
                    KillReason = heartbeat.KillReason ?? string.Empty,
                    AutoActivated = heartbeat.AutoActivated,
                    AutoActivationLicenseKey = heartbeat.AutoActivationLicenseKey ?? string.Empty,
                    Error = heartbeat.Error ?? string.Empty,
                    StateAtCall = FormatLicenseState(heartbeat.StateAtCall),
                }
            };

            // These HTML-handling switches are copied after the initializer. They behave the same
            // as the other copied properties.
            model.HtmlDecodeTranslation = settings.HtmlDecodeTranslation;
            model.PreserveHtmlStructure = settings.PreserveHtmlStructure;
            model.SplitSpanElements = settings.SplitSpanElements;
            model.SendSanitizedHtmlToDeepL = settings.SendSanitizedHtmlToDeepL;
            model.EnableDuplicateTextCache = settings.EnableDuplicateTextCache;
            model.SanitizeWordHtmlBeforeTranslation = settings.SanitizeWordHtmlBeforeTranslation;
            model.SanitizeHtmlBeforeTranslation = settings.SanitizeHtmlBeforeTranslation;


            // Cron-task deep-links for the Configure page header. Each
            // content-translation task is looked up by its Type discriminator
            // and an edit URL is emitted when found.
            var contentTask = await _taskStore.Value.GetTaskByTypeAsync("QUALARA.TranslationService.ContentTranslationTask, QUALARA.TranslationService");
            // A task that isn't registered leaves its URL unset, and the view gets no link for it.
            if (contentTask != null)
                model.ContentTaskUrl = _urlHelper.Value.Action("Edit", "Scheduling", new { id = contentTask.Id });
            // The lookup key is the task's assembly-qualified type name. Renaming the task class
            // or its assembly makes this lookup return null.
            var uiTask = await _taskStore.Value.GetTaskByTypeAsync("QUALARA.TranslationService.UiTranslationTask, QUALARA.TranslationService");
            if (uiTask != null)
                model.UiTaskUrl = _urlHelper.Value.Action("Edit", "Scheduling", new { id = uiTask.Id });

            // Every path that reaches this line has run the heartbeat and filled the view-bag
            // status.
            return View(model);
        }

        /// <summary>
        /// SaveSetting persists the settings parameter after this action returns, so the body only
        /// writes properties and never saves them itself.
        /// </summary>
        [HttpPost, AuthorizeAdmin, Permission(DevToolsPermissions.Update), SaveSetting]
        public IActionResult Configure(TranslationSettingsModel model, TranslationSettings settings)
        {
            // Seed settings from the form via direct property writes and let
            // SaveSetting persist.
            ModelState.Clear();

            // Many string fields are trimmed with ?., so a null form value stays null and is
            // stored as null rather than as an empty string.
            settings.QualaraDataServicesUrl = model.QualaraDataServicesUrl?.Trim();
            settings.QualaraDataServicesUsername = model.QualaraDataServicesUsername?.Trim();
            settings.QualaraDataServicesPassword = model.QualaraDataServicesPassword?.Trim();
            settings.DeepLAuthenticationKey = model.DeepLAuthenticationKey?.Trim();
            settings.DeepLSupportedLanguages = model.DeepLSupportedLanguages;
            settings.DeepLServiceRanking = model.DeepLServiceRanking;
            settings.GoogleAuthenticationKey = model.GoogleAuthenticationKey?.Trim();
            settings.GoogleSupportedLanguages = model.GoogleSupportedLanguages?.Trim();
            settings.GoogleServiceRanking = model.GoogleServiceRanking;
            settings.DeepLEnabled = model.DeepLEnabled;
            // Google translation and the smart translator are forced off on every save, matching
            // the GET, which always shows them as false.
            settings.GoogleTranslationEnabled = false;
            settings.TextImprovemenEnabled = model.TextImprovemenEnabled;
            settings.EnableTranslationLog = model.EnableTranslationLog;
            settings.SmartTranslatorEnabled = false;
            settings.TranslateUnpublishedContent = model.TranslateUnpublishedContent;
            settings.AutoDetectSourceLanguage = model.AutoDetectSourceLanguage;
            // A blank or whitespace-only entry falls back to the module default instead of storing
            // empty text. The same pattern applies to the two instruction fields below.
            settings.HtmlContentIgnoreTags = string.IsNullOrWhiteSpace(model.HtmlContentIgnoreTags) ? TranslationDefaults.HtmlContentIgnoreTags : model.HtmlContentIgnoreTags.Trim();
            settings.LimitToLanguageCodes = model.LimitToLanguageCodes?.Trim();
            settings.TranslateAllShops = model.TranslateAllShops;
            settings.SendRawToDeepL = model.SendRawToDeepL;
            settings.CreateDefaultRessourcesProduct = model.CreateDefaultRessourcesProduct;
            settings.CreateDefaultRessourcesCategory = model.CreateDefaultRessourcesCategory;
            settings.CreateDefaultRessourcesOthers = model.CreateDefaultRessourcesOthers;
            settings.ForceCollectData = model.ForceCollectData;
            // ForceCollectData and AbortOnError are copied as given, with no default substitution.
            settings.AbortOnError = model.AbortOnError;
            // licence
            settings.PluginLicenseKey = model.PluginLicenseKey?.Trim();
            // Unlike the instruction fields, a blank glossary id is stored as it is, so it can be
            // cleared.
            settings.GlossaryId = model.GlossaryId?.Trim();
            settings.DeepLInstructions = string.IsNullOrWhiteSpace(model.DeepLInstructions) ? TranslationDefaults.DeepLInstructions : model.DeepLInstructions.Trim();
            settings.DeepLInstructionsExcludedLanguages = string.IsNullOrWhiteSpace(model.DeepLInstructionsExcludedLanguages) ? TranslationDefaults.DeepLInstructionsExcludedLanguages : model.DeepLInstructionsExcludedLanguages.Trim();
            settings.DeepLResultMasking = model.DeepLResultMasking?.Trim();
            settings.LicenseServerUrlOverride = model.LicenseServerUrlOverride?.Trim();
            // Saving a blank override stores an empty string, and the next settings GET then
            // treats the key as missing and tries to fetch it again.
            settings.LicensePublicKeyOverride = model.LicensePublicKeyOverride?.Trim();
            settings.HtmlDecodeTranslation = model.HtmlDecodeTranslation;
            settings.PreserveHtmlStructure = model.PreserveHtmlStructure;
            settings.SplitSpanElements = model.SplitSpanElements;
            settings.SendSanitizedHtmlToDeepL = model.SendSanitizedHtmlToDeepL;
            settings.EnableDuplicateTextCache = model.EnableDuplicateTextCache;
            settings.SanitizeWordHtmlBeforeTranslation = model.SanitizeWordHtmlBeforeTranslation;
            settings.SanitizeHtmlBeforeTranslation = model.SanitizeHtmlBeforeTranslation;
            // The success notice is shown on the page the redirect loads next.
            NotifySuccess(T("Admin.Configuration.Updated"), true);
            // Redirects to the GET action so the page is rebuilt from saved settings and a new
            // heartbeat runs.
            return RedirectToAction(nameof(Configure));
        }

        /// <summary>
        /// AJAX endpoint for the license "Activate" button. POST in,
        /// JSON out, so the admin never leaves the Configure page.
        /// </summary>
        [HttpPost]
        [AuthorizeAdmin]
        [Permission(DevToolsPermissions.Update)]
        public async Task<IActionResult> ActivateLicense(string licenseKey)
        {
            // A blank key is rejected here without calling the license service.
            if (string.IsNullOrWhiteSpace(licenseKey))
                return Json(new { success = false, error = "Please enter a license key." });

            try
            {
                // Surrounding whitespace from a pasted key is trimmed before activation.
                var result = await _licenseService.ActivateAsync(licenseKey.Trim(), default);
                if (result.Success)
                {
                    // Dates are formatted as yyyy-MM-dd. A missing date becomes null in the JSON.
                    return Json(new
                    {
                        success = true,
                        validFromUtc = result.ValidFromUtc?.ToString("yyyy-MM-dd"),
                        validUntilUtc = result.ValidUntilUtc?.ToString("yyyy-MM-dd")
                    });
                }
                // A failed activation returns the service's own error text unchanged.
                return Json(new { success = false, error = result.Error });
            }
            catch (Exception ex)
            {
                // Exceptions become a JSON error with the exception message, so the browser always
                // gets a JSON response and not an error page.
                return Json(new { success = false, error = ex.Message });
            }
        }

        /// <summary>
        /// AJAX endpoint to remove the current license.
        /// </summary>
        [HttpPost]
        [AuthorizeAdmin]
        [Permission(DevToolsPermissions.Update)]
        public async Task<IActionResult> RemoveLicense()
        {
            try
            {
                // Errors come back as JSON with the exception message, like the other license
                // endpoints.
                await _licenseService.RemoveLicenseAsync(default);
                return Json(new { success = true });
            }
            catch (Exception ex)
            {
                return Json(new { success = false, error = ex.Message });
            }
        }

        /// <summary>
        /// AJAX endpoint to clear the auto-activation suppression flag. Called when
        /// the admin explicitly clicks Reactivate.
        /// </summary>
        [HttpPost]
        [AuthorizeAdmin]
        [Permission(DevToolsPermissions.Update)]
        public async Task<IActionResult> AllowAutoActivation([FromServices] ILicenseStateStore store)
        {
            try
            {
                // Writes false to the flag that the Configure page reads as
                // AutoActivationSuppressed.
                await store.WriteAutoActivationSuppressedAsync(false, default);
                // The cache is dropped so the next status read reflects the cleared flag instead
                // of a cached state.
                _licenseService.InvalidateCache();
                return Json(new { success = true });
            }
            catch (Exception ex)
            {
                return Json(new { success = false, error = ex.Message });
            }
        }

        /// <summary>
        /// AJAX endpoint to (re)fetch the RSA public key from the configured
        /// license server. Returns the new key value directly so the form input
        /// can be updated without a page reload.
        /// </summary>
        [HttpPost]
        [AuthorizeAdmin]
        [Permission(DevToolsPermissions.Update)]
        public async Task<IActionResult> FetchPublicKey(
            [FromServices] QUALARA.Licensing.QualaraLicenseOptions options,
            [FromServices] Smartstore.Core.Configuration.ISettingFactory settingFactory)
        {
            try
            {
                // This reads the license server URL from the injected options, not the settings
                // override used by the automatic fetch. A trailing slash is trimmed so the path
                // joins with a single slash, and a blank URL is rejected before any request is
                // made.
                var serverUrl = (options.LicenseServerUrl ?? string.Empty).Trim().TrimEnd('/');
                if (string.IsNullOrWhiteSpace(serverUrl))
                    return Json(new { success = false, error = "LicenseServerUrl is empty." });
                var url = serverUrl + "/crslicense/publickey";

                // A new client with a 10-second timeout is created and disposed per call. A
                // timeout surfaces as an exception and reaches the outer catch.
                using var http = new System.Net.Http.HttpClient { Timeout = System.TimeSpan.FromSeconds(10) };
                using var resp = await http.GetAsync(url);
                var body = await resp.Content.ReadAsStringAsync();

                // Surface the upstream HTTP status + body so an admin can tell
                // the failure causes apart. Snippet is capped at 160 chars so
                // a giant HTML error page can't blow up the JSON response.
                if (!resp.IsSuccessStatusCode)
                {
                    // Math.Min keeps Substring in range when the body is shorter than 160
                    // characters. An empty body gives an empty snippet.
                    var snippet = body.Substring(0, Math.Min(160, body.Length));
                    return Json(new { success = false, error = $"HTTP {(int)resp.StatusCode} from {url} — body starts with: {snippet}" });
                }

                // Parsing is wrapped separately so a non-JSON reply gets a message naming the URL
                // and quoting the body start, not just the parser text.
                JsonDocument doc;
                try
                {
                    doc = JsonDocument.Parse(body);
                }
                catch (JsonException jsonEx)
                {
                    var snippet = body.Substring(0, Math.Min(160, body.Length));
                    return Json(new { success = false, error = $"Non-JSON response from {url}: {jsonEx.Message}. Body starts with: {snippet}" });
                }

                // Disposes the parsed document on every return path inside this block.
                using (doc)
                {
                    // The key must be a top-level property named publicKey. Any other shape is
                    // reported as missing.
                    if (!doc.RootElement.TryGetProperty("publicKey", out var pkEl))
                        return Json(new { success = false, error = $"Response from {url} missing 'publicKey' field." });
                    // GetString throws if publicKey holds something other than a string or null.
                    // The outer catch then reports that message.
                    var pubKey = pkEl.GetString();
                    if (string.IsNullOrWhiteSpace(pubKey))
                        return Json(new { success = false, error = $"Server at {url} returned an empty publicKey." });

                    // Persist via ISettingFactory.
                    var settings = await settingFactory.LoadSettingsAsync<TranslationSettings>();
                    settings.LicensePublicKeyOverride = pubKey;
                    await settingFactory.SaveSettingsAsync(settings);

                    // Invalidation makes the license service pick up the new key on its next
                    // check.
                    _licenseService.InvalidateCache();

                    // The key is returned so the page can fill its input without reloading.
                    return Json(new { success = true, publicKey = pubKey });
                }
            }
            catch (Exception ex)
            {
                return Json(new { success = false, error = ex.Message });
            }
        }

        /// <summary>
        /// Fetches the public key from the configured license server and stores it
        /// in the module settings without raising errors.
        /// Returns true if the key was fetched and persisted; false otherwise.
        /// </summary>
        private async Task<bool> TryAutoFetchPublicKeyAsync(TranslationSettings settings)
        {
            // Any failure, including a network error, a timeout, a parse error or a save error,
            // ends in the catch and returns false, so Configure never fails because of this fetch.
            try
            {
                // The admin's URL input, then the module's license options as fallback.
                var overrideUrl = settings?.LicenseServerUrlOverride;
                // Only a null override falls back to the module options. An empty override stays
                // empty, so the method returns false at the blank check below.
                if (overrideUrl is null)
                {
                    overrideUrl = Module.LicenseOptions.LicenseServerUrl ?? string.Empty;
                }
                // Trimming the trailing slash keeps the joined path free of a double slash.
                var serverUrl = overrideUrl.Trim().TrimEnd('/');
                if (string.IsNullOrWhiteSpace(serverUrl)) return false;
                var url = serverUrl + "/crslicense/publickey";

                // Five seconds here, shorter than the manual fetch, because this runs inside a
                // page load.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                using var resp = await http.GetAsync(url);
                if (!resp.IsSuccessStatusCode) return false;
                var body = await resp.Content.ReadAsStringAsync();
                // Invalid JSON makes Parse throw, which ends in the catch and returns false.
                using var doc = JsonDocument.Parse(body);
                if (!doc.RootElement.TryGetProperty("publicKey", out var pkEl)) return false;
                var pubKey = pkEl.GetString();
                if (string.IsNullOrWhiteSpace(pubKey)) return false;

                // Resolved from request services because the key must be written through the
                // factory. The settings passed in are only read for the URL.
                var factory = HttpContext.RequestServices.GetRequiredService<ISettingFactory>();
                var loaded = await factory.LoadSettingsAsync<TranslationSettings>();
                loaded.LicensePublicKeyOverride = pubKey;
                await factory.SaveSettingsAsync(loaded);
                // Drops the cached license state so the heartbeat after the redirect verifies with
                // the new key.
                _licenseService.InvalidateCache();
                return true;
            }
            catch
            {
                // Best-effort: if the server is unreachable, the user can hit
                // the Refresh key button or paste the key manually.
                return false;
            }
        }
        #region translate
        /// <summary>
        /// This endpoint is not restricted to administrators by an attribute, unlike the license
        /// endpoints.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> TranslateContent(bool updateContent, bool translateContent, bool translateUIData)
        {
            // When a run is already marked as started, nothing runs and the response is success
            // false.
            var success = false;
            if (ModelState.IsValid)
            {
                try
                {
                    // Prevent multiple translation threads from running simultaneously
                    if (!GetTaskProgress().Started)
                    {
                        // create new cancellation token
                        CancellationSource = new();

                        // The request awaits the whole run, so the response is sent only after the
                        // translation ends, fails or is cancelled. Progress must therefore be
                        // polled from a separate request.
                        await Task.Run( async () =>
                        {
                            // The lambda reads the static source when it runs. If another request
                            // has replaced the source by then, this run gets the newer token.
                            await _translationService.Value.TranslateAsync(updateContent, translateUIData, translateContent, CancellationSource.Token);
                        }, CancellationSource.Token);

                        // The final state is written back through UpdateResult, which clears
                        // Started so a later run can begin.
                        UpdateResult(x =>
                        {
                            // The localized text is passed through string.Format with no
                            // arguments, so it is logged unchanged.
                            var completedMessage = string.Format(T("Plugins.QUALARA.TranslationService.TranslationFinished"));
                            x.Completed = true;
                            x.Success = true;
                            x.Started = false;
                            Logger.Info(completedMessage);
                        });
                        success = true;

                    }
                }
                catch (ThreadAbortException)
                {
                    // This exception type counts as success and leaves the stored progress
                    // unchanged.
                    success = true;
                }
                catch (Exception ex)
                {
                    // Any other failure is logged and recorded in the progress errors, and Started
                    // is cleared so the guard above lets a new run start.
                    Logger.Error(ex, "TranslateContent failed");
                    UpdateResult(x => { x.Completed = true; x.Success = false; x.Started = false; x.Errors.Add(ex.Message); });
                    success = false;
                }
            }
            return new JsonResult(new
            {
                success
            });
        }

        [HttpPost]
        public JsonResult Progress()
        {
            // Returns the shared progress object as JSON. It creates an empty one on the first
            // call.
            return Json(GetTaskProgress());
        }

        /// <summary>
        /// Reads the TaskProgress from async state and, when none exists, stores a new default one,
        /// so callers never receive null.
        /// </summary>
        private TaskProgress GetTaskProgress()
        {
            var progress = _asyncState.Value.Get<TaskProgress>();
            if (progress == null)
            {
                progress = new TaskProgress();
                _asyncState.Value.Create(progress);
            }
            return progress;
        }

        /// <summary>
        /// Read, modify, then store: the change is applied to the current object and then written
        /// back with Create, so a later Get returns the change.
        /// </summary>
        private TaskProgress UpdateResult(Action<TaskProgress> fn)
        {
            var progress = GetTaskProgress();
            fn(progress);
            _asyncState.Value.Create(progress);
            return progress;
        }

        [HttpPost]
        public ActionResult AbortTranslation(bool translateContent, bool translateUIData)
        {
            // Both parameters are bound but never read.
            var success = false;         
            if (ModelState.IsValid)
            {
                try
                {

                    // Progress is marked completed and unsuccessful before cancelling, so a poller
                    // sees the abort message even while the run is still stopping. Started is left
                    // as it is.
                    UpdateResult(x =>
                    {
                        var abortMsg = T("Plugins.QUALARA.TranslationService.TranslationAborting");
                        x.ProgressMessage = abortMsg;
                        x.Success = false;
                        x.Completed = true;
                        Logger.Info(abortMsg);
                    });

                    // This signals the current static source. The running translation stops only
                    // where it observes that token.
                    CancellationSource.Cancel();
                    success = true;
                }
                catch (ThreadAbortException)
                {
                    success = true;
                }
                catch (Exception)
                {
                    success = false;
                }
            }
            return new JsonResult(new
            {
                success
            });
        }
        #endregion
        #region deepL

        [HttpPost]
        public async Task<ActionResult> GetDeepLAccountInfo()
        {
            // The view-bag value is set before the work starts, but the action returns JSON, not a
            // view.
            ViewBag.SyncOrAsync = "Asynchronous";
            try
            {
                var success = false;
                // Starts with an empty usage object. If the model state is invalid, the response
                // reports this object's values together with success false.
                var usage = new QUALARA.TranslationServiceApiClient.Models.ServiceUsage();
                if (ModelState.IsValid)
                {

                    // GetUsageLive is synchronous, so it runs on a pool thread and this request
                    // awaits it.
                    await Task.Run(() =>
                    {
                        ModelState.Clear();
                        usage = _translationService.Value.GetUsageLive();
                    });
                    // Each value is written under its own settings key. SaveChangesAsync below
                    // commits them together. The remaining figure is limit minus count, for
                    // example 500000 minus 120000 gives 380000.
                    await _services.Value.Settings.ApplySettingAsync("translationsettings.deepLaccountcount", usage.Character.Count);
                    await _services.Value.Settings.ApplySettingAsync("translationsettings.DeepLAccountLimit", usage.Character.Limit);
                    await _services.Value.Settings.ApplySettingAsync("translationsettings.DeepLAccountLimitReached", usage.Character.LimitReached);
                    await _services.Value.Settings.ApplySettingAsync("translationsettings.DeepLRemainingChars", usage.Character.Limit - usage.Character.Count);
                    await _services.Value.Settings.SaveChangesAsync();
                    success = true;
                }
                // The success notice is queued even when the model state was invalid and nothing
                // was fetched.
                this.NotifySuccess(T("Plugins.QUALARA.TranslationService.DeepLUpdateSuccess"));
                return new JsonResult(new
                {
                    success,
                    DeepLAccountCount = usage.Character.Count,
                    DeepLAccountLimit = usage.Character.Limit,
                    DeepLAccountLimitReached = usage.Character.LimitReached,
                    DeepLRemainingChars = usage.Character.Limit - usage.Character.Count
                });
            }
            catch (Exception ex)
            {
                // Prefers the message from the second-level inner exception, which is where a
                // wrapped HTTP failure often carries its detail. It falls back one level at a time
                // to the outer message.
                this.NotifyError(ex.InnerException?.InnerException?.Message ?? ex.Message);
                return new JsonResult(new
                {
                    success = false
                });
            }

        }
        [HttpGet]
        public ActionResult DeepLAccount()
        {
            // Sends the browser to DeepL's account usage page, the same address shown as
            // DeepLAccountUrl on the settings page.
            return Redirect("https://www.deepl.com/de/pro-account/usage");

        }
        #endregion

        #region update data
        /// <summary>
        /// Runs the SEO URL tagging on the request thread and reports only a success flag. Error
        /// details are not returned.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> SetSeoUrlTags()
        {
            var success = false;
            if (ModelState.IsValid)
            {
                try
                {
                    await _translationService.Value.SetSeoUrlTagsAsync();
                    success = true;
                }
                catch (ThreadAbortException)
                {
                    success = true;
                }
                catch (Exception)
                {
                    success = false;
                }

            }
            return new JsonResult(new
            {
                success
            });
        }
        #endregion

        /// <summary>
        /// Returns an empty result for every input, so this widget endpoint renders nothing.
        /// </summary>
        public ActionResult PublicInfo(string widgetZone, string controllerName, object? model, ProductVariantQuery? query)
        {
            return new EmptyResult();
        }

        /// <summary>
        /// Returns a view that lets admins manually translate a single entity.
        /// </summary>
        [AuthorizeAdmin, Permission(DevToolsPermissions.Read)]
        public async Task<IActionResult> TranslateEntityTab(int entityId, string entityTypeName)
        {
            // The tab only echoes the entity id and type name into its model. The translation
            // itself happens when the view posts to TranslateEntity.
            var model = new TranslateEntityModel
            {
                EntityId = entityId,
                EntityTypeName = entityTypeName
            };
            return View(model);
        }

        /// <summary>
        /// Translates a single entity.
        /// </summary>
        [HttpPost]
        [AuthorizeAdmin, Permission(DevToolsPermissions.Read)]
        public async Task<ActionResult> TranslateEntity(int productId, string entityTypeName, bool includeOptions = false)
        {
            // Despite its name, productId is passed as the entity id for whatever type
            // entityTypeName names.
            var success = false;
            string? errorMessage = null;
            if (ModelState.IsValid)
            {
                try
                {
                    // The service's own boolean becomes the success flag. A false result without
                    // an exception leaves errorMessage null.
                    success = await _translationService.Value.TranslateSingleEntity(productId, entityTypeName, includeOptions);
                }
                catch (ThreadAbortException)
                {
                    success = true;
                }
                catch (Exception ex)
                {
                    success = false;
                    errorMessage = ex.Message;
                    // The log entry names the type and id. The response returns only the exception
                    // message.
                    Logger.Error(ex, "TranslateEntity failed for {0} (Id: {1})", entityTypeName, productId);
                }
            }
            return new JsonResult(new { success, errorMessage });
        }

    }
}
