// Stand-in for Smartstore's domain layer (Smartstore.Domain, Smartstore.Core.* entities): the entity types
// and the properties the QUALARA modules read, mapped by EF Core in the host's SQLite database.
using System.ComponentModel.DataAnnotations.Schema;

namespace Smartstore.Domain
{
    /// <summary>
    /// Instances of this stub compare by reference, unlike Smartstore's BaseEntity, which treats
    /// two entities of the same type and Id as equal.
    /// </summary>
    public abstract class BaseEntity
    {
        public int Id { get; set; }
        [NotMapped] public string EntityName => GetType().Name;
        public string GetEntityName() => GetType().Name;
    }

    public interface ILocalizedEntity { }
    public interface ISlugSupported : ILocalizedEntity { }
    public interface IDisplayOrder { int DisplayOrder { get; set; } }
}

namespace Smartstore.Core.Localization
{
    using Smartstore.Domain;

    public class Language : BaseEntity
    {
        public string Name { get; set; }
        public string LanguageCulture { get; set; }
        public string UniqueSeoCode { get; set; }
        public string FlagImageFileName { get; set; }
        public bool Rtl { get; set; }
        public bool LimitedToStores { get; set; }
        public bool Published { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class LocalizedProperty : BaseEntity
    {
        public int EntityId { get; set; }
        public int LanguageId { get; set; }
        public Language Language { get; set; }
        public string LocaleKeyGroup { get; set; }
        public string LocaleKey { get; set; }
        public string LocaleValue { get; set; }
        public bool? IsHidden { get; set; }
        public DateTime? CreatedOnUtc { get; set; }
        public DateTime? UpdatedOnUtc { get; set; }
        public string CreatedBy { get; set; }
        public string UpdatedBy { get; set; }
        public DateTime? TranslatedOnUtc { get; set; }
        public string MasterChecksum { get; set; }
    }

    public class LocaleStringResource : BaseEntity
    {
        public int LanguageId { get; set; }
        public Language Language { get; set; }
        public string ResourceName { get; set; }
        public string ResourceValue { get; set; }
        public bool IsFromPlugin { get; set; }
        public bool IsTouched { get; set; }
    }
}

namespace Smartstore.Core.Configuration
{
    public class Setting : Smartstore.Domain.BaseEntity
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Smartstore.Core.Stores
{
    public class Store : Smartstore.Domain.BaseEntity
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public bool SslEnabled { get; set; }
        public int DisplayOrder { get; set; }
        public int DefaultLanguageId { get; set; }
        public int DefaultCurrencyId { get; set; }
    }

    public class StoreMapping : Smartstore.Domain.BaseEntity
    {
        public int EntityId { get; set; }
        public string EntityName { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Smartstore.Core.Seo
{
    public class UrlRecord : Smartstore.Domain.BaseEntity
    {
        public int EntityId { get; set; }
        public string EntityName { get; set; }
        public string Slug { get; set; }
        public bool IsActive { get; set; }
        public int LanguageId { get; set; }
    }
}

namespace Smartstore.Core.Catalog.Products
{
    using Smartstore.Domain;

    public partial class Product : BaseEntity, ISlugSupported
    {
        /// <summary>
        /// The stub keeps only these few Product fields, unlike Smartstore's Product, which also
        /// carries stock, shipping, pricing and attribute data and navigation collections.
        /// </summary>
        public string Name { get; set; }
        public string ShortDescription { get; set; }
        public string FullDescription { get; set; }
        public string Sku { get; set; }
        public string MetaKeywords { get; set; }
        public string MetaDescription { get; set; }
        public string MetaTitle { get; set; }
        public decimal Price { get; set; }
        public bool Published { get; set; } = true;
        public bool Deleted { get; set; }
        public int DisplayOrder { get; set; }
        public DateTime CreatedOnUtc { get; set; }
        public DateTime UpdatedOnUtc { get; set; }
    }
}

namespace Smartstore.Core.Catalog.Categories
{
    using Smartstore.Domain;

    public partial class Category : BaseEntity, ISlugSupported
    {
        public string Name { get; set; }
        public string FullName { get; set; }
        public string Description { get; set; }
        public string BottomDescription { get; set; }
        public string MetaKeywords { get; set; }
        public string MetaDescription { get; set; }
        public string MetaTitle { get; set; }
        public int? ParentId { get; set; }
        public bool Published { get; set; } = true;
        public bool Deleted { get; set; }
        public int DisplayOrder { get; set; }
    }

    public partial class ProductCategory : BaseEntity
    {
        public int ProductId { get; set; }
        public int CategoryId { get; set; }
        public int DisplayOrder { get; set; }
    }
}

namespace Smartstore.Core.Catalog.Brands
{
    using Smartstore.Domain;

    public partial class Manufacturer : BaseEntity, ISlugSupported
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string BottomDescription { get; set; }
        public string MetaKeywords { get; set; }
        public string MetaDescription { get; set; }
        public string MetaTitle { get; set; }
        public bool Published { get; set; } = true;
        public bool Deleted { get; set; }
        public int DisplayOrder { get; set; }
    }
}

namespace Smartstore.Core.Catalog.Attributes
{
    using Smartstore.Domain;

    public partial class ProductAttribute : BaseEntity
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Alias { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class ProductAttributeOptionsSet : BaseEntity
    {
        public string Name { get; set; }
        public int ProductAttributeId { get; set; }
    }

    public class ProductAttributeOption : BaseEntity
    {
        public int ProductAttributeOptionsSetId { get; set; }
        public string Name { get; set; }
        public string Alias { get; set; }
        public int DisplayOrder { get; set; }
    }

    public partial class ProductVariantAttribute : BaseEntity
    {
        public int ProductId { get; set; }
        public int ProductAttributeId { get; set; }
        public string TextPrompt { get; set; }
        public string CustomData { get; set; }
        public int DisplayOrder { get; set; }
    }

    public partial class ProductVariantAttributeValue : BaseEntity
    {
        public int ProductVariantAttributeId { get; set; }
        public string Name { get; set; }
        public string Alias { get; set; }
        public int DisplayOrder { get; set; }
    }

    public partial class SpecificationAttribute : BaseEntity
    {
        public string Name { get; set; }
        public string Alias { get; set; }
        public int DisplayOrder { get; set; }
    }

    public partial class SpecificationAttributeOption : BaseEntity
    {
        public int SpecificationAttributeId { get; set; }
        public string Name { get; set; }
        public string Alias { get; set; }
        public int DisplayOrder { get; set; }
    }

    public partial class ProductSpecificationAttribute : BaseEntity
    {
        public int ProductId { get; set; }
        public int SpecificationAttributeOptionId { get; set; }
        public bool AllowFiltering { get; set; }
        public int DisplayOrder { get; set; }
    }
}

namespace Smartstore.Core.Checkout.Attributes
{
    using Smartstore.Domain;

    public class CheckoutAttribute : BaseEntity
    {
        public string Name { get; set; }
        public string TextPrompt { get; set; }
    }

    public class CheckoutAttributeValue : BaseEntity
    {
        public int CheckoutAttributeId { get; set; }
        public string Name { get; set; }
    }
}

namespace Smartstore.Core.Content.Topics
{
    public class Topic : Smartstore.Domain.BaseEntity, Smartstore.Domain.ISlugSupported
    {
        public string SystemName { get; set; }
        public string Title { get; set; }
        public string ShortTitle { get; set; }
        public string Intro { get; set; }
        public string Body { get; set; }
        public string MetaKeywords { get; set; }
        public string MetaDescription { get; set; }
        public string MetaTitle { get; set; }
        public bool IsPublished { get; set; } = true;
    }
}

namespace Smartstore.Core.Content.Media
{
    public class MediaFile : Smartstore.Domain.BaseEntity
    {
        public string Name { get; set; }
        public string Alt { get; set; }
        public string Title { get; set; }
        public string MimeType { get; set; }
    }

    public class ProductMediaFile : Smartstore.Domain.BaseEntity
    {
        public int ProductId { get; set; }
        public int MediaFileId { get; set; }
        public int DisplayOrder { get; set; }
    }
}

namespace Smartstore.Core.Content.Menus
{
    public class MenuEntity : Smartstore.Domain.BaseEntity
    {
        public string SystemName { get; set; }
        public string Title { get; set; }
        public bool Published { get; set; } = true;
    }

    public class MenuItemEntity : Smartstore.Domain.BaseEntity
    {
        public int MenuId { get; set; }
        public int ParentItemId { get; set; }
        public string ProviderName { get; set; }
        public string Model { get; set; }
        public string Title { get; set; }
        public string ShortDescription { get; set; }
        public bool Published { get; set; } = true;
        public int DisplayOrder { get; set; }
    }
}

namespace Smartstore.Core.Messaging
{
    public class MessageTemplate : Smartstore.Domain.BaseEntity
    {
        public string Name { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string BccEmailAddresses { get; set; }
        public string To { get; set; }
        public string ReplyTo { get; set; }
        public int EmailAccountId { get; set; }
        public int? Attachment1FileId { get; set; }
        public int? Attachment2FileId { get; set; }
        public int? Attachment3FileId { get; set; }
    }
}

namespace Smartstore.Core.Common
{
    using Smartstore.Domain;

    public class Country : BaseEntity
    {
        public string Name { get; set; }
        public string TwoLetterIsoCode { get; set; }
        public bool Published { get; set; } = true;
        public int DisplayOrder { get; set; }
    }

    public class StateProvince : BaseEntity
    {
        public int CountryId { get; set; }
        public string Name { get; set; }
        public string Abbreviation { get; set; }
    }

    public class Currency : BaseEntity
    {
        public string Name { get; set; }
        public string CurrencyCode { get; set; }
        public decimal Rate { get; set; } = 1;
        public bool Published { get; set; } = true;
        public int DisplayOrder { get; set; }
    }

    public class DeliveryTime : BaseEntity
    {
        public string Name { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class QuantityUnit : BaseEntity
    {
        public string Name { get; set; }
        public string NamePlural { get; set; }
        public string Description { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class MeasureWeight : BaseEntity
    {
        public string Name { get; set; }
        public string SystemKeyword { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class MeasureDimension : BaseEntity
    {
        public string Name { get; set; }
        public string SystemKeyword { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class GenericAttribute : BaseEntity
    {
        public int EntityId { get; set; }
        public string KeyGroup { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }

    public partial class Address : BaseEntity
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Company { get; set; }
        public string City { get; set; }
        public string ZipPostalCode { get; set; }
        public string Address1 { get; set; }
    }
}

namespace Smartstore.Core.Identity
{
    public partial class Customer : Smartstore.Domain.BaseEntity
    {
        /// <summary>
        /// The stub has no password, role mapping or address navigations on Customer, unlike
        /// Smartstore's Customer, which exposes them.
        /// </summary>
        public Guid CustomerGuid { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public bool Active { get; set; } = true;
        public bool Deleted { get; set; }
    }

    public partial class CustomerRole : Smartstore.Domain.BaseEntity
    {
        public string Name { get; set; }
        public string SystemName { get; set; }
        public bool Active { get; set; } = true;
    }
}

namespace Smartstore.Core.Security
{
    public class AclRecord : Smartstore.Domain.BaseEntity
    {
        public int EntityId { get; set; }
        public string EntityName { get; set; }
        public int CustomerRoleId { get; set; }
    }
}

namespace Smartstore.Scheduling
{
    public class TaskDescriptor : Smartstore.Domain.BaseEntity
    {
        public string Name { get; set; }
        public string Alias { get; set; }
        public string CronExpression { get; set; }
        public string Type { get; set; }
        public bool Enabled { get; set; }
        public bool StopOnError { get; set; }
        public bool IsHidden { get; set; }
        public int Priority { get; set; }
        public DateTime? LastStartUtc { get; set; }
        public DateTime? LastEndUtc { get; set; }
        public bool? LastSuccess { get; set; }
        public string LastError { get; set; }
    }
}
