/*
 * Turns visible catalog products into embedding vectors and writes them to a vector store, one
 * point per product and language. Run first checks the settings and the embedding service, makes
 * sure the collection exists, and loads published languages plus id-keyed maps of categories and
 * manufacturers. It then counts the work and runs two phases. Phase 1 pages through every visible
 * product in the default language. Phase 2 handles, for each other language, only products that
 * have a localized name. Every batch passes through BuildEmbeddingText, EmbedAndUpsert and
 * UpdateProgress, and the store is flushed at the end. Progress is kept in static fields that
 * GetProgress exposes to callers that do not hold the task instance.
 */
using System.Text;
using QUALARA.HybridSearch.Configuration;
using QUALARA.HybridSearch.Services;
using QUALARA.HybridSearch.Services.Embedding;
using QUALARA.HybridSearch.Services.Vector;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Smartstore.Core.Catalog.Brands;
using Smartstore.Core.Catalog.Categories;
using Smartstore.Core.Catalog.Products;
using Smartstore.Core.Data;
using Smartstore.Core.Localization;
using Smartstore.Scheduling;
using Smartstore.Utilities;

namespace QUALARA.HybridSearch.Tasks
{
    /// <summary>
    /// Scheduled task that generates vector embeddings for all products
    /// and stores them in the vector store for hybrid search.
    /// </summary>
    public partial class VectorEmbeddingTask : ITask
    {
        /// <summary>
        /// Provides the switches read by Run: EnableVectorSearch, EmbeddingBatchSize and
        /// LowercaseEmbeddingText.
        /// </summary>
        private readonly HybridSearchSettings _settings;
        /// <summary>
        /// Character cap on the text built for one product; BuildEmbeddingText enforces it through
        /// both the full-description budget and a final cut.
        /// </summary>
        private const int MaxEmbeddingTextLength = 1500;
        /// <summary>
        /// Upper limit on the slice of plain-text full description appended, even when more of the
        /// character budget remains.
        /// </summary>
        private const int MaxFullDescriptionLength = 600;

        private readonly SmartDbContext _db;
        private readonly IEmbeddingService _embeddingService;
        private readonly IVectorStore _vectorStore;
        private readonly ILogger<VectorEmbeddingTask> _logger;

        // Progress tracking (static for shared access across tasks)
        private static int _progressPercent;
        /// <summary>
        /// These progress fields are static, so every instance of the task writes the same values
        /// and GetProgress reads the latest run's state.
        /// </summary>
        private static string _progressMessage = "";
        /// <summary>
        /// Set to true just before the main try block and reset in its finally block. An early
        /// return for disabled search or an unavailable service never sets it.
        /// </summary>
        private static bool _isRunning;

        public VectorEmbeddingTask(
            SmartDbContext db,
            HybridSearchSettings settings,
            IEmbeddingService embeddingService,
            IVectorStore vectorStore,
            ILogger<VectorEmbeddingTask> logger)
        {
            _db = db;
            _settings = settings;
            _embeddingService = embeddingService;
            _vectorStore = vectorStore;
            _logger = logger;
        }

        /// <summary>
        /// Returns a snapshot of the three static progress fields. They are read one after another,
        /// so the values can come from slightly different moments of a running task.
        /// </summary>
        public static (int Percent, string Message, bool IsRunning) GetProgress()
        {
            return (_progressPercent, _progressMessage, _isRunning);
        }

        public async Task Run(TaskExecutionContext ctx, CancellationToken cancelToken = default)
        {
            // Returns before any progress field changes, so GetProgress keeps showing the previous
            // run's values.
            if (!_settings.EnableVectorSearch)
            {
                _logger.LogInformation("VectorEmbeddingTask: Vector search is disabled.");
                return;
            }

            // Only the message is updated here, so an admin view polling GetProgress can show why
            // nothing ran, while IsRunning stays false.
            if (!_embeddingService.IsAvailable)
            {
                var info = $"Embedding-Service nicht verfuegbar ({_embeddingService.ProviderName}). " +
                           "Moegliche Ursachen: ONNX-Modell nicht gefunden, oder native onnxruntime.dll " +
                           "konnte nicht geladen werden (fehlende VC++ Runtime, 32-Bit App-Pool, falsches OS). " +
                           "Siehe Server-Log fuer Details.";
                _logger.LogWarning($"VectorEmbeddingTask: {info}");
                _progressMessage = info;
                return;
            }

            // Percent and message are reset together so a reader never pairs the old 100% with a
            // new run.
            _isRunning = true;
            _progressPercent = 0;
            _progressMessage = "Starte Vektor-Generierung...";

            try
            {
                // A zero or negative configured batch size falls back to 32 items per embedding
                // call.
                var batchSize = _settings.EmbeddingBatchSize > 0 ? _settings.EmbeddingBatchSize : 32;

                // Ensure vector store collection exists
                await _vectorStore.EnsureCollectionAsync(cancelToken);

                // Load languages ordered by display order (default language first)
                var languages = await _db.Languages
                    .AsNoTracking()
                    .Where(l => l.Published)
                    .OrderBy(l => l.DisplayOrder)
                    .Select(l => new { l.Id, l.Name, l.UniqueSeoCode })
                    .ToListAsync(cancelToken);

                // The default language is the first published language by DisplayOrder; with none
                // published this is 0. The later First lookup for the default language then
                // throws, and the general catch logs and rethrows that exception.
                var defaultLangId = languages.FirstOrDefault()?.Id ?? 0;

                // Load all category / manufacturer names once (keyed by id) so each
                // product can be enriched with cheap dictionary lookups instead of
                // touching navigation properties. Product name still comes from the
                // (possibly localized) LocalizedProperty row in each language branch.
                var allCategories = await _db.Categories.AsNoTracking()
                    .Where(c => !c.Deleted && c.Published)
                    .ToDictionaryAsync(c => c.Id, cancelToken);
                // Only non-deleted, published categories and manufacturers are loaded. A product
                // link to anything else finds no entry and is left out of the embedding text.
                var allManufacturers = await _db.Manufacturers.AsNoTracking()
                    .Where(m => !m.Deleted && m.Published)
                    .ToDictionaryAsync(m => m.Id, cancelToken);

                // Count total visible products (regardless of localization)
                var totalProducts = await _db.Products.AsNoTracking()
                    .CountAsync(p => !p.Deleted && p.Visibility <= ProductVisibility.SearchResults, cancelToken);

                // Count products that have at least one translation per non-default language.
                var translatedCounts = new Dictionary<int, int>();
                // For each non-default language this counts distinct product ids with a non-empty
                // localized Name. The count does not filter deleted or hidden products, so it can
                // be higher than the number Phase 2 actually processes.
                foreach (var lang in languages)
                {
                    if (lang.Id == defaultLangId) continue;

                    var count = await _db.LocalizedProperties.AsNoTracking()
                        .Where(lp => lp.LocaleKeyGroup == "Product"
                            && lp.LanguageId == lang.Id
                            && lp.LocaleKey == "Name"
                            && lp.LocaleValue != null && lp.LocaleValue != "")
                        .Select(lp => lp.EntityId)
                        .Distinct()
                        .CountAsync(cancelToken);

                    translatedCounts[lang.Id] = count;
                }

                // Total work is all visible products plus the translated counts. For example,
                // 1,000 products with 300 French and 0 Dutch names give 1,300 units. Because Phase
                // 2 can drop ids, the percent may stay below 100 until completion sets it.
                var totalWork = totalProducts + translatedCounts.Values.Sum();
                _logger.LogInformation(
                    "VectorEmbeddingTask: {Products} products, {Langs} language(s). " +
                    "Default ({DefaultLang}): all {Products}. Translations: {TranslatedBreakdown}. " +
                    "Total vectors to generate: {Total}.",
                    totalProducts,
                    languages.Count,
                    languages.FirstOrDefault()?.Name ?? "?",
                    totalProducts,
                    string.Join(", ", languages.Where(l => l.Id != defaultLangId)
                        .Select(l => $"{l.Name}: {translatedCounts.GetValueOrDefault(l.Id)}")),
                    totalWork);

                // Hardware-Check: einmal pro Lauf wird geloggt, welche Execution-Provider
                // tatsaechlich aktiv sind.
                if (_embeddingService is OnnxEmbeddingService onnxForLog)
                {
                    // Runs only when the service is the ONNX implementation: three benchmark runs
                    // whose warmup time, average time and active provider are only logged.
                    var (warmup, avg, active) = onnxForLog.RunBenchmark(3);
                    _logger.LogInformation(
                        "VectorEmbeddingTask HARDWARE CHECK: provider={Active}, warmup={WarmupMs}ms, avg={AvgMs}ms",
                        active, warmup, avg);
                }

                // Running totals across both phases. Failed counts products whose batch produced
                // no stored vectors.
                var totalGenerated = 0;
                var totalFailed = 0;
                var totalProcessed = 0;

                // ---- Phase 1: Default language - all products ----
                var defaultLang = languages.First(l => l.Id == defaultLangId);
                _logger.LogInformation(
                    "VectorEmbeddingTask: Phase 1 - Default language '{Lang}' (all {Count} products)...",
                    defaultLang.Name, totalProducts);

                // Uses keyset paging: each query asks for ids greater than the last seen id in
                // ascending order, so no offset is needed. Products added or removed mid-run do
                // not shift later pages.
                var lastId = 0;
                while (!cancelToken.IsCancellationRequested)
                {
                    var products = await LoadProductBatch(lastId, batchSize, cancelToken);
                    // An empty page means all ids have been passed, and it is the only normal exit
                    // from this loop apart from cancellation.
                    if (products.Count == 0) break;

                    // The batch is ordered by id, so its last element holds the highest id and is
                    // the cursor for the next page.
                    lastId = products.Last().Id;

                    var texts = new List<string>(products.Count);
                    var names = new List<string>(products.Count);
                    foreach (var product in products)
                    {
                        string rawText = BuildEmbeddingText(
                            product, product.Name, product.ShortDescription,
                            product.FullDescription, product.MetaDescription,
                            allCategories, allManufacturers);
                        // Optional: lowercase the whole embedding text.
                        texts.Add(_settings.LowercaseEmbeddingText
                            ? EmbeddingQueryNormalizer.Normalize(rawText)
                            : rawText);
                        // Names are collected at the same index as texts so EmbedAndUpsert can
                        // pair them with products by position; a null name becomes an empty
                        // string.
                        names.Add(product.Name ?? "");
                    }

                    // EmbedAndUpsert returns either the whole batch size or 0, so the difference
                    // counts the batch as fully failed.
                    var generated = await EmbedAndUpsert(products, texts, names, defaultLangId, cancelToken);
                    totalGenerated += generated;
                    totalFailed += products.Count - generated;
                    totalProcessed += products.Count;
                    UpdateProgress(totalProcessed, totalWork, totalGenerated, defaultLang.Name);
                    // The scheduler context may be null, in which case only the static progress
                    // fields are updated.
                    ctx?.SetProgress(totalProcessed, totalWork, _progressMessage);
                }

                // ---- Phase 2: Non-default languages - only localized products ----
                foreach (var lang in languages.Where(l => l.Id != defaultLangId))
                {
                    // Cancellation is checked between languages and between batches, so a
                    // requested stop ends the loops quietly instead of throwing from here.
                    if (cancelToken.IsCancellationRequested) break;

                    // A language with no translated names is skipped entirely, so its products get
                    // no vectors for that language id.
                    var langCount = translatedCounts.GetValueOrDefault(lang.Id);
                    if (langCount == 0)
                    {
                        _logger.LogInformation(
                            "VectorEmbeddingTask: Skipping language '{Lang}' - no translated products.",
                            lang.Name);
                        continue;
                    }

                    _logger.LogInformation(
                        "VectorEmbeddingTask: Phase 2 - Language '{Lang}' ({Count} translated products)...",
                        lang.Name, langCount);

                    // Load product IDs that have translations for this language
                    var localizedIds = await _db.LocalizedProperties.AsNoTracking()
                        .Where(lp => lp.LocaleKeyGroup == "Product"
                            && lp.LanguageId == lang.Id
                            && lp.LocaleKey == "Name"
                            && lp.LocaleValue != null && lp.LocaleValue != "")
                        .Select(lp => lp.EntityId)
                        .Distinct()
                        .OrderBy(id => id)
                        .ToListAsync(cancelToken);

                    // Walks the sorted id list in slices of batchSize. With 70 ids and a batch
                    // size of 32, i takes 0, 32 and 64, giving slices of 32, 32 and 6 ids.
                    for (var i = 0; i < localizedIds.Count && !cancelToken.IsCancellationRequested; i += batchSize)
                    {
                        // Skip and Take run in memory on the already loaded id list; only this
                        // slice is sent to the product query below.
                        var batchIds = localizedIds.Skip(i).Take(batchSize).ToList();

                        // Uses the same includes as LoadProductBatch so BuildEmbeddingText sees
                        // categories, manufacturers, tags and specifications. The filter drops
                        // deleted or hidden ids that still have localized names.
                        var products = await _db.Products.AsNoTracking()
                            .AsSplitQuery()
                            .Include(x => x.ProductCategories)
                            .Include(x => x.ProductManufacturers)
                            .Include(x => x.ProductTags)
                            .Include(x => x.ProductSpecificationAttributes)
                                .ThenInclude(x => x.SpecificationAttributeOption)
                                    .ThenInclude(x => x.SpecificationAttribute)
                            .Where(p => batchIds.Contains(p.Id) && !p.Deleted
                                && p.Visibility <= ProductVisibility.SearchResults)
                            .ToListAsync(cancelToken);

                        // Skips a slice whose ids were all filtered out. Progress is not advanced
                        // for it, which is another way the processed count can fall short of the
                        // total work.
                        if (products.Count == 0) continue;

                        // Load localized names/descriptions for this language.
                        // Missing or null values fall back to the default-language properties.
                        var productIds = products.Select(p => p.Id).ToList();
                        // Fetches, in one query per batch, the four localized product fields used
                        // in the embedding text for this language.
                        var localizedProps = await _db.LocalizedProperties.AsNoTracking()
                            .Where(lp => lp.LocaleKeyGroup == "Product"
                                && productIds.Contains(lp.EntityId)
                                && lp.LanguageId == lang.Id
                                && (lp.LocaleKey == "Name" || lp.LocaleKey == "ShortDescription"
                                    || lp.LocaleKey == "FullDescription" || lp.LocaleKey == "MetaDescription"))
                            .ToListAsync(cancelToken);

                        // Maps product id to locale key to value. If duplicate rows exist for the
                        // same key, the last one read wins.
                        var localizedMap = new Dictionary<int, Dictionary<string, string>>();
                        foreach (var lp in localizedProps)
                        {
                            if (!localizedMap.TryGetValue(lp.EntityId, out var dict))
                            {
                                dict = new Dictionary<string, string>(4);
                                localizedMap[lp.EntityId] = dict;
                            }
                            dict[lp.LocaleKey] = lp.LocaleValue;
                        }

                        var texts = new List<string>(products.Count);
                        var names = new List<string>(products.Count);
                        foreach (var product in products)
                        {
                            // A product without any localized row gets null here, and every field
                            // below then falls back to its default-language value.
                            var locProps = localizedMap.GetValueOrDefault(product.Id);
                            // Fallback applies only when the key is missing or its value is null.
                            // A localized empty ShortDescription stays empty, so
                            // BuildEmbeddingText omits that section instead of using the default
                            // text.
                            var name = locProps?.GetValueOrDefault("Name") ?? product.Name;
                            var shortDesc = locProps?.GetValueOrDefault("ShortDescription") ?? product.ShortDescription;
                            var fullDesc = locProps?.GetValueOrDefault("FullDescription") ?? product.FullDescription;
                            var metaDesc = locProps?.GetValueOrDefault("MetaDescription") ?? product.MetaDescription;

                            string rawText = BuildEmbeddingText(product, name, shortDesc, fullDesc, metaDesc, allCategories, allManufacturers);
                            texts.Add(_settings.LowercaseEmbeddingText
                                ? EmbeddingQueryNormalizer.Normalize(rawText)
                                : rawText);
                            // Stores the localized name as point payload, falling back to the
                            // default name and then to an empty string.
                            names.Add(name ?? product.Name ?? "");
                        }

                        // Same pipeline as Phase 1, but points carry this language's id, so one
                        // product can have one point per language.
                        var generated = await EmbedAndUpsert(products, texts, names, lang.Id, cancelToken);
                        totalGenerated += generated;
                        totalFailed += products.Count - generated;
                        totalProcessed += products.Count;
                        UpdateProgress(totalProcessed, totalWork, totalGenerated, lang.Name);
                        ctx?.SetProgress(totalProcessed, totalWork, _progressMessage);
                    }
                }

                // Flush remaining buffered upserts before declaring completion
                await _vectorStore.FlushAsync(cancelToken);

                // Reached only after the flush succeeds. Percent is forced to 100 even when some
                // batches failed; the failure count appears in the message.
                _progressPercent = 100;
                _progressMessage = $"Fertig: {totalGenerated:N0} Vektoren ({languages.Count} Sprachen), {totalFailed:N0} fehlgeschlagen.";
                _logger.LogInformation(
                    "VectorEmbeddingTask: Done. {Generated} vectors across {Langs} languages, {Failed} failed.",
                    totalGenerated, languages.Count, totalFailed);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is not rethrown, so the task ends normally with this message and
                // the percent left at its last value.
                _progressMessage = "Abgebrochen.";
            }
            catch (Exception ex)
            {
                // The error message is kept for GetProgress and the exception is rethrown so the
                // scheduler records the run as failed.
                _progressMessage = $"Fehler: {ex.Message}";
                _logger.LogError(ex, "VectorEmbeddingTask: Unexpected error.");
                throw;
            }
            finally
            {
                // Runs on success, cancellation and error alike, so IsRunning never stays true
                // after the method exits.
                _isRunning = false;
            }
        }

        /// <summary>
        /// Loads a batch of products WITHOUT localization.
        /// Returns original (default-language) properties.
        /// </summary>
        private async Task<List<Product>> LoadProductBatch(int lastId, int batchSize, CancellationToken ct)
        {
            // Split queries send each included collection as a separate SQL query, which avoids a
            // row explosion from joining several collections at once. Ordering by id is what makes
            // the lastId cursor in Run correct.
            return await _db.Products.AsNoTracking()
                .AsSplitQuery()
                .Include(x => x.ProductCategories)
                .Include(x => x.ProductManufacturers)
                .Include(x => x.ProductTags)
                .Include(x => x.ProductSpecificationAttributes)
                    .ThenInclude(x => x.SpecificationAttributeOption)
                        .ThenInclude(x => x.SpecificationAttribute)
                .Where(p => !p.Deleted
                    && p.Id > lastId
                    && p.Visibility <= ProductVisibility.SearchResults)
                .OrderBy(p => p.Id)
                .Take(batchSize)
                .ToListAsync(ct);
        }

        /// <summary>
        /// Embeds batch of products and upserts to the vector store.
        /// </summary>
        private async Task<int> EmbedAndUpsert(
            List<Product> products, List<string> texts, List<string> names,
            int languageId, CancellationToken ct)
        {
            // The batch succeeds or fails as a whole: any exception from embedding or upserting
            // makes the method return 0 for every product in it.
            try
            {
                // Embeds all texts in one call; texts must be index-aligned with products and
                // names, as both phases build them.
                var embeddings = await _embeddingService.GenerateBatchEmbeddingsAsync(texts, ct);

                // A result count that differs from the product count cannot be paired by index, so
                // nothing is stored and 0 is returned without a log entry.
                if (embeddings.Length != products.Count)
                    return 0;

                // Each point pairs product i with embedding i and name i, and also stores the
                // language id, price and Published flag.
                var points = new VectorPoint[products.Count];
                for (var i = 0; i < products.Count; i++)
                {
                    // Price is converted from decimal to double for the point payload.
                    points[i] = new VectorPoint(
                        products[i].Id,
                        languageId,
                        embeddings[i],
                        names[i],
                        (double)products[i].Price,
                        products[i].Published
                    );
                }

                // Stored points may be buffered by the store until the final flush in Run.
                await _vectorStore.UpsertBatchAsync(points, ct);
                // Equals products.Count here, because of the length check above.
                return embeddings.Length;
            }
            catch (Exception ex)
            {
                // This also catches OperationCanceledException, so cancellation during embedding
                // counts the batch as failed, and the caller's loop then stops on its token check.
                _logger.LogError(ex, "VectorEmbeddingTask: Batch embed failed for {Count} products (lang {Lang}).",
                    products.Count, languageId);
                return 0;
            }
        }

        /// <summary>
        /// Updates the static progress fields and the info message shown in
        /// the admin view while the long-running task is busy.
        /// </summary>
        private void UpdateProgress(int processed, int totalWork, int generated, string langName)
        {
            // Integer percent with truncation: 650 processed of 1,300 gives 50, and 1,299 of 1,300
            // gives 99. A zero total yields 0 instead of dividing by zero.
            _progressPercent = totalWork > 0 ? (int)(processed * 100.0 / totalWork) : 0;
            _progressMessage = $"{processed:N0} / {totalWork:N0} ({generated:N0} Vektoren, Sprache: {langName})";
        }

        /// <summary>
        /// Builds the text that gets embedded for one product. Combines the product's
        /// name, descriptions, plus rich structured context — categories, manufacturer,
        /// tags, key specifications — so semantic search can match on category/topic
        /// queries.
        ///
        /// Categories/Manufacturers come from pre-loaded dictionaries keyed by ID, so
        /// Smartstore-specific `Published` flags stay respected without N+1 queries.
        /// </summary>
        private static string BuildEmbeddingText(
            Product product,
            string? name,
            string? shortDescription,
            string? fullDescription,
            string? metaDescription,
            Dictionary<int, Category> categories,
            Dictionary<int, Smartstore.Core.Catalog.Brands.Manufacturer> manufacturers)
        {
            // Pre-allocate a 1500-char budget.
            var sb = new StringBuilder(MaxEmbeddingTextLength);

            // Primary text: localized name
            if (!string.IsNullOrWhiteSpace(name))
            {
                sb.Append(name);
                sb.Append('.');
            }

            // Category path(s) — visible only if category exists & is published.
            if (product.ProductCategories != null && product.ProductCategories.Count > 0)
            {
                // Keeps up to three names of linked categories that appear in the preloaded map,
                // in the order of ProductCategories, and joins them with " > ".
                var catNames = product.ProductCategories
                    .Where(pc => categories.TryGetValue(pc.CategoryId, out var c) && c.Published)
                    .Select(pc => categories[pc.CategoryId].Name)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Take(3)
                    .ToArray();

                if (catNames.Length > 0)
                {
                    sb.Append(" Kategorie: ");
                    sb.Append(string.Join(" > ", catNames));
                    sb.Append('.');
                }
            }

            // Manufacturer / brand
            if (product.ProductManufacturers != null && product.ProductManufacturers.Count > 0)
            {
                // Uses only the first linked manufacturer that is in the map and has a non-blank
                // name; any others are ignored.
                var brand = product.ProductManufacturers
                    .Where(pm => manufacturers.TryGetValue(pm.ManufacturerId, out var m) && m.Published)
                    .Select(pm => manufacturers[pm.ManufacturerId].Name)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .FirstOrDefault();

                if (!string.IsNullOrWhiteSpace(brand))
                {
                    sb.Append(" Hersteller: ");
                    sb.Append(brand);
                    sb.Append('.');
                }
            }

            // Short description (already a summary; include before long description)
            if (!string.IsNullOrWhiteSpace(shortDescription))
            {
                // HTML is reduced to plain text first. A period is added only when the text does
                // not already end with one, so sentences stay separated.
                var plain = HtmlContentHelper.ExtractPlainText(shortDescription);
                if (!string.IsNullOrWhiteSpace(plain))
                {
                    sb.Append(' ');
                    sb.Append(plain);
                    if (!plain.EndsWith('.')) sb.Append('.');
                }
            }

            // Meta description as a condensed summary.
            if (!string.IsNullOrWhiteSpace(metaDescription))
            {
                // Meta description is handled the same way as the short description and follows it
                // in the text.
                var meta = HtmlContentHelper.ExtractPlainText(metaDescription);
                if (!string.IsNullOrWhiteSpace(meta))
                {
                    sb.Append(' ');
                    sb.Append(meta);
                    if (!meta.EndsWith('.')) sb.Append('.');
                }
            }

            // Tags — small, high-signal vocabulary (published tags only)
            if (product.ProductTags != null && product.ProductTags.Count > 0)
            {
                // At most eight published, non-blank tag names, in the order of the product's tag
                // collection.
                var tags = product.ProductTags
                    .Where(t => t.Published && !string.IsNullOrWhiteSpace(t.Name))
                    .Select(t => t.Name)
                    .Take(8)
                    .ToArray();

                if (tags.Length > 0)
                {
                    sb.Append(" Tags: ");
                    sb.Append(string.Join(", ", tags));
                    sb.Append('.');
                }
            }

            // Specifications - key/value pairs only
            if (product.ProductSpecificationAttributes != null && product.ProductSpecificationAttributes.Count > 0)
            {
                // Collects "attribute: option" pairs, skipping entries with a missing option or a
                // blank name or value, and stops after eight pairs.
                var specs = new List<string>();
                foreach (var spec in product.ProductSpecificationAttributes)
                {
                    var option = spec.SpecificationAttributeOption;
                    if (option == null) continue;

                    var specName = option.SpecificationAttribute?.Name;
                    var specValue = option.Name;
                    if (string.IsNullOrWhiteSpace(specName) || string.IsNullOrWhiteSpace(specValue)) continue;

                    specs.Add($"{specName}: {specValue}");

                    if (specs.Count >= 8) break; // Limit specs to keep text manageable
                }

                if (specs.Count > 0)
                {
                    sb.Append(" Eigenschaften: ");
                    sb.Append(string.Join(". ", specs));
                    sb.Append('.');
                }
            }

            // Full description (longest section, fill remaining budget)
            if (!string.IsNullOrWhiteSpace(fullDescription) && sb.Length < (MaxEmbeddingTextLength - 100))
            {
                // The full description is added last and only when at least 100 characters of the
                // 1,500 budget remain.
                var plain = HtmlContentHelper.ExtractPlainText(fullDescription);
                if (!string.IsNullOrWhiteSpace(plain))
                {
                    // Limit to the remaining budget
                    var remaining = MaxEmbeddingTextLength - sb.Length - 1;
                    var maxDescLength = Math.Min(MaxFullDescriptionLength, remaining);
                    if (plain.Length > maxDescLength)
                    {
                        // A range slice cuts at the character position, so the text can end
                        // mid-word.
                        plain = plain[..maxDescLength];
                    }
                    sb.Append(' ');
                    sb.Append(plain);
                }
            }

            // Truncate if too long
            if (sb.Length > MaxEmbeddingTextLength)
            {
                // Catches text that was already over budget before the full description, for
                // example a very long name or short description, none of which are capped
                // individually.
                sb.Length = MaxEmbeddingTextLength;
            }

            // The caller may still lowercase this string through EmbeddingQueryNormalizer before
            // embedding, depending on settings.
            return sb.ToString();
        }
    }
}
