/*
 * Signs users in and out with forms authentication. The login form posts a name and password. A
 * matching user gets an auth cookie whose ticket carries that user's SecurityStamp, and the
 * browser is sent to a local return address or to the private home page.
 */
using AspIdentityWeb1.Models;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;

namespace AspIdentityWeb1.Controllers
{
    public class AccountController : IdentityBaseController
    {
        public ActionResult Login(string returnUrl)
        {
            ViewBag.ReturnUrl = returnUrl;
            return View();
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<ActionResult> Login(string userName, string password, string returnUrl)
        {
            ApplicationUser user = await UserManager.FindAsync(userName, password);
            if (user == null)
            {
                PostErrorMessage("Invalid user name or password.");
                ViewBag.ReturnUrl = returnUrl;
                return View();
            }
            // The ticket keeps the user's SecurityStamp, so that a new one ends this sign-in.
            HttpCookie cookie = FormsAuthentication.GetAuthCookie(user.UserName, false);
            // GetAuthCookie already set the issue and expiry times, and decrypting its ticket lets
            // the rebuilt ticket keep that lifetime while adding the stamp as UserData.
            FormsAuthenticationTicket ticket = FormsAuthentication.Decrypt(cookie.Value);
            cookie.Value = FormsAuthentication.Encrypt(new FormsAuthenticationTicket(1, user.UserName, ticket.IssueDate, ticket.Expiration, false, user.SecurityStamp));
            Response.Cookies.Add(cookie);
            // Only a local address is followed, so a missing, empty or outside returnUrl falls
            // through to Private/Index.
            if (Url.IsLocalUrl(returnUrl))
            {
                return Redirect(returnUrl);
            }
            return RedirectToAction("Index", "Private");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult LogOff()
        {
            FormsAuthentication.SignOut();
            return RedirectToAction("Login");
        }
    }
}
