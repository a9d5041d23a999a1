// Stand-in for Smartstore's admin category edit page: the category's fields and the "category-edit" tab strip that
// modules extend; saving publishes ModelBoundEvent with the posted CustomProperties.
using Microsoft.AspNetCore.Mvc;
using Smartstore.Core.Data;
using Smartstore.Events;
using Smartstore.Web.Infrastructure;
using Smartstore.Web.Modelling;

namespace Smartstore.Admin.Models.Catalog
{
    public class CategoryModel : EntityModelBase
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public int? ParentCategoryId { get; set; }
        public bool Published { get; set; }
        public int DisplayOrder { get; set; }
    }
}

namespace Smartstore.Web.Areas.Admin.Controllers
{
    using Smartstore.Admin.Models.Catalog;

    [Area("Admin")]
    public class CategoryController(SmartDbContext db, IEventPublisher eventPublisher) : Controller
    {
        public async Task<IActionResult> Edit(int id)
        {
            var category = await db.Categories.FindAsync(id);
            if (category == null) return NotFound();
            var model = new CategoryModel { Id = id, Name = category.Name, Description = category.Description, ParentCategoryId = category.ParentId, Published = category.Published, DisplayOrder = category.DisplayOrder };
            return await this.TabStripViewAsync("category-edit", model);
        }

        [HttpPost]
        public async Task<IActionResult> Edit(CategoryModel model, IFormCollection form)
        {
            // Saves without checking ModelState and always returns to the edit page, unlike
            // Smartstore, which validates the model first and handles the continue-editing choice.
            var category = await db.Categories.FindAsync(model.Id);
            if (category == null) return NotFound();
            category.Name = model.Name;
            category.Description = model.Description;
            category.ParentId = model.ParentCategoryId;
            category.Published = model.Published;
            category.DisplayOrder = model.DisplayOrder;
            await db.SaveChangesAsync();
            await eventPublisher.PublishAsync(new ModelBoundEvent(model, category, form));
            return RedirectToAction(nameof(Edit), new { id = category.Id });
        }
    }
}
