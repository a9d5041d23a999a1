/*
 * Names one entity to translate by id and type name, with a flag to include its options as well.
 */
using Smartstore.Core.Catalog.Products;
using Smartstore.Web.Modelling;

namespace QUALARA.TranslationService.Models;

public class TranslateEntityModel : ModelBase
{
    public TranslateEntityModel()
    {
    }

    public int EntityId { get; set; }
    public string EntityTypeName { get; set; }

    public bool IncludeOptions { get; set; } 
}
