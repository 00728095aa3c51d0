/*
 * Drives the role pages through Site as the signed-in admin: creating, renaming and deleting
 * roles, listing their members and removing a member. Each test makes its roles and users with
 * Site.Unique names, so runs against the same data do not collide. Results are checked in the
 * returned page or in the address the browser ended on.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace AspIdentityWeb1.Tests
{
    public class RolesTests
    {
        /// <summary>
        /// xUnit builds a new RolesTests for each test, so every test signs the admin in afresh.
        /// </summary>
        private readonly Site admin = Site.Admin();

        [Fact]
        public void CreateShowsTheNewRoleInTheListAndBringsATakenNameBack()
        {
            string role = Site.Unique("role");
            admin.CreateRole(role);
            Assert.Contains("Role created successfully !", admin.Page);
            Assert.Contains("<td>" + role + "</td>", admin.Page);
            // The upper-cased name counts as taken because names compare ignoring case, and the
            // form comes back holding what was typed.
            admin.CreateRole(role.ToUpper());
            Assert.Contains("Name " + role.ToUpper() + " is already taken.", admin.Page);
            Assert.Contains("value=\"" + role.ToUpper() + "\"", admin.Page);
        }

        [Fact]
        public void EditRenamesTheRoleAndKeepsItsMembers()
        {
            string role = Site.Unique("role"), user = Site.Unique("user");
            admin.CreateRole(role);
            admin.CreateUser(user, user + "@example.com", role);
            admin.Get("/Roles/Edit?roleName=" + role);
            // The Id posted is the hidden field of the edit page fetched just before, so that Get
            // must come first.
            admin.Post("/Roles/Edit", "Id", admin.Hidden("Id"), "Name", role + "x");
            Assert.Contains("Role successfully modified !", admin.Page);
            Assert.Contains("<td>" + user + "@example.com</td>", admin.Get("/Roles/RoleUsers?roleName=" + role + "x"));
            Assert.Contains("value=\"change-this\"", admin.Get("/Roles/Edit?roleName=" + role));
        }

        [Fact]
        public void RenameToAnotherRolesNameBringsTheFormBack()
        {
            string role = Site.Unique("role"), other = Site.Unique("role");
            admin.CreateRole(role);
            admin.CreateRole(other);
            admin.Get("/Roles/Edit?roleName=" + role);
            admin.Post("/Roles/Edit", "Id", admin.Hidden("Id"), "Name", other.ToUpper());
            // Url still being /Roles/Edit means no redirect was followed, so the form was shown
            // again, and the role keeps its old name.
            Assert.Equal("/Roles/Edit", admin.Url);
            Assert.Contains("<td>" + role + "</td>", admin.Get("/Roles"));
        }

        [Fact]
        public void DeleteDropsTheRoleAndItsMemberships()
        {
            string role = Site.Unique("role"), user = Site.Unique("user");
            admin.CreateRole(role);
            admin.CreateUser(user, user + "@example.com", role);
            admin.Post("/Roles/Delete", "roleName", role);
            Assert.Contains("Role is deleted successfully !", admin.Page);
            Assert.DoesNotContain(role, admin.Page);
            Assert.DoesNotContain(role, admin.Get("/Users/Index/" + user));
        }

        [Fact]
        public void RoleUsersOfARoleNobodyHoldsOrOfNoRoleGoesBackToTheList()
        {
            string role = Site.Unique("role"), unknown = Site.Unique("none");
            admin.CreateRole(role);
            admin.Get("/Roles/RoleUsers?roleName=" + role);
            // A role with no members sends the browser back to /Roles with a notice instead of
            // showing an empty member page.
            Assert.Equal("/Roles", admin.Url);
            Assert.Contains("Role " + role + " is not yet assigned to any user!", admin.Page);
            admin.Get("/Roles/RoleUsers?roleName=" + unknown);
            Assert.Contains("Role with name " + unknown + " not found!", admin.Page);
        }

        [Fact]
        public void RemoveUserFromRoleLeavesTheOtherMembers()
        {
            string role = Site.Unique("role"), leaving = Site.Unique("user"), staying = Site.Unique("user");
            admin.CreateRole(role);
            admin.CreateUser(leaving, leaving + "@example.com", role);
            admin.CreateUser(staying, staying + "@example.com", role);
            admin.Get("/Roles/RoleUsers?roleName=" + role);
            // The lazy match takes the first hidden userId value after the leaving user's name
            // cell.
            string userId = Regex.Match(admin.Page, leaving + "</td>[\\s\\S]*?name=\"userId\" value=\"([^\"]+)\"").Groups[1].Value;
            admin.Post("/Roles/RemoveUserFromRole", "roleName", role, "userId", userId);
            Assert.Contains("Usr is removed from the role.", admin.Page);
            Assert.DoesNotContain(leaving, admin.Page);
            Assert.Contains(staying, admin.Page);
        }

        [Fact]
        public void RemoveUserFromRoleWithABlankUserIdRemovesNobody()
        {
            string role = Site.Unique("role"), user = Site.Unique("user");
            admin.CreateRole(role);
            admin.CreateUser(user, user + "@example.com", role);
            // A single space stands for a blank id, and the member must still be listed
            // afterwards.
            admin.Post("/Roles/RemoveUserFromRole", "roleName", role, "userId", " ");
            Assert.Contains("Role name or user Id cannot be empty", admin.Page);
            Assert.Contains(user, admin.Page);
        }
    }
}
