using FluentMigrator;
using Smartstore.Core.Data.Migrations;

namespace QUALARA.HybridSearch.Migrations;

/// <summary>
/// Hybrid-Menu mega-dropdown background chrome (per-Category fields on
/// <c>QualaraHybridMenu</c>):
/// <list type="bullet">
///   <item><c>BgPictureOpacity</c> — the picture's 0-100 darkening scrim.</item>
///   <item><c>BgPictureCover</c>  — edge-to-edge cover instead of the capped centered strip.</item>
/// </list>
/// The picture itself reuses the existing <c>BgPictureId</c>. Additive
/// only; idempotent (column existence guards).
/// </summary>
[MigrationVersion("2026-06-04 21:00:00", "QUALARA.HybridSearch: HybridMenu BG-Picture opacity/cover (per-category)")]
internal class AddHybridMenuBgChrome : Migration
{
    private const string TABLE = "QualaraHybridMenu";

    public override void Up()
    {
        if (!Schema.Table(TABLE).Column("BgPictureOpacity").Exists())
        {
            // A non-nullable column added to a populated table needs a default. Existing rows get
            // opacity 100.
            Create.Column("BgPictureOpacity").OnTable(TABLE).AsInt32().NotNullable().WithDefaultValue(100);
        }

        if (!Schema.Table(TABLE).Column("BgPictureCover").Exists())
        {
            Create.Column("BgPictureCover").OnTable(TABLE).AsBoolean().NotNullable().WithDefaultValue(false);
        }
    }

    public override void Down()
    {
        // Columns are dropped in reverse order of creation. The existence guards make repeated
        // runs a no-op.
        if (Schema.Table(TABLE).Column("BgPictureCover").Exists())
        {
            Delete.Column("BgPictureCover").FromTable(TABLE);
        }

        if (Schema.Table(TABLE).Column("BgPictureOpacity").Exists())
        {
            Delete.Column("BgPictureOpacity").FromTable(TABLE);
        }
    }
}
