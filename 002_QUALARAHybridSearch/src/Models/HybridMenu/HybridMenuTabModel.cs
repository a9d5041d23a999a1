/*
 * Edits the Hybrid-Menu presentation of one category or menu item: layout limits, background
 * picture, teaser and rotator values, and four texts. Those texts also exist per language: the
 * text properties hold the unlocalized values, while Locales holds one HybridMenuTabLocalizedModel
 * per language with the same four fields, following the platform's ILocalizedModel pattern.
 */
using QUALARA.HybridSearch.Domain.HybridMenu;
using Smartstore.Web.Modelling;

namespace QUALARA.HybridSearch.Models.HybridMenu
{
    /// <summary>
    /// The Hybrid-Menu tab of the admin category and menu-item edit pages
    /// (bound as CustomProperties["hybridmenu"], saved by HybridMenuEvents).
    /// </summary>
    [CustomModelPart]
    [LocalizedDisplay("Plugins.QUALARA.HybridSearch.HybridMenu.")]
    public class HybridMenuTabModel : EntityModelBase, ILocalizedModel
    {
        /// <summary>
        /// EntityId together with EntityType names the record the tab belongs to, since the same
        /// model serves both categories and menu items.
        /// </summary>
        public int EntityId { get; set; }
        public string EntityType { get; set; }

        [LocalizedDisplay("*IsActive")]
        public bool IsActive { get; set; }

        [LocalizedDisplay("*DisplayCategoryPicture")]
        public bool DisplayCategoryPicture { get; set; }

        [LocalizedDisplay("*DisplayBgPicture")]
        public bool DisplayBgPicture { get; set; }

        /// <summary>
        /// Null means no picture is selected; whether a background picture is shown is the separate
        /// DisplayBgPicture flag.
        /// </summary>
        [LocalizedDisplay("*BgPictureId")]
        public int? BgPictureId { get; set; }

        /// <summary>
        /// A plain int; this model applies no range check to it.
        /// </summary>
        [LocalizedDisplay("*BgPictureOpacity")]
        public int BgPictureOpacity { get; set; }

        [LocalizedDisplay("*BgPictureCover")]
        public bool BgPictureCover { get; set; }

        [LocalizedDisplay("*BgAlignX")]
        public AlignX BgAlignX { get; set; }

        [LocalizedDisplay("*BgAlignY")]
        public AlignY BgAlignY { get; set; }

        [LocalizedDisplay("*BgOffsetX")]
        public int BgOffsetX { get; set; }

        [LocalizedDisplay("*BgOffsetY")]
        public int BgOffsetY { get; set; }

        /// <summary>
        /// These limits are plain ints; nothing here checks them against zero or negative values.
        /// </summary>
        [LocalizedDisplay("*MaxItemsPerColumn")]
        public int MaxItemsPerColumn { get; set; }

        [LocalizedDisplay("*MaxSubItemsPerCategory")]
        public int MaxSubItemsPerCategory { get; set; }

        [LocalizedDisplay("*MaxSubItemsLevel3")]
        public int MaxSubItemsLevel3 { get; set; }

        [LocalizedDisplay("*HtmlColumnSpan")]
        public int HtmlColumnSpan { get; set; }

        [LocalizedDisplay("*TeaserType")]
        public TeaserType TeaserType { get; set; }

        [LocalizedDisplay("*TeaserRotatorItemSelectType")]
        public TeaserRotatorItemSelectType TeaserRotatorItemSelectType { get; set; }

        /// <summary>
        /// Held as a single string rather than a list of ids; this model neither parses nor checks
        /// it.
        /// </summary>
        [LocalizedDisplay("*TeaserRotatorProductIds")]
        public string TeaserRotatorProductIds { get; set; }

        [LocalizedDisplay("*DisplaySubItemsInline")]
        public bool DisplaySubItemsInline { get; set; }

        [LocalizedDisplay("*AllowSubItemsColumnWrap")]
        public bool AllowSubItemsColumnWrap { get; set; }

        [LocalizedDisplay("*SubItemsWrapTolerance")]
        public int SubItemsWrapTolerance { get; set; }

        [LocalizedDisplay("*FavorInHybridMenu")]
        public bool FavorInHybridMenu { get; set; }

        [LocalizedDisplay("*MinChildCategoryThreshold")]
        public int MinChildCategoryThreshold { get; set; }

        [LocalizedDisplay("*MaxRotatorItems")]
        public int MaxRotatorItems { get; set; }

        /// <summary>
        /// Unlocalized counterparts of the fields of HybridMenuTabLocalizedModel.
        /// </summary>
        [LocalizedDisplay("*BgLink")]
        public string BgLink { get; set; }

        [LocalizedDisplay("*Summary")]
        public string Summary { get; set; }

        [LocalizedDisplay("*TeaserHtml")]
        public string TeaserHtml { get; set; }

        [LocalizedDisplay("*RotatorHeading")]
        public string RotatorHeading { get; set; }

        /// <summary>
        /// Initialized empty so that a new model never has a null list and binding can add one
        /// entry per language.
        /// </summary>
        public List<HybridMenuTabLocalizedModel> Locales { get; set; } = new();
    }
}
