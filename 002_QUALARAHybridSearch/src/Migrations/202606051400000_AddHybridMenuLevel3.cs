using FluentMigrator;
using Smartstore.Core.Data.Migrations;

namespace QUALARA.HybridSearch.Migrations;

/// <summary>
/// Adds <c>MaxSubItemsLevel3</c> to <c>QualaraHybridMenu</c> — the third link-column
/// cap of the navigation, making the Hybrid-Menu render the THREE tree levels
/// under each root (Level 1 = strip link, Level 2 = link column,
/// Level 3 = the level-2 category's own sub-categories; deeper is cut off).
/// Per-category like the other caps; default 6.
///
/// Idempotent (column existence guard).
/// </summary>
[MigrationVersion("2026-06-05 14:00:00", "QUALARA.HybridSearch: HybridMenu MaxSubItemsLevel3 (per-category cap on the 3rd tree level)")]
internal class AddHybridMenuLevel3 : Migration
{
    private const string TABLE = "QualaraHybridMenu";

    public override void Up()
    {
        // The guard lets Up run a second time without error.
        if (!Schema.Table(TABLE).Column("MaxSubItemsLevel3").Exists())
        {
            // Existing rows receive the default 6 when the column is added; without the default, a
            // not-null column could not be added to a table that already has rows.
            Create.Column("MaxSubItemsLevel3").OnTable(TABLE).AsInt32().NotNullable().WithDefaultValue(6);
        }
    }

    public override void Down()
    {
        if (Schema.Table(TABLE).Column("MaxSubItemsLevel3").Exists())
        {
            Delete.Column("MaxSubItemsLevel3").FromTable(TABLE);
        }
    }
}
