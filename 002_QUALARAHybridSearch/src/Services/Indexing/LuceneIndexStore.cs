/*
 * Keeps one Lucene index for a scope in a folder on disk and turns Smartstore index documents into
 * Lucene documents with stored, searchable, sort and facet fields. A lazily opened memory-mapped
 * directory, one IndexWriter and one SearcherManager make up the shared state, and every method
 * reads or replaces these three fields. Writes go through EnsureWriter, which also switches
 * searching to the writer so that refreshed searchers see uncommitted changes. Each write path
 * ends in Commit, which writes to disk and refreshes the searcher. A spell-checker index is built
 * into a subfolder of the same folder from the name fields of the committed index.
 */
using System.Collections.Concurrent;
using System.Globalization;
using QUALARA.HybridSearch.Configuration;
using QUALARA.HybridSearch.Services.Analysis;
using Lucene.Net.Analysis.Miscellaneous;
using Lucene.Net.Documents;
using Lucene.Net.Facet;
using Lucene.Net.Facet.SortedSet;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Search.Spell;
using Lucene.Net.Store;
using Lucene.Net.Util;
using Smartstore.Core.Search;
using Smartstore.Core.Search.Indexing;
using Microsoft.Extensions.Logging;
using Smartstore.Utilities;

namespace QUALARA.HybridSearch.Services.Indexing;

/// <summary>
/// Lucene.NET implementation of Smartstore <see cref="IIndexStore"/>.
/// Manages the Lucene index for a specific scope (storefront/backstage).
/// </summary>
public partial class LuceneIndexStore : IIndexStore
{
    private readonly HybridSearchSettings _settings;
    /// <summary>
    /// Compatibility version passed to the writer config, the analyzers and the spell checker's
    /// writer config, so they all share one Lucene format.
    /// </summary>
    private const LuceneVersion LUCENE_VERSION = LuceneVersion.LUCENE_48;
    private readonly string _indexPath;
    private readonly string _scope;
    private readonly ILogger _logger;

    /// <summary>
    /// Opened on first use by GetDirectory and cached until ResetSearcher or DeleteAsync disposes
    /// it and sets it to null.
    /// </summary>
    private FSDirectory? _directory;
    private IndexWriter? _writer;
    /// <summary>
    /// Opened on the directory when a search comes before any write, and replaced by a writer-based
    /// manager once EnsureWriter runs.
    /// </summary>
    private SearcherManager? _searcherManager;

    /// <summary>
    /// Static, so every store instance in the process shares the same facet dimension settings.
    /// </summary>
    private static readonly FacetsConfig _facetsConfig = CreateFacetsConfig();

    public LuceneIndexStore(string indexPath, string scope, HybridSearchSettings settings, ILogger logger)
    {
        _indexPath = indexPath;
        _scope = scope;
        _settings = settings;
        _logger = logger;
        IndexInfo = new IndexInfo(scope);
    }

    public IndexInfo IndexInfo { get; }

    public string IndexPath => _indexPath;

    // ==================================================================
    // Analyzer
    // ==================================================================

    internal PerFieldAnalyzerWrapper CreateAnalyzer(string? defaultLanguageCode = null, IEnumerable<(string Field, string LanguageCode)>? additionalLanguages = null)
    {
        // A null language code falls back to "de"; the per-field language pairs are handed on only
        // when a list is given.
        var code = defaultLanguageCode ?? "de";
        if (additionalLanguages != null)
        {
            return AnalyzerFactory.CreatePerFieldAnalyzer(LUCENE_VERSION, code, additionalLanguages);
        }
        return AnalyzerFactory.CreatePerFieldAnalyzer(LUCENE_VERSION, code);
    }

    // ==================================================================
    // Exists
    // ==================================================================

    public bool Exists
    {
        get
        {
            try
            {
                // Checks the folder first, so that asking whether an index exists does not go
                // through GetDirectory, which would create the folder. Any I/O or Lucene error
                // while probing counts as no index.
                return System.IO.Directory.Exists(_indexPath) && DirectoryReader.IndexExists(GetDirectory());
            }
            catch
            {
                return false;
            }
        }
    }

    // ==================================================================
    // Directory & Writer management
    // ==================================================================

    internal FSDirectory GetDirectory()
    {
        // The folder is created before the directory is opened, so this call also works for an
        // index path that does not exist yet.
        if (_directory == null)
        {
            System.IO.Directory.CreateDirectory(_indexPath);
            _directory = new MMapDirectory(new DirectoryInfo(_indexPath));
        }

        return _directory;
    }

    private IndexWriterConfig CreateWriterConfig()
    {
        // MaxClauseCount is a static Lucene setting, so raising it here lifts the clause limit for
        // every BooleanQuery in the process, not just for this store.
        BooleanQuery.MaxClauseCount = int.MaxValue;

        // No default analyzer is set, so SaveDocuments passes an analyzer with each UpdateDocument
        // call. CREATE_OR_APPEND opens an existing index or starts a new one.
        var config = new IndexWriterConfig(LUCENE_VERSION, null)
        {
            OpenMode = OpenMode.CREATE_OR_APPEND,
            RAMBufferSizeMB = 256.0
        };

        var mergePolicy = new TieredMergePolicy
        {
            MaxMergeAtOnce = 10,
            SegmentsPerTier = 10.0,
            MaxMergedSegmentMB = 5120.0,
            FloorSegmentMB = 2.0,
        };
        config.MergePolicy = mergePolicy;

        return config;
    }

    private void EnsureWriter()
    {
        // Reuses the open writer; a closed or missing one is rebuilt below.
        if (_writer != null && !_writer.IsClosed)
            return;

        var dir = GetDirectory();
        var config = CreateWriterConfig();

        try
        {
            _writer = new IndexWriter(dir, config);
        }
        catch (LockObtainFailedException)
        {
            // A lock left by another writer makes the constructor fail. The lock is then removed
            // by force and opening is tried once more, and a second failure is not caught.
            _logger.LogWarning("HybridSearch: Lock obtain failed, unlocking and retrying.");
            try { IndexWriter.Unlock(dir); } catch { }

            // The retry builds a new config instead of reusing the one passed to the failed
            // constructor.
            config = CreateWriterConfig();
            _writer = new IndexWriter(dir, config);
        }

        // Any earlier manager, including a directory-based one from AcquireSearcher, is disposed,
        // so that searches from now on go through the writer and see its changes after a refresh.
        _searcherManager?.Dispose();
        _searcherManager = new SearcherManager(_writer, applyAllDeletes: true, searcherFactory: null);
    }

    /// <summary>
    /// Returns null when there is no index on disk. Any searcher returned must be given back
    /// through ReleaseSearcher, as GetDocumentCount and GetAllFields do in their finally blocks.
    /// </summary>
    internal IndexSearcher? AcquireSearcher()
    {
        if (_searcherManager == null)
        {
            if (!Exists)
                return null;

            var dir = GetDirectory();
            _searcherManager = new SearcherManager(dir, searcherFactory: null);
        }

        // Refreshing before Acquire lets the searcher include commits and, with a writer-based
        // manager, any changes not yet committed.
        _searcherManager.MaybeRefresh();
        return _searcherManager.Acquire();
    }

    internal void ReleaseSearcher(IndexSearcher searcher)
    {
        _searcherManager?.Release(searcher);
    }

    /// <summary>
    /// Closes the manager, writer and directory in that order and clears all three fields. The next
    /// call reopens them lazily, and the files on disk are left in place.
    /// </summary>
    internal void ResetSearcher()
    {
        _searcherManager?.Dispose();
        _searcherManager = null;

        if (_writer != null && !_writer.IsClosed)
            _writer.Dispose();
        _writer = null;

        _directory?.Dispose();
        _directory = null;
        _logger.LogInformation("HybridSearch: SearcherManager reset for scope '{Scope}'.", _scope);
    }

    private void Commit()
    {
        if (_writer != null && !_writer.IsClosed)
        {
            // Committing alone would leave open searchers on the old point in time. The refresh
            // that follows makes the next Acquire see the committed state.
            _writer.Commit();
            _searcherManager?.MaybeRefresh();
        }
    }

    /// <summary>
    /// Force merge the index to a single segment. Expensive but reduces
    /// segment-iteration overhead for subsequent searches.
    /// </summary>
    public void ForceMerge()
    {
        if (_writer != null && !_writer.IsClosed)
        {
            // Merges the index down to one segment. This does nothing when no writer is open, for
            // example before any write in this instance.
            _writer.ForceMerge(1);
            _writer.Commit();
            _searcherManager?.MaybeRefresh();
        }
    }

    // ==================================================================
    // IIndexStore implementation
    // ==================================================================

    public void CreateIfNotExists()
    {
        if (System.IO.Directory.Exists(_indexPath))
        {
            try
            {
                // Any error while probing falls through to the creation path below instead of
                // being thrown.
                var dir = GetDirectory();
                if (DirectoryReader.IndexExists(dir))
                    return;
            }
            catch { }
        }

        System.IO.Directory.CreateDirectory(_indexPath);
        // Opening a writer and committing on an empty folder writes an empty commit, after which
        // Exists and DirectoryReader.IndexExists report true.
        EnsureWriter();
        Commit();
        _logger.LogInformation("HybridSearch: Created Lucene index at '{Path}'.", _indexPath);
    }

    public Task DeleteAsync()
    {
        try
        {
            // Tears down in the same order as ResetSearcher so that no open handle stays on the
            // files before the folder is deleted recursively. Any failure is logged and not
            // thrown, so the returned task always completes successfully.
            _searcherManager?.Dispose();
            _searcherManager = null;

            if (_writer != null && !_writer.IsClosed)
                _writer.Dispose();
            _writer = null;

            _directory?.Dispose();
            _directory = null;

            if (System.IO.Directory.Exists(_indexPath))
                System.IO.Directory.Delete(_indexPath, true);

            _logger.LogInformation("HybridSearch: Deleted Lucene index at '{Path}'.", _indexPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "HybridSearch: Failed to delete index at '{Path}'.", _indexPath);
        }

        return Task.CompletedTask;
    }

    public int GetDocumentCount(string? documentType)
    {
        var searcher = AcquireSearcher();
        if (searcher == null)
            return 0;

        try
        {
            // NumDocs counts only live documents, leaving out deleted ones that are not merged
            // away yet.
            if (string.IsNullOrEmpty(documentType))
                return searcher.IndexReader.NumDocs;

            var query = new TermQuery(new Term("doctype", documentType));
            // Asking for one hit is enough, because TotalHits still counts every match. With 120
            // documents of type "p", TotalHits is 120 while only one hit is collected.
            var result = searcher.Search(query, 1);
            return result.TotalHits;
        }
        finally
        {
            ReleaseSearcher(searcher);
        }
    }

    public async Task<long> GetIndexSizeAsync()
    {
        try
        {
            if (!System.IO.Directory.Exists(_indexPath))
                return 0;

            // Adds up the byte length of every file under the index folder, the SpellChecker
            // subfolder included. The work runs synchronously before the completed task is
            // returned.
            return await Task.FromResult(new DirectoryInfo(_indexPath)
                .EnumerateFiles("*", SearchOption.AllDirectories)
                .Sum(f => f.Length));
        }
        catch
        {
            return 0;
        }
    }

    public IEnumerable<string> GetAllFields()
    {
        var searcher = AcquireSearcher();
        if (searcher == null)
            return Enumerable.Empty<string>();

        try
        {
            // Field names are joined across all segments, so a name that appears in only one
            // segment is still reported. The set is filled before the searcher is released.
            var names = new HashSet<string>();
            foreach (var leaf in searcher.IndexReader.Leaves)
            {
                var infos = leaf.AtomicReader.FieldInfos;
                foreach (var info in infos)
                {
                    names.Add(info.Name);
                }
            }
            return names;
        }
        finally
        {
            ReleaseSearcher(searcher);
        }
    }

    public void Clear()
    {
        EnsureWriter();
        // DeleteAll marks every document deleted, and the Commit after it makes this lasting and
        // visible to searches.
        _writer!.DeleteAll();
        Commit();
    }

    public IDisposable AcquireWriter(AcquireWriterContext writerContext)
    {
        var prevCulture = Thread.CurrentThread.CurrentCulture;
        // Switches the calling thread to the invariant culture for the writer scope so that
        // culture-sensitive formatting during indexing does not depend on the server locale. The
        // returned scope puts the previous culture back.
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

        EnsureWriter();

        return new WriterScope(this, prevCulture);
    }

    /// <summary>
    /// Returned by AcquireWriter; disposing it restores the thread culture and commits the writes
    /// made while it was held.
    /// </summary>
    private sealed class WriterScope : IDisposable
    {
        private readonly LuceneIndexStore _store;
        private readonly CultureInfo _previousCulture;

        public WriterScope(LuceneIndexStore store, CultureInfo previousCulture)
        {
            _store = store;
            _previousCulture = previousCulture;
        }

        public void Dispose()
        {
            try
            {
                // The culture is restored before the commit, so it is put back even when the
                // commit fails.
                Thread.CurrentThread.CurrentCulture = _previousCulture;
                _store.Commit();
            }
            catch (Exception ex)
            {
                // Errors from the commit are logged and not thrown, so a failed commit does not
                // surface to the code that disposes the scope.
                _store._logger.LogError(ex, "HybridSearch: Error during writer scope dispose.");
            }
        }
    }

    // ==================================================================
    // Indexing (SaveDocuments)
    // ==================================================================

    public void SaveDocuments(IEnumerable<IIndexDocument> documents)
    {
        EnsureWriter();

        var count = 0;
        // One analyzer serves the whole batch and is disposed when the method returns.
        using var analyzer = CreateAnalyzer();

        foreach (var doc in documents)
        {
            var luceneDoc = ConvertToLuceneDocument(doc);
            // Builds the same key that ConvertToLuceneDocument stores in the "docid" field. For a
            // document with no type and Id 42 the key is "p:42".
            var docId = (doc.DocumentType ?? "p") + ":" + doc.Id.ToString(CultureInfo.InvariantCulture);
            // UpdateDocument deletes every document holding this key and then adds the new one, so
            // saving the same document again replaces it instead of adding a duplicate.
            _writer!.UpdateDocument(new Term("docid", docId), luceneDoc, analyzer);
            count++;

            // Refreshes the searcher every 500 documents so that searches can see a long batch as
            // it goes. For 1200 documents this happens after the 500th and the 1000th.
            if (count % 500 == 0)
                _searcherManager?.MaybeRefresh();
        }

        // The commit runs even for an empty batch.
        Commit();
    }

    public void DeleteDocuments(IEnumerable<IIndexDocument> documents)
    {
        EnsureWriter();

        var terms = new List<Term>();
        foreach (var doc in documents)
        {
            // Uses the same "type:id" key as SaveDocuments, so a document is removed only when
            // both type and id match.
            var docId = (doc.DocumentType ?? "p") + ":" + doc.Id.ToString(CultureInfo.InvariantCulture);
            terms.Add(new Term("docid", docId));
        }
        // The commit is skipped when the input was empty.
        if (terms.Count > 0)
        {
            _writer!.DeleteDocuments(terms.ToArray());
            Commit();
        }
    }

    public void DeleteDocuments(string documentType)
    {
        // A null or empty type is ignored and does not clear the whole index.
        if (string.IsNullOrEmpty(documentType))
            return;

        EnsureWriter();
        _writer!.DeleteDocuments(new Term("doctype", documentType));
        Commit();
    }

    private static BooleanQuery CreateIdQuery(int id, string? documentType)
    {
        var query = new BooleanQuery();
        // Matches the id as an exact numeric range on the Int32 "id" field. For id 7 with no type,
        // this requires id in [7, 7] and doctype "p".
        query.Add(NumericRangeQuery.NewInt32Range("id", id, id, true, true), Occur.MUST);
        query.Add(new TermQuery(new Term("doctype", documentType ?? "p")), Occur.MUST);
        return query;
    }

    // ==================================================================
    // Facet configuration
    // ==================================================================

    private static FacetsConfig CreateFacetsConfig()
    {
        var config = new FacetsConfig();

        // These facet dimensions are marked multi-valued so that one document may carry several
        // values in each of them, for example several category ids, when FacetsConfig.Build runs.
        config.SetMultiValued("facet_categoryid", true);
        config.SetMultiValued("facet_manufacturerid", true);
        config.SetMultiValued("facet_specattr", true);
        config.SetMultiValued("facet_variant", true);
        config.SetMultiValued("facet_deliveryid", true);

        return config;
    }

    internal static FacetsConfig FacetsConfig => _facetsConfig;

    // ==================================================================
    // IIndexDocument → Lucene.Document conversion
    // ==================================================================

    private Document ConvertToLuceneDocument(IIndexDocument doc)
    {
        var luceneDoc = new Document();

        // The three key fields are added first and come only from the document's Id and
        // DocumentType. Source fields with the same names are skipped below so that they are not
        // added a second time.
        luceneDoc.Add(new Int32Field("id", doc.Id, Field.Store.YES));

        var docType = doc.DocumentType ?? "p";
        luceneDoc.Add(new StringField("doctype", docType, Field.Store.YES));

        // Not stored; this field exists only as the exact-match key for UpdateDocument and
        // DeleteDocuments.
        luceneDoc.Add(new StringField("docid", docType + ":" + doc.Id.ToString(CultureInfo.InvariantCulture), Field.Store.NO));

        foreach (var field in doc)
        {
            if (field.Name == "id" || field.Name == "doctype" || field.Name == "docid")
                continue;

            // Booleans, numbers and dates are indexed as numeric Lucene fields. All other type
            // codes go through CreateLuceneField as string fields.
            var isNumeric = field.TypeCode is IndexTypeCode.Int32 or IndexTypeCode.Double or IndexTypeCode.DateTime or IndexTypeCode.Boolean;

            if (isNumeric)
            {
                AddNumericFieldToDoc(luceneDoc, field);
            }
            else
            {
                var luceneField = CreateLuceneField(field);
                if (luceneField != null)
                    luceneDoc.Add(luceneField);
            }

            // Each field may also get a sort field and, when sorted-set facets are on, a facet
            // field. Both helpers leave the document unchanged when the field name does not match.
            AddDocValuesField(luceneDoc, field);

            if (_settings.UseSortedSetFacets)
                AddFacetField(luceneDoc, field);
        }

        // Build turns the facet fields into indexed doc-values fields, so this step must run
        // whenever AddFacetField was called.
        return _settings.UseSortedSetFacets ? _facetsConfig.Build(luceneDoc) : luceneDoc;
    }

    private static void AddNumericFieldToDoc(Document doc, IndexField field)
    {
        var name = field.Name;
        var store = field.Stored ? Field.Store.YES : Field.Store.NO;
        // The field count is taken before the add so that the check below can tell how many fields
        // this call added.
        var fieldCountBefore = doc.Fields.Count;

        switch (field.TypeCode)
        {
            case IndexTypeCode.Boolean:
                // A boolean is stored as 1 for true and 0 for false, so filters on it use a
                // numeric range.
                doc.Add(new Int32Field(name, Convert.ToBoolean(field.Value) ? 1 : 0, store));
                break;
            case IndexTypeCode.Int32:
                doc.Add(new Int32Field(name, Convert.ToInt32(field.Value), store));
                break;
            case IndexTypeCode.Double:
                doc.Add(new DoubleField(name, Convert.ToDouble(field.Value), store));
                break;
            case IndexTypeCode.DateTime:
                // Dates are converted to UTC and indexed as tick counts. A value that is not a
                // DateTime makes the cast throw.
                doc.Add(new Int64Field(name, ((DateTime)field.Value).ToUniversalTime().Ticks, store));
                break;
        }

        var fieldsAfter = doc.Fields;
        var isPrice = name.StartsWith("price_c-", StringComparison.OrdinalIgnoreCase)
                   || name.StartsWith("evenprice_c-", StringComparison.OrdinalIgnoreCase);
        // For names other than price fields, any field beyond the first one added in this call is
        // removed, walking back from the end of the list.
        if (!isPrice && fieldsAfter.Count > fieldCountBefore + 1)
        {
            for (var i = fieldsAfter.Count - 1; i > fieldCountBefore; i--)
                fieldsAfter.RemoveAt(i);
        }
    }

    private static void AddDocValuesField(Document luceneDoc, IndexField field)
    {
        var name = field.Name;

        // Adds one sort field with the suffix "_dv", so "price_c-X" gets "price_c-X_dv". Only the
        // first matching rule applies to a field.
        if (name.StartsWith("price_c-", StringComparison.OrdinalIgnoreCase))
        {
            luceneDoc.Add(new DoubleDocValuesField(name + "_dv",
                Convert.ToDouble(field.Value)));
            return;
        }

        if (name.Equals("name_na", StringComparison.OrdinalIgnoreCase)
         || name.StartsWith("name_na_", StringComparison.OrdinalIgnoreCase))
        {
            luceneDoc.Add(new SortedDocValuesField(name + "_dv",
                new BytesRef(field.Value?.ToString() ?? string.Empty)));
            return;
        }

        if (name.Equals("createdon", StringComparison.OrdinalIgnoreCase)
         && field.TypeCode == IndexTypeCode.DateTime)
        {
            luceneDoc.Add(new NumericDocValuesField(name + "_dv",
                ((DateTime)field.Value).ToUniversalTime().Ticks));
            return;
        }

        if (name.Equals("displayorder", StringComparison.OrdinalIgnoreCase))
        {
            luceneDoc.Add(new NumericDocValuesField(name + "_dv",
                Convert.ToInt64(field.Value)));
            return;
        }
    }

    private static void AddFacetField(Document luceneDoc, IndexField field)
    {
        var name = field.Name;

        if (name.Equals("categoryid", StringComparison.OrdinalIgnoreCase)
         && field.TypeCode == IndexTypeCode.Int32)
        {
            var id = Convert.ToInt32(field.Value);
            // Ids of zero or less produce no facet value, so an unset reference does not turn up
            // as a facet.
            if (id > 0)
                luceneDoc.Add(new SortedSetDocValuesFacetField("facet_categoryid", id.ToString()));
            return;
        }

        if (name.Equals("manufacturerid", StringComparison.OrdinalIgnoreCase)
         && field.TypeCode == IndexTypeCode.Int32)
        {
            var id = Convert.ToInt32(field.Value);
            if (id > 0)
                luceneDoc.Add(new SortedSetDocValuesFacetField("facet_manufacturerid", id.ToString()));
            return;
        }

        if (name.Equals("deliveryid", StringComparison.OrdinalIgnoreCase)
         && field.TypeCode == IndexTypeCode.Int32)
        {
            var id = Convert.ToInt32(field.Value);
            if (id > 0)
                luceneDoc.Add(new SortedSetDocValuesFacetField("facet_deliveryid", id.ToString()));
            return;
        }

        // The attr and variant checks compare with case, unlike the case-insensitive checks above.
        // Names beginning "attrname" or "attrnumvalue" are not treated as option fields.
        if (name.StartsWith("attr", StringComparison.Ordinal)
         && !name.StartsWith("attrname", StringComparison.Ordinal)
         && !name.StartsWith("attrnumvalue", StringComparison.Ordinal)
         && field.TypeCode == IndexTypeCode.Int32)
        {
            // The facet value is the field value, the option id, whatever attr field it comes
            // from.
            var optionId = Convert.ToInt32(field.Value);
            if (optionId > 0)
                luceneDoc.Add(new SortedSetDocValuesFacetField("facet_specattr", optionId.ToString()));
            return;
        }

        if (name.StartsWith("variant", StringComparison.Ordinal)
         && !name.StartsWith("variantname", StringComparison.Ordinal)
         && name.Contains('_')
         && field.TypeCode == IndexTypeCode.Int32)
        {
            // Here the facet value comes from the field name, not its value. "variant12_34" splits
            // into "12" and "34" and gives the facet value "12:34". Names whose two parts do not
            // both parse as numbers add nothing.
            var parts = name.Substring(7).Split('_');
            if (parts.Length == 2 && int.TryParse(parts[0], out var attrId) && int.TryParse(parts[1], out var optionId))
            {
                var facetValue = $"{attrId}:{optionId}";
                luceneDoc.Add(new SortedSetDocValuesFacetField("facet_variant", facetValue));
            }
            return;
        }
    }

    private Field? CreateLuceneField(IndexField field)
    {
        return CreateLuceneField(
            field.Name,
            field.Value,
            field.TypeCode,
            field.Stored,
            field.Analyzed,
            field.ShouldRemoveTags,
            field.Boosted);
    }

    private Field? CreateLuceneField(
        string name,
        object value,
        IndexTypeCode typeCode,
        bool stored,
        bool analyzed,
        bool shouldRemoveTags,
        float? boost)
    {
        switch (typeCode)
        {
            case IndexTypeCode.Boolean:
                var boolVal = Convert.ToBoolean(value);
                // Numeric and boolean types return null, because ConvertToLuceneDocument sends
                // them to AddNumericFieldToDoc instead.
                return null; // Handled in AddNumericFieldToDoc

            case IndexTypeCode.Int32:
            case IndexTypeCode.Double:
            case IndexTypeCode.DateTime:
                return null; // Handled in AddNumericFieldToDoc

            default:
                var strVal = value?.ToString() ?? string.Empty;
                if (shouldRemoveTags)
                    strVal = Smartstore.Utilities.Html.HtmlUtility.StripTags(strVal)?.Trim() ?? string.Empty;

                // An analyzed field is split into tokens, and positions are recorded only when
                // StoreTermPositions is on, which phrase queries need. A field that is not
                // analyzed is indexed as a single term with documents only, like an exact-match
                // key.
                var type = new FieldType
                {
                    IsIndexed = true,
                    IsStored = stored,
                    IsTokenized = analyzed,
                    IndexOptions = analyzed
                     ? _settings.StoreTermPositions
                         ? IndexOptions.DOCS_AND_FREQS_AND_POSITIONS
                         : IndexOptions.DOCS_AND_FREQS
                     : IndexOptions.DOCS_ONLY
                };
                // Freezing makes the field type read-only before any field uses it.
                type.Freeze();

                var luceneField = new Field(name, strVal, type);
                if (boost.HasValue)
                    luceneField.Boost = boost.Value;

                return luceneField;
        }
    }

    internal FSDirectory? GetSpellCheckerDirectory()
    {
        var spellCheckerPath = Path.Combine(_indexPath, "SpellChecker");
        if (System.IO.Directory.Exists(spellCheckerPath))
        {
            // Opens a new directory object on each call, which the caller owns and must dispose.
            // Returns null until PopulateSpellChecker has created the folder.
            return new MMapDirectory(new DirectoryInfo(spellCheckerPath));
        }
        return null;
    }

    internal void PopulateSpellChecker()
    {
        try
        {
            var mainDir = GetDirectory();
            if (!DirectoryReader.IndexExists(mainDir))
            {
                _logger.LogWarning("HybridSearch: Cannot populate SpellChecker - main index does not exist.");
                return;
            }

            var spellCheckerPath = Path.Combine(_indexPath, "SpellChecker");
            System.IO.Directory.CreateDirectory(spellCheckerPath);

            using var spellCheckerDir = new MMapDirectory(new DirectoryInfo(spellCheckerPath));
            using var spellChecker = new SpellChecker(spellCheckerDir);

            // A separate reader opened on the directory sees only the last commit, so changes not
            // yet committed do not reach the spell checker.
            using var reader = DirectoryReader.Open(mainDir);
            var fieldNames = new List<string> { "name" };
            foreach (var leaf in reader.Leaves)
            {
                foreach (var info in leaf.AtomicReader.FieldInfos)
                {
                    // Only fields starting with "name_" are added. Fields containing "_na_", such
                    // as the "name_na_dv" sort fields, are left out, while "name_na" itself
                    // contains no "_na_" and passes this check.
                    if (info.Name.StartsWith("name_", StringComparison.OrdinalIgnoreCase) && !info.Name.Contains("_na_"))
                    {
                        fieldNames.Add(info.Name);
                    }
                }
            }

            // The same field names show up in several segments, so duplicates are removed before
            // each field is indexed once.
            var distinctFields = fieldNames.Distinct().ToList();
            _logger.LogInformation("HybridSearch: Populating SpellChecker from fields: {Fields}", string.Join(", ", distinctFields));

            foreach (var fieldName in distinctFields)
            {
                var dictionary = new LuceneDictionary(reader, fieldName);
                var config = new IndexWriterConfig(LUCENE_VERSION, new Lucene.Net.Analysis.Standard.StandardAnalyzer(LUCENE_VERSION));
                // The terms of each field are added in turn to the one spell-checker index, with a
                // full merge after each field.
                spellChecker.IndexDictionary(dictionary, config, true);
            }

            _logger.LogInformation("HybridSearch: SpellChecker index populated successfully at '{Path}'.", spellCheckerPath);
        }
        catch (Exception ex)
        {
            // Any failure, including a missing directory or a locked spell-checker folder, is
            // logged and not thrown, so indexing is not stopped by it.
            _logger.LogError(ex, "HybridSearch: Failed to populate SpellChecker index.");
        }
    }
}
