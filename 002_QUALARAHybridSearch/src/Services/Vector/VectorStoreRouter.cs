using QUALARA.HybridSearch.Configuration;
using QUALARA.HybridSearch.Services.Vector;
using Smartstore.Caching;
using Smartstore.Core.Configuration;

namespace QUALARA.HybridSearch.Services.Vector;

/// <summary>
/// DI-registered router. Implements <see cref="IVectorStore"/> by delegating every
/// call to whichever concrete store is currently selected via settings —
/// <see cref="LocalVectorStore"/> for <c>VectorStoreProvider = "local"</c> (default),
/// <see cref="QdrantVectorStore"/> for <c>"qdrant"</c>.
/// </summary>
/// <remarks>
/// The selector reads the setting on every call so changing the provider
/// setting takes effect immediately.
/// </remarks>
public sealed class VectorStoreRouter : IVectorStore
{
    /// <summary>
    /// Both stores are injected up front, so switching providers never constructs a store.
    /// </summary>
    private readonly LocalVectorStore _local;
    private readonly QdrantVectorStore _qdrant;
    private readonly ISettingFactory _settingFactory;

    public VectorStoreRouter(
        LocalVectorStore local,
        QdrantVectorStore qdrant,
        ISettingFactory settingFactory)
    {
        _local = local;
        _qdrant = qdrant;
        _settingFactory = settingFactory;
    }

    /// <summary>
    /// Selects the concrete store for the current call.
    /// </summary>
    private IVectorStore Current
    {
        get
        {
            // Settings are loaded for store id 0 on every access, so each call pays one settings
            // load.
            var settings = _settingFactory.LoadSettings<HybridSearchSettings>(0);
            // Null settings or a null provider mean "local". Trimming and lowercasing let " Qdrant
            // " match. Any unrecognized value also routes to local.
            var provider = (settings?.VectorStoreProvider ?? "local").Trim().ToLowerInvariant();
            return provider == "qdrant" ? _qdrant : _local;
        }
    }

    // ── IVectorStore members — straight pass-through to the selected impl ─────

    public string ProviderName => Current.ProviderName;

    public Task<bool> IsAvailableAsync(CancellationToken ct = default)
        => Current.IsAvailableAsync(ct);

    public Task EnsureCollectionAsync(CancellationToken ct = default)
        => Current.EnsureCollectionAsync(ct);

    /// <summary>
    /// Because Current is resolved per call, changing the provider between an upsert and a later
    /// search sends them to different stores. Nothing here copies points from one store to the
    /// other.
    /// </summary>
    public Task UpsertBatchAsync(IList<VectorPoint> points, CancellationToken ct = default)
        => Current.UpsertBatchAsync(points, ct);

    public Task<IList<VectorSearchResult>> SearchAsync(
        float[] queryVector, int topN, double threshold, HashSet<int> excludeIds,
        int? languageId = null, CancellationToken ct = default)
        => Current.SearchAsync(queryVector, topN, threshold, excludeIds, languageId, ct);

    public Task DeleteByProductIdsAsync(IList<int> productIds, CancellationToken ct = default)
        => Current.DeleteByProductIdsAsync(productIds, ct);

    public Task<long> GetPointCountAsync(CancellationToken ct = default)
        => Current.GetPointCountAsync(ct);

    public Task DeleteCollectionAsync(CancellationToken ct = default)
        => Current.DeleteCollectionAsync(ct);

    public Task FlushAsync(CancellationToken ct = default)
        => Current.FlushAsync(ct);

    public Task<IDictionary<int, float[]>> GetVectorsAsync(
        IReadOnlyCollection<int> productIds, int languageId, CancellationToken ct = default)
        => Current.GetVectorsAsync(productIds, languageId, ct);
}
