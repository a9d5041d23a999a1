using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Smartstore.Domain;

namespace QUALARA.HybridSearch.Domain.HybridMenu
{
    /// <summary>
    /// L2-normalised mean embedding vector for all products in a category.
    /// One row per (CategoryId, LanguageId) pair — unique constraint enforced.
    /// </summary>
    [Table("QualaraCategoryCentroid")]
    [Index(nameof(CategoryId), nameof(LanguageId), Name = "UX_QualaraCategoryCentroid_CatLang", IsUnique = true)]
    public class QualaraCategoryCentroid : BaseEntity
    {
        /// <summary>
        /// Together with LanguageId this forms a unique index, so a second row for the same pair
        /// fails on insert; recompute by updating the existing row.
        /// </summary>
        [Required]
        public int CategoryId { get; set; }

        [Required]
        public int LanguageId { get; set; }

        /// <summary>Raw BLOB: packed float32 vector (VectorDim × 4 bytes).</summary>
        [Required]
        public byte[] Vector { get; set; } = null!;

        /// <summary>Number of products the centroid was computed from.</summary>
        public int ProductCount { get; set; }

        /// <summary>
        /// Nothing here sets or checks DateTimeKind, so callers must assign a UTC time.
        /// </summary>
        public DateTime ComputedOnUtc { get; set; }
    }
}
