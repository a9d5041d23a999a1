// Stand-in for Smartstore's SmartDbContext (Smartstore.Core.Data): the further entity sets the HybridSearch module
// reads (orders, manufacturer mappings, tags, attribute combinations, customer role mappings).
using Microsoft.EntityFrameworkCore;
using Smartstore.Core.Catalog.Brands;
using Smartstore.Core.Catalog.Products;
using Smartstore.Core.Checkout.Orders;
using Smartstore.Core.Identity;

namespace Smartstore.Core.Data
{
    public partial class SmartDbContext
    {
        public DbSet<ProductManufacturer> ProductManufacturers { get; set; }
        public DbSet<ProductTag> ProductTags { get; set; }
        public DbSet<ProductVariantAttributeCombination> ProductVariantAttributeCombinations { get; set; }
        public DbSet<CustomerRoleMapping> CustomerRoleMappings { get; set; }
        public DbSet<Order> Orders { get; set; }
        public DbSet<OrderItem> OrderItems { get; set; }
    }
}
