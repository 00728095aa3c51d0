/*
 * Gives controllers Identity user and role managers that work on the request's
 * ApplicationDbContext, fetched through the OWIN context, plus helpers that post one status
 * message for the next view.
 */
using AspIdentityWeb1.Models;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using System.Web;
using System.Web.Mvc;

namespace AspIdentityWeb1.Controllers
{
    // The managers work on the request's ApplicationDbContext; messages are kept in TempData so
    // that they survive a redirect, and the layout shows them.
    public class IdentityBaseController : Controller
    {
        protected UserManager<ApplicationUser> UserManager
        {
            // Each access builds a new manager, but all of them share the one context object
            // stored for this request; if none was stored, Get hands back null.
            get { return new UserManager<ApplicationUser>(HttpContext.GetOwinContext().Get<ApplicationDbContext>()); }
        }

        protected RoleManager<IdentityRole> RoleManager
        {
            get { return new RoleManager<IdentityRole>(HttpContext.GetOwinContext().Get<ApplicationDbContext>()); }
        }

        protected void PostMessage(string message, MessageType type)
        {
            // A later call before the redirect overwrites both keys, so only the last message and
            // type are shown.
            TempData["Message"] = message;
            TempData["MessageType"] = type;
        }

        protected void PostSuccessMessage(string message)
        {
            PostMessage(message, MessageType.Success);
        }

        protected void PostErrorMessage(string message)
        {
            PostMessage(message, MessageType.Error);
        }
    }
}
