// Stand-in for Smartstore's output cache contracts (Smartstore.Core.OutputCache): the cached page item, the
// provider contract, cacheable route providers with the route keys of the shop's pages, and the display control
// that tells whether a response may be cached.
using Smartstore.Collections;
using Smartstore.Threading;

namespace Smartstore.Core.OutputCache
{
    public class OutputCacheItem : ICloneable<OutputCacheItem>
    {
        public string CacheKey { get; set; }
        public string RouteKey { get; set; }
        public DateTime CachedOnUtc { get; set; }
        public string Url { get; set; }
        public string QueryString { get; set; }
        /// <summary>Lifetime in seconds.</summary>
        public int Duration { get; set; }
        public string[] Tags { get; set; } = [];
        public int StoreId { get; set; }
        public int LanguageId { get; set; }
        public int CurrencyId { get; set; }
        public string CustomerRoles { get; set; }
        public string Theme { get; set; }
        public string ContentType { get; set; }
        public string Content { get; set; }

        public DateTime ExpiresOnUtc => CachedOnUtc.AddSeconds(Duration);
        public bool IsValid(DateTime utcNow) => utcNow < ExpiresOnUtc;

        public OutputCacheItem Clone() => (OutputCacheItem)MemberwiseClone();
        object ICloneable.Clone() => Clone();
    }

    public interface IOutputCacheProvider
    {
        IDistributedLock GetLock(string key);
        Task<OutputCacheItem> GetAsync(string key);
        Task SetAsync(string key, OutputCacheItem item);
        Task<bool> ExistsAsync(string key);
        Task RemoveAsync(params string[] keys);
        Task RemoveAllAsync();
        Task<IPagedList<OutputCacheItem>> AllAsync(int pageIndex, int pageSize, bool withContent = false);
        Task<int> CountAsync();
        Task<int> InvalidateByRouteAsync(params string[] routes);
        Task<int> InvalidateByPrefixAsync(string keyPrefix);
        Task<int> InvalidateByTagAsync(params string[] tags);
    }

    /// <summary>Names the routes ("{Area/}Controller/Action") whose pages may be output-cached.</summary>
    public interface ICacheableRouteProvider
    {
        int Order { get; }
        IEnumerable<string> GetCacheableRoutes();
    }

    public static class OutputCacheDefaults
    {
        public const string HomeRoute = "Home/Index";
        public const string CategoryRoute = "Catalog/Category";
        public const string ManufacturerRoute = "Catalog/Manufacturer";
        public const string ManufacturerAllRoute = "Catalog/ManufacturerAll";
        public const string ProductDetailsRoute = "Product/ProductDetails";
        public const string ProductsByTagRoute = "Catalog/ProductsByTag";
        public const string RecentlyAddedProductsRoute = "Catalog/RecentlyAddedProducts";
        public const string SearchRoute = "Search/Search";
        public const string TopicDetailsRoute = "Topic/TopicDetails";
    }

    /// <summary>Collects the cache tags of what a request displays and whether the response may be cached.</summary>
    public interface IDisplayControl
    {
        bool IsUncacheableRequest { get; }
        void MarkRequestAsUncacheable();
        void Announce(params string[] tags);
        Task<string[]> GetAllCacheControlTagsAsync();
    }

    public class DisplayControl : IDisplayControl
    {
        private readonly HashSet<string> _tags = new(StringComparer.OrdinalIgnoreCase);

        public bool IsUncacheableRequest { get; private set; }
        public void MarkRequestAsUncacheable() => IsUncacheableRequest = true;

        public void Announce(params string[] tags)
        {
            foreach (var tag in tags ?? [])
                _tags.Add(tag);
        }

        public Task<string[]> GetAllCacheControlTagsAsync() => Task.FromResult(_tags.ToArray());
    }
}

namespace Smartstore.Threading
{
    public interface ILockHandle : IDisposable, IAsyncDisposable
    {
        void Release();
        Task ReleaseAsync();
    }

    /// <summary>A lock on a key, across threads (and, in Smartstore, across processes).</summary>
    public interface IDistributedLock
    {
        string Key { get; }
        bool IsHeld();
        Task<bool> IsHeldAsync();
        ILockHandle Acquire(TimeSpan timeout, CancellationToken cancelToken = default);
        Task<ILockHandle> AcquireAsync(TimeSpan timeout, CancellationToken cancelToken = default);
    }
}
