/*
 * Model part, marked CustomModelPart, carrying a welcome text and a product id.
 */
using Smartstore.Core.Catalog.Products;
using Smartstore.Web.Modelling;

namespace QUALARA.TranslationService.Models;

[CustomModelPart]
public class BackendExtensionModel : ModelBase
{
    public string Welcome { get; set; }

    public int ProductId { get; set; }
}
