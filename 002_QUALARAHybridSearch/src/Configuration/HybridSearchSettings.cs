using QUALARA.HybridSearch.Domain.HybridMenu;
using Smartstore.Core.Configuration;

namespace QUALARA.HybridSearch.Configuration
{
    /// <summary>
    /// Settings of the Hybrid Search module (stored as "HybridSearchSettings.{Property}").
    /// </summary>
    public class HybridSearchSettings : ISettings
    {
        // ── General / index ─────────────────────────────────────────────

        /// <summary>Whether the Lucene search provider is active at all.</summary>
        public bool Enabled { get; set; } = true;

        /// <summary>Comma-separated index scopes the provider serves ("Catalog", "Order").</summary>
        public string Scopes { get; set; } = "Catalog,Order";

        /// <summary>Scheduled indexing tasks rebuild the index instead of updating it.</summary>
        public bool AlwaysRebuildIndex { get; set; }

        /// <summary>Merges the index segments after a full rebuild.</summary>
        public bool ForceMergeAfterRebuild { get; set; } = true;

        /// <summary>Indexes the product's full description.</summary>
        public bool IndexFullDescription { get; set; } = true;

        /// <summary>Stores term positions of analyzed fields (needed for phrase queries).</summary>
        public bool StoreTermPositions { get; set; } = true;

        /// <summary>Builds Lucene sorted-set facet fields into the documents.</summary>
        public bool UseSortedSetFacets { get; set; }

        /// <summary>Orders read per batch while indexing the Order scope.</summary>
        public int OrderIndexBatchSize { get; set; } = 500;

        // ── Search ──────────────────────────────────────────────────────

        /// <summary>Every searched term must occur in a hit (AND); otherwise any term (OR).</summary>
        public bool HitsContainAllSearchedTerms { get; set; } = true;

        /// <summary>Shorter search words are ignored.</summary>
        public int MinTermLength { get; set; } = 2;

        public bool IsSpellCheckerActive { get; set; } = true;
        public int SpellCheckerMaxSuggestions { get; set; } = 5;

        public bool ShowHitCounts { get; set; } = true;
        public bool ShowSearchTime { get; set; }

        /// <summary>Moves products that cannot be bought to the end of the hits.</summary>
        public bool DemoteUnavailableProducts { get; set; } = true;

        public bool EnableSpecificationAttributeFilters { get; set; } = true;
        public bool EnableVariantAttributeFilters { get; set; } = true;

        /// <summary>Caches facet metadata between searches.</summary>
        public bool EnableCacheBoost { get; set; } = true;

        public bool IsTopCategoriesActive { get; set; } = true;
        public int MaxTopCategories { get; set; } = 5;
        public bool IsTopManufacturersActive { get; set; } = true;
        public int MaxTopManufacturers { get; set; } = 5;

        // ── Field boosts (null = the boost of the query) ────────────────

        public bool EnableBoost { get; set; } = true;
        public double? BoostName { get; set; } = 10;
        public double? BoostSku { get; set; } = 8;
        public double? BoostShortDescription { get; set; } = 2;
        public double? BoostFullDescription { get; set; } = 1;
        public double? BoostTags { get; set; } = 3;
        public double? BoostKeywords { get; set; } = 6;
        public double? BoostManufacturers { get; set; } = 3;
        public double? BoostCategories { get; set; } = 2;

        // ── Vector search ───────────────────────────────────────────────

        public bool EnableVectorSearch { get; set; }

        /// <summary>"onnx" (local model) or "remote" (HTTP endpoint).</summary>
        public string EmbeddingProvider { get; set; } = "onnx";

        /// <summary>Directory of the ONNX model (absolute or relative to the content root); empty = default locations.</summary>
        public string OnnxModelPath { get; set; }

        /// <summary>"auto", "cpu" or "directml:{deviceId}".</summary>
        public string OnnxExecutionProvider { get; set; } = "auto";

        /// <summary>Provider chosen by the embedding benchmark (used with "auto").</summary>
        public string OnnxAutoSelectedProvider { get; set; }
        public string OnnxAutoSelectedDescription { get; set; }

        public string RemoteEmbeddingEndpoint { get; set; }
        public string RemoteEmbeddingApiKey { get; set; }

        public int EmbeddingBatchSize { get; set; } = 32;

        /// <summary>Lower-cases texts before they are embedded.</summary>
        public bool LowercaseEmbeddingText { get; set; } = true;

        /// <summary>"local" or "qdrant".</summary>
        public string VectorStoreProvider { get; set; } = "local";

        public string QdrantUrl { get; set; } = "http://localhost:6333";
        public string QdrantApiKey { get; set; }
        public string QdrantCollectionName { get; set; } = "hybridsearch_products";

        /// <summary>Minimum cosine similarity of a vector hit.</summary>
        public double CosineSimilarityThreshold { get; set; } = 0.5;

        public int VectorSearchTopN { get; set; } = 100;

        /// <summary>Weight of the vector hits against the text hits (1 = neutral).</summary>
        public double VectorSearchWeight { get; set; } = 1.0;

        /// <summary>Maximum AI hits in the instant search.</summary>
        public int InstantSearchMaxKiHits { get; set; } = 8;

        // ── Output cache ────────────────────────────────────────────────

        public bool OutputCacheEnabled { get; set; }

        /// <summary>Seconds a cached page lives.</summary>
        public int OutputCacheDuration { get; set; } = 300;

        public bool OutputCacheHomePage { get; set; } = true;
        public bool OutputCacheCategoryPages { get; set; } = true;
        public bool OutputCacheProductPages { get; set; } = true;
        public bool OutputCacheManufacturerPages { get; set; } = true;
        public bool OutputCacheSearchResults { get; set; } = true;
        public bool OutputCacheTopicPages { get; set; } = true;
        public bool LogOutputCache { get; set; }

        // ── Hybrid menu ─────────────────────────────────────────────────

        public bool HybridMenuEnabled { get; set; }
        public bool HybridMenuDisplayBrandMenu { get; set; } = true;
        public BrandDisplayType HybridMenuBrandDisplayType { get; set; } = BrandDisplayType.Simple;
        public BrandSortOrder HybridMenuBrandSortOrderGraphical { get; set; } = BrandSortOrder.Alphabetical;
        public BrandSortOrder HybridMenuBrandSortOrderTextual { get; set; } = BrandSortOrder.Alphabetical;
        public BrandPlacement HybridMenuBrandLinkPlacement { get; set; } = BrandPlacement.Append;
        public bool HybridMenuShowRelated { get; set; } = true;
        public int HybridMenuRelatedTopN { get; set; } = 5;

        // ── Logging ─────────────────────────────────────────────────────

        public bool EnableDebugLogging { get; set; }
        public bool LogPerformance { get; set; }

        // ── Licence (empty = the module's own values) ───────────────────

        public string LicenseServerUrlOverride { get; set; }
        public string LicensePublicKeyOverride { get; set; }
    }
}
