using QUALARA.HybridSearch.Configuration;
using Smartstore.Web.Models.Cms;

namespace QUALARA.HybridSearch.Models.HybridMenu
{
    /// <summary>
    /// Model of the storefront Hybrid-Menu view that replaces the Main menu.
    /// </summary>
    public class HybridMenuNavigationModel
    {
        public MenuModel Menu { get; set; }
        public HybridSearchSettings Settings { get; set; }
    }
}
