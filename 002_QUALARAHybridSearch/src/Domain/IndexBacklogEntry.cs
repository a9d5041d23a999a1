using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Smartstore.Domain;

namespace QUALARA.HybridSearch.Domain
{
    /// <summary>
    /// An entity change still to be applied to the index of a scope (table of IndexBacklogMigration).
    /// </summary>
    [Table("HybridSearch_IndexBacklog")]
    public class IndexBacklogEntry : BaseEntity
    {
        [Required, StringLength(50)]
        public string Scope { get; set; }

        public int EntityId { get; set; }

        /// <summary>The <see cref="Smartstore.Core.Search.Indexing.IndexOperationType"/> as int.</summary>
        public int Operation { get; set; }

        /// <summary>Stable hash of scope, entity and operation; unique, so an entry is noted once.</summary>
        public int HashCode { get; set; }

        public DateTime CreatedOnUtc { get; set; }
    }
}
