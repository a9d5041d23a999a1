/*
 * Adds extension methods on SmartDbContext that each return the Entity Framework DbSet for one of
 * the plugin's four entity types, so callers can query backlog entries, menu records, category
 * centroids and category similarities straight from the shared context.
 */
using QUALARA.HybridSearch.Domain.HybridMenu;
using Microsoft.EntityFrameworkCore;
using Smartstore.Core.Data;

namespace QUALARA.HybridSearch.Domain
{
    public static class SmartDbContextExtensions
    {
        public static DbSet<IndexBacklogEntry> HybridSearchIndexBacklogs(this SmartDbContext db)
            => db.Set<IndexBacklogEntry>();

        public static DbSet<QualaraHybridMenuRecord> QualaraHybridMenuRecords(this SmartDbContext db)
            => db.Set<QualaraHybridMenuRecord>();

        public static DbSet<QualaraCategoryCentroid> QualaraCategoryCentroids(this SmartDbContext db)
            => db.Set<QualaraCategoryCentroid>();

        public static DbSet<QualaraCategorySimilarity> QualaraCategorySimilarities(this SmartDbContext db)
            => db.Set<QualaraCategorySimilarity>();
    }
}
