/*
 * Translates a store's master-language texts into its other languages through a swappable
 * translation backend, and prepares the localized-property table for that work. The main
 * TranslateAsync reads settings and picks the target languages. It may first run CollectDataAsync,
 * which seeds hidden master-language rows through ProcessCollectionBatchAsync and
 * SetDefaultResourcesAsync. It then walks UI string resources and localized properties, calls the
 * backend, and writes the results through the external data service. Progress goes into a
 * TaskProgress kept in async state, always through UpdateResult. The injected settings object is
 * shared: runs read their limits from it, write timestamps back into it and save it.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO.Hashing;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using QUALARA.TranslationService.Models;
using QUALARA.TranslationService.Service;
using QUALARA.TranslationService.Settings;
using QUALARA.TranslationServiceApiClient.Models;
using Microsoft.EntityFrameworkCore;
using Smartstore;
using Smartstore.Core;
using Smartstore.Core.Catalog.Attributes;
using Smartstore.Core.Catalog.Brands;
using Smartstore.Core.Catalog.Categories;
using Smartstore.Core.Catalog.Products;
using Smartstore.Core.Catalog.Search;
using Smartstore.Core.Checkout.Shipping;
using Smartstore.Core.Content.Menus;
using Smartstore.Core.Localization;
using Smartstore.Core.Seo;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using QUALARA.Licensing;
using Smartstore.Threading;
using Smartstore.Web.Modelling.Settings;
using Smartstore.Core.Common.Services;
using Smartstore.Core.Identity;
using Smartstore.Core.Data;
using Smartstore.Data;
using Smartstore.Data.Caching;

namespace QUALARA.TranslationService
{
    public partial class TranslationService : ITranslationService
    {
        /// <summary>
        /// Backend that does the actual text translation. When EnableDuplicateTextCache is on, the
        /// constructor wraps it in CachingTranslationService, so every Translate call in this class
        /// goes through that one reference.
        /// </summary>
        private readonly QUALARA.TranslationService.Service.ICRSTranslationService _qualaraTranslationService;
        /// <summary>
        /// Settings instance shared by every method here. The constructor and TranslateAsync write
        /// into it (backend flags, timestamps) before persisting it, so values changed during a run
        /// are the ones that get saved.
        /// </summary>
        private readonly TranslationSettings _settings;

        /// <summary>
        /// These dependencies are Lazy, so none is resolved until its Value is first read. A run
        /// that only translates UI strings, for example, never resolves the catalog search or URL
        /// services.
        /// </summary>
        private readonly Lazy<ICommonServices> _services;
        private readonly Lazy<Smartstore.Core.Localization.ILanguageService> _languageService;
        private readonly Lazy<Smartstore.Core.Localization.ILocalizedEntityService> _localizedEntityService;
        private readonly Lazy<SmartDbContext> _db;
        private readonly Lazy<IAsyncState> _asyncState;
        private readonly Lazy<ICatalogSearchService> _catalogSearchService;
        private readonly Lazy<ICookieConsentManager> _cookieManager;
        private readonly Lazy<IDeliveryTimeService> _deliveryTimeService;
        private readonly Lazy<IMeasureService> _measureService;
        private readonly Lazy<IMenuStorage> _menuStorage;
        private readonly Lazy<ICurrencyService> _currencyService;
        private readonly Lazy<IShippingService> _shippingService;
        private readonly Lazy<SeoSettings> _seoSettings;
        private readonly Lazy<IManufacturerService> _manufacturerService;
        private readonly Lazy<QUALARA.TranslationService.Service.IExternalDataService> _externalDataService;
        private readonly Lazy<IUrlService> _urlService;
        private readonly Lazy<ILocalizedEntityDescriptorProvider> _provider;
        private readonly Lazy<ILocalizedEntityLoader> _loader;
        private readonly Lazy<MultiStoreSettingHelper> _settingHelper;
        private readonly Lazy<QUALARA.Licensing.IQualaraLicenseService> _licenseService;
        /// <summary>
        /// Marker substring. When it is non-empty and a master text contains it, TranslateAsync
        /// strips it from the master, saves the master and sends that item to the backend again for
        /// every target language.
        /// </summary>
        private string updatePattern;
        /// <summary>
        /// Values treated as empty markup. GetHtmlIgnoreTagSettings builds the list from two fixed
        /// entries plus the configured ones. A master value equal to an entry after trimming is
        /// never translated, and a target value equal to one is always retranslated.
        /// </summary>
        private List<string> summernoteEmptyPageTag;

        /// <summary>
        /// Resource lookup for user-facing progress and log messages. It stays a NullLocalizer
        /// until the host assigns one.
        /// </summary>
        public Localizer T { get; set; } = NullLocalizer.Instance;


        /// <summary>
        /// Stores the injected dependencies, builds the translation backend and optionally wraps
        /// it, installs a no-op logger and fills the empty-markup list. GetHtmlIgnoreTagSettings
        /// has to run here because the translation loops read summernoteEmptyPageTag without
        /// checking it for null.
        /// </summary>
        public TranslationService(
            TranslationSettings settings,
            Lazy<ICommonServices> services,
            Lazy<Smartstore.Core.Localization.ILanguageService> languageService,
            Lazy<SmartDbContext> db,
            Lazy<Smartstore.Core.Localization.ILocalizedEntityService> localizedEntityService,
            Lazy<IAsyncState> asyncState,
            Lazy<ICatalogSearchService> catalogSearchService,
            Lazy<ICookieConsentManager> cookieManager,
            Lazy<IDeliveryTimeService> deliveryTimeService,
            Lazy<IMeasureService> measureService,
            Lazy<IMenuStorage> menuStorage,
            Lazy<ICurrencyService> currencyService,
            Lazy<IShippingService> shippingService,
            Lazy<SeoSettings> seoSettings,
            Lazy<IManufacturerService> manufacturerService,
            Lazy<QUALARA.TranslationService.Service.IExternalDataService> externalDataService,
            Lazy<IUrlService> urlService, Lazy<ILocalizedEntityDescriptorProvider> provider, 
            Lazy<ILocalizedEntityLoader> loader,
            Lazy<MultiStoreSettingHelper> settingHelper,
            Lazy<QUALARA.Licensing.IQualaraLicenseService> licenseService
            )
        {
            this._settings = settings;
            this._services = services;
            this._languageService = languageService;
            this._db = db;
            this._localizedEntityService = localizedEntityService;          
            this._asyncState = asyncState;
            this._catalogSearchService = catalogSearchService;
            this._cookieManager = cookieManager;
            this._deliveryTimeService = deliveryTimeService;
            this._measureService = measureService;
            this._menuStorage = menuStorage;
            this._currencyService = currencyService;
            this._shippingService = shippingService;
            this._seoSettings = seoSettings;
            this._manufacturerService = manufacturerService;
            this._externalDataService = externalDataService;
            this._urlService = urlService;
            this._provider = provider;
            this._loader = loader;
            this._settingHelper = settingHelper;
            this._licenseService = licenseService;

            // Determine which translation service implementation to use.
            _settings.SmartTranslatorEnabled = false;
            _settings.GoogleTranslationEnabled = false;

            // SmartTranslatorEnabled has just been set to false, so this test fails and the
            // DeepL-based service in the else branch is the one constructed.
            if (_settings.SmartTranslatorEnabled) {
                this._qualaraTranslationService = new SmartTranslationService(this._settings);
            }
            else {

                
                // The callback takes a language code and saves the current settings for store
                // scope 0. The code argument itself is not read inside the callback.
                this._qualaraTranslationService = new QUALARA.TranslationService.Services.DeepLTranslationService(
                    this._settings,async (langCode) =>
                    {
                        await _services.Value.SettingFactory.SaveSettingsAsync(_settings, 0);

                            return;
                    });
            }

            // Wraps whichever backend was built, only when EnableDuplicateTextCache is set. From
            // then on, every Translate call in this class reaches the backend through the wrapper.
            if (_settings.EnableDuplicateTextCache && _qualaraTranslationService != null)
            {
                _qualaraTranslationService = new CachingTranslationService(_qualaraTranslationService);
            }

            // Log calls go nowhere until the host replaces this through the public Logger setter.
            Logger = NullLogger.Instance;
            GetHtmlIgnoreTagSettings();
        }

        public ILogger Logger { get; set; }

        /// <summary>
        /// Rebuilds summernoteEmptyPageTag from scratch, so calling it twice does not leave
        /// duplicate entries behind.
        /// </summary>
        private void GetHtmlIgnoreTagSettings()
        {
            summernoteEmptyPageTag = new List<string>() { "<p><br></p>", "<br>" };

            if (this._settings.HtmlContentIgnoreTags != null && this._settings.HtmlContentIgnoreTags != string.Empty)
            {
                // The setting is split on ';' and each piece is added as it stands, without
                // trimming, unless it is already present. "<p></p>;<br>" adds only "<p></p>",
                // because "<br>" is a fixed entry. A trailing ';' produces an empty piece, which
                // is added as the empty string.
                for (var i = 0; i < this._settings.HtmlContentIgnoreTags.Split(';').Length; i++)
                {
                    if (!summernoteEmptyPageTag.Contains(this._settings.HtmlContentIgnoreTags.Split(';')[i]))
                    {
                        summernoteEmptyPageTag.Add(this._settings.HtmlContentIgnoreTags.Split(';')[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the TaskProgress held in async state. If none exists yet, a new one is created
        /// and stored first, so callers never get null.
        /// </summary>
        public TaskProgress GetTaskProgress()
        {
            var result = _asyncState.Value.Get<TaskProgress>();
            if (result == null)
            {
                result = new TaskProgress();
                _asyncState.Value.Create(result);
            }

            return result;
        }

        /// <summary>
        /// Applies a change to the current progress object and stores it again with Create, so
        /// readers of the async state see the change. Every progress update in TranslateAsync goes
        /// through this method.
        /// </summary>
        private TaskProgress UpdateResult(Action<TaskProgress> fn)
        {
            var result = GetTaskProgress();
            fn(result);
            _asyncState.Value.Create(result);
            return result;
        }

        /// <summary>
        /// Source codes pass through unchanged and only target codes are remapped. A target of "pt"
        /// becomes "pt-PT", while "de" stays "de".
        /// </summary>
        private string MapLanguageCode(string input, bool isSource = false)
        {
            if (isSource)
                return input;
            // Map locale codes if needed (e.g., "en" to "en-US")
            return input switch
            {
                "en" => "en-US",
                "pt" => "pt-PT",
                _ => input
            };
        }

        /// <summary>
        /// Returns the usage figures of the active backend, which may be the caching wrapper.
        /// </summary>
        public ServiceUsage GetUsageLive()
        {
            return _qualaraTranslationService.GetUsageLive();
        }

        /// <summary>
        /// Full translation run. It returns false without doing any work when the license is not
        /// operational or no target language qualifies. It returns false when any exception ends
        /// the run, and true when the run completes. If both localeKeyGroup and entityId are given,
        /// only that entity's content rows are processed and the last-translation timestamp is left
        /// as it was. Cancellation is checked between items, and the exception it raises is caught
        /// by the outer handler, so callers see false rather than an exception.
        /// </summary>
        [SaveSetting]
        public async Task<bool> TranslateAsync(bool update, bool translateUI, bool translateContent, CancellationToken cancellationToken, string localeKeyGroup = null, int? entityId = null)
        {
            // The license check returns before any progress state is touched, so the UI keeps
            // whatever state an earlier run left.
            if (!_licenseService.Value.IsOperational())
            {
                Logger.Warn("QUALARA.TranslationService: TranslateAsync skipped — license not operational.");
                return false;
            }

            // The Action values below are progress changes applied through UpdateResult at the
            // matching exit points. This one and the next also reset both progress percentages to
            // 0 and mark the run unsuccessful.
            Action<TaskProgress> setMsgLanguageCountLimit = x =>
            {
                var msg = string.Format(
                    T("Plugins.QUALARA.TranslationService.LanguageLimitIncorrect"));
                x.Details = msg;
                x.Completed = false;
                x.ProgressOverall = 0;
                x.ProgressStage = 0;
                x.Success = false;
                x.ProgressMessage = msg;
                Logger.Info(msg);
            };
            Action<TaskProgress> setMsgNoLanguagesActivated = x =>
            {
                var msg = string.Format(
                    T("Plugins.QUALARA.TranslationService.NoLanguagesActivated"));
                x.Details = msg;
                x.Completed = false;
                x.ProgressOverall = 0;
                x.ProgressStage = 0;
                x.Success = false;
                x.ProgressMessage = msg;
                Logger.Info(msg);
            };
            // These abort variants all set the same message. They differ only in which loop level
            // applies them just before throwing the cancellation exception.
            Action<TaskProgress> abortingRequested = x =>
            {
                var msg = string.Format(
                    T("Plugins.QUALARA.TranslationService.TranslationAbortingRequested"));
                x.ProgressMessage = msg;
                Logger.Info(msg);
            };
            Action<TaskProgress> abortingRequestedForLanguage = x =>
            {
                var msg = string.Format(
                    T("Plugins.QUALARA.TranslationService.TranslationAbortingRequested"));
                x.ProgressMessage = msg;
                Logger.Info(msg);
            };
            Action<TaskProgress> abortingRequestedWhileFetching = x =>
            {
                var msg = string.Format(
                    T("Plugins.QUALARA.TranslationService.TranslationAbortingRequested"));
                x.ProgressMessage = msg;
                Logger.Info(msg);
            };
            Action<TaskProgress> abortingRequestedForProperty = x =>
            {
                var msg = string.Format(
                    T("Plugins.QUALARA.TranslationService.TranslationAbortingRequested"));
                x.ProgressMessage = msg;
                Logger.Info(msg);
            };
            Action<TaskProgress> abortingRequestedForTargetProperty = x =>
            {
                var msg = string.Format(
                    T("Plugins.QUALARA.TranslationService.TranslationAbortingRequested"));
                x.ProgressMessage = msg;
                Logger.Info(msg);
            };
            Action<TaskProgress> abortingRequestedAfterTranslation = x =>
            {
                var msg = string.Format(
                    T("Plugins.QUALARA.TranslationService.TranslationAbortingRequested"));
                x.ProgressMessage = msg;
                Logger.Info(msg);
            };
            // Applied only after the try block finishes without an exception. It sets the
            // completed and success flags but leaves the percentages as they were last set.
            Action<TaskProgress> finishedMsg = x =>
            {
                var msg = string.Format(
                    T("Plugins.QUALARA.TranslationService.TranslationFinished"));
                x.Completed = true;
                x.Success = true;
                x.Started = false;
                Logger.Info(msg);
            };

            try
            {
                bool sandboxMode = _settings.Sandbox; //ONLY use this while testing, so that nothing is actually translated but the roundtrip/connection test works
                List<string> limitToLanguageList;
                // Comma-separated codes, lowercased and trimmed: " DE, fr " becomes ["de", "fr"].
                // Each entry is later compared with a language's lowercased UniqueSeoCode.
                if (_settings.LimitToLanguageCodes != null && _settings.LimitToLanguageCodes.Trim().Length > 0)
                {
                    limitToLanguageList = _settings.LimitToLanguageCodes.ToLower().Split(',', StringSplitOptions.TrimEntries).ToList();
                }
                else
                {
                    limitToLanguageList = new List<string>();
                }
                List<string> correctionCharList;
                // Split on commas but not trimmed, so "ä, ö" gives "ä" and " ö" with a leading
                // space. CorrectionRequired compares these entries with case-sensitive Contains.
                if (_settings.CorrectionCharacters != null && _settings.CorrectionCharacters.Trim().Length > 0)
                {
                    correctionCharList = _settings.CorrectionCharacters.ToLower().Split(',').ToList();
                }
                else
                {
                    correctionCharList = new List<string>();
                }
                var processingIndexOffset = _settings.ProcessingIndexOffset;
                var defaultLanguageStringResources = new List<LocaleStringResource>();
                var nrOfDefaultLanguageLocalizedProperties = 0;
                var defaultLanguageId = _languageService.Value.GetMasterLanguageId();
                // Target languages leave out the master language and are sorted by DisplayOrder.
                // That order decides the sequence in which each item is translated into the
                // languages.
                var listActivatedLanguages = _languageService.Value.GetAllLanguages(false).Where(l => l.Id != defaultLanguageId).OrderBy(i => i.DisplayOrder).ToList();
                // A configured limit that matches no language is reported as a limit error, not as
                // the no-languages message below.
                if (limitToLanguageList.Any())
                {
                    listActivatedLanguages = listActivatedLanguages.Where(i => limitToLanguageList.Contains(i.UniqueSeoCode.ToLower())).ToList();
                    if (!listActivatedLanguages.Any())
                    {
                        UpdateResult(setMsgLanguageCountLimit);
                        return false;
                    }
                }
                if (!listActivatedLanguages.Any())
                {
                    UpdateResult(setMsgNoLanguagesActivated);
                    return false;
                }
                // Builds a list with a trailing comma, such as "de,fr,", which is shown in the
                // progress details.
                string activatedLanguagesCaption = listActivatedLanguages.Aggregate("", (current, s) => current + s.UniqueSeoCode + ",");
                var defaultLanguage = _languageService.Value.GetAllLanguages(true).Where(l => l.Id == defaultLanguageId).FirstOrDefault();

                // An empty form is passed to UpdateSettingsAsync. Together with Contextualize(0),
                // this makes settings be written for store scope 0.
                var data = new FormCollection(new Dictionary<string, Microsoft.Extensions.Primitives.StringValues>(), null);
                _settingHelper.Value.Contextualize(0);
                // Data collection runs when it has never run (the timestamp still has its default
                // value) or when ForceCollectData is set. The .Wait() call blocks until it
                // finishes. Its timestamp is saved right away, so a failure later in the run does
                // not cause collection to run again next time.
                if (this._settings.LatestDataCollectionTimeUtc == default(DateTime) || this._settings.ForceCollectData)
                {
                    this.CollectDataAsync(defaultLanguageId).Wait();
                    this._settings.LatestDataCollectionTimeUtc = DateTime.UtcNow;
                    await _settingHelper.Value.UpdateSettingsAsync(_settings, data);
                }
                if (translateUI)
                {
                    // UI resources are loaded only for UI runs. Otherwise the list stays empty and
                    // the UI loop below does nothing.
                    defaultLanguageStringResources = _externalDataService.Value.GetAllLocaleStringResources(defaultLanguageId).ToList();
                }
                if (translateContent)
                {
                    // Progress denominator for content: the number of master-language rows times
                    // the number of target languages, so 500 rows and 3 languages give 1500. It
                    // counts all master rows, even in an entity-limited run.
                    nrOfDefaultLanguageLocalizedProperties = GetNumberOfLocalizedProperties(defaultLanguageId) * listActivatedLanguages.Count;
                }
                var ctrSeq = 0;
                int ctrFound = 0;
                int ctrNotFound = 0;
                int ctrTranslated = 0;
                var progressOverall = 0;
                int progressStage = 0;
                string status = null;
                // Matches a run of CR/LF characters at the very end of a string. It is used to
                // strip trailing line breaks from translations that are kept.
                var regexEnd = new Regex("[\\r\\n]+$");
                // Ids of master items whose update marker was stripped in this run. Later
                // languages of the same item are still retranslated, even though the marker is
                // gone from the master by then.
                var listTranslatedStringResources = new List<int>();
                var listTranslatedLocalizedProperties = new List<int>();
                var listEmptyLocalizedProperties = new List<int>();
                var processLimitToEntity = false;
                // Limiting to one entity needs both parameters. With only one of them, everything
                // is processed.
                if (localeKeyGroup != null && entityId != null)
                {
                    processLimitToEntity = true;
                }
                // Marks the run as started. The log line names the master language and says
                // whether content or UI is being translated.
                UpdateResult(setMsg =>
                {
                    setMsg.ProgressMessage = T("Plugins.QUALARA.TranslationService.TranslationStarted");
                    setMsg.ProgressStage = progressStage;
                    setMsg.ProgressOverall = progressOverall;
                    setMsg.Started = true;
                    Logger.Info(T("Plugins.QUALARA.TranslationService.TranslationStartedInfo"),
                        defaultLanguage.Name, defaultLanguage.Id, translateContent ? T("Plugins.QUALARA.TranslationService.Content") : T("Plugins.QUALARA.TranslationService.UserInterface"));
                });
                // ctrSeq only ever reaches 1, so the final overall value is 1 divided by the
                // language count: for example 33 with three languages.
                ctrSeq++;
                progressStage = 0;
                if (translateUI)
                {                    
                    ctrFound = ctrNotFound = ctrTranslated = 0;
                    foreach (var stringResource in defaultLanguageStringResources)
                    {
                        // Stage progress is the number of items handled so far over resources
                        // times languages: 40 handled out of 200 gives 20.
                        progressStage = this.CalculateProgressPercentage(ctrFound + ctrNotFound, defaultLanguageStringResources.Count * listActivatedLanguages.Count);
                        if (cancellationToken.IsCancellationRequested)
                        {
                            UpdateResult(abortingRequested);
                            cancellationToken.ThrowIfCancellationRequested();
                        }
                        UpdateResult(setMsg =>
                        {
                            setMsg.Details = string.Format(T("Plugins.QUALARA.TranslationService.ProcessingStringRessourcesInfo"), ctrFound + ctrNotFound, defaultLanguageStringResources.Count * listActivatedLanguages.Count, ctrTranslated, activatedLanguagesCaption);
                            setMsg.Completed = false;
                            setMsg.ProgressOverall = progressOverall;
                            setMsg.ProgressStage = progressStage;
                            setMsg.Success = false;
                        });

                        // we trim the mastervalue to avoid dirty source texts
                        stringResource.ResourceValue = stringResource.ResourceValue.Trim();
                        // Fills in a missing Language so the source code sent to the backend can
                        // be read from it.
                        if (stringResource.Language == null)
                        {
                            stringResource.Language = defaultLanguage;
                        }

                        foreach (var s in listActivatedLanguages)
                        {
                            if (cancellationToken.IsCancellationRequested)
                            {
                                UpdateResult(abortingRequestedForLanguage);
                                cancellationToken.ThrowIfCancellationRequested();
                            }

                            bool dbUpdateRequired = false;
                            // Existing translation of the same resource name in the target
                            // language, or null if there is none.
                            var translation = _externalDataService.Value.GetLocaleStringResourceByName(stringResource.ResourceName, s.Id);
                            // dbUpdateRequired becomes true only for a non-empty existing
                            // translation with no update marker whose id was not already recorded.
                            // True keeps the translation, stripping only trailing line breaks.
                            // False sends the master text to the backend.
                            if (translation != null && translation.ResourceValue.Length > 0)
                            {
                                // Update marker case: with the first language, the marker is
                                // stripped, the master is saved, its id is recorded and the text
                                // is translated. With the next language the master no longer
                                // contains the marker, but the recorded id still sends it to
                                // translation.
                                if (!string.IsNullOrEmpty(this.updatePattern) && stringResource.ResourceValue.Contains(this.updatePattern))
                                {
                                    listTranslatedStringResources.Add(stringResource.Id);
                                    stringResource.ResourceValue = stringResource.ResourceValue.Replace(this.updatePattern, "").Trim();
                                    UpdateLocalizedStringRessourceUncached(stringResource);
                                    dbUpdateRequired = false;
                                }
                                else if (listTranslatedStringResources.Contains(stringResource.Id))
                                {
                                    dbUpdateRequired = false;
                                }
                                else
                                {
                                    dbUpdateRequired = true;
                                }
                            }
                            if (dbUpdateRequired)
                            {
                                // The translation is kept, but if it ends in CR/LF it is rewritten
                                // without them: "Hallo\r\n" is saved as "Hallo".
                                var matches = regexEnd.Matches(translation.ResourceValue);
                                if (matches.Count > 0)
                                {
                                    var match = matches[0];
                                    translation.ResourceValue = translation.ResourceValue.Remove(match.Index, match.Value.Length);
                                    UpdateLocalizedStringRessourceUncached(translation);
                                }
                                ctrFound++;
                            }
                            else
                            {
                                string outputText = String.Empty;
                                int apiCharsUsed = 0;
                                int apiChars = 0;
                                bool successful = false;

                                // An empty master skips the backend and counts as success with
                                // empty output, so nothing is written for it below.
                                if (stringResource.ResourceValue != String.Empty)
                                {
                                    successful = _qualaraTranslationService.Translate(stringResource.ResourceValue, out outputText, sourceLanguageCode: this.MapLanguageCode(stringResource.Language.UniqueSeoCode, true), targetLanguageCode: this.MapLanguageCode(s.UniqueSeoCode), status: out status, charsUsed: out apiCharsUsed, charsLimit: out apiChars, autoDetectSourceLanguage: _settings.AutoDetectSourceLanguage, sandboxMode: sandboxMode, glossaryId: _settings.GlossaryId);
                                }
                                else
                                {
                                    outputText = stringResource.ResourceValue;
                                    successful = true;
                                }
                                if (successful)
                                {
                                    // Empty output is never stored, so any existing translation is
                                    // left as it is.
                                    if (outputText != string.Empty)
                                    {
                                        // Counts as translated only when the output differs from
                                        // the master text.
                                        if (outputText != string.Empty && outputText != stringResource.ResourceValue)
                                        {
                                            ctrTranslated++;
                                        }

                                        // Updates the existing row, or else inserts a new resource
                                        // for the target language marked as untouched and not from
                                        // a plugin.
                                        if (translation != null)
                                        {
                                            translation.ResourceValue = outputText;
                                            _externalDataService.Value.UpdateLocaleStringResource(translation);
                                        }
                                        else
                                        {
                                            var lsr = new LocaleStringResource
                                            {
                                                IsFromPlugin = false
                                                                            ,
                                                IsTouched = false
                                                                            ,
                                                LanguageId = s.Id
                                                                            ,
                                                ResourceName = stringResource.ResourceName
                                                                            ,
                                                ResourceValue = outputText
                                            };
                                            _externalDataService.Value.InsertLocaleStringResource(lsr);
                                        }
                                    }
                                }
                                else
                                {
                                    // A backend failure on a UI string ends the whole run through
                                    // the outer catch, whatever AbortOnError says.
                                    throw new Exception(status);
                                }
                                // ctrNotFound counts items that went through the translate path,
                                // empty masters included.
                                ctrNotFound++;
                            }

                        }
                    }
                }
                if (translateContent)
                {                    
                    ctrFound = ctrNotFound = ctrTranslated = 0;
                    // Cache for this run, keyed by CreateDictKey. The same master text for the
                    // same target language goes to the backend only once. Only successful results
                    // are stored, so a failure is tried again the next time that text comes up.
                    var propertiesToCache = new Dictionary<string, string>();
                    foreach (var d in _provider.Value.GetDescriptors().Values)
                    {
                        // Master-language rows of this descriptor's key group. With an entity
                        // limit, only a descriptor whose KeyGroup equals localeKeyGroup can return
                        // rows, because both conditions must hold.
                        var query = _db.Value.LocalizedProperties
                            .Where(x => x.LanguageId == defaultLanguageId && x.LocaleKeyGroup == d.KeyGroup);
                        if (processLimitToEntity)
                        {
                            query = query.Where(x => x.EntityId == entityId && x.LocaleKeyGroup == localeKeyGroup);
                        }

                        // Reads the master rows in pages of 128, so memory use stays bounded
                        // however large the table is.
                        var pager = new FastPager<LocalizedProperty>(query, 128);

                        while ((await pager.ReadNextPageAsync<LocalizedProperty>(cancellationToken)).Out(out var props))
                        {
                            // Loads every target-language row for the entities on this page in one
                            // query. The rows are then matched to each master property in memory
                            // below.
                            var entityIds = props.Select(x => x.EntityId).Distinct().ToArray();
                            var langProps = new List<LocalizedProperty>();

                            try
                            {
                                // Limits the fetched rows to the current target languages by their
                                // ids.
                                if (listActivatedLanguages.Any())
                                    langProps = await _db.Value.LocalizedProperties
                                                .Where(x => x.LanguageId != defaultLanguageId
                                                            && x.LocaleKeyGroup == d.KeyGroup
                                                            && entityIds.Contains(x.EntityId)
                                                            && listActivatedLanguages.Select(i => i.Id).Contains(x.LanguageId))
                                                .ToListAsync();
                                else
                                    langProps = await _db.Value.LocalizedProperties
                                                .Where(x => x.LanguageId != defaultLanguageId
                                                            && x.LocaleKeyGroup == d.KeyGroup
                                                            && entityIds.Contains(x.EntityId))
                                                .ToListAsync();
                            }
                            catch (Exception ex)
                            {
                                // A failed fetch caused by cancellation is reported and rethrown
                                // as cancellation. Any other failure is logged with the key group
                                // and page number and rethrown wrapped, which ends the run.
                                if (cancellationToken.IsCancellationRequested)
                                {
                                    UpdateResult(abortingRequestedWhileFetching);
                                    cancellationToken.ThrowIfCancellationRequested();
                                }
                                Logger.Warn($"aborted on translation error while data fetching:{d.KeyGroup}. page:{pager.CurrentPage}. details:{ex.ToString()}");
                                throw new Exception("aborted on translation error while data fetching:" + ex.ToString());
                            }

                            foreach (var s in props)
                            {
                                if (cancellationToken.IsCancellationRequested)
                                {
                                    UpdateResult(abortingRequestedForProperty);
                                    cancellationToken.ThrowIfCancellationRequested();
                                }

                                progressStage = this.CalculateProgressPercentage(ctrFound + ctrNotFound, nrOfDefaultLanguageLocalizedProperties);

                                // A master value that is only empty markup after trimming is
                                // recorded and not translated.
                                if (this.summernoteEmptyPageTag.Contains(s.LocaleValue.Trim()))
                                {
                                    listEmptyLocalizedProperties.Add(s.Id);
                                }
                                else
                                {
                                    UpdateResult(setMsg =>
                                    {
                                        setMsg.Details = string.Format(T("Plugins.QUALARA.TranslationService.ProcessingContentInfo"), ctrFound + ctrNotFound,
                                            nrOfDefaultLanguageLocalizedProperties, ctrTranslated, activatedLanguagesCaption);
                                        setMsg.Completed = false;
                                        setMsg.Success = false;
                                        setMsg.ProgressOverall = progressOverall;
                                        setMsg.ProgressStage = progressStage;
                                    });
                                    // These two flags decide, once all languages are done, whether
                                    // the master row is stamped as translated. Every backend call
                                    // for it must have succeeded, and at least one call must have
                                    // been made.
                                    var translationFlawless = true;
                                    var anyTranslationMade = false;
                                    foreach (var l in listActivatedLanguages)
                                    {
                                        // Target rows with the same entity, key group, key and
                                        // language as the master.
                                        var langLocalizedProps = langProps.Where(i => i.EntityId == s.EntityId && i.LocaleKeyGroup == s.LocaleKeyGroup && i.LocaleKey == s.LocaleKey && i.LanguageId == l.Id).ToList();
                                        if (!langLocalizedProps.Any())
                                        {
                                            // A placeholder with Id 0 and an empty value stands in
                                            // for a missing target row. The Id check further down
                                            // makes it be inserted rather than updated.
                                            langLocalizedProps.Add(new LocalizedProperty() { Id = 0, EntityId = s.EntityId, LocaleValue = "" });
                                        }

                                        foreach (var langLocalizedProp in langLocalizedProps)
                                        {
                                            if (cancellationToken.IsCancellationRequested)
                                            {
                                                UpdateResult(abortingRequestedForTargetProperty);
                                                cancellationToken.ThrowIfCancellationRequested();
                                            }

                                            try
                                            {
                                                bool dbUpdateRequired = false;

                                                // Decides between keeping (true) and retranslating
                                                // (false) an existing non-empty target. A blank
                                                // target only reaches the else-if: it is kept when
                                                // the master is blank too, and otherwise it is
                                                // translated.
                                                if (langLocalizedProp != null && langLocalizedProp.LocaleValue.Trim().Length > 0)
                                                {
                                                    // Strips the update marker from a freshly loaded
                                                    // copy of the master row and from the in-memory one,
                                                    // saves the copy and records the id. The recorded id
                                                    // then sends this language and later ones to
                                                    // retranslation.
                                                    if (!string.IsNullOrEmpty(this.updatePattern) && s.LocaleValue.Contains(this.updatePattern))
                                                    {
                                                        listTranslatedLocalizedProperties.Add(s.Id);
                                                        var prop = _externalDataService.Value.GetLocalizedPropertyById(s.Id);
                                                        prop.LocaleValue = s.LocaleValue = s.LocaleValue.Replace(this.updatePattern, "").Trim();
                                                        _externalDataService.Value.UpdateLocalizedProperty(prop);
                                                        dbUpdateRequired = false;
                                                    }

                                                    // CorrectionRequired is true when the target
                                                    // contains none of the configured characters. With
                                                    // ["ä"], the target "Haus" is retranslated, while
                                                    // "Häuser" goes on to the rules below.
                                                    if (_settings.CorrectionCharactersEnabled == true && this.CorrectionRequired(langLocalizedProp.LocaleValue, correctionCharList) == true)
                                                    {
                                                        dbUpdateRequired = false;
                                                    }
                                                    else if (listTranslatedLocalizedProperties.Contains(s.Id))
                                                    {
                                                        dbUpdateRequired = false;
                                                    }
                                                    else if (langLocalizedProp.TranslatedOnUtc == null && langLocalizedProp.UpdatedOnUtc == null && langLocalizedProp.UpdatedBy == null && langLocalizedProp.CreatedBy == null)
                                                    {
                                                        langLocalizedProp.TranslatedOnUtc = langLocalizedProp.UpdatedOnUtc = langLocalizedProp.CreatedOnUtc;
                                                        _externalDataService.Value.UpdateLocalizedProperty(langLocalizedProp);
                                                        dbUpdateRequired = true;
                                                    }
                                                    else
                                                    {
                                                        // Retranslates only when the master was never
                                                        // stamped TranslatedOnUtc and either the target has
                                                        // neither timestamp, or the master changed after the
                                                        // last run and no earlier than the target's update
                                                        // and translation times. With the last run at T0,
                                                        // the master updated at T0+1h and the target at
                                                        // T0-1d, the text is retranslated. A null master
                                                        // UpdatedOnUtc makes those comparisons false.
                                                        if (s.TranslatedOnUtc == null && ((langLocalizedProp.TranslatedOnUtc == null && langLocalizedProp.UpdatedOnUtc == null) || (s.UpdatedOnUtc >= _settings.LatestTranslationTimeUtc && (langLocalizedProp.UpdatedOnUtc == null || s.UpdatedOnUtc >= langLocalizedProp.UpdatedOnUtc) && (langLocalizedProp.TranslatedOnUtc == null || s.UpdatedOnUtc >= langLocalizedProp.TranslatedOnUtc))))
                                                        {
                                                            dbUpdateRequired = false;
                                                        }
                                                        else
                                                        {
                                                            dbUpdateRequired = true;
                                                        }
                                                    }
                                                }
                                                else if (s.LocaleValue.Trim().Length == 0)
                                                {
                                                    dbUpdateRequired = true;
                                                }
                                                // Keeping also needs a non-null target that is not
                                                // empty markup. A target equal to "<p><br></p>"
                                                // therefore goes to translation even if the rules
                                                // above chose to keep it.
                                                if (dbUpdateRequired && langLocalizedProp.LocaleValue != null && !this.summernoteEmptyPageTag.Contains(langLocalizedProp.LocaleValue.Trim()))
                                                {
                                                    var text = langLocalizedProp.LocaleValue.Trim();
                                                    var matches = regexEnd.Matches(text);
                                                    if (matches.Count > 0)
                                                    {
                                                        var match = matches[0];
                                                        // remove trailing line breaks
                                                        langLocalizedProp.LocaleValue = text.Remove(match.Index, match.Value.Length);
                                                        _externalDataService.Value.UpdateLocalizedProperty(langLocalizedProp);
                                                    }
                                                    ctrFound++;
                                                }
                                                else
                                                {
                                                    int apiCharsUsed = 0;
                                                    string outputText = String.Empty;
                                                    int apiChars = 0;
                                                    bool successful = false;
                                                    // Cache key built from the raw master text and the
                                                    // unmapped target code.
                                                    var threadKey = this.CreateDictKey(s.LocaleValue, l.UniqueSeoCode);
                                                    if (!propertiesToCache.ContainsKey(threadKey))
                                                    {
                                                        // Backend call with the mapped codes. A failure
                                                        // clears translationFlawless and a success sets
                                                        // anyTranslationMade. Cache hits set neither flag.
                                                        successful = _qualaraTranslationService.Translate(s.LocaleValue, out outputText, sourceLanguageCode: this.MapLanguageCode(s.Language.UniqueSeoCode, true), targetLanguageCode: this.MapLanguageCode(l.UniqueSeoCode), status: out status, charsUsed: out apiCharsUsed, charsLimit: out apiChars, autoDetectSourceLanguage: _settings.AutoDetectSourceLanguage, sandboxMode: sandboxMode, glossaryId: _settings.GlossaryId);


                                                        if (successful == false)
                                                        {
                                                            translationFlawless = false;
                                                        }
                                                        else
                                                        {
                                                            anyTranslationMade = true;
                                                        }

                                                        // Optional audit line containing the first 25
                                                        // characters of the source and of the result.
                                                        if (_settings.EnableTranslationLog == true)
                                                        {
                                                            var message = $"translation log:success:{successful}|id:{s.Id}|locKeyGroup:{s.LocaleKeyGroup}|locKey:{s.LocaleKey}|srcLang:{this.MapLanguageCode(s.Language.UniqueSeoCode, true)}|targetLang:{this.MapLanguageCode(l.UniqueSeoCode)}|src:{s.LocaleValue.Substring(0, Math.Min(s.LocaleValue.Length, 25))}|trg:{outputText.Substring(0, Math.Min(outputText.Length, 25))}"; Logger.Info(message);
                                                        }

                                                        //Add result text to results cache
                                                        if (successful == true && !propertiesToCache.ContainsKey(threadKey))
                                                        {
                                                            propertiesToCache.Add(threadKey, outputText);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Cache hit: the earlier output is reused without
                                                        // calling the backend.
                                                        outputText = propertiesToCache[threadKey];
                                                        successful = true;
                                                    }
                                                    if (successful == true)
                                                    {
                                                        if (outputText != String.Empty)
                                                        {
                                                            if (outputText != String.Empty && outputText != s.LocaleValue)
                                                            {
                                                                ctrTranslated++;
                                                            }

                                                            // Existing row: records this service as the updater,
                                                            // stamps the time and saves. If the output is blank,
                                                            // for example only spaces (which passes the
                                                            // empty-string check), the master text is written
                                                            // instead and a warning is logged.
                                                            if (langLocalizedProp != null && langLocalizedProp.Id > 0)
                                                            {
                                                                langLocalizedProp.UpdatedBy = "QUALARA.TranslationService";
                                                                langLocalizedProp.TranslatedOnUtc = DateTime.UtcNow;
                                                                langLocalizedProp.LocaleValue = outputText;
                                                                _externalDataService.Value.UpdateLocalizedProperty(langLocalizedProp);
                                                                if (langLocalizedProp.LocaleValue.Trim().Length == 0)
                                                                {
                                                                    langLocalizedProp.LocaleValue = s.LocaleValue;
                                                                    _externalDataService.Value.UpdateLocalizedProperty(langLocalizedProp);
                                                                    Logger.Warn(string.Format("translation error on localized property id:{0}", langLocalizedProp.Id));
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // Missing row: inserts a visible row marked as
                                                                // created and translated by this service, with the
                                                                // same fallback to the master text when the output
                                                                // is blank.
                                                                var locP = new LocalizedProperty
                                                                {
                                                                    LocaleKeyGroup = s.LocaleKeyGroup
                                                                    ,
                                                                    LanguageId = l.Id
                                                                    ,
                                                                    LocaleKey = s.LocaleKey
                                                                    ,
                                                                    EntityId = s.EntityId
                                                                    ,
                                                                    LocaleValue = outputText
                                                                    ,
                                                                    IsHidden = false
                                                                    ,
                                                                    CreatedOnUtc = DateTime.UtcNow
                                                                    ,
                                                                    CreatedBy = "QUALARA.TranslationService"
                                                                    ,
                                                                    TranslatedOnUtc = DateTime.UtcNow
                                                                };
                                                                _externalDataService.Value.InsertLocalizedProperty(locP);
                                                                if (locP.LocaleValue.Trim().Length == 0)
                                                                {
                                                                    locP.LocaleValue = s.LocaleValue;
                                                                    _externalDataService.Value.UpdateLocalizedProperty(locP);
                                                                    Logger.Warn(string.Format("translation error on localized property id:{0}", locP.Id));
                                                                }
                                                            }
                                                        }

                                                    }
                                                    else
                                                    {
                                                        // A failed backend call is logged. The run ends only
                                                        // if AbortOnError is set; otherwise the item still
                                                        // counts toward ctrNotFound and processing goes on.
                                                        Logger.Warn($"translation error on localized property id:{s.Id}. status:{status}. languageId:{s.LanguageId}. LocaleKeyGroup:{s.LocaleKeyGroup}. LocaleKey:{s.LocaleKey}. EntityId:{s.EntityId}.");
                                                        if (_settings.AbortOnError)
                                                        {
                                                            throw new Exception("aborted on translation error:" + status);
                                                        }
                                                    }

                                                    // Checks for cancellation after each translation.
                                                    // The exception is thrown inside the try, so the
                                                    // catch below handles it first.
                                                    if (cancellationToken.IsCancellationRequested)
                                                    {
                                                        UpdateResult(abortingRequestedAfterTranslation);
                                                        cancellationToken.ThrowIfCancellationRequested();
                                                    }
                                                    ctrNotFound++;
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                if (cancellationToken.IsCancellationRequested)
                                                {
                                                    UpdateResult(abortingRequestedAfterTranslation);
                                                    cancellationToken.ThrowIfCancellationRequested();
                                                }
                                                Logger.Warn($"translation error on localized property id:{s.Id}. status:{status}. languageId:{s.LanguageId}. LocaleKeyGroup:{s.LocaleKeyGroup}. LocaleKey:{s.LocaleKey}. EntityId:{s.EntityId}. details:{ex.ToString()}");
                                                if (_settings.AbortOnError)
                                                {
                                                    throw new Exception("aborted on translation mgmt error:" + ex.ToString());
                                                }
                                            }

                                        }
                                    }
                                    // With two languages both translated by the backend, the
                                    // master is stamped. With one from the cache and one from the
                                    // backend, it is stamped too. With both from the cache, it is
                                    // not stamped.
                                    if (translationFlawless && anyTranslationMade)
                                    {
                                        s.TranslatedOnUtc = DateTime.UtcNow;
                                        _externalDataService.Value.UpdateLocalizedProperty(s);
                                    }
                                }
                            }



                        }
                    }
                }

                progressOverall = CalculateProgressPercentage(ctrSeq, listActivatedLanguages.Count);

                // update last execution date
                if (!processLimitToEntity)
                {
                    this._settings.LatestTranslationTimeUtc = DateTime.UtcNow;
                }

                // Saves the settings, including the new timestamp, through the multi-store helper.
                await _settingHelper.Value.UpdateSettingsAsync(_settings, data);


            }
            catch (Exception ex)
            {
                // Every exception ends up here, cancellation included. The progress is marked
                // complete but unsuccessful, the message goes into Details and Errors, and the
                // method returns false.
                Action<TaskProgress> backendError = x =>
                {
                    var msg = string.Format(
                        T("Plugins.QUALARA.TranslationService.TranslationFinished") + " with error: {0}", ex.ToString());
                    x.Completed = true;
                    x.Success = false;
                    x.Started = false;
                    x.Details = ex.Message;
                    x.Errors.Add(ex.Message);
                    x.ProgressMessage = "";

                    Logger.Info(msg);
                };
                UpdateResult(backendError);
                return false;
            }

            // Reached only when the try block completed without throwing.
            UpdateResult(finishedMsg);
            return true;
        }


        /// <summary>
        /// Joins the language and the text with '~': ("Hello", "de") gives "de~Hello".
        /// </summary>
        private string CreateDictKey(string text, string language)
        {
            //So we have 1 thread computing different languages but the same text, we hereby combine text+lang  to locate the text with respect to language
            return $"{language}~{text}";
        }

        /// <summary>
        /// Returns false as soon as the input contains one of the listed strings, true when it
        /// contains none, and false for an empty list. With ["ä", "ö"], "Haus" gives true and
        /// "schön" gives false. Matching is case-sensitive.
        /// </summary>
        private bool CorrectionRequired(string input, List<string> listChars)
        {
            bool result = false;
            if (listChars.Count > 0)
            {
                foreach (var s in listChars)
                {
                    if (input.Contains(s))
                    {
                        result = false;
                        break;
                    }
                    else
                    {
                        result = true;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Sends a master value through a second language and back: German for English masters,
        /// English for all others. The result is stored under a helper language with code "xx", and
        /// the master value is overwritten with it. On first use the helper language is created
        /// unpublished, copying display order, flag and text direction from the master's language.
        /// </summary>
        private LocalizedProperty ImproveTextQuality(LocalizedProperty s, bool sandbox)
        {
            var correctionLanguageCodeTarget = s.Language.UniqueSeoCode == "en" ? "de" : "en";
            var correctionLanguage = _languageService.Value.GetAllLanguages(true).Where(i => i.UniqueSeoCode == "xx").FirstOrDefault();
            if (correctionLanguage == null)
            {
                correctionLanguage = new Smartstore.Core.Localization.Language
                {
                    LanguageCulture = "xxx"
                ,
                    UniqueSeoCode = "xx"
                ,
                    DisplayOrder = s.Language.DisplayOrder
                ,
                    Published = false
                ,
                    FlagImageFileName = s.Language.FlagImageFileName
                ,
                    LimitedToStores = false
                ,
                    Name = "corr"
                ,
                    Rtl = s.Language.Rtl
                };
                _externalDataService.Value.InsertLanguage(correctionLanguage);
            }
            string status = string.Empty;
            int apiCharsUsed = 0;
            int apiChars = 0;
            var outputText = string.Empty;
            // Helper-language row for the same entity, key group and key. If it is missing, it is
            // created empty so it can be compared below.
            var correctionProp = _externalDataService.Value.GetLocalizedProperties(s.EntityId, s.LocaleKeyGroup).Where(i => i.LanguageId == correctionLanguage.Id && i.LocaleKey == s.LocaleKey).FirstOrDefault();
            if (correctionProp == null)
            {
                correctionProp = new LocalizedProperty()
                {
                    LocaleValue = string.Empty
                    ,
                    LanguageId = correctionLanguage.Id
                    ,
                    EntityId = s.EntityId
                    ,
                    LocaleKey = s.LocaleKey
                    ,
                    LocaleKeyGroup = s.LocaleKeyGroup
                    ,
                    TranslatedOnUtc = DateTime.UtcNow
                    ,
                    IsHidden = false

                };
                _externalDataService.Value.InsertLocalizedProperty(correctionProp);
            }
            // Runs only when the helper row differs from the master and the master is not empty.
            // The second call happens only if the first succeeds. After a success both rows hold
            // the same text, so calling again on an unchanged master sends nothing to the backend.
            if (correctionProp.LocaleValue != s.LocaleValue
                && s.LocaleValue != String.Empty
                && _qualaraTranslationService.Translate(s.LocaleValue, out outputText, sourceLanguageCode: this.MapLanguageCode(s.Language.UniqueSeoCode, true), targetLanguageCode: this.MapLanguageCode(correctionLanguageCodeTarget), status: out status, charsUsed: out apiCharsUsed, charsLimit: out apiChars, autoDetectSourceLanguage: _settings.AutoDetectSourceLanguage, sandboxMode: sandbox, glossaryId: _settings.GlossaryId)
                && _qualaraTranslationService.Translate(outputText, out var finalOutputText, sourceLanguageCode: correctionLanguageCodeTarget, targetLanguageCode: this.MapLanguageCode(s.Language.UniqueSeoCode), status: out status, charsUsed: out apiCharsUsed, charsLimit: out apiChars, autoDetectSourceLanguage: _settings.AutoDetectSourceLanguage, sandboxMode: sandbox, glossaryId: _settings.GlossaryId))
            {
                correctionProp.LocaleValue = finalOutputText;
                _externalDataService.Value.UpdateLocalizedProperty(correctionProp);
                s.LocaleValue = finalOutputText;
                // The stored master row is loaded again by id and saved, in addition to changing
                // the in-memory object returned to the caller.
                var storedProp = _externalDataService.Value.GetLocalizedPropertyById(s.Id);
                storedProp.LocaleValue = finalOutputText;
                _externalDataService.Value.UpdateLocalizedProperty(storedProp);
                return s;
            }
            // If the condition fails, the property is returned with its value unchanged.
            return s;
        }

        /// <summary>
        /// Rounds current/total as a percentage: 1 of 3 gives 33, and 40 of 200 gives 20.
        /// </summary>
        private int CalculateProgressPercentage(int current, int total)
        {
            try
            {
                return (int)Math.Round(((double)current / total) * 100);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// All rows for one language, read without change tracking and with lazy loading turned off
        /// for the scope.
        /// </summary>
        public virtual IList<LocalizedProperty> GetLocalizedProperties(int languageId)
        {
            using var scope = new DbContextScope(_db.Value, lazyLoading: false);
            return _db.Value.LocalizedProperties.AsNoTracking().Where(x => x.LanguageId == languageId).ToList();
        }

        /// <summary>
        /// Number of rows for one language. TranslateAsync multiplies it by the language count to
        /// get its progress total.
        /// </summary>
        public virtual int GetNumberOfLocalizedProperties(int languageId)
        {
            using var scope = new DbContextScope(_db.Value, lazyLoading: false);
            return _db.Value.LocalizedProperties.Where(i => i.LanguageId == languageId).Count();
        }


        /// <summary>
        /// Returns the same list as GetLocalizedProperties for the given language.
        /// </summary>
        public virtual IList<LocalizedProperty> GetLocalizedPropertiesForStandardTexts(int languageId)
        {
            return this.GetLocalizedProperties(languageId);
        }



        /// <summary>
        /// Adds a hidden localized property with the given value when the language has no usable value for it yet.
        /// </summary>
        private void CheckPropertyDefaultLanguage(string value, int languageId, int entityId, string localeKeyGroup, string localeKey, List<LocalizedProperty> list)
        {

            // Null and empty values are ignored. Other values are trimmed first, so both the
            // stored value and its checksum use the trimmed text.
            if (value != null)
            {
                if (value != string.Empty)
                {

                    value = value.Trim();
                    // Deletes the blank rows for this language and key, newest id first, before
                    // the current value is looked up.
                    var entityProps = _externalDataService.Value.GetLocalizedProperties(entityId, localeKeyGroup).OrderByDescending(i => i.Id);
                    var emptyProps = entityProps.Where(i => i.LanguageId == languageId && i.LocaleKey == localeKey && i.LocaleValue.Trim() == string.Empty);
                    foreach (var emptyProp in emptyProps)
                    {
                        _externalDataService.Value.DeleteLocalizedProperty(emptyProp);
                    }
                    var existing = _externalDataService.Value.GetLocalizedValue(languageId, entityId, localeKeyGroup, localeKey);
                    // A new row is added only when the language has no value, a blank one, or one
                    // that is just empty markup.
                    if (existing == null || existing.Trim() == string.Empty || this.summernoteEmptyPageTag.Contains(existing.Trim()))
                    {
                        // A value that is itself empty markup is not stored.
                        var source = value.Convert<string>();
                        if (source != null && !this.summernoteEmptyPageTag.Contains(source))
                        {
                            // compute checksum
                            string sourceCheckSum = XxHash32.HashToUInt32(source.GetBytes()).ToString().FormatInvariant();

                            // The row is only added to the context, and nothing is written until
                            // SetDefaultResourcesAsync saves. It is hidden, carries the checksum,
                            // and takes LatestTranslationTimeUtc as its creation time.
                            _db.Value.LocalizedProperties.Add(new LocalizedProperty { LocaleKeyGroup = localeKeyGroup, LanguageId = languageId, LocaleKey = localeKey, EntityId = entityId, LocaleValue = source, IsHidden = true, CreatedOnUtc = _settings.LatestTranslationTimeUtc, CreatedBy = "QUALARA.TranslationService", MasterChecksum = sourceCheckSum, TranslatedOnUtc = DateTime.UtcNow });
                        }
                    }


                }
            }



        }





        /// <summary>
        /// Writes the resource through the external data service. It is used after the update
        /// marker is stripped from a master resource and after trailing line breaks are removed.
        /// </summary>
        private void UpdateLocalizedStringRessourceUncached(LocaleStringResource resource)
        {
            _externalDataService.Value.UpdateLocaleStringResource(resource);
        }


        /// <summary>
        /// Seeds master-language rows for texts stored in entity columns: topics, media, cookies,
        /// message templates, attributes and their options, manufacturers, news, delivery times,
        /// units, measures, menus, countries and states, currencies, languages, shipping methods,
        /// blogs, forums and page blocks. Each field goes through CheckPropertyDefaultLanguage. All
        /// additions are saved in one SaveChangesAsync at the end, and LocalizedProperty entities
        /// are then detached. On error it logs, detaches (dropping pending additions from the
        /// context) and rethrows.
        /// </summary>
        public async Task SetDefaultResourcesAsync(int defaultLanguage, List<LocalizedProperty> list)
        {
            try
            {
                Logger.Info($"translation: setting default values started {string.Empty}");
                IList<Smartstore.Core.Content.Topics.Topic> topics = _externalDataService.Value.GetAllTopics();
                Logger.Info($"translation: setting default values for {topics.Count} topics.");
                foreach (var topic in topics)
                {
                    this.CheckPropertyDefaultLanguage(topic.Body, defaultLanguage, topic.Id, "Topic", "Body", list);
                    this.CheckPropertyDefaultLanguage(topic.Title, defaultLanguage, topic.Id, "Topic", "Title", list);
                    this.CheckPropertyDefaultLanguage(topic.ShortTitle, defaultLanguage, topic.Id, "Topic", "ShortTitle", list);
                    this.CheckPropertyDefaultLanguage(topic.Intro, defaultLanguage, topic.Id, "Topic", "Intro", list);
                    this.CheckPropertyDefaultLanguage(topic.MetaKeywords, defaultLanguage, topic.Id, "Topic", "MetaKeywords", list);
                    this.CheckPropertyDefaultLanguage(topic.MetaDescription, defaultLanguage, topic.Id, "Topic", "MetaDescription", list);
                    this.CheckPropertyDefaultLanguage(topic.MetaTitle, defaultLanguage, topic.Id, "Topic", "MetaTitle", list);
                }
                IList<Smartstore.Core.Content.Media.MediaFile> mediaFiles = _externalDataService.Value.GetAllMediaFiles();
                Logger.Info($"translation: setting default values for {mediaFiles.Count} mediafiles.");
                foreach (var mediaFile in mediaFiles)
                {
                    this.CheckPropertyDefaultLanguage(mediaFile.Alt, defaultLanguage, mediaFile.Id, "MediaFile", "Alt", list);
                    this.CheckPropertyDefaultLanguage(mediaFile.Title, defaultLanguage, mediaFile.Id, "MediaFile", "Title", list);
                }
                // Cookies with Languages and Translation
                var entries = await _cookieManager.Value.GetCookieInfosAsync(true);
                // Cookie entries have no entity id, so all of them use entity id 0 under the key
                // group CookieInfo.
                foreach (var e in entries)
                {
                    this.CheckPropertyDefaultLanguage(e.Name, defaultLanguage, 0, "CookieInfo", "Name", list);
                    this.CheckPropertyDefaultLanguage(e.Description, defaultLanguage, 0, "CookieInfo", "Description", list);
                }
                IList<Smartstore.Core.Messaging.MessageTemplate> allMessages = _externalDataService.Value.GetAllMessageTemplates();
                foreach (var messageTemplate in allMessages)
                {
                    this.CheckPropertyDefaultLanguage(messageTemplate.Body, defaultLanguage, messageTemplate.Id, "MessageTemplate", "Body", list);
                    this.CheckPropertyDefaultLanguage(messageTemplate.Subject, defaultLanguage, messageTemplate.Id, "MessageTemplate", "Subject", list);
                    this.CheckPropertyDefaultLanguage(messageTemplate.To, defaultLanguage, messageTemplate.Id, "MessageTemplate", "To", list);
                    this.CheckPropertyDefaultLanguage(messageTemplate.ReplyTo, defaultLanguage, messageTemplate.Id, "MessageTemplate", "ReplyTo", list);
                    this.CheckPropertyDefaultLanguage(messageTemplate.BccEmailAddresses, defaultLanguage, messageTemplate.Id, "MessageTemplate", "BccEmailAddresses", list);
                    // Non-text values such as the email account id and the attachment ids are
                    // stored as strings. Attachment ids are stored only when they are set.
                    this.CheckPropertyDefaultLanguage(messageTemplate.EmailAccountId.ToString(), defaultLanguage, messageTemplate.Id, "MessageTemplate", "EmailAccountId", list);
                    if (messageTemplate.Attachment1FileId != null)
                    {
                        this.CheckPropertyDefaultLanguage(messageTemplate.Attachment1FileId.ToString(), defaultLanguage, messageTemplate.Id, "MessageTemplate", "Attachment1FileId", list);
                    }
                    if (messageTemplate.Attachment2FileId != null)
                    {
                        this.CheckPropertyDefaultLanguage(messageTemplate.Attachment2FileId.ToString(), defaultLanguage, messageTemplate.Id, "MessageTemplate", "Attachment2FileId", list);
                    }
                    if (messageTemplate.Attachment3FileId != null)
                    {
                        this.CheckPropertyDefaultLanguage(messageTemplate.Attachment3FileId.ToString(), defaultLanguage, messageTemplate.Id, "MessageTemplate", "Attachment3FileId", list);
                    }
                }

                IList<Smartstore.Core.Catalog.Attributes.ProductAttribute> productAttributesList = this._externalDataService.Value.GetAllProductAttributes();
                foreach (var productAttribute in productAttributesList)
                {
                    this.CheckPropertyDefaultLanguage(productAttribute.Name, defaultLanguage, productAttribute.Id, "ProductAttribute", "Name", list);
                    this.CheckPropertyDefaultLanguage(productAttribute.Description, defaultLanguage, productAttribute.Id, "ProductAttribute", "Description", list);
                    IList<ProductAttributeOptionsSet> productAttributeOptionsSets = this._externalDataService.Value.GetProductAttributeOptionsSetList(productAttribute.Id);
                    foreach (var productAttributeOptionsSet in productAttributeOptionsSets)
                    {
                        // Options are queried straight from the context, once per option set.
                        foreach (var option in _db.Value.ProductAttributeOptions.Where(x => x.ProductAttributeOptionsSetId == productAttributeOptionsSet.Id).ToList())
                            this.CheckPropertyDefaultLanguage(option.Name, defaultLanguage, option.Id, "ProductAttributeOption", "Name", list);
                    }
                }

                IList<SpecificationAttribute> specificationAttributesList = this._externalDataService.Value.GetSpecificationAttributes();
                foreach (var specificationAttribute in specificationAttributesList)
                {
                    this.CheckPropertyDefaultLanguage(specificationAttribute.Name, defaultLanguage, specificationAttribute.Id, "SpecificationAttribute", "Name", list);
                    this.CheckPropertyDefaultLanguage(specificationAttribute.Alias, defaultLanguage, specificationAttribute.Id, "SpecificationAttribute", "Alias", list);
                    IList<SpecificationAttributeOption> specificationAttributeOptionsSets = this._externalDataService.Value.GetSpecificationAttributeOptionList(specificationAttribute.Id);
                    foreach (var specificationAttributeOptionsSet in specificationAttributeOptionsSets)
                    {
                        this.CheckPropertyDefaultLanguage(specificationAttributeOptionsSet.Name, defaultLanguage, specificationAttributeOptionsSet.Id, "SpecificationAttributeOption", "Name", list);
                        this.CheckPropertyDefaultLanguage(specificationAttributeOptionsSet.Alias, defaultLanguage, specificationAttributeOptionsSet.Id, "SpecificationAttributeOption", "Alias", list);
                    }
                }

                IList<Smartstore.Core.Catalog.Brands.Manufacturer> manufacturers = _externalDataService.Value.GetManufacturerList();
                foreach (var c in manufacturers)
                {
                    this.CheckPropertyDefaultLanguage(c.Name, defaultLanguage, c.Id, "Manufacturer", "Name", list);
                    this.CheckPropertyDefaultLanguage(c.BottomDescription, defaultLanguage, c.Id, "Manufacturer", "BottomDescription", list);
                    this.CheckPropertyDefaultLanguage(c.Description, defaultLanguage, c.Id, "Manufacturer", "Description", list);
                    this.CheckPropertyDefaultLanguage(c.MetaDescription, defaultLanguage, c.Id, "Manufacturer", "MetaDescription", list);
                    this.CheckPropertyDefaultLanguage(c.MetaKeywords, defaultLanguage, c.Id, "Manufacturer", "MetaKeywords", list);
                    this.CheckPropertyDefaultLanguage(c.MetaTitle, defaultLanguage, c.Id, "Manufacturer", "MetaTitle", list);
                }

                IList<QUALARA.TranslationService.Service.ExternalDataService.NewsItem> newsItems = _externalDataService.Value.GetAllNews();
                foreach (var c in newsItems)
                {
                    this.CheckPropertyDefaultLanguage(c.Title, defaultLanguage, c.Id, "NewsItem", "Title", list);
                    this.CheckPropertyDefaultLanguage(c.Short, defaultLanguage, c.Id, "NewsItem", "Short", list);
                    this.CheckPropertyDefaultLanguage(c.Full, defaultLanguage, c.Id, "NewsItem", "Full", list);
                    this.CheckPropertyDefaultLanguage(c.MetaDescription, defaultLanguage, c.Id, "NewsItem", "MetaDescription", list);
                    this.CheckPropertyDefaultLanguage(c.MetaKeywords, defaultLanguage, c.Id, "NewsItem", "MetaKeywords", list);
                    this.CheckPropertyDefaultLanguage(c.MetaTitle, defaultLanguage, c.Id, "NewsItem", "MetaTitle", list);
                }

                IList<Smartstore.Core.Common.DeliveryTime> deliveryTimes = _externalDataService.Value.GetDeliveryTimes();
                foreach (var c in deliveryTimes)
                {
                    this.CheckPropertyDefaultLanguage(c.Name, defaultLanguage, c.Id, "DeliveryTime", "Name", list);
                }
                IList<Smartstore.Core.Common.QuantityUnit> quantityUnits = _externalDataService.Value.GetQuantityUnits();
                foreach (var c in quantityUnits)
                {
                    this.CheckPropertyDefaultLanguage(c.Name, defaultLanguage, c.Id, "QuantityUnit", "Name", list);
                    this.CheckPropertyDefaultLanguage(c.NamePlural, defaultLanguage, c.Id, "QuantityUnit", "NamePlural", list);
                    this.CheckPropertyDefaultLanguage(c.Description, defaultLanguage, c.Id, "QuantityUnit", "Description", list);
                }
                IList<Smartstore.Core.Common.MeasureWeight> measureWeights = _externalDataService.Value.GetMeasureWeights();
                foreach (var c in measureWeights)
                {
                    this.CheckPropertyDefaultLanguage(c.Name, defaultLanguage, c.Id, "MeasureWeight", "Name", list);
                }
                IList<Smartstore.Core.Common.MeasureDimension> measureDimensions = _externalDataService.Value.GetMeasureDimensions();
                foreach (var c in measureDimensions)
                {
                    this.CheckPropertyDefaultLanguage(c.Name, defaultLanguage, c.Id, "MeasureDimension", "Name", list);
                }
                IList<Smartstore.Core.Content.Menus.MenuEntity> menus = _externalDataService.Value.GetMenus();
                foreach (var c in menus)
                {
                    // Menus and menu items are stored under the key groups MenuRecord and
                    // MenuItemRecord.
                    this.CheckPropertyDefaultLanguage(c.Title, defaultLanguage, c.Id, "MenuRecord", "Title", list);
                    IList<Smartstore.Core.Content.Menus.MenuItemEntity> menuItems = _externalDataService.Value.GetMenuItems(c.Id);
                    foreach (var i in menuItems)
                    {
                        this.CheckPropertyDefaultLanguage(i.Title, defaultLanguage, i.Id, "MenuItemRecord", "Title", list);
                        this.CheckPropertyDefaultLanguage(i.ShortDescription, defaultLanguage, i.Id, "MenuItemRecord", "ShortDescription", list);
                    }
                }
                IList<Smartstore.Core.Common.Country> countries = _externalDataService.Value.GetCountries();
                foreach (var c in countries)
                {
                    this.CheckPropertyDefaultLanguage(c.Name, defaultLanguage, c.Id, "Country", "Name", list);
                    IList<Smartstore.Core.Common.StateProvince> stateProvinces = _externalDataService.Value.GetStateProvincesByCountryId(c.Id);
                    foreach (var s in stateProvinces)
                    {
                        this.CheckPropertyDefaultLanguage(s.Name, defaultLanguage, s.Id, "StateProvince", "Name", list);
                    }
                }
                IList<Smartstore.Core.Common.Currency> currencies = _externalDataService.Value.GetCurrencies();
                foreach (var c in currencies)
                {
                    this.CheckPropertyDefaultLanguage(c.Name, defaultLanguage, c.Id, "Currency", "Name", list);
                }
                var languages = _languageService.Value.GetAllLanguages(true);
                foreach (var c in languages)
                {
                    this.CheckPropertyDefaultLanguage(c.Name, defaultLanguage, c.Id, "Language", "Name", list);
                }
                var shipping = await _shippingService.Value.GetAllShippingMethodsAsync();
                foreach (var c in shipping)
                {
                    this.CheckPropertyDefaultLanguage(c.Name, defaultLanguage, c.Id, "ShippingMethod", "Name", list);
                    this.CheckPropertyDefaultLanguage(c.Description, defaultLanguage, c.Id, "ShippingMethod", "Description", list);
                }
                IList<QUALARA.TranslationService.Service.ExternalDataService.BlogPost> blogPosts = _externalDataService.Value.GetAllBlogPosts();
                foreach (var blogPost in blogPosts)
                {
                    this.CheckPropertyDefaultLanguage(blogPost.Title, defaultLanguage, blogPost.Id, "BlogPost", "Title", list);
                    this.CheckPropertyDefaultLanguage(blogPost.Intro, defaultLanguage, blogPost.Id, "BlogPost", "Intro", list);
                    this.CheckPropertyDefaultLanguage(blogPost.Body, defaultLanguage, blogPost.Id, "BlogPost", "Body", list);
                    this.CheckPropertyDefaultLanguage(blogPost.MetaKeywords, defaultLanguage, blogPost.Id, "BlogPost", "MetaKeywords", list);
                    this.CheckPropertyDefaultLanguage(blogPost.MetaDescription, defaultLanguage, blogPost.Id, "BlogPost", "MetaDescription", list);
                    this.CheckPropertyDefaultLanguage(blogPost.MetaTitle, defaultLanguage, blogPost.Id, "BlogPost", "MetaTitle", list);
                }
                IList<QUALARA.TranslationService.Service.ExternalDataService.ForumGroup> forumGroups = _externalDataService.Value.GetAllForumGroups();
                foreach (var forumGroup in forumGroups)
                {
                    this.CheckPropertyDefaultLanguage(forumGroup.Name, defaultLanguage, forumGroup.Id, "ForumGroup", "Name", list);
                    this.CheckPropertyDefaultLanguage(forumGroup.Description, defaultLanguage, forumGroup.Id, "ForumGroup", "Description", list);
                }
                IList<QUALARA.TranslationService.Service.ExternalDataService.Forum> forums = _externalDataService.Value.GetAllForums();
                foreach (var forum in forums)
                {
                    this.CheckPropertyDefaultLanguage(forum.Name, defaultLanguage, forum.Id, "Forum", "Name", list);
                    this.CheckPropertyDefaultLanguage(forum.Description, defaultLanguage, forum.Id, "Forum", "Description", list);
                }
                IList<QUALARA.TranslationService.Service.ExternalDataService.PageStoryBlockTranslation> pageStoryBlocks = _externalDataService.Value.GetPageStoryBlockTranslation();
                foreach (var block in pageStoryBlocks)
                {
                    this.CheckPropertyDefaultLanguage(block.Title, defaultLanguage, block.Id, "StoryBlock", "Title", list);
                    this.CheckPropertyDefaultLanguage(block.SubTitle, defaultLanguage, block.Id, "StoryBlock", "SubTitle", list);
                    this.CheckPropertyDefaultLanguage(block.Body, defaultLanguage, block.Id, "StoryBlock", "Body", list);
                    this.CheckPropertyDefaultLanguage(block.TagLine, defaultLanguage, block.Id, "StoryBlock", "TagLine", list);
                    this.CheckPropertyDefaultLanguage(block.Custom1, defaultLanguage, block.Id, "StoryBlock", "Custom1", list);
                    this.CheckPropertyDefaultLanguage(block.Custom2, defaultLanguage, block.Id, "StoryBlock", "Custom2", list);
                    this.CheckPropertyDefaultLanguage(block.Custom3, defaultLanguage, block.Id, "StoryBlock", "Custom3", list);
                    this.CheckPropertyDefaultLanguage(block.Custom4, defaultLanguage, block.Id, "StoryBlock", "Custom4", list);
                    this.CheckPropertyDefaultLanguage(block.Custom5, defaultLanguage, block.Id, "StoryBlock", "Custom5", list);
                }
                IList<QUALARA.TranslationService.Service.ExternalDataService.PageBlockTranslation> pageBlocks = _externalDataService.Value.GetPageBlockTranslation();
                foreach (var block in pageBlocks)
                {
                    this.CheckPropertyDefaultLanguage(block.Title, defaultLanguage, block.Id, "Block", "Title", list);
                    this.CheckPropertyDefaultLanguage(block.SubTitle, defaultLanguage, block.Id, "Block", "SubTitle", list);
                    this.CheckPropertyDefaultLanguage(block.Body, defaultLanguage, block.Id, "Block", "Body", list);
                }

                // One save for everything queued above. Detaching afterwards keeps the tracked set
                // from growing into later work on the same context.
                await _db.Value.SaveChangesAsync();
                _db.Value.DetachEntities<LocalizedProperty>();


                Logger.Info($"translation: setting default values finished {string.Empty}");
            }
            catch (Exception ex)
            {
                Logger.Error($"translation: error setting default resources: {ex}");
                _db.Value.DetachEntities<LocalizedProperty>();
                throw;
            }
        }

        /// <summary>
        /// For each non-master language, rebuilds URL slugs from translated names: products (found
        /// by a catalog search with a default query), categories, manufacturers, and topics (Title,
        /// falling back to ShortTitle). Only entities with a non-empty localized value get a slug.
        /// Returns true when done; exceptions are not caught.
        /// </summary>
        public async Task<bool> SetSeoUrlTagsAsync()
        {
            Logger.Info($"translation: SetSeoUrlTags started {string.Empty}");
            var defaultLanguageId = _languageService.Value.GetMasterLanguageId();
            var selectedLanguages = _languageService.Value.GetAllLanguages().Where(l => l.Id != defaultLanguageId).OrderBy(i => i.DisplayOrder).ToList();
            var defaultLanguage = _languageService.Value.GetAllLanguages(true).Where(l => l.Id == defaultLanguageId).FirstOrDefault();

            foreach (var s in selectedLanguages)
            {
                int ctr = 0;
                var query = new CatalogSearchQuery();
                // The same default search is run again for every language.
                var catalogSearchResult = await _catalogSearchService.Value.SearchAsync(query, false);
                Logger.Info($"translation: setting seo url tags for {catalogSearchResult.TotalHitsCount} products. language {s.UniqueSeoCode}");

                var products = await catalogSearchResult.GetHitsAsync();
                foreach (var product in products)
                {
                    var localizedValue = _localizedEntityService.Value.GetLocalizedValue(s.Id, product.Id, "Product", "Name");
                    if (localizedValue != null && localizedValue != string.Empty)
                    {
                        // Validates a slug made from the translated name for this language and
                        // applies it.
                        var seoResult = product.ValidateSlug(null, localizedValue, false, s.Id);
                        await this._urlService.Value.ApplySlugAsync(seoResult);
                        ctr++;
                    }
                }
                Logger.Info($"translation: setting seo url tags for {ctr} products. language {s.UniqueSeoCode} done.");
                ctr = 0;

                IList<Category> categories = _externalDataService.Value.GetCategories();
                Logger.Info($"translation: setting default values for {categories.Count} Category.");
                foreach (var category in categories)
                {
                    var localizedValue = _localizedEntityService.Value.GetLocalizedValue(s.Id, category.Id, "Category", "Name");
                    if (localizedValue != null && localizedValue != string.Empty)
                    {
                        var seoResult = category.ValidateSlug(null, localizedValue, false, s.Id);
                        await this._urlService.Value.ApplySlugAsync(seoResult);
                        ctr++;
                    }
                }
                Logger.Info($"translation: setting seo url tags for {ctr} Category. language {s.UniqueSeoCode} done.");
                ctr = 0;

                IList<Smartstore.Core.Catalog.Brands.Manufacturer> manufacturers = _externalDataService.Value.GetManufacturerList();
                Logger.Info($"translation: setting default values for {manufacturers.Count} Manufacturer.");
                foreach (var manufacturer in manufacturers)
                {
                    var localizedValue = _localizedEntityService.Value.GetLocalizedValue(s.Id, manufacturer.Id, "Manufacturer", "Name");
                    {
                        if (localizedValue != null && localizedValue != string.Empty)
                        {
                            var seoResult = manufacturer.ValidateSlug(null, localizedValue, false, s.Id);
                            await this._urlService.Value.ApplySlugAsync(seoResult);
                            ctr++;
                        }
                    }
                }
                Logger.Info($"translation: setting seo url tags for {ctr} Manufacturer. language {s.UniqueSeoCode} done.");
                ctr = 0;

                IList<Smartstore.Core.Content.Topics.Topic> topics = _externalDataService.Value.GetAllTopics();
                Logger.Info($"translation: setting default values for {topics.Count} Topic.");
                foreach (var topic in topics)
                {
                    var localizedValue = _localizedEntityService.Value.GetLocalizedValue(s.Id, topic.Id, "Topic", "Title");
                    if (localizedValue != null && localizedValue != string.Empty)
                    {
                        var seoResult = topic.ValidateSlug(null, localizedValue, false, s.Id);
                        await this._urlService.Value.ApplySlugAsync(seoResult);
                        ctr++;
                    }
                    else
                    {
                        // Falls back to ShortTitle when there is no Title translation.
                        localizedValue = _localizedEntityService.Value.GetLocalizedValue(s.Id, topic.Id, "Topic", "ShortTitle");
                        if (localizedValue != null && localizedValue != string.Empty)
                        {
                            var seoResult = topic.ValidateSlug(null, localizedValue, false, s.Id);
                            await this._urlService.Value.ApplySlugAsync(seoResult);
                            ctr++;
                        }
                    }
                }

                Logger.Info($"translation: setting seo url tags for {ctr} Topic. language {s.UniqueSeoCode} done.");
                ctr = 0;
            }

            Logger.Info($"translation: SetSeoUrlTags finished {string.Empty}");
            return true;
        }

        /// <summary>
        /// Checksum-based pass. For each descriptor it pages through the master rows, optionally
        /// keeping only those never stamped or stamped at or before lastExecutedUtc, and hands each
        /// page of 128 rows to ProcessTranslationBatchAsync.
        /// </summary>
        public async Task TranslateAsync(CancellationToken cancelToken, DateTime? lastExecutedUtc, int masterLanguageId, List<Smartstore.Core.Localization.Language> listActivatedLanguages)
        {
            foreach (var d in _provider.Value.GetDescriptors().Values)
            {
                var defaultLangProps = _db.Value.LocalizedProperties
                    .Where(x => x.LanguageId == masterLanguageId && x.LocaleKeyGroup == d.KeyGroup);

                if (lastExecutedUtc.HasValue)
                {
                    defaultLangProps = defaultLangProps.Where(x => x.TranslatedOnUtc == null || x.TranslatedOnUtc <= lastExecutedUtc);
                }

                var pager = new FastPager<LocalizedProperty>(defaultLangProps, 128);

                while ((await pager.ReadNextPageAsync<LocalizedProperty>(cancelToken)).Out(out var masterProps))
                {
                    await ProcessTranslationBatchAsync(masterProps, d, masterLanguageId, listActivatedLanguages);
                }
            }
        }

        private async Task ProcessTranslationBatchAsync(IList<LocalizedProperty> masterProps, LocalizedEntityDescriptor d, int masterLanguageId, List<Smartstore.Core.Localization.Language> listActivatedLanguages)
        {
            // Load entityIds and target language properties in chunks
            int[] entityIds = masterProps.Select(x => x.EntityId).Distinct().ToArray();
            // Target rows for the page's entities, keyed by entity, key and language so each one
            // can be looked up directly.
            var locPropLookup = _db.Value.LocalizedProperties
                .Where(x => x.LanguageId != masterLanguageId && x.LocaleKeyGroup == d.KeyGroup && entityIds.Contains(x.EntityId))
                .ToDictionarySafe(x => new PropertyKey(x.EntityId, x.LocaleKey, x.LanguageId));

            foreach (var masterProp in masterProps)
            {
                // Checksum of the current master text. A target whose stored MasterChecksum
                // differs was made from another version of the master.
                string masterHash = XxHash32.HashToUInt32(masterProp.LocaleValue.GetBytes()).ToString().FormatInvariant();
                foreach (var l in listActivatedLanguages)
                {
                    LocalizedProperty locProp = locPropLookup.Get(new PropertyKey(masterProp.EntityId, masterProp.LocaleKey, l.Id));

                    // A missing target row is created, tracked and passed to
                    // TranslatePropertyAsync. A row with a null or different checksum is passed on
                    // and then given the new checksum and update stamps. A row whose checksum
                    // matches is left alone.
                    if (locProp == null)
                    {
                        // No localized property, create and translate
                        locProp = new LocalizedProperty
                        {
                            LocaleKeyGroup = masterProp.LocaleKeyGroup,
                            LanguageId = l.Id,
                            LocaleKey = masterProp.LocaleKey,
                            EntityId = masterProp.EntityId,
                            CreatedOnUtc = DateTime.UtcNow,
                            CreatedBy = "QUALARA.TranslationService",
                            MasterChecksum = masterHash,
                            TranslatedOnUtc = DateTime.UtcNow
                        };
                        _db.Value.LocalizedProperties.Add(locProp);

                        await TranslatePropertyAsync(masterProp, locProp);
                    }
                    else if (locProp.MasterChecksum == null || locProp.MasterChecksum != masterHash)
                    {
                        await TranslatePropertyAsync(masterProp, locProp);
                        locProp.MasterChecksum = masterHash;
                        locProp.UpdatedOnUtc = DateTime.UtcNow;
                        locProp.UpdatedBy = "QUALARA.TranslationService";
                    }
                }
                // The master is always stamped, so a later run with lastExecutedUtc before this
                // time leaves it out.
                masterProp.TranslatedOnUtc = DateTime.UtcNow;
            }
            // One save per page, followed by a detach so the tracked set does not grow.
            await _db.Value.SaveChangesAsync();
            _db.Value.DetachEntities<LocalizedProperty>();
        }

        // Stub for per-property translation logic
        private async Task TranslatePropertyAsync(LocalizedProperty masterProp, LocalizedProperty locProp)
        {
            await Task.Delay(0);
        }

        /// <summary>
        /// Built on Tuple, so two instances with the same entity id, key and language id are equal
        /// and hash alike. This lets dictionary lookups use newly built keys.
        /// </summary>
        public class PropertyKey : Tuple<int, string, int>
        {
            public PropertyKey(int entityId, string localeKey, int langId) : base(entityId, localeKey, langId) { }
            public int EntityId => Item1;
            public string LocaleKey => Item2;
            public int LanguageId => Item3;
        }

        /// <summary>
        /// Collects localized data for all configured LocalizedEntityDescriptors and their keys.
        /// </summary>
        public async Task CollectDataAsync(int masterLanguageId)
        {
            // For each descriptor group, entities are loaded as dynamic objects, 128 per page, and
            // missing master rows are added page by page.
            foreach (var d in _provider.Value.GetDescriptors().Values)
            {
                var pager = _loader.Value.LoadGroupPaged(d, 128);
                while ((await pager.ReadNextPageAsync()).Out(out var source))
                {
                    await ProcessCollectionBatchAsync(masterLanguageId, d.KeyGroup, source);
                }
            }

            // Delegate-based loads run after all the descriptor groups.
            foreach (var del in _provider.Value.GetDelegates())
            {
                await _loader.Value.LoadByDelegateAsync(del);
            }
            // Blocks until the default-resource pass has saved, then runs the migration step of
            // the external data service.
            this.SetDefaultResourcesAsync(masterLanguageId, new List<LocalizedProperty>()).Wait();
            _externalDataService.Value.MigrateLocalizedProperties();
        }

        /// <summary>
        /// Each source item is a DynamicClass whose Id member is the entity id and whose other
        /// members, except KeyGroup, are property values. A master row is added only where none
        /// exists yet and the value converts to a non-null string. For example, {Id=5,
        /// Name="Shirt", ShortDescription=null} with no existing rows adds only (5, "Name").
        /// </summary>
        protected async Task ProcessCollectionBatchAsync(int masterLanguageId, string keyGroup, IList<object> source)
        {
            var allEntityIds = source.Cast<DynamicClass>().Select(x => (int)x["Id"]).ToArray();

            // Existing master rows are read with AsNoCaching and keyed with the same PropertyKey
            // shape as the lookups below.
            var existingProps = _db.Value.LocalizedProperties.AsNoCaching()
                .Where(x => x.LocaleKeyGroup == keyGroup && x.LanguageId == masterLanguageId && allEntityIds.Contains(x.EntityId))
                .ToDictionarySafe(x => new PropertyKey(x.EntityId, x.LocaleKey, masterLanguageId));

            foreach (var e in source.Cast<DynamicClass>())
            {
                foreach (var k in ((DynamicObject)e).GetDynamicMemberNames().Where(x => x != "Id" && x != "KeyGroup"))
                {
                    var entityId = (int)e["Id"];
                    var key = new PropertyKey(entityId, k, masterLanguageId);

                    if (!existingProps.ContainsKey(key))
                    {
                        var value = e[k].Convert<string>();
                        if (value != null)
                        {
                            string hash = XxHash32.HashToUInt32(value.GetBytes()).ToString().FormatInvariant();
                            var prop = new LocalizedProperty
                            {
                                LocaleKeyGroup = keyGroup,
                                LanguageId = masterLanguageId,
                                LocaleKey = k,
                                EntityId = entityId,
                                LocaleValue = e[k].Convert<string>(),
                                IsHidden = true,
                                CreatedOnUtc = DateTime.UtcNow,
                                CreatedBy = "QUALARA.TranslationService",
                                TranslatedOnUtc = DateTime.UtcNow,
                                MasterChecksum = hash
                            };

                            _db.Value.LocalizedProperties.Add(prop);
                        }
                    }
                }
            }

            // Saves the additions from this page and detaches them.
            await _db.Value.SaveChangesAsync();
            _db.Value.DetachEntities<LocalizedProperty>();
        }

        /// <summary>
        /// Translates the content of a single entity and, if requested, the content of its options.
        /// </summary>
        public async Task<bool> TranslateSingleEntity(int entityId, string localeKeyGroup, bool includeOptions = false)
        {
            // A default token can never be cancelled, so nothing can stop this run through it.
            CancellationToken cancellationToken = default;
            cancellationToken.ThrowIfCancellationRequested();

            // Content-only run limited to this entity. Its result is the value this method
            // returns.
            var result = await TranslateAsync(false, false, true, cancellationToken, localeKeyGroup, entityId);

            // Option rows get separate runs, one per option id. Their results are not part of the
            // return value, and each run starts and finishes the shared progress state again.
            if (includeOptions)
            {
                if (localeKeyGroup == "ProductAttribute")
                {
                    var optionSetIds = await _db.Value.ProductAttributeOptionsSets
                        .Where(x => x.ProductAttributeId == entityId)
                        .Select(x => x.Id)
                        .ToListAsync(cancellationToken);

                    var optionIds = await _db.Value.ProductAttributeOptions
                        .Where(x => optionSetIds.Contains(x.ProductAttributeOptionsSetId))
                        .Select(x => x.Id)
                        .ToListAsync(cancellationToken);

                    foreach (var id in optionIds)
                    {
                        await TranslateAsync(false, false, true, cancellationToken, "ProductAttributeOption", id);
                    }
                }
                else if (localeKeyGroup == "SpecificationAttribute")
                {
                    var optionIds = await _db.Value.SpecificationAttributeOptions
                        .Where(x => x.SpecificationAttributeId == entityId)
                        .Select(x => x.Id)
                        .ToListAsync(cancellationToken);

                    foreach (var id in optionIds)
                    {
                        await TranslateAsync(false, false, true, cancellationToken, "SpecificationAttributeOption", id);
                    }
                }
                else if (localeKeyGroup == "CheckoutAttribute")
                {
                    var optionIds = await _db.Value.CheckoutAttributeValues
                        .Where(x => x.CheckoutAttributeId == entityId)
                        .Select(x => x.Id)
                        .ToListAsync(cancellationToken);

                    foreach (var id in optionIds)
                    {
                        await TranslateAsync(false, false, true, cancellationToken, "CheckoutAttributeValue", id);
                    }
                }
            }

            return result;
        }
    }

}
