/*
 * Builds, updates and deletes the Lucene index for a scope, and persists a subset of its IndexInfo
 * as JSON in the index folder. BuildIndexAsync prepares the store, collects changed data through
 * the scope's collector and writes it segment by segment under one acquired writer. It then
 * applies the backlog deletes and the extra units, purges the backlog and optionally force-merges.
 * Finally it rebuilds the spell checker, saves the info and clears the metadata caches. Progress
 * is published through static fields that GetProgress reads, so it is shared by every instance.
 * GetIndexInfoAsync lays the saved JSON over the scope's default info, and SaveIndexInfoAsync
 * writes that JSON back.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Smartstore.Core.Search.Indexing;
using Smartstore.Scheduling;
using Smartstore.Utilities;

namespace QUALARA.HybridSearch.Services.Indexing
{
    public partial class LuceneIndexingService : IIndexingService
    {
        private readonly Configuration.HybridSearchSettings _settings;
        private readonly IIndexScopeManager _scopeManager;
        private readonly IIndexProvider _indexProvider;
        private readonly IIndexBacklogService _backlogService;
        private readonly ILogger<LuceneIndexingService> _logger;
        private readonly Smartstore.Core.Search.Facets.IFacetMetadataStorage _metadataStorage;
        private readonly GigaSearchService _gigaSearch;
        /// <summary>
        /// These fields are static, so a progress poll from any instance sees the current build.
        /// The percentage stays at 99 or below until the build finishes, because only the success
        /// path sets 100.
        /// </summary>
        private static int _progressPercent;
        private static string _progressMessage;
        private static bool _isRunning;

        /// <summary>
        /// Returns the three static values as they are at the moment of the call.
        /// </summary>
        public static (int Percent, string Message, bool IsRunning) GetProgress()
            => (_progressPercent, _progressMessage, _isRunning);

        public LuceneIndexingService(
            IIndexScopeManager scopeManager,
            IIndexProvider indexProvider,
            IIndexBacklogService backlogService,
            Configuration.HybridSearchSettings settings,
            ILogger<LuceneIndexingService> logger,
            Smartstore.Core.Search.Facets.IFacetMetadataStorage metadataStorage,
            GigaSearchService gigaSearch)
        {
            _metadataStorage = metadataStorage;
            _gigaSearch = gigaSearch;
            _scopeManager = scopeManager;
            _indexProvider = indexProvider;
            _backlogService = backlogService;
            _settings = settings;
            _logger = logger;
        }

        /// <summary>
        /// Only the exact, case-sensitive command "rebuild" triggers a full rebuild; any other
        /// value, including null, runs an incremental update.
        /// </summary>
        public async Task BuildIndexAsync(string scope, TaskExecutionContext context, string command, CancellationToken cancelToken = default)
        {
            var scopeInstance = _scopeManager.GetIndexScope(scope);
            if (scopeInstance == null)
            {
                _logger.LogWarning("HybridSearch: Index scope '{Scope}' not found.", scope);
                return;
            }

            // The info is loaded before the store is touched, so an update still sees
            // LastIndexedUtc and LastAddedDocumentId from the previous run.
            var info = await GetIndexInfoAsync(scope);
            var indexStore = _indexProvider.GetIndexStore(scope);
            var collector = scopeInstance.GetCollector();
            var forceClear = command == "rebuild";

            var sw = Stopwatch.StartNew();
            _logger.LogInformation("HybridSearch: Starting index {Mode} for scope '{Scope}'.", forceClear ? "rebuild" : "update", scope);

            // The progress fields are reset before the try, so a poll during collection already
            // reports 0 and the mode message.
            _isRunning = true;
            _progressPercent = 0;
            _progressMessage = forceClear ? "Rebuilding..." : "Updating...";

            try
            {
                info.Status = forceClear ? IndexingStatus.Rebuilding : IndexingStatus.Updating;

                // Delete old index before rebuilding to prevent duplicates.
                if (forceClear)
                {
                    // An existing index is emptied; a missing one is created so that the writer
                    // has a target.
                    if (indexStore.Exists)
                    {
                        indexStore.Clear();
                    }
                    else
                    {
                        indexStore.CreateIfNotExists();
                    }
                }
                else
                {
                    // For incremental updates: ensure store exists even if empty.
                    indexStore.CreateIfNotExists();
                }

                var writerContext = await collector.CreateWriterContextAsync(AcquirementReason.Indexing, context, cancelToken);

                // A rebuild passes no date and id 0 as the starting point; an update passes the
                // values saved by the previous run.
                var lastDate = forceClear ? (DateTime?)null : info.LastIndexedUtc;
                var lastIdValue = forceClear ? 0 : info.LastAddedDocumentId;
                var collectorResult = await collector.CollectAsync(writerContext, lastDate, lastIdValue);

                // Use AcquireWriter (not GetIndexWriter) so the writer is acquired
                // and released through the store.
                using (indexStore.AcquireWriter(writerContext))
                {
                    await ProcessSegmenterAsync(indexStore, collectorResult.Segmenter, cancelToken);

                    // Entities deleted since the last run are in the backlog only (the collector skips them).
                    var deleted = (await _backlogService.GetBacklogAsync(scope, cancelToken: cancelToken))
                        .Where(x => x.OperationType == IndexOperationType.Delete)
                        .Select(x => (IIndexDocument)new IndexDocument(x.EntityId, info.DocumentType))
                        .ToList();
                    if (deleted.Count > 0)
                    {
                        indexStore.DeleteDocuments(deleted);
                    }

                    // Process extra index units
                    _logger.LogWarning("HybridSearch INDEX: Processing {Count} extra units.", collectorResult.ExtraIndexUnits.Count);
                    foreach (var unit in collectorResult.ExtraIndexUnits)
                    {
                        _logger.LogWarning("HybridSearch INDEX: Extra unit doctype='{DocType}', totalDocs={Total}, segmentSize={Size}",
                            unit.DocumentType, unit.Segmenter.TotalDocuments, unit.Segmenter.SegmentSize);
                        // On a rebuild, all documents of the unit's type are removed before its
                        // segments are written; an update leaves them in place and applies only
                        // the segment's own save and delete operations.
                        if (forceClear)
                        {
                            indexStore.DeleteDocuments(unit.DocumentType);
                        }
                        await ProcessSegmenterAsync(indexStore, unit.Segmenter, cancelToken);
                    }
                }

                // Purge completed or stale backlogs.
                await _backlogService.PurgeAsync(scope, cancelToken);

                // Merging to one segment runs only on a rebuild, only when the setting is on and
                // only for a LuceneIndexStore.
                if (forceClear && _settings.ForceMergeAfterRebuild && indexStore is LuceneIndexStore luceneStore)
                {
                    _progressMessage = "Merging segments...";
                    _logger.LogInformation("HybridSearch: Running forceMerge(1) to consolidate segments...");
                    luceneStore.ForceMerge();
                    _logger.LogInformation("HybridSearch: forceMerge completed.");
                }

                if (indexStore is LuceneIndexStore luceneIndexStore)
                {
                    // Always rebuild SpellChecker so the did-you-mean vocabulary
                    // stays in sync with the indexed documents.
                    _progressMessage = "Building SpellChecker...";
                    _logger.LogInformation("HybridSearch: Populating SpellChecker index for scope '{Scope}'.", scope);
                    luceneIndexStore.PopulateSpellChecker();
                }

                // Only the success path sets 100, after merging and the spell checker.
                _progressPercent = 100;
                _progressMessage = "Done";

                sw.Stop();
                // The timestamp is taken when the work is done, and the next update passes it to
                // the collector as its lower bound.
                info.LastIndexedUtc = DateTime.UtcNow;
                info.LastIndexingDuration = sw.Elapsed;
                info.DocumentCount = indexStore.GetDocumentCount();
                info.IndexSize = await indexStore.GetIndexSizeAsync();
                info.Fields = indexStore.GetAllFields();
                info.Status = IndexingStatus.Idle;
                info.Error = null;
                // The info is persisted before the caches are cleared, with Status Idle and Error
                // reset after a successful run.
                await SaveIndexInfoAsync(info);

                // Cached facet metadata and lookups belong to the old index.
                (_metadataStorage as LuceneMetadataStorage)?.ClearCache(scope);
                _gigaSearch.ClearCache();

                _logger.LogInformation(
                    "HybridSearch: Index {Mode} completed for '{Scope}'. Docs: {Count}, Duration: {Duration}ms.",
                    forceClear ? "rebuild" : "update", scope, info.DocumentCount, sw.ElapsedMilliseconds);
            }
            catch (OperationCanceledException)
            {
                info.Status = IndexingStatus.Idle;
                _isRunning = false;
                _progressMessage = "Cancelled";
                throw;
            }
            catch (Exception ex)
            {
                // The error text goes both to the info and to the progress message, and the
                // rethrow lets the caller see the failure.
                info.Status = IndexingStatus.Idle;
                info.Error = ex.Message;
                _isRunning = false;
                _progressMessage = "Error: " + ex.Message;
                _logger.LogError(ex, "HybridSearch: Indexing failed for scope '{Scope}'.", scope);
                throw;
            }
            finally
            {
                // The finally block clears the running flag on every path, including the rethrows
                // above.
                _isRunning = false;
            }
        }

        /// <summary>
        /// Drains the segmenter and applies each segment's operations to the store while updating
        /// the static progress.
        /// </summary>
        private async Task ProcessSegmenterAsync(IIndexStore store, IIndexDataSegmenter segmenter, CancellationToken cancelToken)
        {
            var totalDocs = segmenter.TotalDocuments;
            var processed = 0;

            // Iterate until the segmenter signals there are no more segments to read.
            while (segmenter.ReadNextSegment())
            {
                // Cancellation is checked once per segment, so a segment that has already started
                // is written in full.
                cancelToken.ThrowIfCancellationRequested();
                var segment = (await segmenter.GetCurrentSegmentAsync()).ToList();

                if (segment.Count == 0)
                    continue;

                // Within a segment, documents to index are saved first and deletions run
                // afterwards.
                var saveDocs = segment
                    .Where(x => x.OperationType == IndexOperationType.Index)
                    .Select(x => x.Document)
                    .ToList();

                var deleteDocs = segment
                    .Where(x => x.OperationType == IndexOperationType.Delete)
                    .Select(x => x.Document)
                    .ToList();

                if (saveDocs.Count > 0)
                {
                    store.SaveDocuments(saveDocs);
                }

                if (deleteDocs.Count > 0)
                {
                    store.DeleteDocuments(deleteDocs);
                }

                processed += segment.Count;
                // For example, 1,500 of 2,000 gives 75, while 2,000 of 2,000 gives 100, which is
                // capped to 99. The long cast keeps processed*100 from overflowing int on large
                // counts, and a total of 0 reports 0.
                _progressPercent = totalDocs > 0 ? Math.Min(99, (int)((long)processed * 100 / totalDocs)) : 0;
                _progressMessage = $"{processed:N0} / {totalDocs:N0}";
            }
        }

        public async Task DeleteIndexAsync(string scope, CancellationToken cancelToken = default)
        {
            var indexStore = _indexProvider.GetIndexStore(scope);
            await indexStore.DeleteAsync();
            _logger.LogInformation("HybridSearch: Index deleted for scope '{Scope}'.", scope);
        }

        // ─────────────────────────────── INFO ────────────────────────────────

        public async Task<IndexInfo> GetIndexInfoAsync(string scope, bool force = false)
        {
            var scopeInstance = _scopeManager.GetIndexScope(scope);
            if (scopeInstance == null)
            {
                return null;
            }

            // The scope's default info is the base. PopulateObject overwrites only the properties
            // present in the JSON, so Status, Fields and Scope keep their defaults.
            var info = scopeInstance.GetIndexInfo();
            var infoPath = GetIndexInfoPath(scope);
            // The path is null when the store is not a LuceneIndexStore, and then no file is read.
            if (infoPath != null && File.Exists(infoPath))
            {
                Newtonsoft.Json.JsonConvert.PopulateObject(await File.ReadAllTextAsync(infoPath), info);
            }

            // With force, the live figures come from the store itself: Idle when the index exists,
            // Unavailable when it does not.
            if (force)
            {
                var indexStore = _indexProvider.GetIndexStore(scope);

                if (indexStore.Exists)
                {
                    info.DocumentCount = indexStore.GetDocumentCount();
                    info.IndexSize = indexStore.GetIndexSizeAsync().GetAwaiter().GetResult();
                    info.Fields = indexStore.GetAllFields();
                    info.Status = IndexingStatus.Idle;
                }
                else
                {
                    info.Status = IndexingStatus.Unavailable;
                }
            }

            return info;
        }

        public async Task SaveIndexInfoAsync(IndexInfo info)
        {
            // Kept beside the index, so it goes with a deleted index.
            var infoPath = GetIndexInfoPath(info.Scope);
            if (infoPath != null)
            {
                // Only these six values are written, so Status, Fields and Scope are not persisted
                // and come from the scope's default info on the next load.
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(new { info.LastIndexedUtc, info.LastAddedDocumentId, info.LastIndexingDuration, info.DocumentCount, info.IndexSize, info.Error });
                // The directory is created first because the index folder may not exist yet.
                Directory.CreateDirectory(Path.GetDirectoryName(infoPath));
                await File.WriteAllTextAsync(infoPath, json);
            }
            // IsModified is cleared even when no path exists and nothing was written.
            info.IsModified = false;
        }

        /// <summary>
        /// The info file sits in the store's IndexPath as indexinfo.json; other store types give
        /// null, which turns off both loading and saving.
        /// </summary>
        private string GetIndexInfoPath(string scope)
            => _indexProvider.GetIndexStore(scope) is LuceneIndexStore store ? Path.Combine(store.IndexPath, "indexinfo.json") : null;
    }
}
