/*
 * Holds, for one language, the four text fields of a Hybrid-Menu tab, which are the fields that
 * vary by language.
 */
using Smartstore.Web.Modelling;

namespace QUALARA.HybridSearch.Models.HybridMenu
{
    /// <summary>
    /// The localized values of a <see cref="HybridMenuTabModel"/> for one language.
    /// </summary>
    [LocalizedDisplay("Plugins.QUALARA.HybridSearch.HybridMenu.")]
    public class HybridMenuTabLocalizedModel : ILocalizedLocaleModel
    {
        /// <summary>
        /// Ties this entry to its language; the other four properties share their names with the
        /// tab model's own text properties.
        /// </summary>
        public int LanguageId { get; set; }

        [LocalizedDisplay("*BgLink")]
        public string BgLink { get; set; }

        [LocalizedDisplay("*Summary")]
        public string Summary { get; set; }

        [LocalizedDisplay("*TeaserHtml")]
        public string TeaserHtml { get; set; }

        [LocalizedDisplay("*RotatorHeading")]
        public string RotatorHeading { get; set; }
    }
}
