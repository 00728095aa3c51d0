/*
 * Admin-only MVC actions for listing, creating, renaming and deleting identity roles, and for
 * viewing and removing the users in a role. Each action uses the role and user managers inherited
 * from the base controller. Outcomes are reported through the base class's success and error
 * message helpers, and any exception is caught and turned into an error message. Successful
 * changes redirect to Index, while a failed create or edit redisplays its form with the submitted
 * data. RoleUsers reads member ids from the role, then loads the matching users from the
 * OWIN-scoped ApplicationDbContext, and RemoveUserFromRole returns to that page.
 */
using AspIdentityWeb1.Models;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;

namespace AspIdentityWeb1.Controllers
{
    /// <summary>
    /// Applies to every action below, so only users in the Admin role reach any of them.
    /// </summary>
    [Authorize(Roles = "Admin")]
    public class RolesController : IdentityBaseController
    {
        // GET: Roles
        public ActionResult Index()
        {
            // ToList runs the query here, so the view receives a materialized list rather than a
            // deferred query.
            var roles = RoleManager.Roles.ToList();
            return View(roles);
        }

        //Get : Roles/Create
        public ActionResult Create()
        {
            return View();
        }
        //POST : Roles/Create
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<ActionResult> Create(String RoleName)
        {
            try
            {
                IdentityRole role = new IdentityRole()
                {
                    Name = RoleName
                };
                IdentityResult result = await RoleManager.CreateAsync(role);
                if (result.Succeeded)
                {
                    PostSuccessMessage("Role created successfully !");
                    return RedirectToAction("Index");
                }
                // Only the first error from the result is posted, and any further errors are
                // dropped.
                PostErrorMessage(result.Errors.First());
            }
            catch
            {
                PostErrorMessage("Role creation failed");
            }
            // Reached when the creation failed or threw; the typed role name goes back to the
            // Create view as its model.
            return View("Create", (object)RoleName);
        }
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<ActionResult> Delete(string roleName)
        {
            try
            {
                var role = RoleManager.FindByName(roleName);
                var result = await RoleManager.DeleteAsync(role);

                if (result.Succeeded)
                    PostSuccessMessage("Role is deleted successfully !");
                else
                    PostErrorMessage("Role deletion failed.");
            }
            catch
            {
                PostErrorMessage("Role deletion failed.");
            }
            // Every outcome, success or failure, returns to the list, so the posted message is
            // what tells the admin what happened.
            return RedirectToAction("Index");
        }
        public async Task<ActionResult> Edit(String roleName)
        {
            IdentityRole role = null;
            try
            {
                role = await RoleManager.FindByNameAsync(roleName);
            }
            catch { }
            // An unknown name or a failed lookup yields a placeholder role named change-this
            // instead of a null model, so the edit form always has a model to bind.
            return View(role ?? new IdentityRole() { Name = "change-this" });
        }
        [ValidateAntiForgeryToken]
        [HttpPost]
        public async Task<ActionResult> Edit(IdentityRole role)
        {
            try
            {
                // The role is bound from the posted form, including its Id, which identifies the
                // stored role that receives the new name.
                var result = await RoleManager.UpdateAsync(role);
                if(result.Succeeded)
                {
                    PostSuccessMessage("Role successfully modified !");
                    return RedirectToAction("Index");
                }
            }
            catch
            {
                PostErrorMessage("Role modification failed !");
            }
            // Reached when the update did not succeed or threw, and the posted role is redisplayed
            // in the form.
            return View(role);
        }
        public async Task<ActionResult> RoleUsers(String roleName)
        {
            try
            {

                var identityRole = await RoleManager.FindByNameAsync(roleName);
                if (identityRole == null)
                {
                    PostSuccessMessage(String.Format("Role with name {0} not found!", roleName));
                    return RedirectToAction("Index");
                }
                // The role's Users collection holds user-role links rather than users, so the ids
                // are collected first and the users are loaded by a second query.
                var userIds = identityRole.Users.Select(ru => ru.UserId).ToList();
                // A role with no members redirects to Index with a message instead of rendering an
                // empty page.
                if (userIds.Count == 0)
                {
                    PostSuccessMessage(String.Format("Role {0} is not yet assigned to any user!", roleName));
                    return RedirectToAction("Index");
                }
                var context = HttpContext.GetOwinContext().Get<ApplicationDbContext>();
                // Contains on the in-memory id list makes Entity Framework fetch only the users
                // whose Id appears in that list.
                var users = context.Users.Where(u => userIds.Contains(u.Id)).ToList();
                var model = new RoleUsersViewModel()
                {
                    RoleName = roleName,
                    Users = users
                };
                return View(model);
            }
            catch
            {
                PostErrorMessage("Oops, error!");
            }
            return RedirectToAction("Index");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<ActionResult> RemoveUserFromRole(string roleName, string userId)
        {
            try
            {
                // Blank or whitespace inputs are rejected before the user manager is called, and
                // the redirect below still runs.
                if (String.IsNullOrWhiteSpace(roleName) || String.IsNullOrWhiteSpace(userId))
                {
                    PostErrorMessage("Role name or user Id cannot be empty");
                }
                else
                {
                    var result = await UserManager.RemoveFromRoleAsync(userId, roleName);

                    if (result.Succeeded)
                        PostSuccessMessage("Usr is removed from the role.");
                    else
                        PostErrorMessage("Failed to removing user from the role.");
                }
            }
            catch
            {
                PostErrorMessage("Oops, error!");
            }
            // Returns to the member list of the same role, so the admin sees the changed
            // membership. RoleName becomes a route value that binds to the roleName parameter of
            // RoleUsers.
            return RedirectToAction("RoleUsers", new { RoleName = roleName });
        }


    }
}
