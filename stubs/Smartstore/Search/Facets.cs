// Stand-in for Smartstore's facet search types (Smartstore.Core.Search.Facets): facet descriptors of a query,
// facet values, facets and facet groups of a result, the facet metadata storage contract and price helpers.
using System.Globalization;

namespace Smartstore.Core.Search.Facets
{
    public enum FacetSorting
    {
        HitsDescending = 0,
        ValueAscending = 1,
        LabelAscending = 2,
        DisplayOrder = 3
    }

    public enum FacetTemplateHint
    {
        Checkboxes = 0,
        Custom = 1,
        NumericRange = 2
    }

    public class FacetValue : IEquatable<FacetValue>, ICloneable<FacetValue>
    {
        private string _key;

        public FacetValue() { }

        public FacetValue(object value, IndexTypeCode typeCode)
        {
            Value = value;
            TypeCode = typeCode;
        }

        public FacetValue(object value, object upperValue, IndexTypeCode typeCode, bool includesLower, bool includesUpper)
        {
            Value = value;
            UpperValue = upperValue;
            TypeCode = typeCode;
            IncludesLower = includesLower;
            IncludesUpper = includesUpper;
            IsRange = true;
        }

        public object Value { get; set; }
        public object UpperValue { get; set; }
        public IndexTypeCode TypeCode { get; set; }
        public bool IncludesLower { get; set; }
        public bool IncludesUpper { get; set; }
        public bool IsRange { get; set; }
        public bool IsSelected { get; set; }
        public bool IsEmpty => TypeCode == IndexTypeCode.Empty && Value == null;

        /// <summary>The value's key; by default its invariant string form ("lower~upper" for a range).</summary>
        public string Key
        {
            get => _key ?? ToString();
            set => _key = value;
        }

        public string Label { get; set; }
        public int ParentId { get; set; }
        public int DisplayOrder { get; set; }
        public FacetSorting? Sorting { get; set; }
        public string Color { get; set; }
        public string PictureUrl { get; set; }
        public int? PictureId { get; set; }

        public FacetValue Clone() => (FacetValue)MemberwiseClone();
        object ICloneable.Clone() => Clone();

        public bool Equals(FacetValue other)
            => other != null && TypeCode == other.TypeCode && IsRange == other.IsRange
               && Equals(Value, other.Value) && Equals(UpperValue, other.UpperValue);

        public override bool Equals(object obj) => Equals(obj as FacetValue);
        public override int GetHashCode() => HashCode.Combine(TypeCode, IsRange, Value, UpperValue);

        public override string ToString()
        {
            static string Str(object o) => o switch
            {
                null => string.Empty,
                DateTime d => d.ToString("o", CultureInfo.InvariantCulture),
                IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                _ => o.ToString()
            };

            return IsRange ? Str(Value) + "~" + Str(UpperValue) : Str(Value);
        }
    }

    public class Facet
    {
        public Facet(FacetValue value) : this(value?.Key, value) { }

        public Facet(string key, FacetValue value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; }
        public FacetValue Value { get; }
        public long HitCount { get; set; }
        public bool Published { get; set; } = true;
        public bool IsChoice { get; set; }
        public FacetGroup FacetGroup { get; set; }
        public IList<Facet> Children { get; } = new List<Facet>();
    }

    public class FacetGroup
    {
        public FacetGroup() : this(null, null, null, false, false, 0, []) { }

        public FacetGroup(string scope, string key, string label, bool isMultiSelect, bool hasChildren, int displayOrder, IEnumerable<Facet> facets)
        {
            Scope = scope;
            Key = key;
            Label = label;
            IsMultiSelect = isMultiSelect;
            HasChildren = hasChildren;
            DisplayOrder = displayOrder;
            Facets = (facets ?? []).ToList();
            foreach (var facet in Facets)
                facet.FacetGroup = this;
        }

        public string Scope { get; }
        public string Key { get; }
        public string Label { get; set; }
        public bool IsMultiSelect { get; set; }
        public bool HasChildren { get; set; }
        public int DisplayOrder { get; set; }
        public FacetTemplateHint TemplateHint { get; set; }
        public IList<Facet> Facets { get; }
        public IEnumerable<Facet> SelectedFacets => Facets.Where(x => x.Value.IsSelected);
        public bool IsActive => Facets.Any(x => x.Value.IsSelected);
    }

    /// <summary>A facet wanted by a query: its field (key), how to show it and the selected values.</summary>
    public class FacetDescriptor
    {
        public FacetDescriptor(string key)
        {
            Key = key;
        }

        public string Key { get; }
        public string Label { get; set; }
        public IList<FacetValue> Values { get; } = new List<FacetValue>();
        public bool IsMultiSelect { get; set; }
        public int MinHitCount { get; set; } = 1;
        public int MaxChoicesCount { get; set; }
        public FacetSorting OrderBy { get; set; }
        public int DisplayOrder { get; set; }

        public FacetDescriptor AddValue(params FacetValue[] values)
        {
            foreach (var value in values)
                Values.Add(value);
            return this;
        }
    }

    public class FacetValueContext
    {
        public string FieldName { get; set; }
        public FacetDescriptor Descriptor { get; set; }
    }

    public class FacetMetadata
    {
        public int EntityId { get; set; }
        public long HitCount { get; set; }
        public FacetTemplateHint TemplateHint { get; set; }
        public FacetValue Value { get; set; }
        public FacetMetadata Parent { get; set; }
    }

    public class MetadataGeneratorContext
    {
        public ISearchEngine SearchEngine { get; set; }
        public FacetMetadataContext Context { get; set; }
        public IDictionary<string, FacetMetadata> ParentData { get; set; }
    }

    /// <summary>What facet metadata to load: the documents of a type, turned into metadata by a generator.</summary>
    public class FacetMetadataContext
    {
        public string FieldName { get; set; }
        public string DocumentType { get; set; }
        public ISearchQuery Query { get; set; }
        public FacetDescriptor Descriptor { get; set; }
        public bool Cache { get; set; }
        public FacetMetadataContext ParentContext { get; set; }
        public Func<ISearchHit, MetadataGeneratorContext, FacetMetadata> MetadataGenerator { get; set; }
    }

    public interface IFacetMetadataStorage
    {
        Task<IDictionary<string, FacetMetadata>> LoadAsync(ISearchEngine searchEngine, FacetMetadataContext context);
        void ClearCache(string scope);
    }

    /// <summary>Picks the template (a view) that renders a facet group.</summary>
    public interface IFacetTemplateSelector
    {
        /// <summary>Higher ordinals are asked first.</summary>
        int Ordinal { get; }

        /// <summary>The view path that renders the group, or null to leave it to the next selector.</summary>
        string GetTemplateName(FacetGroup facetGroup);
    }

    public static class FacetUtility
    {
        private static readonly double[] _priceThresholds = [10, 25, 50, 100, 250, 500, 1000];

        /// <summary>Rounds a price to an even step: to 1 below 10, 5 below 25, 10 below 100 … 1000 above.</summary>
        public static double MakePriceEven(double price)
        {
            if (price <= 0) return 0;
            var step = GetStep(price);
            return Math.Ceiling(price / step) * step;
        }

        /// <summary>The next even price after <paramref name="price"/>.</summary>
        public static double GetNextPrice(double price)
        {
            var next = MakePriceEven(price);
            return next <= price ? next + GetStep(price + 0.01) : next;
        }

        private static double GetStep(double price)
        {
            if (price < _priceThresholds[0]) return 1;
            if (price < _priceThresholds[1]) return 5;
            if (price < _priceThresholds[3]) return 10;
            if (price < _priceThresholds[4]) return 25;
            if (price < _priceThresholds[5]) return 50;
            if (price < _priceThresholds[6]) return 100;
            return 500;
        }

        /// <summary>Thins out price facets to at most <paramref name="maxCount"/>, keeping selected ones.</summary>
        public static List<Facet> GetLessPriceFacets(List<Facet> facets, int maxCount)
        {
            if (facets == null || facets.Count <= maxCount)
                return facets;

            var stride = (int)Math.Ceiling(facets.Count / (double)maxCount);
            return facets.Where((f, i) => f.Value.IsSelected || i % stride == 0 || i == facets.Count - 1).ToList();
        }

        public static IEnumerable<Facet> OrderBy(this IEnumerable<Facet> source, FacetSorting sorting, bool selectedFirst = false, bool thenByLabel = false)
        {
            IOrderedEnumerable<Facet> ordered = selectedFirst
                ? source.OrderByDescending(x => x.Value.IsSelected)
                : source.OrderBy(x => 0);

            ordered = sorting switch
            {
                FacetSorting.HitsDescending => ordered.ThenByDescending(x => x.HitCount),
                FacetSorting.ValueAscending => ordered.ThenBy(x => x.Value.Value),
                FacetSorting.LabelAscending => ordered.ThenBy(x => x.Value.Label, StringComparer.CurrentCultureIgnoreCase),
                _ => ordered.ThenBy(x => x.Value.DisplayOrder)
            };

            return thenByLabel ? ordered.ThenBy(x => x.Value.Label, StringComparer.CurrentCultureIgnoreCase) : ordered;
        }
    }
}
