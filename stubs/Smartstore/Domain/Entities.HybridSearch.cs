// Stand-in for Smartstore's domain layer (Smartstore.Core.* entities): the further entity members, navigation
// properties and entities (orders, tags, manufacturer mappings, attribute combinations, role mappings) that the
// HybridSearch module reads, mapped by EF Core in the host's SQLite database.
using System.ComponentModel.DataAnnotations.Schema;
using Smartstore.Core.Catalog.Attributes;
using Smartstore.Core.Catalog.Brands;
using Smartstore.Core.Catalog.Categories;
using Smartstore.Core.Common;
using Smartstore.Core.Identity;
using Smartstore.Core.Search.Facets;
using Smartstore.Domain;

namespace Smartstore.Domain
{
    /// <summary>Marks an entity that has a display name (shown e.g. in media track lists).</summary>
    public interface INamedEntity { }
}

namespace Smartstore.Core.Catalog.Products
{
    public enum ProductType { SimpleProduct = 5, GroupedProduct = 10, BundledProduct = 15 }
    public enum ProductVisibility { Full = 0, SearchResults = 10, ProductPage = 20, Hidden = 30 }
    public enum ManageInventoryMethod { DontManageStock = 0, ManageStock = 1, ManageStockByAttributes = 2 }
    public enum ProductCondition { New = 0, Refurbished = 10, Used = 20, Damaged = 30 }

    public partial class Product
    {
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public Smartstore.Core.Common.GenericAttributeCollection GenericAttributes => new(Id, nameof(Product));

        public string Gtin { get; set; }
        public string ManufacturerPartNumber { get; set; }
        public ProductType ProductType { get; set; } = ProductType.SimpleProduct;
        public int ParentGroupedProductId { get; set; }
        public ProductVisibility Visibility { get; set; }
        public ProductCondition Condition { get; set; }
        public int StockQuantity { get; set; }
        public ManageInventoryMethod ManageInventoryMethod { get; set; }
        public bool ShowOnHomePage { get; set; }
        public int ApprovedRatingSum { get; set; }
        public int ApprovedTotalReviews { get; set; }
        public bool IsShippingEnabled { get; set; } = true;
        public bool IsFreeShipping { get; set; }
        public bool IsTaxExempt { get; set; }
        public bool IsEsd { get; set; }
        public bool HasDiscountsApplied { get; set; }
        public bool IsDownload { get; set; }
        public bool IsRecurring { get; set; }
        public DateTime? AvailableStartDateTimeUtc { get; set; }
        public DateTime? AvailableEndDateTimeUtc { get; set; }
        public int? DeliveryTimeId { get; set; }
        public decimal? SpecialPrice { get; set; }
        public DateTime? SpecialPriceStartDateTimeUtc { get; set; }
        public DateTime? SpecialPriceEndDateTimeUtc { get; set; }
        public bool LimitedToStores { get; set; }
        public bool SubjectToAcl { get; set; }
        public int? MainPictureId { get; set; }

        public ICollection<ProductCategory> ProductCategories { get; set; } = new List<ProductCategory>();
        public ICollection<ProductManufacturer> ProductManufacturers { get; set; } = new List<ProductManufacturer>();
        public ICollection<ProductTag> ProductTags { get; set; } = new List<ProductTag>();
        public ICollection<ProductVariantAttributeCombination> ProductVariantAttributeCombinations { get; set; } = new List<ProductVariantAttributeCombination>();
        public ICollection<ProductSpecificationAttribute> ProductSpecificationAttributes { get; set; } = new List<ProductSpecificationAttribute>();
        public ICollection<ProductVariantAttribute> ProductVariantAttributes { get; set; } = new List<ProductVariantAttribute>();
    }

    public class ProductTag : BaseEntity
    {
        public string Name { get; set; }
        public bool Published { get; set; } = true;
        public ICollection<Product> Products { get; set; } = new List<Product>();
    }

    public class ProductVariantAttributeCombination : BaseEntity
    {
        public int ProductId { get; set; }
        public string Sku { get; set; }
        public string Gtin { get; set; }
        public string ManufacturerPartNumber { get; set; }
        public bool IsActive { get; set; } = true;
    }
}

namespace Smartstore.Core.Catalog.Categories
{
    public partial class Category
    {
        /// <summary>The ids of the category's ancestors and itself, as "/1/5/9/".</summary>
        public string TreePath { get; set; }
        public int? MediaFileId { get; set; }
    }

    public partial class ProductCategory
    {
        public bool IsFeaturedProduct { get; set; }
        public Category Category { get; set; }
        public Smartstore.Core.Catalog.Products.Product Product { get; set; }
    }
}

namespace Smartstore.Core.Catalog.Brands
{
    public partial class Manufacturer
    {
        public int? MediaFileId { get; set; }
    }

    public class ProductManufacturer : BaseEntity
    {
        public int ProductId { get; set; }
        public int ManufacturerId { get; set; }
        public bool IsFeaturedProduct { get; set; }
        public int DisplayOrder { get; set; }
        public Manufacturer Manufacturer { get; set; }
        public Smartstore.Core.Catalog.Products.Product Product { get; set; }
    }

    /// <summary>
    /// ApplyStandardFilter here ignores storeId, whereas Smartstore limits the result to
    /// manufacturers mapped to that store when storeId is above zero.
    /// </summary>
    public static class ManufacturerQueryExtensions
    {
        /// <summary>Published, not deleted manufacturers (of a store), in display order.</summary>
        public static IQueryable<Manufacturer> ApplyStandardFilter(this IQueryable<Manufacturer> query, bool includeHidden = false, int storeId = 0)
            => query.Where(x => !x.Deleted && (includeHidden || x.Published)).OrderBy(x => x.DisplayOrder).ThenBy(x => x.Name);
    }
}

namespace Smartstore.Core.Catalog.Attributes
{
    public enum AttributeControlType { DropdownList = 1, RadioList = 2, Checkboxes = 3, TextBox = 4, MultilineTextbox = 10, Datepicker = 20, FileUpload = 30, ColorSquares = 40, Boxes = 50 }

    public partial class ProductAttribute
    {
        public bool AllowFiltering { get; set; } = true;
        public FacetSorting FacetSorting { get; set; }
        public FacetTemplateHint FacetTemplateHint { get; set; }
    }

    public partial class ProductVariantAttribute
    {
        public int AttributeControlTypeId { get; set; } = (int)AttributeControlType.DropdownList;

        /// <summary>True when the attribute offers a list of values (not a text box, date or file).</summary>
        public bool IsListTypeAttribute() => (AttributeControlType)AttributeControlTypeId is not (AttributeControlType.TextBox or AttributeControlType.MultilineTextbox or AttributeControlType.Datepicker or AttributeControlType.FileUpload);

        public ProductAttribute ProductAttribute { get; set; }
        public Smartstore.Core.Catalog.Products.Product Product { get; set; }
        public ICollection<ProductVariantAttributeValue> ProductVariantAttributeValues { get; set; } = new List<ProductVariantAttributeValue>();
    }

    public partial class ProductVariantAttributeValue
    {
        public string Color { get; set; }
        public ProductVariantAttribute ProductVariantAttribute { get; set; }
    }

    public partial class SpecificationAttribute
    {
        public FacetSorting FacetSorting { get; set; }
        public FacetTemplateHint FacetTemplateHint { get; set; }
        public bool AllowFiltering { get; set; } = true;
    }

    public partial class SpecificationAttributeOption
    {
        public string Color { get; set; }
        public SpecificationAttribute SpecificationAttribute { get; set; }
    }

    public partial class ProductSpecificationAttribute
    {
        public Smartstore.Core.Catalog.Products.Product Product { get; set; }
        public SpecificationAttributeOption SpecificationAttributeOption { get; set; }
    }
}

namespace Smartstore.Core.Common
{
    public partial class Address
    {
        public string PhoneNumber { get; set; }
        public string Address2 { get; set; }
        public int? CountryId { get; set; }
        public Country Country { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }
}

namespace Smartstore.Core.Identity
{
    public partial class Customer
    {
        public string CustomerNumber { get; set; }
        public string Company { get; set; }
        public bool IsSystemAccount { get; set; }
        public DateTime CreatedOnUtc { get; set; }
        public int? BillingAddressId { get; set; }
        public Address BillingAddress { get; set; }
        public ICollection<Address> Addresses { get; set; } = new List<Address>();
        public ICollection<CustomerRoleMapping> CustomerRoleMappings { get; set; } = new List<CustomerRoleMapping>();

        [NotMapped]
        public string FullName => string.Join(" ", new[] { FirstName, LastName }.Where(x => !string.IsNullOrWhiteSpace(x)));
    }

    public class CustomerRoleMapping : BaseEntity
    {
        public int CustomerId { get; set; }
        public int CustomerRoleId { get; set; }
        public CustomerRole CustomerRole { get; set; }
    }
}

namespace Smartstore.Core.Checkout.Orders
{
    using Smartstore.Core.Catalog.Products;

    public enum OrderStatus { Pending = 10, Processing = 20, Complete = 30, Cancelled = 40 }
    public enum PaymentStatus { Pending = 10, Authorized = 20, Paid = 30, PartiallyRefunded = 35, Refunded = 40, Voided = 50 }
    public enum ShippingStatus { ShippingNotRequired = 10, NotYetShipped = 20, PartiallyShipped = 25, Shipped = 30, Delivered = 40 }

    public class Order : BaseEntity
    {
        public string OrderNumber { get; set; }
        public Guid OrderGuid { get; set; }
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public Customer Customer { get; set; }
        public int BillingAddressId { get; set; }
        public Address BillingAddress { get; set; }
        public int? ShippingAddressId { get; set; }
        public Address ShippingAddress { get; set; }
        public int OrderStatusId { get; set; } = (int)OrderStatus.Pending;
        public int PaymentStatusId { get; set; } = (int)PaymentStatus.Pending;
        public int ShippingStatusId { get; set; } = (int)ShippingStatus.NotYetShipped;
        public string PaymentMethodSystemName { get; set; }
        public string PurchaseOrderNumber { get; set; }
        public string CustomerCurrencyCode { get; set; }
        public decimal OrderTotal { get; set; }
        public bool Deleted { get; set; }
        public DateTime CreatedOnUtc { get; set; }
        public DateTime UpdatedOnUtc { get; set; }
        public ICollection<OrderItem> OrderItems { get; set; } = new List<OrderItem>();

        [NotMapped] public OrderStatus OrderStatus { get => (OrderStatus)OrderStatusId; set => OrderStatusId = (int)value; }
        [NotMapped] public PaymentStatus PaymentStatus { get => (PaymentStatus)PaymentStatusId; set => PaymentStatusId = (int)value; }
        [NotMapped] public ShippingStatus ShippingStatus { get => (ShippingStatus)ShippingStatusId; set => ShippingStatusId = (int)value; }
    }

    public class OrderItem : BaseEntity
    {
        public Guid OrderItemGuid { get; set; }
        public int OrderId { get; set; }
        public Order Order { get; set; }
        public int ProductId { get; set; }
        public Product Product { get; set; }
        public string Sku { get; set; }
        public int Quantity { get; set; }
        public decimal UnitPriceInclTax { get; set; }
        public decimal PriceInclTax { get; set; }
    }
}
