/*
 * Serves pages only to signed-in users, with three actions each further limited to one role; every
 * action just renders its default view.
 */
using System;
using System.Web;
using System.Web.Mvc;

namespace AspIdentityWeb1.Controllers
{
    /// <summary>
    /// Applies to every action, so anonymous requests are turned away before any action runs.
    /// </summary>
    [Authorize]
    public class PrivateController : Controller
    {
        public ActionResult Index()
        {
            return View();
        }

        [Authorize(Roles = "FrequentVisitor")]
        public ActionResult FVKingdom()
        {
            return View();
        }

        [Authorize(Roles = "VIP")]
        public ActionResult VIPKingdom()
        {
            return View();
        }

        /// <summary>
        /// Roles are checked by exact name, so being GoldVIP does not unlock the VIP or
        /// FrequentVisitor pages.
        /// </summary>
        [Authorize(Roles = "GoldVIP")]
        public ActionResult GoldVIPKingdom()
        {
            return View();
        }
    }
}
