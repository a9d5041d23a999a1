/*
 * Holds four independent flags: two switches for showing content on product detail and in
 * checkout, and two telling which of those pages is current.
 */
using Smartstore;
using Smartstore.Core.Catalog.Products;
using Smartstore.Web.Modelling;
using Smartstore.Web.Modelling.Settings;

namespace QUALARA.TranslationService.Models;

public class PublicInfoModel : ModelBase
{
    public PublicInfoModel()
    {
    }

    public bool DisplayOnProductDetail { get; set; }
    public bool DisplayInCheckout { get; set; }
    public bool IsProductDetail { get; set; }
    public bool IsInCheckout { get; set; } 
}
