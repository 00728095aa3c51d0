/*
 * An admin-only ASP.NET MVC controller that lists, searches, creates, edits and deletes identity
 * users, and sets their passwords and role memberships through UserManager and RoleManager. Index
 * and List both render the "Index" view through PagedUserList, and Search builds the same model
 * from its own query. Create and the role-changing POST of ModifyRoles open a transaction on the
 * ApplicationDbContext taken from the OWIN context, so several UserManager writes commit or roll
 * back together. Most POST actions post a success or error message and then redirect, so the
 * message is shown on the next request.
 */
using AspIdentityWeb1.Models;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.UI;

namespace AspIdentityWeb1.Controllers
{
    /// <summary>
    /// Every action here requires an authenticated user in the "Admin" role; anyone else is refused
    /// before any action runs.
    /// </summary>
    [Authorize(Roles="Admin")]
    public class UsersController : IdentityBaseController
    {
        /// <summary>
        /// Sets both how many users a page queries and the page size handed to PageInfo, so
        /// changing it changes both the query and the page count.
        /// </summary>
        public int PageSize = 20;

        public UsersController()
        {

        }

        /// <summary>
        /// With a user name as id, shows the "Details" view for that user with the full role list;
        /// a blank id or an unknown name falls through to page 1 of the listing.
        /// </summary>
        public async Task<ActionResult> Index(string id = null)
        {
            if (!string.IsNullOrWhiteSpace(id))
            {
                ApplicationUser user = await this.UserManager.FindByNameAsync(id);

                if(user != null)
                {
                    List<IdentityRole> roles = this.RoleManager.Roles.ToList();
                    return View("Details", new ApplicationUserEditViewModel(user, roles));
                }
            }

            return PagedUserList(1);
        }

        /// <summary>
        /// Here id is a page number, not a user name, and it is passed unchanged to PagedUserList.
        /// </summary>
        public ActionResult List(int id = 1)
        {
            return PagedUserList(id);
        }

        /// <summary>
        /// LINQ to Entities needs OrderBy before Skip, and ordering by UserName keeps pages stable.
        /// For page 3 with PageSize 20, Skip(40).Take(20) returns users 41 to 60.
        /// </summary>
        private ActionResult PagedUserList(int pageNumber)
        {
            var users = UserManager.Users.OrderBy(u => u.UserName).Skip((pageNumber - 1) * PageSize).Take(PageSize).ToList();
            // A second query that counts every user, not only the loaded page.
            int totalUsers = this.UserManager.Users.Count();
            // Ceiling division: 40 users give 40/20 = 2 pages, 41 users give 2 + 1 = 3, and 0
            // users give 0.
            int totalPages = totalUsers % PageSize == 0 ? totalUsers / PageSize : (totalUsers / PageSize) + 1;
            var userVMs = UsersToUserEditViewModels(users);
            PageInfo pager = new PageInfo(pageNumber,totalPages,PageSize);
            // Pager links go to the List action, whose id parameter is the page number.
            pager.DestinationUrlBase = "/Users/List/";

            var model = new UserListingViewModel(userVMs, pager);
            return View("Index", model);
        }


        /// <summary>
        /// Loads every matching user at once, with no Skip or Take, and shows them all as page 1.
        /// </summary>
        public ActionResult Search(string searchText, string userAttr)
        {
            List<ApplicationUser> users = null;

            UserSearchOption attr;
            // A missing or unparseable userAttr falls back to UserSearchOption.Any. Enum.TryParse
            // as called here is case-sensitive, so "email" does not match Email.
            if(!Enum.TryParse<UserSearchOption>(userAttr, out attr))
            {
                attr = UserSearchOption.Any;
            }

            // A blank search or a lone "*" shows the normal paged listing instead of querying.
            if (string.IsNullOrWhiteSpace(searchText) || searchText=="*")
            {
                return RedirectToAction("Index");
            }

            switch (attr)
            {
                case UserSearchOption.UserName:
                    users = UserManager.Users.Where(u => u.UserName.Contains(searchText)).ToList();
                    break;
                case UserSearchOption.DisplayName:
                    users = UserManager.Users.Where(u => u.DisplayName.Contains(searchText)).ToList();
                    break;
                case UserSearchOption.Email:
                    users = UserManager.Users.Where(u => u.Email.Contains(searchText)).ToList();
                    break;
                case UserSearchOption.Phone:
                    users = UserManager.Users.Where(u => u.PhoneNumber.Contains(searchText)).ToList();
                    break;
                case UserSearchOption.Any:
                    // Any combines the four single-field tests with OR, so a user matches if any
                    // of the fields contains the text.
                    users = UserManager.Users.Where(u => u.UserName.Contains(searchText) || u.DisplayName.Contains(searchText) || u.Email.Contains(searchText) || u.PhoneNumber.Contains(searchText)).ToList();
                    break;
            }

            var userVMs = UsersToUserEditViewModels(users);

            int totalUsers = userVMs.Count;
            // Same ceiling division as PagedUserList. For example, 25 matches give 2 pages, yet
            // all 25 rows are already in the model.
            int totalPages = totalUsers % PageSize == 0 ? totalUsers / PageSize : (totalUsers / PageSize) + 1;
            PageInfo pager = new PageInfo(1, totalPages, PageSize);
            // These pager links lead to List, which pages through all users rather than the search
            // results.
            pager.DestinationUrlBase = "/Users/List/";

            var model = new UserListingViewModel(userVMs, pager);
            PostMessage(string.Format("{0} users returned by the search", userVMs.Count), MessageType.Info);
            return View("Index", model);
        }

        /// <summary>
        /// Roles are sorted by name so the form lists them in a fixed order.
        /// </summary>
        public ActionResult Create()
        {
            var userVM = new ApplicationUserCreateViewModel();
            userVM.Roles = this.RoleManager.Roles.OrderBy(r => r.Name).ToList();
            return View(userVM);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<ActionResult> Create(ApplicationUserCreateViewModel userModel)
        {
            if (ModelState.IsValid)
            {
                ApplicationUser userToCreate = userModel.ToApplicationUser();

                // The transaction is opened on the same context object fetched from the OWIN
                // context. That lets the user insert and the role inserts below commit together or
                // roll back together.
                var ctx= HttpContext.GetOwinContext().Get<ApplicationDbContext>();
                using (var transaction = ctx.Database.BeginTransaction())
                {
                    bool result = false;
                    try
                    {
                        // The password is passed separately from the user, so the UserManager
                        // hashes and validates it.
                        IdentityResult createResult = await UserManager.CreateAsync(userToCreate, userModel.Password);
                        result = createResult.Succeeded;
                        if (result)
                        {
                            // Role assignment is optional. With no RoleNames, result keeps the
                            // create outcome and the user is committed without roles.
                            if(userModel.RoleNames != null && userModel.RoleNames.Length>0)
                            {
                                IdentityResult roleResult = await UserManager.AddToRolesAsync(userToCreate.Id, userModel.RoleNames);
                                result = roleResult.Succeeded;
                            }
                            if (result)
                            {
                                PostSuccessMessage("User is created and roles aded in the system.");
                                transaction.Commit();
                                // Returning inside try still runs finally, but result is true, so
                                // there is no rollback; the using block disposes the committed
                                // transaction.
                                return RedirectToAction("index");
                            }
                        }
                       
                        // The error message comes only from createResult, so only the first create
                        // error is shown.
                        if(createResult.Errors.Count()>0)
                        {
                            PostErrorMessage(createResult.Errors.First());
                        }
                    }
                    catch (Exception)
                    {
                        result = false;
                        PostErrorMessage("User creation failed.");
                    }
                    finally
                    {
                        // Covers every path that did not commit: a failed create, a failed role
                        // add, or an exception.
                        if(!result)
                            transaction.Rollback();
                    }
                }
                // The posted model does not carry the role list back, so it is reloaded before the
                // form is shown again.
                userModel.Roles = this.RoleManager.Roles.OrderBy(r => r.Name).ToList();
                return View(userModel);
            }
            else
            {
                return View(userModel);
            }
        }

        public async Task<ActionResult> Edit(string userName)
        {
            ApplicationUser appUser = null;

            if (!string.IsNullOrWhiteSpace(userName))
            {
                appUser = await UserManager.FindByNameAsync(userName);
            }

            // appUser stays null when userName is blank or not found, and the view model is built
            // with no role list.
            var userVM = new ApplicationUserEditViewModel(appUser, null);
            return View(userVM);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<ActionResult> Edit(ApplicationUserEditViewModel userModel)
        {
            if (ModelState.IsValid)
            {
                // The posted UserName selects which stored user is changed. ToApplicationUser then
                // copies the form values onto that tracked entity before UpdateAsync.
                ApplicationUser appUser = await this.UserManager.FindByNameAsync(userModel.UserName);
                if(appUser != null)
                {
                    appUser = userModel.ToApplicationUser(appUser);
                    IdentityResult result = await UserManager.UpdateAsync(appUser);
                    if (result.Succeeded)
                    {
                        PostSuccessMessage("User is updated in the system.");
                        // Redirecting to Index with the user name as id shows that user's Details
                        // view.
                        return RedirectToAction("Index", new { id = appUser.UserName });
                    }
                }
                // Reached when the user is not found or UpdateAsync fails; the form is shown again
                // with the posted values.
                PostErrorMessage("User modification failed!");
                return View(userModel);
            }
            else
            {
                return View(userModel);
            }
        }

        [ValidateAntiForgeryToken]
        [HttpPost]
        public async Task<ActionResult> Delete(string userName)
        {
            // result stays null when no user matches, and the check below treats null as failure.
            ApplicationUser appUser = await this.UserManager.FindByNameAsync(userName);
            IdentityResult result = null;
            if (appUser != null)
            {
                result = await UserManager.DeleteAsync(appUser);
                if(result.Succeeded)
                {
                    PostSuccessMessage("User is deleted from the system.");
                }
            }

            if (result == null || !result.Succeeded)
            {
                // The same "cannot find" message is shown both for an unknown user and for a
                // failed DeleteAsync.
                PostErrorMessage("Cannot find the user in the system.");
            }

            return RedirectToAction("index");
        }

        /// <summary>
        /// Only the user name is filled in; the password fields start empty.
        /// </summary>
        public ActionResult SetPassword(string userName)
        {
            UserPasswordEditViewModel userPwdModel = new UserPasswordEditViewModel() { UserName = userName };
            return View(userPwdModel);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<ActionResult> SetPassword(UserPasswordEditViewModel userPwdModel)
        {
            if (ModelState.IsValid)
            {
                bool result = false;
                ApplicationUser user = await UserManager.FindByNameAsync(userPwdModel.UserName);
                if(user != null)
                {
                    // The password policy applies, and a new SecurityStamp ends the user's
                    // existing sign-ins.
                    IdentityResult setPwdResult = await UserManager.PasswordValidator.ValidateAsync(userPwdModel.Password);
                    if (setPwdResult.Succeeded)
                    {
                        // The hash and stamp are set directly on the entity, and only the
                        // UpdateAsync below writes them. If validation fails, nothing is written
                        // and the validation result becomes the reported result.
                        user.PasswordHash = new PasswordHasher().HashPassword(userPwdModel.Password);
                        user.SecurityStamp = Guid.NewGuid().ToString();
                        setPwdResult = await UserManager.UpdateAsync(user);
                    }
                    result = setPwdResult.Succeeded;
                    if(result)
                        PostSuccessMessage("User is updated in the system.");
                }
                if(!result)
                {
                    PostErrorMessage("User update failed.");
                }
                // Success and failure both redirect to the listing, with the outcome carried by
                // the posted message.
                return RedirectToAction("index");
            }
            else
            {
                return View(userPwdModel);
            }
        }

        /// <summary>
        /// A null or empty input gives a new empty list. Otherwise the role list is read once and
        /// shared by every user's view model.
        /// </summary>
        private List<ApplicationUserEditViewModel> UsersToUserEditViewModels(List<ApplicationUser> users)
        {
            if(users == null || users.Count == 0)
            {
                return new List<ApplicationUserEditViewModel>();
            }
            List<ApplicationUserEditViewModel> usersVM = new List<ApplicationUserEditViewModel>(users.Count);
            var roles=this.RoleManager.Roles.ToList();
            foreach (ApplicationUser user in users)
            {
                usersVM.Add(new ApplicationUserEditViewModel(user, roles));
            }
            return usersVM;
        }

        /// <summary>
        /// Turns the user's role links, which hold role ids, into role names, and lists the
        /// remaining roles as available. With roles Admin, Editor and Viewer and a user in Editor,
        /// AssignedRoles is [Editor] and AvailableRoles is [Admin, Viewer].
        /// </summary>
        private UserRoleEditViewModel GetUserViewModel(ApplicationUser user)
        {
            var roles = this.RoleManager.Roles.ToList();
            UserRoleEditViewModel userRolesModel = new UserRoleEditViewModel();
            userRolesModel.UserName = user.UserName;

            //User has roles in the system
            if (user.Roles != null && user.Roles.Count > 0)
            {
                //Role that user already in
                var existingRoles =
                    (from r in roles
                     join ur in user.Roles
                     on r.Id equals ur.RoleId
                     select r.Name);
                userRolesModel.AssignedRoles = existingRoles.ToArray();

                //Roles that user is not in
                var unassignedRoles =
                    (from r in roles
                     where !userRolesModel.AssignedRoles.Contains(r.Name)
                     select r.Name);
                userRolesModel.AvailableRoles = unassignedRoles.ToArray();
            }
            else
            {
                //User doesn't have roles in the system
                userRolesModel.AssignedRoles = new string[] { };
                // With no role links, every role name is available and none is assigned.
                userRolesModel.AvailableRoles = roles.Select(r => r.Name).ToArray();
            }

            return userRolesModel;
        }


        [HttpGet]
        public async Task<ActionResult> ModifyRoles(string userName)
        {
            ApplicationUser user = await UserManager.FindByNameAsync(userName);
            if (user != null)
            {
                UserRoleEditViewModel userRolesModel = GetUserViewModel(user);
                return View(userRolesModel);
            }

            // Unlike the other actions, an unknown user shows the "Error" view instead of
            // redirecting.
            PostErrorMessage("User is not found in the system for modidying roles");
            return View("Error");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<ActionResult> ModifyRoles(UserRoleEditViewModel model)
        {
            ApplicationUser user = await UserManager.FindByNameAsync(model.UserName);
            if (user == null)
            {
                PostErrorMessage("No User is found !");
                // Redirecting to the GET action with an unknown name leads to its "Error" view.
                return RedirectToAction("ModifyRoles", new { userName = model.UserName });
            }

            // Current membership is read from the store, not from the posted AssignedRoles.
            UserRoleEditViewModel roleModel = GetUserViewModel(user);
            // Diffs the stored membership against the posted selection, so only changed roles are
            // touched; an all-unchecked form posts no SelectedRoles, which means none.
            model.SelectedRoles = model.SelectedRoles ?? new string[] { };
            // With assigned [Editor, Viewer] and selected [Admin, Editor], rolesToRemove is
            // [Viewer] and rolesToAdd is [Admin].
            string[] rolesToRemove = roleModel.AssignedRoles.Where(r => !model.SelectedRoles.Contains(r)).ToArray();
            string[] rolesToAdd = model.SelectedRoles.Where(r => !roleModel.AssignedRoles.Contains(r)).ToArray();

            if (rolesToRemove.Length == 0 && rolesToAdd.Length == 0)
            {
                PostSuccessMessage("Nothing changed, opetaion successful.");
                // Returns the posted model directly instead of redirecting, so the view shows the
                // lists as they were submitted.
                return View(model);
            }
            else
            {
                IdentityResult result = null;
                var succeeded = true;
              
                var ctx = HttpContext.GetOwinContext().Get<ApplicationDbContext>();
                using (var transaction = ctx.Database.BeginTransaction())
               
                {
                    try
                    {
                        if (rolesToRemove.Length > 0)
                        {
                            // Runs inside the same transaction as the add below, so a failed add
                            // after a successful removal is undone by the rollback in finally;
                            // succeeded stays true when nothing is removed so the add still runs.
                            result = await UserManager.RemoveFromRolesAsync(user.Id, rolesToRemove);
                            succeeded = result.Succeeded;
                        }
                        if (succeeded)
                        {
                            // AddToRolesAsync is called even when rolesToAdd is empty; Commit
                            // follows only its success, else finally rolls back.
                            result = await UserManager.AddToRolesAsync(user.Id, rolesToAdd);
                            succeeded = result.Succeeded;
                            if (succeeded)
                            {
                                PostSuccessMessage("User's roles modified successfully!");
                                transaction.Commit();
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // The exception is swallowed. Setting succeeded to false makes finally
                        // post the error and roll back any removal that had already run.
                        succeeded = false;
                    }
                    finally
                    {
                        if (!succeeded)
                        {
                            PostErrorMessage("User's roles modification failed!");
                            transaction.Rollback();
                        }
                    }
                }
                // Redirecting to the GET action rebuilds the role lists from the store, so the
                // page shows the committed or rolled-back state.
                return RedirectToAction("ModifyRoles", new { userName = model.UserName });
            }
        }


    }
}
