/*
 * Defines the Entity Framework entity for the QualaraHybridMenu table, which stores hybrid-menu
 * display settings for one other entity: background picture and its placement, teaser content,
 * rotator options and column and item limits. EntityId together with EntityType identifies that
 * entity, and the unique index permits each pair only once, while a second, non-unique index
 * covers EntityId alone. Properties marked LocalizedProperty can hold per-language values through
 * Smartstore localization.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Smartstore.Domain;
using Smartstore.Core.Localization;
using Smartstore.Web.Modelling;

namespace QUALARA.HybridSearch.Domain.HybridMenu
{
    [Table("QualaraHybridMenu")]
    [Index(nameof(EntityId), Name = "IX_QualaraHybridMenu_EntityId")]
    [Index(nameof(EntityId), nameof(EntityType), Name = "UX_QualaraHybridMenu_Entity", IsUnique = true)]
    [LocalizedEntity]
    [LocalizedDisplay("Plugins.QUALARA.HybridSearch.HybridMenu.")]
    public class QualaraHybridMenuRecord : BaseEntity, ILocalizedEntity, INamedEntity
    {
        [Required]
        public int EntityId { get; set; }

        /// <summary>
        /// The null-forgiving initializer only quiets nullable warnings, so callers must assign a
        /// value of up to 100 characters before saving to satisfy Required.
        /// </summary>
        [Required, StringLength(100)]
        public string EntityType { get; set; } = null!;

        [LocalizedDisplay("*IsActive")]
        public bool IsActive { get; set; } = false;

        [LocalizedDisplay("*DisplayBgPicture")]
        public bool DisplayBgPicture { get; set; } = false;

        /// <summary>
        /// The media editor picks the picture within the "hybridmenu" album and tags it with this
        /// entity's type name.
        /// </summary>
        [UIHint("Media"), AdditionalMetadata("album", "hybridmenu"), AdditionalMetadata("entityType", nameof(QualaraHybridMenuRecord))]
        [LocalizedDisplay("*BgPictureId")]
        public int BgPictureId { get; set; }

        [LocalizedDisplay("*BgPictureCover")]
        public bool BgPictureCover { get; set; }

        [LocalizedDisplay("*DisplayCategoryPicture")]
        public bool DisplayCategoryPicture { get; set; } = true;

        [LocalizedDisplay("*BgPictureOpacity")]
        public int BgPictureOpacity { get; set; } = 100;

        [LocalizedDisplay("*BgAlignX")]
        public AlignX BgAlignX { get; set; } = AlignX.Right;

        [LocalizedDisplay("*BgAlignY")]
        public AlignY BgAlignY { get; set; } = AlignY.Bottom;

        [StringLength(2048), LocalizedProperty, LocalizedDisplay("*BgLink")]
        public string BgLink { get; set; }

        [LocalizedDisplay("*BgOffsetX")]
        public int BgOffsetX { get; set; }

        [LocalizedDisplay("*BgOffsetY")]
        public int BgOffsetY { get; set; }

        [StringLength(2048), LocalizedProperty, LocalizedDisplay("*Summary")]
        public string Summary { get; set; }

        [UIHint("Html"), LocalizedProperty, LocalizedDisplay("*TeaserHtml")]
        public string TeaserHtml { get; set; }

        [Required, LocalizedDisplay("*TeaserType")]
        public TeaserType TeaserType { get; set; }

        /// <summary>
        /// Holds all rotator product ids as one string of up to 512 characters and, unlike
        /// RotatorHeading, is not localized.
        /// </summary>
        [StringLength(512), LocalizedDisplay("*TeaserRotatorProductIds")]
        public string TeaserRotatorProductIds { get; set; }

        [Required, LocalizedDisplay("*MaxItemsPerColumn")]
        public int MaxItemsPerColumn { get; set; } = 15;

        [Required, LocalizedDisplay("*MaxSubItemsPerCategory")]
        public int MaxSubItemsPerCategory { get; set; } = 8;

        [LocalizedDisplay("*MaxSubItemsLevel3")]
        public int MaxSubItemsLevel3 { get; set; } = 6;

        [LocalizedDisplay("*HtmlColumnSpan")]
        public int HtmlColumnSpan { get; set; } = 1;

        [LocalizedDisplay("*DisplaySubItemsInline")]
        public bool DisplaySubItemsInline { get; set; } = false;

        [LocalizedDisplay("*AllowSubItemsColumnWrap")]
        public bool AllowSubItemsColumnWrap { get; set; } = false;

        [LocalizedDisplay("*SubItemsWrapTolerance")]
        public int SubItemsWrapTolerance { get; set; } = 0;

        [LocalizedDisplay("*FavorInHybridMenu")]
        public bool FavorInHybridMenu { get; set; } = false;

        [LocalizedDisplay("*MinChildCategoryThreshold")]
        public int MinChildCategoryThreshold { get; set; } = 0;

        [LocalizedDisplay("*TeaserRotatorItemSelectType")]
        public TeaserRotatorItemSelectType TeaserRotatorItemSelectType { get; set; } = TeaserRotatorItemSelectType.Top;

        [StringLength(512), LocalizedProperty, LocalizedDisplay("*RotatorHeading")]
        public string RotatorHeading { get; set; }

        [LocalizedDisplay("*MaxRotatorItems")]
        public int MaxRotatorItems { get; set; } = 7;

        /// <summary>
        /// Both timestamps are plain properties with no default, so an unassigned CreatedOnUtc
        /// stays DateTime.MinValue, while UpdatedOnUtc stays null until set.
        /// </summary>
        public DateTime CreatedOnUtc { get; set; }
        public DateTime? UpdatedOnUtc { get; set; }
    }
}
