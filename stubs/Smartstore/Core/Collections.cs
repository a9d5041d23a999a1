// Stand-in for Smartstore's collections (Smartstore.Collections): the multimap and the paged list.
using System.Collections;

namespace Smartstore.Collections
{
    /// <summary>A dictionary with many values per key.</summary>
    public class Multimap<TKey, TValue> : IEnumerable<KeyValuePair<TKey, ICollection<TValue>>>
    {
        private readonly Dictionary<TKey, ICollection<TValue>> _dict;

        public Multimap() => _dict = new Dictionary<TKey, ICollection<TValue>>();
        public Multimap(IEqualityComparer<TKey> comparer) => _dict = new Dictionary<TKey, ICollection<TValue>>(comparer);

        public ICollection<TValue> this[TKey key]
            => _dict.TryGetValue(key, out var values) ? values : new List<TValue>();

        public int Count => _dict.Count;
        public ICollection<TKey> Keys => _dict.Keys;
        public bool ContainsKey(TKey key) => _dict.ContainsKey(key);

        public void Add(TKey key, TValue value)
        {
            if (!_dict.TryGetValue(key, out var values))
                _dict[key] = values = new List<TValue>();
            values.Add(value);
        }

        public void AddRange(TKey key, IEnumerable<TValue> values)
        {
            foreach (var value in values)
                Add(key, value);
        }

        public bool Remove(TKey key, TValue value) => _dict.TryGetValue(key, out var values) && values.Remove(value);
        public bool RemoveAll(TKey key) => _dict.Remove(key);
        public void Clear() => _dict.Clear();

        public IEnumerator<KeyValuePair<TKey, ICollection<TValue>>> GetEnumerator() => _dict.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface IPageable
    {
        int PageIndex { get; }
        int PageSize { get; }
        int TotalCount { get; }
        int PageNumber { get; }
        int TotalPages { get; }
        bool HasPreviousPage { get; }
        bool HasNextPage { get; }
    }

    public interface IPagedList<T> : IPageable, IList<T> { }

    /// <summary>One page of a list; the items are either the page itself (with a total count) or sliced from all items.</summary>
    public class PagedList<T> : List<T>, IPagedList<T>
    {
        public PagedList(IEnumerable<T> pageItems, int pageIndex, int pageSize, int totalCount)
            : base(pageItems ?? [])
        {
            PageIndex = Math.Max(0, pageIndex);
            PageSize = Math.Max(1, pageSize);
            TotalCount = totalCount;
        }

        public PagedList(IEnumerable<T> allItems, int pageIndex, int pageSize)
            : this(allItems.Skip(Math.Max(0, pageIndex) * Math.Max(1, pageSize)).Take(Math.Max(1, pageSize)), pageIndex, pageSize, allItems.Count()) { }

        public int PageIndex { get; }
        public int PageSize { get; }
        public int TotalCount { get; }
        public int PageNumber => PageIndex + 1;
        public int TotalPages => (int)Math.Ceiling(TotalCount / (double)PageSize);
        public bool HasPreviousPage => PageIndex > 0;
        public bool HasNextPage => PageIndex + 1 < TotalPages;
    }

    public static class PagedListExtensions
    {
        /// <summary>
        /// The page <paramref name="pageIndex"/> of <paramref name="source"/>. With <paramref name="totalCount"/> equal to
        /// the source's count, the source holds all items and is sliced.
        /// </summary>
        public static IPagedList<T> ToPagedList<T>(this IEnumerable<T> source, int pageIndex, int pageSize, int? totalCount = null)
        {
            var list = source as IList<T> ?? source.ToList();
            if (totalCount == null || totalCount.Value == list.Count)
                return new PagedList<T>(list, pageIndex, pageSize);
            return new PagedList<T>(list, pageIndex, pageSize, totalCount.Value);
        }
    }
}

namespace Smartstore.Collections
{
    /// <summary>A node of a tree: a value, an optional id and ordered children.</summary>
    public class TreeNode<T>
    {
        private readonly List<TreeNode<T>> _children = new();

        public TreeNode(T value) : this(value, null) { }

        public TreeNode(T value, string id)
        {
            Value = value;
            Id = id;
        }

        public T Value { get; set; }
        public string Id { get; set; }
        public TreeNode<T> Parent { get; private set; }
        public IReadOnlyList<TreeNode<T>> Children => _children;
        public bool HasChildren => _children.Count > 0;
        public int Depth => Parent == null ? 0 : Parent.Depth + 1;

        public TreeNode<T> Append(T value, string id = null) => Append(new TreeNode<T>(value, id));

        public TreeNode<T> Append(TreeNode<T> node)
        {
            node.Parent?._children.Remove(node);
            node.Parent = this;
            _children.Add(node);
            return node;
        }

        public TreeNode<T> Prepend(TreeNode<T> node)
        {
            node.Parent?._children.Remove(node);
            node.Parent = this;
            _children.Insert(0, node);
            return node;
        }

        public void AppendRange(IEnumerable<T> values)
        {
            foreach (var value in values)
                Append(value);
        }

        /// <summary>The values of this node's subtree, depth first.</summary>
        public IEnumerable<T> Flatten(bool includeSelf = true)
        {
            if (includeSelf)
                yield return Value;
            foreach (var child in _children)
                foreach (var value in child.Flatten(true))
                    yield return value;
        }
    }
}
