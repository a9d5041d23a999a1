// Stand-in for Smartstore's storefront home page.
using Microsoft.AspNetCore.Mvc;

namespace Smartstore.Web.Controllers
{
    public class HomeController : Controller
    {
        public IActionResult Index() => View();
    }
}
