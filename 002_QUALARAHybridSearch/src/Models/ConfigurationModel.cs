/*
 * Carries the Configure form's values between the admin page and the stored settings. Each
 * property mirrors the settings property of the same name and type, and the class prefix combined
 * with the property's "*Name" key gives its label resource. No property has an initializer, so a
 * model built without settings holds false, zero or null everywhere; the working defaults live
 * only on the settings class.
 */
using QUALARA.HybridSearch.Domain.HybridMenu;
using Smartstore.Web.Modelling;

namespace QUALARA.HybridSearch.Models
{
    /// <summary>
    /// The Configure page of the module: the admin-editable <see cref="Configuration.HybridSearchSettings"/>
    /// (mapped both ways by name; the benchmark's OnnxAutoSelected* results are no form fields).
    /// </summary>
    [LocalizedDisplay("Plugins.QUALARA.HybridSearch.")]
    public class ConfigurationModel : ModelBase
    {
        /// <summary>
        /// The leading asterisk in each key stands for the class prefix, so this label resolves as
        /// "Plugins.QUALARA.HybridSearch.Enabled"; renaming a property changes its resource key.
        /// </summary>
        [LocalizedDisplay("*Enabled")]
        public bool Enabled { get; set; }

        /// <summary>
        /// Bound as free text with no validation here; the settings default "Catalog,Order" shows
        /// the expected comma-separated form.
        /// </summary>
        [LocalizedDisplay("*Scopes")]
        public string Scopes { get; set; }

        [LocalizedDisplay("*AlwaysRebuildIndex")]
        public bool AlwaysRebuildIndex { get; set; }

        [LocalizedDisplay("*ForceMergeAfterRebuild")]
        public bool ForceMergeAfterRebuild { get; set; }

        [LocalizedDisplay("*IndexFullDescription")]
        public bool IndexFullDescription { get; set; }

        [LocalizedDisplay("*StoreTermPositions")]
        public bool StoreTermPositions { get; set; }

        [LocalizedDisplay("*UseSortedSetFacets")]
        public bool UseSortedSetFacets { get; set; }

        /// <summary>
        /// No range is enforced on this or the other int fields, so a posted 0 or negative value
        /// passes through this model unchanged.
        /// </summary>
        [LocalizedDisplay("*OrderIndexBatchSize")]
        public int OrderIndexBatchSize { get; set; }

        /// <summary>
        /// True gives AND semantics: for the words "red shoe" a hit must contain both, while false
        /// lets either word suffice.
        /// </summary>
        [LocalizedDisplay("*HitsContainAllSearchedTerms")]
        public bool HitsContainAllSearchedTerms { get; set; }

        /// <summary>
        /// With the settings default of 2, one-letter words are ignored.
        /// </summary>
        [LocalizedDisplay("*MinTermLength")]
        public int MinTermLength { get; set; }

        [LocalizedDisplay("*IsSpellCheckerActive")]
        public bool IsSpellCheckerActive { get; set; }

        [LocalizedDisplay("*SpellCheckerMaxSuggestions")]
        public int SpellCheckerMaxSuggestions { get; set; }

        [LocalizedDisplay("*ShowHitCounts")]
        public bool ShowHitCounts { get; set; }

        [LocalizedDisplay("*ShowSearchTime")]
        public bool ShowSearchTime { get; set; }

        [LocalizedDisplay("*DemoteUnavailableProducts")]
        public bool DemoteUnavailableProducts { get; set; }

        [LocalizedDisplay("*EnableSpecificationAttributeFilters")]
        public bool EnableSpecificationAttributeFilters { get; set; }

        [LocalizedDisplay("*EnableVariantAttributeFilters")]
        public bool EnableVariantAttributeFilters { get; set; }

        [LocalizedDisplay("*EnableCacheBoost")]
        public bool EnableCacheBoost { get; set; }

        [LocalizedDisplay("*IsTopCategoriesActive")]
        public bool IsTopCategoriesActive { get; set; }

        [LocalizedDisplay("*MaxTopCategories")]
        public int MaxTopCategories { get; set; }

        [LocalizedDisplay("*IsTopManufacturersActive")]
        public bool IsTopManufacturersActive { get; set; }

        [LocalizedDisplay("*MaxTopManufacturers")]
        public int MaxTopManufacturers { get; set; }

        /// <summary>
        /// Master switch for the eight boost fields below; this model holds their values
        /// independently of it.
        /// </summary>
        [LocalizedDisplay("*EnableBoost")]
        public bool EnableBoost { get; set; }

        /// <summary>
        /// Nullable so that an emptied input binds to null instead of 0; the settings read null as
        /// the query's own boost, while 0 is a real boost value.
        /// </summary>
        [LocalizedDisplay("*BoostName")]
        public double? BoostName { get; set; }

        [LocalizedDisplay("*BoostSku")]
        public double? BoostSku { get; set; }

        [LocalizedDisplay("*BoostShortDescription")]
        public double? BoostShortDescription { get; set; }

        [LocalizedDisplay("*BoostFullDescription")]
        public double? BoostFullDescription { get; set; }

        [LocalizedDisplay("*BoostTags")]
        public double? BoostTags { get; set; }

        [LocalizedDisplay("*BoostKeywords")]
        public double? BoostKeywords { get; set; }

        [LocalizedDisplay("*BoostManufacturers")]
        public double? BoostManufacturers { get; set; }

        [LocalizedDisplay("*BoostCategories")]
        public double? BoostCategories { get; set; }

        [LocalizedDisplay("*EnableVectorSearch")]
        public bool EnableVectorSearch { get; set; }

        /// <summary>
        /// A free string rather than an enum: only "onnx" and "remote" are meaningful for the
        /// settings, but the binder accepts any text.
        /// </summary>
        [LocalizedDisplay("*EmbeddingProvider")]
        public string EmbeddingProvider { get; set; }

        [LocalizedDisplay("*OnnxModelPath")]
        public string OnnxModelPath { get; set; }

        /// <summary>
        /// With "auto" the choice falls to the benchmark's stored provider, which this model does
        /// not carry, so only the mode itself is edited here.
        /// </summary>
        [LocalizedDisplay("*OnnxExecutionProvider")]
        public string OnnxExecutionProvider { get; set; }

        [LocalizedDisplay("*RemoteEmbeddingEndpoint")]
        public string RemoteEmbeddingEndpoint { get; set; }

        /// <summary>
        /// Held as plain text, like QdrantApiKey and LicensePublicKeyOverride.
        /// </summary>
        [LocalizedDisplay("*RemoteEmbeddingApiKey")]
        public string RemoteEmbeddingApiKey { get; set; }

        [LocalizedDisplay("*EmbeddingBatchSize")]
        public int EmbeddingBatchSize { get; set; }

        [LocalizedDisplay("*LowercaseEmbeddingText")]
        public bool LowercaseEmbeddingText { get; set; }

        [LocalizedDisplay("*VectorStoreProvider")]
        public string VectorStoreProvider { get; set; }

        [LocalizedDisplay("*QdrantUrl")]
        public string QdrantUrl { get; set; }

        [LocalizedDisplay("*QdrantApiKey")]
        public string QdrantApiKey { get; set; }

        [LocalizedDisplay("*QdrantCollectionName")]
        public string QdrantCollectionName { get; set; }

        /// <summary>
        /// A value on the cosine scale: with the settings default of 0.5, a vector hit scoring 0.42
        /// is dropped and one scoring 0.61 is kept.
        /// </summary>
        [LocalizedDisplay("*CosineSimilarityThreshold")]
        public double CosineSimilarityThreshold { get; set; }

        [LocalizedDisplay("*VectorSearchTopN")]
        public int VectorSearchTopN { get; set; }

        [LocalizedDisplay("*VectorSearchWeight")]
        public double VectorSearchWeight { get; set; }

        /// <summary>
        /// Separate from VectorSearchTopN; the settings defaults are 8 here and 100 there.
        /// </summary>
        [LocalizedDisplay("*InstantSearchMaxKiHits")]
        public int InstantSearchMaxKiHits { get; set; }

        [LocalizedDisplay("*OutputCacheEnabled")]
        public bool OutputCacheEnabled { get; set; }

        /// <summary>
        /// In seconds: the settings default of 300 keeps a cached page for five minutes.
        /// </summary>
        [LocalizedDisplay("*OutputCacheDuration")]
        public int OutputCacheDuration { get; set; }

        [LocalizedDisplay("*OutputCacheHomePage")]
        public bool OutputCacheHomePage { get; set; }

        [LocalizedDisplay("*OutputCacheCategoryPages")]
        public bool OutputCacheCategoryPages { get; set; }

        [LocalizedDisplay("*OutputCacheProductPages")]
        public bool OutputCacheProductPages { get; set; }

        [LocalizedDisplay("*OutputCacheManufacturerPages")]
        public bool OutputCacheManufacturerPages { get; set; }

        [LocalizedDisplay("*OutputCacheSearchResults")]
        public bool OutputCacheSearchResults { get; set; }

        [LocalizedDisplay("*OutputCacheTopicPages")]
        public bool OutputCacheTopicPages { get; set; }

        [LocalizedDisplay("*LogOutputCache")]
        public bool LogOutputCache { get; set; }

        /// <summary>
        /// Master switch of the Hybrid Menu; the fields below, through HybridMenuRelatedTopN,
        /// configure it.
        /// </summary>
        [LocalizedDisplay("*HybridMenuEnabled")]
        public bool HybridMenuEnabled { get; set; }

        [LocalizedDisplay("*HybridMenuDisplayBrandMenu")]
        public bool HybridMenuDisplayBrandMenu { get; set; }

        /// <summary>
        /// Enum-typed fields bind from the posted enum value; BrandDisplayType, BrandSortOrder and
        /// BrandPlacement come from the Hybrid-Menu domain namespace.
        /// </summary>
        [LocalizedDisplay("*HybridMenuBrandDisplayType")]
        public BrandDisplayType HybridMenuBrandDisplayType { get; set; }

        [LocalizedDisplay("*HybridMenuBrandSortOrderGraphical")]
        public BrandSortOrder HybridMenuBrandSortOrderGraphical { get; set; }

        [LocalizedDisplay("*HybridMenuBrandSortOrderTextual")]
        public BrandSortOrder HybridMenuBrandSortOrderTextual { get; set; }

        [LocalizedDisplay("*HybridMenuBrandLinkPlacement")]
        public BrandPlacement HybridMenuBrandLinkPlacement { get; set; }

        [LocalizedDisplay("*HybridMenuShowRelated")]
        public bool HybridMenuShowRelated { get; set; }

        [LocalizedDisplay("*HybridMenuRelatedTopN")]
        public int HybridMenuRelatedTopN { get; set; }

        [LocalizedDisplay("*EnableDebugLogging")]
        public bool EnableDebugLogging { get; set; }

        [LocalizedDisplay("*LogPerformance")]
        public bool LogPerformance { get; set; }

        [LocalizedDisplay("*LicenseServerUrlOverride")]
        public string LicenseServerUrlOverride { get; set; }

        [LocalizedDisplay("*LicensePublicKeyOverride")]
        public string LicensePublicKeyOverride { get; set; }
    }
}
