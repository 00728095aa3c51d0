/*
 * Maps the site's single route and seeds the Admin role and user at start. Each request gets its
 * own ApplicationDbContext. After forms authentication, the request's principal is swapped for one
 * whose roles are read from that context. PostAuthenticateRequest reads back the context that
 * BeginRequest stored earlier in the same request.
 */
using AspIdentityWeb1.Models;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using System.Linq;
using System.Security.Principal;
using System.Web;
using System.Web.Configuration;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Security;

namespace AspIdentityWeb1
{
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}/{id}",
                new { controller = "Private", action = "Index", id = UrlParameter.Optional });

            // The Admin role and its first user, named in appSettings, are made when missing.
            var context = ApplicationDbContext.Create();
            // Both managers work on the one context created for seeding.
            var roleManager = new RoleManager<IdentityRole>(context);
            var userManager = new UserManager<ApplicationUser>(context);
            if (roleManager.FindByName("Admin") == null)
            {
                roleManager.CreateAsync(new IdentityRole() { Name = "Admin" }).Wait();
            }
            string adminName = WebConfigurationManager.AppSettings["AdminUserName"];
            if (userManager.FindByNameAsync(adminName).Result == null)
            {
                var admin = new ApplicationUser() { UserName = adminName };
                userManager.CreateAsync(admin, WebConfigurationManager.AppSettings["AdminPassword"]).Wait();
                userManager.AddToRolesAsync(admin.Id, "Admin").Wait();
            }
        }

        protected void Application_BeginRequest()
        {
            // The context is stored under its type in the request's OWIN context, so the
            // Get<ApplicationDbContext> in PostAuthenticateRequest finds this instance.
            new HttpContextWrapper(Context).GetOwinContext().Set(ApplicationDbContext.Create());
        }

        // The signed-in user's stored roles are read on every request, so role changes hold at once;
        // a sign-in whose user is gone or has a new SecurityStamp ends.
        protected void Application_PostAuthenticateRequest()
        {
            if (Request.IsAuthenticated)
            {
                var context = new HttpContextWrapper(Context).GetOwinContext().Get<ApplicationDbContext>();
                // An empty list means the signed-in name no longer has a user row, and the stamp
                // check below then signs the request out.
                var users = context.Users.Where(u => u.UserName == User.Identity.Name).ToList();
                if (!users.Any(u => u.SecurityStamp == ((FormsIdentity)User.Identity).Ticket.UserData))
                {
                    FormsAuthentication.SignOut();
                    // SignOut only clears the cookie for later requests. An empty-named
                    // GenericIdentity is not authenticated, so this request is also treated as
                    // anonymous.
                    Context.User = new GenericPrincipal(new GenericIdentity(""), new string[] { });
                    return;
                }
                var roleIds = users.SelectMany(u => u.Roles).Select(ur => ur.RoleId).ToList();
                // The role ids are gathered first, so the names come from one Contains query over
                // Roles.
                string[] roles = context.Roles.Where(r => roleIds.Contains(r.Id)).Select(r => r.Name).ToArray();
                Context.User = new GenericPrincipal(User.Identity, roles);
            }
        }
    }
}
