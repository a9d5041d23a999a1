/*
 * Creates the QualaraHybridMenu table and its indexes, and drops it again on rollback. Up checks
 * that the table is missing, then creates it with an identity column, a non-unique index on
 * EntityId, and NOT NULL columns that mostly carry database defaults. It then adds a unique index
 * over (EntityId, EntityType). Down drops the table only if it exists. The shared TABLE constant
 * keeps the check, create and drop aimed at the same table.
 */
using FluentMigrator;
using Smartstore.Core.Data.Migrations;

namespace QUALARA.HybridSearch.Migrations
{
    /// <summary>
    /// Adds the <c>QualaraHybridMenu</c> table, which stores the per-category (or
    /// custom-entity) display configuration.  The <c>Schema.Table(...)
    /// .Exists()</c> guard makes this migration a no-op if the table
    /// already exists.
    /// </summary>
    [MigrationVersion("2026-06-02 14:00:00", "QUALARA.HybridSearch: create HybridMenu table (Phase 1)")]
    internal class AddHybridMenuTable : Migration
    {
        /// <summary>
        /// Used by both Up and Down, so renaming it changes which table either method checks,
        /// creates or drops.
        /// </summary>
        private const string TABLE = "QualaraHybridMenu";

        public override void Up()
        {
            // Returning here also skips the unique index further down, so a table that already
            // exists is left exactly as found.
            if (Schema.Table(TABLE).Exists())
                return;

            // Inserts may omit the columns that have defaults, but CreatedOnUtc has none and is
            // NOT NULL, so every insert must supply it. TeaserHtml uses int.MaxValue as its
            // length, which FluentMigrator treats as unbounded text. The EntityId index is
            // separate from the unique composite index created below.
            Create.Table(TABLE)
                .WithIdColumn()
                .WithColumn("EntityId")            .AsInt32().NotNullable().Indexed("IX_QualaraHybridMenu_EntityId")
                .WithColumn("EntityType")          .AsString(100).NotNullable().WithDefaultValue("Category")
                .WithColumn("IsActive")            .AsBoolean().NotNullable().WithDefaultValue(false)
                .WithColumn("DisplayCategoryPicture").AsBoolean().NotNullable().WithDefaultValue(true)
                .WithColumn("DisplayBgPicture")    .AsBoolean().NotNullable().WithDefaultValue(false)
                .WithColumn("BgPictureId")         .AsInt32().NotNullable().WithDefaultValue(0)
                .WithColumn("BgLink")              .AsString(2048).Nullable()
                .WithColumn("BgAlignX")            .AsInt32().NotNullable().WithDefaultValue(2)
                .WithColumn("BgAlignY")            .AsInt32().NotNullable().WithDefaultValue(2)
                .WithColumn("BgOffsetX")           .AsInt32().NotNullable().WithDefaultValue(0)
                .WithColumn("BgOffsetY")           .AsInt32().NotNullable().WithDefaultValue(0)
                .WithColumn("MaxItemsPerColumn")   .AsInt32().NotNullable().WithDefaultValue(15)
                .WithColumn("MaxSubItemsPerCategory").AsInt32().NotNullable().WithDefaultValue(8)
                .WithColumn("Summary")             .AsString(2048).Nullable()
                .WithColumn("TeaserHtml")          .AsString(int.MaxValue).Nullable()
                .WithColumn("HtmlColumnSpan")      .AsInt32().NotNullable().WithDefaultValue(1)
                .WithColumn("TeaserType")          .AsInt32().NotNullable().WithDefaultValue(0)
                .WithColumn("TeaserRotatorItemSelectType").AsInt32().NotNullable().WithDefaultValue(1)
                .WithColumn("TeaserRotatorProductIds").AsString(512).Nullable()
                .WithColumn("DisplaySubItemsInline").AsBoolean().NotNullable().WithDefaultValue(false)
                .WithColumn("AllowSubItemsColumnWrap").AsBoolean().NotNullable().WithDefaultValue(false)
                .WithColumn("SubItemsWrapTolerance").AsInt32().NotNullable().WithDefaultValue(0)
                .WithColumn("FavorInHybridMenu")   .AsBoolean().NotNullable().WithDefaultValue(false)
                .WithColumn("MinChildCategoryThreshold").AsInt32().NotNullable().WithDefaultValue(0)
                .WithColumn("MaxRotatorItems")     .AsInt32().NotNullable().WithDefaultValue(7)
                .WithColumn("RotatorHeading")      .AsString(512).Nullable()
                .WithColumn("CreatedOnUtc")        .AsDateTime2().NotNullable()
                .WithColumn("UpdatedOnUtc")        .AsDateTime2().Nullable();

            // Natural unique key — one row per (entity, entity-type).
            Create.Index("UX_QualaraHybridMenu_Entity")
                .OnTable(TABLE)
                .OnColumn("EntityId").Ascending()
                .OnColumn("EntityType").Ascending()
                .WithOptions().Unique();
        }

        /// <summary>
        /// Dropping the table removes its indexes and every stored menu configuration with it.
        /// </summary>
        public override void Down()
        {
            if (Schema.Table(TABLE).Exists())
                Delete.Table(TABLE);
        }
    }
}
