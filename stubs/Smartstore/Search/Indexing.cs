// Stand-in for Smartstore's indexing abstraction (Smartstore.Core.Search.Indexing): index providers, stores and
// scopes, documents and fields, collectors with their data segmenters, the indexing service, the backlog and the
// index manager that finds the active provider of a scope.
using System.Collections;
using Smartstore.Collections;
using Smartstore.Core.Catalog.Brands;
using Smartstore.Core.Catalog.Categories;
using Smartstore.Core.Common;
using Smartstore.Core.Localization;
using Smartstore.Core.Stores;
using Smartstore.Core.Widgets;
using Smartstore.Scheduling;

namespace Smartstore.Core.Search.Indexing
{
    public enum IndexingStatus
    {
        Unavailable = -1,
        Idle = 0,
        Rebuilding = 1,
        Updating = 2
    }

    public enum AcquirementReason
    {
        Indexing,
        Deleting
    }

    public enum IndexOperationType
    {
        Index,
        Delete
    }

    public enum IndexAnalysisReason
    {
        Save,
        Delete,
        Load,
        Search
    }

    public enum IndexAnalyzerType
    {
        /// <summary>The store's default (language-aware) analyzer.</summary>
        Default,
        /// <summary>The whole value is one token.</summary>
        Keyword,
        /// <summary>Lower-cased whole value, for sorting in a language.</summary>
        Locale,
        /// <summary>Not analyzed.</summary>
        NA
    }

    /// <summary>Which analyzer the named fields of one language use.</summary>
    public class IndexAnalyzerInfo
    {
        public IndexAnalyzerInfo(string culture, IndexAnalyzerType? analyzerType, params string[] fieldNames)
        {
            Culture = culture;
            AnalyzerType = analyzerType;
            FieldNames = fieldNames ?? [];
        }

        public string Culture { get; }
        public IndexAnalyzerType? AnalyzerType { get; }
        public string[] FieldNames { get; }
    }

    public interface IIndexAnalyzer
    {
        IndexAnalyzerType? GetDefaultAnalyzerType(IndexAnalysisReason reason, IIndexStore indexStore);
        IList<IndexAnalyzerInfo> GetAnalyzerInfos(IndexAnalysisReason reason, IList<Language> languages, IIndexStore indexStore);
    }

    /// <summary>State of the index of a scope.</summary>
    public class IndexInfo
    {
        public IndexInfo(string scope)
        {
            Scope = scope;
        }

        public string Scope { get; }
        public Type IndexingTaskType { get; set; }
        public string ScopeKey { get; set; }
        public string DocumentType { get; set; }
        public string DocumentTypeKey { get; set; }
        public IndexingStatus Status { get; set; }
        public DateTime? LastIndexedUtc { get; set; }
        public int LastAddedDocumentId { get; set; }
        public TimeSpan? LastIndexingDuration { get; set; }
        public int DocumentCount { get; set; }
        public long IndexSize { get; set; }
        public IEnumerable<string> Fields { get; set; } = [];
        public string Error { get; set; }
        public bool IsModified { get; set; }
        public bool ShouldRebuild { get; set; }
    }

    public class IndexField
    {
        private IndexField(string name, object value, IndexTypeCode typeCode)
        {
            Name = name;
            Value = value;
            TypeCode = typeCode;
        }

        public IndexField(string name, string value) : this(name, value, IndexTypeCode.String) { }
        public IndexField(string name, int value) : this(name, value, IndexTypeCode.Int32) { }
        public IndexField(string name, bool value) : this(name, value, IndexTypeCode.Boolean) { }
        public IndexField(string name, double value) : this(name, value, IndexTypeCode.Double) { }
        public IndexField(string name, DateTime value) : this(name, value, IndexTypeCode.DateTime) { }

        /// <summary>A field of a language: its name gets the language's culture ("name_de-DE").</summary>
        public IndexField(Language language, string name, string value) : this(CreateName(name, language?.LanguageCulture), value, IndexTypeCode.String) { }

        public string Name { get; }
        public object Value { get; }
        public IndexTypeCode TypeCode { get; }
        public bool Stored { get; private set; }
        public bool Analyzed { get; private set; }
        public bool ShouldRemoveTags { get; private set; }
        public float? Boosted { get; private set; }

        public IndexField Store(bool store = true) { Stored = store; return this; }
        public IndexField Analyze(bool analyze = true) { Analyzed = analyze; return this; }
        public IndexField RemoveTags(bool removeTags = true) { ShouldRemoveTags = removeTags; return this; }
        public IndexField Boost(float? boost) { Boosted = boost; return this; }

        public static string CreateName(string name, string languageCulture)
            => languageCulture.HasValue() ? name + "_" + languageCulture : name;

        public override string ToString() => $"{Name}: {Value}";
    }

    public interface IIndexDocument : IEnumerable<IndexField>
    {
        int Id { get; }
        string DocumentType { get; }
        int Count { get; }
        void Add(IndexField field);
        int Remove(string name);
        bool Contains(string name);
        IEnumerable<IndexField> this[string name] { get; }
    }

    public class IndexDocument : IIndexDocument
    {
        private readonly List<IndexField> _fields = new();

        public IndexDocument(int id, string documentType = null)
        {
            Id = id;
            DocumentType = documentType;
        }

        public int Id { get; }
        public string DocumentType { get; }
        public int Count => _fields.Count;

        public void Add(IndexField field)
        {
            ArgumentNullException.ThrowIfNull(field);
            _fields.Add(field);
        }

        public int Remove(string name) => _fields.RemoveAll(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        public bool Contains(string name) => _fields.Any(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        public IEnumerable<IndexField> this[string name] => _fields.Where(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        public IEnumerator<IndexField> GetEnumerator() => _fields.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface IIndexOperation
    {
        IndexOperationType OperationType { get; }
        IIndexDocument Document { get; }
    }

    public class IndexOperation : IIndexOperation
    {
        public IndexOperation(IIndexDocument document, IndexOperationType operationType = IndexOperationType.Index)
        {
            Document = document;
            OperationType = operationType;
        }

        public IndexOperationType OperationType { get; }
        public IIndexDocument Document { get; }
    }

    /// <summary>Hands the documents to index over in segments (pages).</summary>
    public interface IIndexDataSegmenter
    {
        int TotalDocuments { get; }
        int SegmentSize { get; }
        int CurrentSegmentIndex { get; }
        bool ReadNextSegment();
        Task<IEnumerable<IIndexOperation>> GetCurrentSegmentAsync();
    }

    /// <summary>Loads operations page by page through a loader (skip, take).</summary>
    public class IndexDataSegmenter : IIndexDataSegmenter
    {
        private readonly Func<int, int, Task<IEnumerable<IIndexOperation>>> _loader;

        public IndexDataSegmenter(int totalDocuments, Func<int, int, Task<IEnumerable<IIndexOperation>>> loader, int segmentSize = 500)
        {
            TotalDocuments = totalDocuments;
            SegmentSize = Math.Max(1, segmentSize);
            _loader = loader;
            CurrentSegmentIndex = -1;
        }

        public int TotalDocuments { get; }
        public int SegmentSize { get; }
        public int CurrentSegmentIndex { get; private set; }

        public bool ReadNextSegment()
        {
            if ((long)(CurrentSegmentIndex + 1) * SegmentSize >= TotalDocuments)
                return false;
            CurrentSegmentIndex++;
            return true;
        }

        public async Task<IEnumerable<IIndexOperation>> GetCurrentSegmentAsync()
            => CurrentSegmentIndex < 0 ? [] : (await _loader(CurrentSegmentIndex * SegmentSize, SegmentSize) ?? []);
    }

    /// <summary>Documents of another type indexed beside the scope's main documents.</summary>
    public class IndexDataUnit
    {
        public IndexDataUnit(IIndexDataSegmenter segmenter, string documentType)
        {
            Segmenter = segmenter;
            DocumentType = documentType;
        }

        public IIndexDataSegmenter Segmenter { get; }
        public string DocumentType { get; }
    }

    public class IndexCollectorResult
    {
        public IndexCollectorResult(IIndexDataSegmenter segmenter, bool isRebuild, int lastDocumentId)
        {
            Segmenter = segmenter;
            IsRebuild = isRebuild;
            LastDocumentId = lastDocumentId;
        }

        public IIndexDataSegmenter Segmenter { get; }
        public bool IsRebuild { get; }
        public int LastDocumentId { get; }
        public IList<IndexDataUnit> ExtraIndexUnits { get; } = new List<IndexDataUnit>();
    }

    /// <summary>What a collector prepares once per indexing run: languages, currencies, stores and look-ups.</summary>
    public class AcquireWriterContext
    {
        public AcquireWriterContext(AcquirementReason reason, CancellationToken cancelToken = default)
        {
            Reason = reason;
            CancelToken = cancelToken;
        }

        public AcquirementReason Reason { get; }
        public CancellationToken CancelToken { get; }
        public IList<Language> Languages { get; set; } = new List<Language>();
        public IList<Currency> Currencies { get; set; } = new List<Currency>();
        public IList<Store> Stores { get; set; } = new List<Store>();
        public IDictionary<int, Category> Categories { get; set; }
        public IDictionary<int, Manufacturer> Manufacturers { get; set; }
        public IDictionary<int, DeliveryTime> DeliveryTimes { get; set; }
        public Multimap<int, int> StoreMappings { get; set; }
        public int[] CustomerRoleIds { get; set; } = [];
        public Multimap<int, int> CustomerRoleMappings { get; set; }
        public IDictionary<string, object> CustomProperties { get; set; } = new Dictionary<string, object>();
        public Dictionary<string, LocalizedPropertyCollection> Translations { get; set; } = new();
    }

    public interface IIndexCollector
    {
        string Scope { get; }
        Task<AcquireWriterContext> CreateWriterContextAsync(AcquirementReason reason, TaskExecutionContext taskContext, CancellationToken cancelToken = default);
        Task<IndexCollectorResult> CollectAsync(AcquireWriterContext context, DateTime? lastIndexedUtc, int continueDocumentId);
    }

    public interface IIndexStore
    {
        IndexInfo IndexInfo { get; }
        bool Exists { get; }
        void CreateIfNotExists();
        Task DeleteAsync();
        void Clear();
        int GetDocumentCount(string documentType = null);
        Task<long> GetIndexSizeAsync();
        IEnumerable<string> GetAllFields();
        IDisposable AcquireWriter(AcquireWriterContext writerContext);
        void SaveDocuments(IEnumerable<IIndexDocument> documents);
        void DeleteDocuments(IEnumerable<IIndexDocument> documents);
        void DeleteDocuments(string documentType);
    }

    public interface IIndexProvider
    {
        bool IsActive(string scope);
        Task<IEnumerable<string>> EnumerateIndexesAsync();
        IIndexStore GetIndexStore(string scope);
        ISearchEngine GetSearchEngine(IIndexStore store, ISearchQuery query);
    }

    public abstract class IndexProviderBase : IIndexProvider
    {
        public virtual bool IsActive(string scope) => true;
        public abstract Task<IEnumerable<string>> EnumerateIndexesAsync();
        public abstract IIndexStore GetIndexStore(string scope);
        public abstract ISearchEngine GetSearchEngine(IIndexStore store, ISearchQuery query);
    }

    /// <summary>An index scope (e.g. Catalog): its info, collector, search provider and analyzer.</summary>
    public interface IIndexScope
    {
        Widget GetConfigurationWidget();
        IndexInfo GetIndexInfo();
        IIndexCollector GetCollector();
        ISearchProvider GetSearchProvider();
        IIndexAnalyzer GetAnalyzer();
    }

    /// <summary>Registration metadata of an <see cref="IIndexScope"/>.</summary>
    public class IndexScopeMetadata
    {
        public string Name { get; set; }
    }

    public interface IIndexScopeManager
    {
        IEnumerable<string> EnumerateScopes();
        IIndexScope GetIndexScope(string scope);
    }

    /// <summary>Finds the registered index scopes by the name of their metadata.</summary>
    public class IndexScopeManager(IEnumerable<Lazy<IIndexScope, IndexScopeMetadata>> scopes) : IIndexScopeManager
    {
        public IEnumerable<string> EnumerateScopes() => scopes.Select(x => x.Metadata.Name).Distinct(StringComparer.OrdinalIgnoreCase);

        public IIndexScope GetIndexScope(string scope)
            => scopes.LastOrDefault(x => string.Equals(x.Metadata.Name, scope, StringComparison.OrdinalIgnoreCase))?.Value;
    }

    public interface IIndexManager
    {
        bool HasAnyProvider(string scope, bool activeOnly = true);
        IIndexProvider GetIndexProvider(string scope, bool activeOnly = true);
    }

    /// <summary>Picks the (last registered, active) index provider of a scope.</summary>
    public class IndexManager(IEnumerable<Lazy<IIndexProvider>> providers) : IIndexManager
    {
        public bool HasAnyProvider(string scope, bool activeOnly = true) => GetIndexProvider(scope, activeOnly) != null;

        public IIndexProvider GetIndexProvider(string scope, bool activeOnly = true)
            => providers.Select(x => x.Value).LastOrDefault(x => !activeOnly || x.IsActive(scope));
    }

    public interface IIndexingService
    {
        Task BuildIndexAsync(string scope, TaskExecutionContext context, string command, CancellationToken cancelToken = default);
        Task DeleteIndexAsync(string scope, CancellationToken cancelToken = default);
        Task<IndexInfo> GetIndexInfoAsync(string scope, bool force = false);
        Task SaveIndexInfoAsync(IndexInfo info);
    }

    /// <summary>An entity to (re)index or remove from the index of a scope, noted when the entity changed.</summary>
    public record IndexBacklogItem(string Scope, int EntityId, IndexOperationType OperationType);

    public interface IIndexBacklogService
    {
        Task<int> AddAsync(IEnumerable<IndexBacklogItem> items, CancellationToken cancelToken = default);
        Task<IList<IndexBacklogItem>> GetBacklogAsync(string scope, int take = int.MaxValue, CancellationToken cancelToken = default);
        Task<int> RemoveAsync(IEnumerable<IndexBacklogItem> items, CancellationToken cancelToken = default);
        Task<int> PurgeAsync(string scope, CancellationToken cancelToken = default);
    }
}
