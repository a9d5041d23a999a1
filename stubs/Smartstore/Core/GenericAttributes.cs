// Stand-in for Smartstore's generic attribute service (Smartstore.Core.Common.Services): key/value attributes of
// entities, read through a per-request cache that can be prefetched for many entities at once.
using Microsoft.EntityFrameworkCore;
using Smartstore.Core.Data;

namespace Smartstore.Core.Common.Services
{
    public interface IGenericAttributeService
    {
        /// <summary>Loads the attributes of the entities into the cache.</summary>
        Task PrefetchAttributesAsync(string entityName, int[] entityIds);

        /// <summary>The value of an attribute (from the cache when prefetched).</summary>
        Task<string> GetAttributeAsync(string entityName, int entityId, string key, int storeId = 0);
    }

    public class GenericAttributeService(SmartDbContext db) : IGenericAttributeService
    {
        private readonly Dictionary<(string, int), List<GenericAttribute>> _cache = new();

        public async Task PrefetchAttributesAsync(string entityName, int[] entityIds)
        {
            var ids = entityIds?.Where(id => !_cache.ContainsKey((entityName, id))).ToArray() ?? [];
            if (ids.Length == 0) return;
            var rows = await db.GenericAttributes.AsNoTracking().Where(x => x.KeyGroup == entityName && ids.Contains(x.EntityId)).ToListAsync();
            var byEntity = rows.ToLookup(x => x.EntityId);
            foreach (var id in ids)
                _cache[(entityName, id)] = byEntity[id].ToList();
        }

        public async Task<string> GetAttributeAsync(string entityName, int entityId, string key, int storeId = 0)
        {
            await PrefetchAttributesAsync(entityName, [entityId]);
            return _cache[(entityName, entityId)].FirstOrDefault(x => x.Key.Equals(key, StringComparison.OrdinalIgnoreCase) && x.StoreId == storeId)?.Value;
        }
    }
}

namespace Smartstore.Core.Common
{
    using Microsoft.Extensions.DependencyInjection;

    /// <summary>The generic attributes of one entity, read from the database on demand.</summary>
    public class GenericAttributeCollection(int entityId, string keyGroup)
    {
        public T Get<T>(string key, int storeId = 0)
        {
            using var scope = Smartstore.Engine.EngineContext.Current.Services.CreateScope();
            var value = scope.ServiceProvider.GetRequiredService<Smartstore.Core.Common.Services.IGenericAttributeService>()
                .GetAttributeAsync(keyGroup, entityId, key, storeId).GetAwaiter().GetResult();
            return value == null ? default : value.Convert<T>();
        }
    }
}
