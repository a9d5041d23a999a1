/*
 * Keeps product vectors in a dictionary in memory and persists them to one binary file per tenant,
 * so vector search works without a separate server. Most public methods first call EnsureLoaded,
 * which reads the file once under _fileLock. After that, reads take _lock for reading and changes
 * take it for writing. Upserts only change memory and count pending changes. Save rewrites the
 * whole file through a temporary file; it runs from FlushAsync, Dispose, deletes and the
 * auto-flush threshold. Search is a full cosine scan over all entries that keeps the best score
 * per product.
 */
using System.Text;
using Microsoft.Extensions.Logging;
using Smartstore;
using Smartstore.Engine;

namespace QUALARA.HybridSearch.Services.Vector;

/// <summary>
/// Vector store that needs no server: all points live in memory and are persisted
/// to one binary file per tenant under
/// <c>{TenantRoot}/QUALARA.Vectors[/{TenantKey}]/vectors.bin</c>.
///
/// Same model as <see cref="QdrantVectorStore"/>: one point per (productId, languageId)
/// with the payload { name, price, published }; search is an exact cosine scan with the
/// payload filter published = true, optional languageId and excluded product ids,
/// deduplicated by product. Any embedding dimension is accepted (384 for MiniLM,
/// 1024 for BGE-M3); the first point fixes it for the collection.
///
/// Writes are buffered: <see cref="UpsertBatchAsync"/> changes memory only and the file
/// is rewritten on <see cref="FlushAsync"/> (the embedding task flushes at its end), after
/// every <see cref="AutoFlushThreshold"/> changed points, and on every delete.
/// </summary>
public sealed class LocalVectorStore : IVectorStore, IDisposable
{
    private const string FileName = "vectors.bin";
    /// <summary>
    /// Load refuses a file whose first value is not this one, or whose second value is not
    /// FileVersion.
    /// </summary>
    private const int FileMagic = 0x53564C51; // "QLVS"
    private const int FileVersion = 1;

    /// <summary>Changed points after which an upsert persists the file by itself.</summary>
    private const int AutoFlushThreshold = 5000;

    private readonly IApplicationContext _appContext;
    private readonly ILogger<LocalVectorStore> _logger;
    private readonly ITenantScope _tenantScope;
    /// <summary>
    /// Guards _points, _dimension and _pendingChanges. With NoRecursion, no method may enter it
    /// twice, which is why EnsureLoaded and Save are called outside it.
    /// </summary>
    private readonly ReaderWriterLockSlim _lock = new(LockRecursionPolicy.NoRecursion);
    /// <summary>
    /// Serialises loading, saving and deleting the file. It is always taken before _lock, never
    /// while _lock is held.
    /// </summary>
    private readonly object _fileLock = new();

    /// <summary>
    /// Keyed by Key(productId, languageId), so each product has at most one point per language. It
    /// stays null until EnsureLoaded runs.
    /// </summary>
    private Dictionary<long, Entry> _points;
    /// <summary>
    /// Is 0 while the store is empty. The first upsert into an empty dictionary sets it.
    /// </summary>
    private int _dimension;
    /// <summary>
    /// Points changed since the last Save. Upserts and deletes add to it, and Save resets it.
    /// </summary>
    private int _pendingChanges;
    /// <summary>
    /// Volatile so that the unlocked first check in EnsureLoaded and FlushAsync sees the value set
    /// under the locks.
    /// </summary>
    private volatile bool _loaded;

    private sealed class Entry
    {
        public int ProductId;
        public int LanguageId;
        public float[] Vector;
        /// <summary>
        /// Cached so that a search needs only one dot product per entry, not a new norm for each
        /// entry.
        /// </summary>
        public float Norm;
        public string Name;
        public double Price;
        public bool Published;
    }

    public LocalVectorStore(
        IApplicationContext appContext,
        ILogger<LocalVectorStore> logger,
        IEnumerable<ITenantScope> tenantScopes)
    {
        _appContext = appContext;
        _logger = logger;
        // The last registered tenant scope is used. With none, the file goes directly under the
        // root directory.
        _tenantScope = tenantScopes?.LastOrDefault();
    }

    public string ProviderName => "Lokal (In-Memory)";

    /// <summary>Directory of the vector file of the current tenant.</summary>
    public string StorageDirectory
    {
        get
        {
            var rootDir = Path.Combine(_appContext.TenantRoot.Root, "QUALARA.Vectors");
            var tenantKey = _tenantScope?.TenantKey;
            // Example: the tenant key "shop2" gives {TenantRoot}/QUALARA.Vectors/shop2. An empty
            // key gives {TenantRoot}/QUALARA.Vectors.
            return string.IsNullOrEmpty(tenantKey) ? rootDir : Path.Combine(rootDir, tenantKey);
        }
    }

    private string StorageFile => Path.Combine(StorageDirectory, FileName);

    // Point key: the same encoding as the Qdrant point id.
    private static long Key(int productId, int languageId) => (long)productId * 100000 + languageId;

    // ------------------------------------------------------------------
    // IVectorStore
    // ------------------------------------------------------------------

    public Task<bool> IsAvailableAsync(CancellationToken ct = default)
    {
        try
        {
            // A missing file counts as available with an empty store. Only a file that cannot be
            // read or parsed makes this false.
            EnsureLoaded();
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "LocalVectorStore: vector file '{File}' could not be read.", StorageFile);
            return Task.FromResult(false);
        }
    }

    public Task EnsureCollectionAsync(CancellationToken ct = default)
    {
        // Only the directory is created here. The file itself appears at the first Save.
        Directory.CreateDirectory(StorageDirectory);
        EnsureLoaded();
        return Task.CompletedTask;
    }

    public Task UpsertBatchAsync(IList<VectorPoint> points, CancellationToken ct = default)
    {
        if (points == null || points.Count == 0)
            return Task.CompletedTask;

        EnsureLoaded();

        var written = 0;
        var skipped = 0;
        bool flush;

        _lock.EnterWriteLock();
        try
        {
            foreach (var p in points)
            {
                if (p?.Vector == null || p.Vector.Length == 0)
                {
                    skipped++;
                    continue;
                }

                // When the store is empty, the first vector sets the dimension, also after all
                // points were deleted. Example: with dimension 384 stored, a 1024-length point is
                // skipped.
                if (_points.Count == 0)
                {
                    _dimension = p.Vector.Length;
                }
                else if (p.Vector.Length != _dimension)
                {
                    skipped++;
                    continue;
                }

                // Copied so that later changes to the caller's array alter neither the stored
                // vector nor its cached norm.
                var vector = (float[])p.Vector.Clone();
                // An existing point with the same product and language is replaced, so the last
                // upsert wins.
                _points[Key(p.ProductId, p.LanguageId)] = new Entry
                {
                    ProductId = p.ProductId,
                    LanguageId = p.LanguageId,
                    Vector = vector,
                    Norm = Norm(vector),
                    Name = p.Name ?? string.Empty,
                    Price = p.Price,
                    Published = p.Published
                };
                written++;
            }

            _pendingChanges += written;
            // Example: three batches of 2000 points bring the count to 2000, 4000 and then 6000,
            // and only the third batch saves.
            flush = _pendingChanges >= AutoFlushThreshold;
        }
        finally
        {
            _lock.ExitWriteLock();
        }

        if (skipped > 0)
        {
            _logger.LogWarning(
                "LocalVectorStore: {Skipped} of {Count} points skipped (empty vector or dimension other than the collection's {Dim}). " +
                "Delete the vector collection after switching the embedding model.",
                skipped, points.Count, _dimension);
        }

        if (flush)
        {
            // Called after the write lock is released, because Save takes _fileLock and then
            // _lock; holding _lock here would reverse that order.
            Save();
        }

        return Task.CompletedTask;
    }

    public Task<IList<VectorSearchResult>> SearchAsync(
        float[] queryVector,
        int topN,
        double threshold,
        HashSet<int> excludeIds,
        int? languageId = null,
        CancellationToken ct = default)
    {
        if (queryVector == null || queryVector.Length == 0 || topN <= 0)
            return Task.FromResult<IList<VectorSearchResult>>(Array.Empty<VectorSearchResult>());

        EnsureLoaded();

        var queryNorm = Norm(queryVector);
        // A zero query vector has no direction, and the cosine would divide by zero.
        if (queryNorm <= 0f)
            return Task.FromResult<IList<VectorSearchResult>>(Array.Empty<VectorSearchResult>());

        // Best hit per product (several languages of one product may match when no language is given).
        var best = new Dictionary<int, (double Score, Entry Entry)>();

        _lock.EnterReadLock();
        try
        {
            // An empty store has dimension 0, so any query returns nothing there, without a
            // warning.
            if (queryVector.Length != _dimension)
            {
                if (_points.Count > 0)
                {
                    _logger.LogWarning(
                        "LocalVectorStore.Search: query dimension {QueryDim} differs from the collection's {Dim}.",
                        queryVector.Length, _dimension);
                }
                return Task.FromResult<IList<VectorSearchResult>>(Array.Empty<VectorSearchResult>());
            }

            foreach (var e in _points.Values)
            {
                if (!e.Published) continue;
                if (languageId.HasValue && e.LanguageId != languageId.Value) continue;
                if (excludeIds != null && excludeIds.Contains(e.ProductId)) continue;
                if (e.Norm <= 0f) continue;

                // Example: query (1, 0) and stored (0.6, 0.8) have norms 1 and 1, so the score is
                // 0.6.
                var score = Dot(queryVector, e.Vector) / ((double)queryNorm * e.Norm);
                if (score < threshold) continue;

                // Without a language filter, a product can match in several languages. Only its
                // highest score is kept.
                if (!best.TryGetValue(e.ProductId, out var prior) || score > prior.Score)
                {
                    best[e.ProductId] = (score, e);
                }
            }
        }
        finally
        {
            _lock.ExitReadLock();
        }

        // Sorting happens after the lock is released. Equal scores are ordered by ascending
        // product id, so results are repeatable.
        IList<VectorSearchResult> results = best.Values
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Entry.ProductId)
            .Take(topN)
            .Select(x => new VectorSearchResult(x.Entry.ProductId, x.Score, x.Entry.Name, x.Entry.Price))
            .ToList();

        return Task.FromResult(results);
    }

    public Task DeleteByProductIdsAsync(IList<int> productIds, CancellationToken ct = default)
    {
        if (productIds == null || productIds.Count == 0)
            return Task.CompletedTask;

        EnsureLoaded();

        // A set removes duplicate ids and makes the lookups in the scan fast.
        var ids = new HashSet<int>(productIds);
        int removed;

        _lock.EnterWriteLock();
        try
        {
            // Keys are collected first because a dictionary cannot be changed while it is
            // enumerated. Points of every language of a listed product are removed.
            var keys = _points.Where(kv => ids.Contains(kv.Value.ProductId)).Select(kv => kv.Key).ToList();
            foreach (var key in keys)
            {
                _points.Remove(key);
            }

            removed = keys.Count;
            _pendingChanges += removed;
        }
        finally
        {
            _lock.ExitWriteLock();
        }

        // Unlike upserts, a delete that removed anything is written to disk at once.
        if (removed > 0)
        {
            Save();
        }

        return Task.CompletedTask;
    }

    public Task<IDictionary<int, float[]>> GetVectorsAsync(
        IReadOnlyCollection<int> productIds,
        int languageId,
        CancellationToken ct = default)
    {
        IDictionary<int, float[]> result = new Dictionary<int, float[]>();
        if (productIds == null || productIds.Count == 0)
            return Task.FromResult(result);

        EnsureLoaded();

        _lock.EnterReadLock();
        try
        {
            foreach (var productId in productIds)
            {
                // Only the point of the given language is returned. Products without one are
                // absent from the result rather than mapped to null.
                if (_points.TryGetValue(Key(productId, languageId), out var e))
                {
                    // A copy is handed out, so the caller cannot alter the stored vector behind
                    // its cached norm.
                    result[productId] = (float[])e.Vector.Clone();
                }
            }
        }
        finally
        {
            _lock.ExitReadLock();
        }

        return Task.FromResult(result);
    }

    public Task<long> GetPointCountAsync(CancellationToken ct = default)
    {
        try
        {
            // A file that cannot be read is reported as zero points instead of throwing.
            EnsureLoaded();
        }
        catch
        {
            return Task.FromResult(0L);
        }

        _lock.EnterReadLock();
        try
        {
            return Task.FromResult((long)_points.Count);
        }
        finally
        {
            _lock.ExitReadLock();
        }
    }

    public Task DeleteCollectionAsync(CancellationToken ct = default)
    {
        var file = StorageFile;

        lock (_fileLock)
        {
            _lock.EnterWriteLock();
            try
            {
                // Marking the store as loaded and empty stops EnsureLoaded from reading the file
                // again, and lets the next upsert set a new dimension.
                _points = new Dictionary<long, Entry>();
                _dimension = 0;
                _pendingChanges = 0;
                _loaded = true;
            }
            finally
            {
                _lock.ExitWriteLock();
            }

            // Deleted inside _fileLock, so a Save cannot be writing or moving the temporary file
            // at the same moment.
            if (File.Exists(file))
            {
                File.Delete(file);
            }
        }

        _logger.LogInformation("LocalVectorStore: collection deleted ('{File}').", file);
        return Task.CompletedTask;
    }

    public Task FlushAsync(CancellationToken ct = default)
    {
        // If nothing was loaded, nothing can have changed, and no file is created.
        if (!_loaded)
            return Task.CompletedTask;

        bool pending;
        _lock.EnterReadLock();
        try
        {
            pending = _pendingChanges > 0;
        }
        finally
        {
            _lock.ExitReadLock();
        }

        if (pending)
        {
            Save();
        }

        return Task.CompletedTask;
    }

    public void Dispose()
    {
        try
        {
            // Pending upserts are written out synchronously. A failure is logged rather than
            // thrown, so the lock is still disposed.
            FlushAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "LocalVectorStore: flush on dispose failed.");
        }

        _lock.Dispose();
    }

    // ------------------------------------------------------------------
    // Persistence
    // ------------------------------------------------------------------

    private void EnsureLoaded()
    {
        // Double-checked: the unlocked test skips _fileLock once loaded, and the second test
        // inside the lock stops two threads from loading twice.
        if (_loaded)
            return;

        // Lock order everywhere: _fileLock, then _lock.
        lock (_fileLock)
        {
            if (_loaded)
                return;

            var file = StorageFile;
            // A missing file gives an empty store with dimension 0.
            var (points, dimension) = File.Exists(file)
                ? Load(file)
                : (new Dictionary<long, Entry>(), 0);

            _lock.EnterWriteLock();
            try
            {
                _points = points;
                _dimension = dimension;
                _pendingChanges = 0;
                // Set last, under the write lock, so no thread sees the loaded state before
                // _points is assigned.
                _loaded = true;
            }
            finally
            {
                _lock.ExitWriteLock();
            }

            if (points.Count > 0)
            {
                _logger.LogInformation(
                    "LocalVectorStore: {Count} points (dim={Dim}) loaded from '{File}'.",
                    points.Count, dimension, file);
            }
        }
    }

    private static (Dictionary<long, Entry> Points, int Dimension) Load(string file)
    {
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
        using var reader = new BinaryReader(stream, Encoding.UTF8);

        // Layout: magic, version, dimension and count as Int32 values. Then, for each point:
        // productId, languageId, published, price, a length-prefixed UTF-8 name, and dimension
        // floats.
        if (reader.ReadInt32() != FileMagic)
            throw new InvalidDataException($"'{file}' is no vector file of this module.");

        var version = reader.ReadInt32();
        if (version != FileVersion)
            throw new InvalidDataException($"'{file}' has the unknown format version {version}.");

        var dimension = reader.ReadInt32();
        var count = reader.ReadInt32();
        var points = new Dictionary<long, Entry>(count);

        for (var i = 0; i < count; i++)
        {
            var e = new Entry
            {
                ProductId = reader.ReadInt32(),
                LanguageId = reader.ReadInt32(),
                Published = reader.ReadBoolean(),
                Price = reader.ReadDouble(),
                Name = reader.ReadString(),
                Vector = new float[dimension]
            };

            for (var d = 0; d < dimension; d++)
            {
                e.Vector[d] = reader.ReadSingle();
            }

            // The norm is not stored in the file. It is computed again from the vector.
            e.Norm = Norm(e.Vector);
            points[Key(e.ProductId, e.LanguageId)] = e;
        }

        // An empty file yields dimension 0, so the next upsert is free to set the dimension.
        return (points, count > 0 ? dimension : 0);
    }

    /// <summary>Rewrites the vector file from memory (temp file + replace, so a crash never leaves half a file).</summary>
    private void Save()
    {
        lock (_fileLock)
        {
            List<Entry> snapshot;
            int dimension;

            // Entries are never changed in place (an upsert replaces them), so a list of
            // the current references is a consistent snapshot.
            _lock.EnterWriteLock();
            try
            {
                // The write lock is taken, not a read lock, because _pendingChanges is reset here.
                // Changes made while the file is being written count toward the next Save.
                snapshot = _points.Values.ToList();
                dimension = _dimension;
                _pendingChanges = 0;
            }
            finally
            {
                _lock.ExitWriteLock();
            }

            var dir = StorageDirectory;
            Directory.CreateDirectory(dir);

            var file = Path.Combine(dir, FileName);
            var temp = file + ".tmp";

            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
            using (var writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                writer.Write(FileMagic);
                writer.Write(FileVersion);
                writer.Write(dimension);
                writer.Write(snapshot.Count);

                foreach (var e in snapshot)
                {
                    writer.Write(e.ProductId);
                    writer.Write(e.LanguageId);
                    writer.Write(e.Published);
                    writer.Write(e.Price);
                    writer.Write(e.Name ?? string.Empty);
                    foreach (var v in e.Vector)
                    {
                        writer.Write(v);
                    }
                }
            }

            // The old file is replaced only after the temporary file is complete and closed.
            File.Move(temp, file, overwrite: true);

            _logger.LogDebug("LocalVectorStore: {Count} points saved to '{File}'.", snapshot.Count, file);
        }
    }

    // ------------------------------------------------------------------
    // Math
    // ------------------------------------------------------------------

    private static double Dot(float[] a, float[] b)
    {
        double sum = 0;
        // The two arrays must have the same length; the search checks the dimension before calling
        // this.
        for (var i = 0; i < a.Length; i++) sum += (double)a[i] * b[i];
        return sum;
    }

    private static float Norm(float[] v)
    {
        double sumSq = 0;
        // Summing in double keeps rounding small over about a thousand squared terms.
        for (var i = 0; i < v.Length; i++) sumSq += (double)v[i] * v[i];
        return (float)Math.Sqrt(sumSq);
    }
}
