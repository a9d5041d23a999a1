/*
 * Clears the hybrid menu service's cache after database saves that touch hybrid menu records,
 * categories, menus or menu items. A generic base hook is marked dirty by each saved entity of its
 * type, then after the save batch completes it invalidates the cache once and resets the flag.
 * Four sealed subclasses bind that base to each entity type.
 */
using QUALARA.HybridSearch.Domain.HybridMenu;
using Smartstore.Core.Catalog.Categories;
using Smartstore.Core.Content.Menus;
using Smartstore.Data.Hooks;

namespace QUALARA.HybridSearch.Services.HybridMenu
{
    internal abstract class QualaraHybridMenuCacheHookBase<TEntity> : AsyncDbSaveHook<Smartstore.Core.Data.SmartDbContext, TEntity>
            where TEntity : Smartstore.Domain.BaseEntity
    {
        /// <summary>
        /// Lazy defers resolving the menu service until an invalidation is actually needed.
        /// </summary>
        private readonly Lazy<IQualaraHybridMenuService> _service;
        private bool _dirty;

        protected QualaraHybridMenuCacheHookBase(Lazy<IQualaraHybridMenuService> service)
        {
            _service = service;
        }

        /// <summary>
        /// Runs per saved entity and only sets the flag, so a batch of many entries still causes a
        /// single invalidation.
        /// </summary>
        public override Task<HookResult> OnAfterSaveAsync(IHookedEntity entry, CancellationToken cancelToken)
        {
            _dirty = true;
            return Task.FromResult(HookResult.Ok);
        }

        public override async Task OnAfterSaveCompletedAsync(IEnumerable<IHookedEntity> entries, CancellationToken cancelToken)
        {
            if (!_dirty)
            {
                return;
            }

            // Reset before awaiting, so the next batch on this hook instance invalidates only if
            // it saves matching entities again.
            _dirty = false;
            await _service.Value.InvalidateCacheAsync();
        }
    }

    internal sealed class QualaraHybridMenuCacheHook_Record : QualaraHybridMenuCacheHookBase<QualaraHybridMenuRecord>
    {
        public QualaraHybridMenuCacheHook_Record(Lazy<IQualaraHybridMenuService> service)
                : base(service) { }
    }

    internal sealed class QualaraHybridMenuCacheHook_Category : QualaraHybridMenuCacheHookBase<Category>
    {
        public QualaraHybridMenuCacheHook_Category(Lazy<IQualaraHybridMenuService> service)
                : base(service) { }
    }

    internal sealed class QualaraHybridMenuCacheHook_Menu : QualaraHybridMenuCacheHookBase<MenuEntity>
    {
        public QualaraHybridMenuCacheHook_Menu(Lazy<IQualaraHybridMenuService> service)
                : base(service) { }
    }

    internal sealed class QualaraHybridMenuCacheHook_MenuItem : QualaraHybridMenuCacheHookBase<MenuItemEntity>
    {
        public QualaraHybridMenuCacheHook_MenuItem(Lazy<IQualaraHybridMenuService> service)
                : base(service) { }
    }
}
