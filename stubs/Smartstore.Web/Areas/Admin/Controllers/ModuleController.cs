// Stand-in for Smartstore's admin module list: configure, install and uninstall a module.
using Microsoft.AspNetCore.Mvc;
using Smartstore.Engine;
using Smartstore.Engine.Modularity;
using Smartstore.Web.Infrastructure;

namespace Smartstore.Web.Areas.Admin.Controllers
{
    [Area("Admin")]
    public class ModuleController(ShopHost host, IApplicationContext appContext) : Controller
    {
        private ShopInstaller Installer => new(host, appContext);

        public IActionResult List()
        {
            ViewBag.Installed = Installer.InstalledModules();
            return View(host.Modules);
        }

        [HttpPost]
        public async Task<IActionResult> Uninstall(string systemName)
        {
            var module = host.Modules.FirstOrDefault(m => m.SystemName == systemName);
            if (module == null) return NotFound();
            await Installer.UninstallModuleAsync(HttpContext.RequestServices, module);
            return RedirectToAction(nameof(List));
        }

        [HttpPost]
        public async Task<IActionResult> Install(string systemName)
        {
            var module = host.Modules.FirstOrDefault(m => m.SystemName == systemName);
            if (module == null) return NotFound();
            await Installer.InstallModuleAsync(HttpContext.RequestServices, module);
            return RedirectToAction(nameof(List));
        }

        public IActionResult Configure(string systemName)
        {
            var module = host.Modules.FirstOrDefault(m => m.SystemName == systemName);
            if (module == null) return NotFound();
            var route = (ShopInstaller.CreateModule(HttpContext.RequestServices, module) as IConfigurable)?.GetConfigurationRoute();
            return route == null ? NotFound() : RedirectToAction(route.Action, route.Controller, route.RouteValues);
        }
    }
}
