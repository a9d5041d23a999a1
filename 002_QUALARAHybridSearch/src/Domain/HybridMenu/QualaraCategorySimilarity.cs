using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Smartstore.Domain;

namespace QUALARA.HybridSearch.Domain.HybridMenu
{
    /// <summary>
    /// Pre-computed pairwise category similarity.
    /// Only the top-K neighbours per category are stored.
    /// Normalised: Score ∈ [0, 1]  (1 = identical centroid direction).
    /// </summary>
    [Table("QualaraCategorySimilarity")]
    [Index(nameof(CategoryA), nameof(LanguageId), nameof(Rank), Name = "IX_QualaraCategorySimilarity_Lookup")]
    public class QualaraCategorySimilarity : BaseEntity
    {
        [Required]
        public int CategoryA { get; set; }

        [Required]
        public int CategoryB { get; set; }

        [Required]
        public int LanguageId { get; set; }

        /// <summary>Cosine similarity ∈ [0, 1].</summary>
        public double Score { get; set; }

        /// <summary>1 = most similar neighbour, 2 = second most similar, etc.</summary>
        public int Rank { get; set; }
    }
}
