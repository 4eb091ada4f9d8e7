/*
 * Returns the default view for this controller's Index action.
 */
using System;
using System.Web;
using System.Web.Mvc;

namespace Web.Controllers
{
    public class WebController : Controller
    {
        public ActionResult Index()
        {
            return View();
        }
    }
}
