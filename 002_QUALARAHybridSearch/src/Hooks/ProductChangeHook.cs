/*
 * Queues catalog index updates for products saved through the data context. The insert, update and
 * delete callbacks collect backlog items for the current save in one set. After the save
 * completes, items not already queued by this hook instance are handed to the backlog service,
 * unless the catalog index is flagged for a full rebuild.
 */
using Smartstore.Core.Catalog.Products;
using Smartstore.Core.Data;
using Smartstore.Core.Search.Indexing;
using Smartstore.Data;
using Smartstore.Data.Hooks;

namespace QUALARA.HybridSearch.Hooks;

/// <summary>
/// Smartstore-native hook that automatically triggers index updates when products
/// are created, updated, or deleted. Follows the official Smartstore DbSaveHook pattern.
/// </summary>
[Important]
internal sealed class ProductChangeHook : AsyncDbSaveHook<SmartDbContext, Product>
{
    private readonly Lazy<IIndexBacklogService> _indexBacklogService;
    private readonly Lazy<IIndexingService> _indexingService;

    /// <summary>
    /// Items gathered since the last flush; duplicates collapse according to IndexBacklogItem
    /// equality.
    /// </summary>
    private readonly HashSet<IndexBacklogItem> _backlogUnit = [];
    /// <summary>
    /// Every item this hook instance has already sent to the backlog service, used to skip
    /// re-queuing.
    /// </summary>
    private readonly HashSet<IndexBacklogItem> _backlogAll = [];

    public ProductChangeHook(Lazy<IIndexBacklogService> indexBacklogService, Lazy<IIndexingService> indexingService)
    {
        _indexBacklogService = indexBacklogService;
        _indexingService = indexingService;
    }

    protected override Task<HookResult> OnInsertedAsync(Product entity, IHookedEntity entry, CancellationToken cancelToken)
    {
        AddBacklog(entity.Id, IndexOperationType.Index);
        return Task.FromResult(HookResult.Ok);
    }

    protected override Task<HookResult> OnUpdatedAsync(Product entity, IHookedEntity entry, CancellationToken cancelToken)
    {
        // A product marked Deleted is removed from the index, not reindexed.
        if (entity.Deleted)
        {
            AddBacklog(entity.Id, IndexOperationType.Delete);
        }
        else
        {
            AddBacklog(entity.Id, IndexOperationType.Index);
        }
        return Task.FromResult(HookResult.Ok);
    }

    protected override Task<HookResult> OnDeletedAsync(Product entity, IHookedEntity entry, CancellationToken cancelToken)
    {
        AddBacklog(entity.Id, IndexOperationType.Delete);
        return Task.FromResult(HookResult.Ok);
    }

    public override async Task OnAfterSaveCompletedAsync(IEnumerable<IHookedEntity> entries, CancellationToken cancelToken)
    {
        // Remove all items already processed
        _backlogUnit.ExceptWith(_backlogAll);

        if (_backlogUnit.Count <= 0)
        {
            return;
        }

        // Don't bloat the backlog if a full rebuild is pending
        var indexInfo = await _indexingService.Value.GetIndexInfoAsync("Catalog", false);
        // Pending items are dropped and not added to _backlogAll, because the rebuild will cover
        // them.
        if (indexInfo != null && indexInfo.ShouldRebuild)
        {
            _backlogUnit.Clear();
            return;
        }

        _backlogAll.UnionWith(_backlogUnit);

        // The set is copied to an array before it is cleared below.
        await _indexBacklogService.Value.AddAsync([.. _backlogUnit], cancelToken);
        _backlogUnit.Clear();
    }

    private void AddBacklog(int entityId, IndexOperationType operationType)
    {
        // Id 0 means the entity has no database key, so no backlog item is made.
        if (entityId == 0)
        {
            return;
        }

        _backlogUnit.Add(new IndexBacklogItem("Catalog", entityId, operationType));
    }
}
