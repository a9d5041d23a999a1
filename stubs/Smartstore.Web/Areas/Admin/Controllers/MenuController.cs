// Stand-in for Smartstore's admin menu-item edit page: the item's fields and the "menu-item-edit" tab strip that
// modules extend; saving publishes ModelBoundEvent with the posted CustomProperties.
using Microsoft.AspNetCore.Mvc;
using Smartstore.Core.Data;
using Smartstore.Events;
using Smartstore.Web.Infrastructure;
using Smartstore.Web.Modelling;

namespace Smartstore.Admin.Models.Menus
{
    public class MenuItemModel : EntityModelBase
    {
        public int MenuId { get; set; }
        public int ParentItemId { get; set; }
        public string ProviderName { get; set; }
        public string Model { get; set; }
        public string Title { get; set; }
        public string ShortDescription { get; set; }
        public bool Published { get; set; }
        public int DisplayOrder { get; set; }
    }
}

namespace Smartstore.Web.Areas.Admin.Controllers
{
    using Smartstore.Admin.Models.Menus;

    [Area("Admin")]
    public class MenuController(SmartDbContext db, IEventPublisher eventPublisher) : Controller
    {
        public async Task<IActionResult> EditItem(int id)
        {
            var item = await db.MenuItems.FindAsync(id);
            if (item == null) return NotFound();
            var model = new MenuItemModel
            {
                Id = id, MenuId = item.MenuId, ParentItemId = item.ParentItemId, ProviderName = item.ProviderName, Model = item.Model,
                Title = item.Title, ShortDescription = item.ShortDescription, Published = item.Published, DisplayOrder = item.DisplayOrder
            };
            return await this.TabStripViewAsync("menu-item-edit", model);
        }

        [HttpPost]
        public async Task<IActionResult> EditItem([Bind(Prefix = "")] MenuItemModel model, IFormCollection form)
        {
            // Saves without checking ModelState and always returns to the edit page, unlike
            // Smartstore, which validates the posted model before saving.
            var item = await db.MenuItems.FindAsync(model.Id);
            if (item == null) return NotFound();
            item.ParentItemId = model.ParentItemId;
            item.ProviderName = model.ProviderName;
            item.Model = model.Model;
            item.Title = model.Title;
            item.ShortDescription = model.ShortDescription;
            item.Published = model.Published;
            item.DisplayOrder = model.DisplayOrder;
            await db.SaveChangesAsync();
            await eventPublisher.PublishAsync(new ModelBoundEvent(model, item, form));
            return RedirectToAction(nameof(EditItem), new { id = item.Id });
        }
    }
}
