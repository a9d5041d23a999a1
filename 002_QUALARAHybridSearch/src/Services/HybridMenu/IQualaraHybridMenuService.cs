/*
 * Contract for resolving hybrid menu records per entity, fetching rotator products for a record
 * within a category, store and language, and invalidating a cache.
 */
using QUALARA.HybridSearch.Domain.HybridMenu;
using Smartstore.Core.Catalog.Products;

namespace QUALARA.HybridSearch.Services.HybridMenu;

public interface IQualaraHybridMenuService
{
    Task<QualaraHybridMenuRecord> ResolveAsync(int entityId, string entityType, CancellationToken ct = default);

    /// <summary>
    /// Batch form keyed by entity ID; entityType comes first here, unlike ResolveAsync.
    /// </summary>
    Task<IDictionary<int, QualaraHybridMenuRecord>> ResolveBatchAsync(
        string entityType, int[] entityIds, CancellationToken ct = default);

    Task<IList<Product>> GetRotatorProductsAsync(
        QualaraHybridMenuRecord record,
        int categoryId,
        int storeId,
        int languageId,
        CancellationToken ct = default);

    Task InvalidateCacheAsync();
}
