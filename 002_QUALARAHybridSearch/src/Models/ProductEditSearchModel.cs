using Smartstore.Web.Modelling;

namespace QUALARA.HybridSearch.Models
{
    /// <summary>
    /// The Hybrid Search tab of the admin product edit page (bound as CustomProperties["hybridsearch"]).
    /// </summary>
    [CustomModelPart]
    public class ProductEditSearchModel : EntityModelBase
    {
        [LocalizedDisplay("Plugins.QUALARA.HybridSearch.Product.Keywords")]
        public string Keywords { get; set; }
    }
}
