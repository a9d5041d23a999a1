using FluentMigrator;
using Smartstore.Core.Data.Migrations;

namespace QUALARA.HybridSearch.Migrations;

/// <summary>
/// The two AI-Rotator precompute tables:
/// <list type="bullet">
///   <item><c>QualaraCategoryCentroid</c> — L2-normalized centroid Vector of a category's product set, one
///         row per (Category, Language). No tenant columns → a multi-store transfer carries it too.</item>
///   <item><c>QualaraCategorySimilarity</c> — per (CategoryA, LanguageId): the Top-N most content-similar
///         categories with Score = centroid·centroid. Redundant with the centroids for ranking but
///         lets the rotator read ready similarity rows without computing at runtime.</item>
/// </list>
/// Additive only; both idempotent (table/index existence guards).
/// </summary>
[MigrationVersion("2026-06-05 18:00:00", "QUALARA.HybridSearch: Category centroids + similarity tables (KI cross-category suggestions + AI-Rotator)")]
internal class AddCategoryCentroids : Migration
{
    public override void Up()
    {
        // Each table is guarded on its own, so an Up that stopped after the first table can be run
        // again.
        if (!Schema.Table("QualaraCategoryCentroid").Exists())
        {
            Create.Table("QualaraCategoryCentroid")
                .WithColumn("Id").AsInt32().NotNullable().PrimaryKey().Identity()
                .WithColumn("CategoryId").AsInt32().NotNullable()
                .WithColumn("LanguageId").AsInt32().NotNullable()
                .WithColumn("Vector").AsBinary().NotNullable()
                .WithColumn("ProductCount").AsInt32().NotNullable().WithDefaultValue(0)
                .WithColumn("ComputedOnUtc").AsDateTime().NotNullable();

            // Unique on (CategoryId, LanguageId): a second centroid for the same pair is rejected,
            // so recomputation has to update or replace the row rather than insert.
            Create.Index("UX_QualaraCategoryCentroid_CatLang")
                .OnTable("QualaraCategoryCentroid")
                .OnColumn("CategoryId").Ascending()
                .OnColumn("LanguageId").Ascending()
                .WithOptions().Unique();
        }

        if (!Schema.Table("QualaraCategorySimilarity").Exists())
        {
            Create.Table("QualaraCategorySimilarity")
                .WithColumn("Id").AsInt32().NotNullable().PrimaryKey().Identity()
                .WithColumn("CategoryA").AsInt32().NotNullable()
                .WithColumn("CategoryB").AsInt32().NotNullable()
                .WithColumn("LanguageId").AsInt32().NotNullable()
                .WithColumn("Score").AsDouble().NotNullable().WithDefaultValue(0d)
                .WithColumn("Rank").AsInt32().NotNullable().WithDefaultValue(0);

            // Not unique; the column order matches the read pattern of all rows for one CategoryA
            // and language, already sorted by Rank.
            Create.Index("IX_QualaraCategorySimilarity_Lookup")
                .OnTable("QualaraCategorySimilarity")
                .OnColumn("CategoryA").Ascending()
                .OnColumn("LanguageId").Ascending()
                .OnColumn("Rank").Ascending();
        }
    }

    public override void Down()
    {
        // Drops in reverse order of Up; each guard lets Down run when only one table exists.
        if (Schema.Table("QualaraCategorySimilarity").Exists())
        {
            Delete.Table("QualaraCategorySimilarity");
        }

        if (Schema.Table("QualaraCategoryCentroid").Exists())
        {
            Delete.Table("QualaraCategoryCentroid");
        }
    }
}
