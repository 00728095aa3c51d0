/*
 * Drives the user pages as the signed-in admin: creating users with roles, paging, searching,
 * editing, deleting, setting passwords and changing roles, and what each failure shows. A user
 * page for a name with no user comes back as the Users listing, which several tests use to tell
 * that a user does not exist. Messages are matched as the site writes them, HTML-encoded where the
 * page encodes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace AspIdentityWeb1.Tests
{
    public class UsersTests
    {
        private readonly Site admin = Site.Admin();

        [Fact]
        public void CreatedUserHasItsRolesAndAnUnknownNameShowsTheListing()
        {
            string role = Site.Unique("role"), user = Site.Unique("user");
            admin.CreateRole(role);
            admin.CreateUser(user, user + "@example.com", role);
            Assert.Contains("User is created and roles aded in the system.", admin.Page);
            Assert.Contains("Roles: " + role, admin.Get("/Users/Index/" + user));
            Assert.Contains("<h2>Users</h2>", admin.Get("/Users/Index/" + Site.Unique("none")));
        }

        [Fact]
        public void CreateFailureBringsTheFormBackWithTheErrorAndTheRoles()
        {
            string user = Site.Unique("user");
            admin.CreateUser(user, user + "@example.com");
            // The same name upper-cased must be refused, since names compare ignoring case, and
            // the returned form still offers the Admin role's checkbox.
            admin.CreateUser(user.ToUpper(), user + "@example.com");
            Assert.Contains("Name " + user.ToUpper() + " is already taken.", admin.Page);
            Assert.Contains("name=\"RoleNames\" value=\"Admin\"", admin.Page);
            admin.CreateUser(Site.Unique("user"), "");
            Assert.Contains("The Email field is required.", admin.Page);
        }

        [Fact]
        public void CreateWithARoleThatDoesNotExistLeavesNoUser()
        {
            string user = Site.Unique("user");
            admin.CreateUser(user, user + "@example.com", Site.Unique("none"));
            // Url still being /Users/Create means the form came back instead of redirecting. The
            // user page then shows the listing, so the failed role left no user behind.
            Assert.Equal("/Users/Create", admin.Url);
            Assert.Contains("<h2>Users</h2>", admin.Get("/Users/Index/" + user));
        }

        [Fact]
        public void SecondPageHoldsTheUsersPastTheTwentieth()
        {
            // Twenty-one more users ensure there is a second page, whatever the data held before.
            for (int i = 0; i < 21; i++)
            {
                admin.CreateUser(Site.Unique("page"), "page@example.com");
            }
            Func<string, List<string>> rows = page => Regex.Matches(admin.Get(page), "href=\"/Users/Index/[^\"]+\"").Cast<Match>().Select(m => m.Value).ToList();
            var first = rows("/Users/List/1");
            // This is checked on admin.Page right after the first rows call, before the second Get
            // replaces Page.
            Assert.Contains("href=\"/Users/List/2\"", admin.Page);
            var second = rows("/Users/List/2");
            Assert.Equal(20, first.Count);
            Assert.NotEmpty(second);
            Assert.Empty(first.Intersect(second));
        }

        [Fact]
        public void SearchFindsByTheChosenFieldAndStarGoesBackToTheListing()
        {
            string user = Site.Unique("user");
            admin.CreateUser(user, user + "@example.com");
            // The email search matches part of the address ignoring case, so the upper-cased name
            // plus @EXAMPLE still finds the one user.
            Assert.Contains("1 users returned by the search", admin.Get("/Users/Search?userAttr=Email&searchText=" + user.ToUpper() + "@EXAMPLE"));
            // The user has no phone number, so a phone search for its name finds nobody.
            Assert.Contains("0 users returned by the search", admin.Get("/Users/Search?userAttr=Phone&searchText=" + user));
            admin.Get("/Users/Search?userAttr=Email&searchText=*");
            Assert.Equal("/Users", admin.Url);
        }

        [Fact]
        public void SearchOfAnyOrAnUnknownFieldFindsByEmailAUserWithNoDisplayNameOrPhone()
        {
            string mail = Site.Unique("mail");
            // This user gets no display name or phone, so those columns are null. The test expects
            // a search on Any or on an unknown field to still find the user by email, which the
            // Like rule in SqlRules allows by treating a null column as no match.
            admin.CreateUser(Site.Unique("user"), mail + "@example.com");
            foreach (string attr in new[] { "Any", "Unknown" })
            {
                Assert.Contains("1 users returned by the search", admin.Get("/Users/Search?userAttr=" + attr + "&searchText=" + mail));
            }
        }

        [Fact]
        public void EditSavesTheFieldsAndShowsTheDetails()
        {
            string user = Site.Unique("user");
            admin.CreateUser(user, user + "@example.com");
            admin.Get("/Users/Edit?userName=" + user);
            // TwoFactorEnabled posted as true shows as a checked box on the details page.
            admin.Post("/Users/Edit", "UserName", user, "DisplayName", "Shown " + user, "Email", "new" + user + "@example.com",
                "PhoneNumber", "555-0100", "TwoFactorEnabled", "true");
            Assert.Contains("User is updated in the system.", admin.Page);
            Assert.Contains("Shown " + user, admin.Page);
            Assert.Contains("new" + user + "@example.com", admin.Page);
            Assert.Contains("555-0100", admin.Page);
            Assert.Contains("checked=\"checked\"", admin.Page);
        }

        [Fact]
        public void DeleteRemovesTheUser()
        {
            string user = Site.Unique("user");
            admin.CreateUser(user, user + "@example.com");
            admin.Post("/Users/Delete", "userName", user);
            Assert.Contains("User is deleted from the system.", admin.Page);
            Assert.Contains("<h2>Users</h2>", admin.Get("/Users/Index/" + user));
        }

        [Fact]
        public void SetPasswordReplacesTheOldPasswordAndEndsTheSignInsButRefusesAShortOne()
        {
            string user = Site.Unique("user");
            admin.CreateUser(user, user + "@example.com");
            Site signedIn = Site.SignIn(user, Site.UserPassword);
            admin.Get("/Users/SetPassword?userName=" + user);
            // A five-character password, below the minimum length of six set for
            // PasswordValidator, is expected to fail.
            admin.Post("/Users/SetPassword", "UserName", user, "Password", "short");
            Assert.Contains("User update failed.", admin.Page);
            admin.Get("/Users/SetPassword?userName=" + user);
            admin.Post("/Users/SetPassword", "UserName", user, "Password", "another1");
            Assert.Contains("User is updated in the system.", admin.Page);
            Assert.Equal("/Account/Login", Site.SignIn(user, Site.UserPassword).Url);
            // A right password redirects to the home page, which the default route writes as /. A
            // wrong one leaves the browser on /Account/Login.
            Assert.Equal("/", Site.SignIn(user, "another1").Url);
            // The earlier sign-in is expected to end, because Application_PostAuthenticateRequest
            // ends any sign-in whose ticket's SecurityStamp is no longer the stored one.
            signedIn.Get("/Private/Index");
            Assert.StartsWith("/Account/Login", signedIn.Url);
        }

        [Fact]
        public void ModifyRolesAppliesTheTickedRolesAndUntickingAllRemovesThem()
        {
            string kept = Site.Unique("role"), dropped = Site.Unique("role"), added = Site.Unique("role"), user = Site.Unique("user");
            admin.CreateRole(kept);
            admin.CreateRole(dropped);
            admin.CreateRole(added);
            admin.CreateUser(user, user + "@example.com", kept, dropped);
            admin.Get("/Users/ModifyRoles?userName=" + user);
            Assert.Contains("value=\"" + dropped + "\" checked=\"checked\"", admin.Page);
            // Only ticked boxes are posted, so listing kept and added leaves dropped unticked.
            // Each SelectedRoles pair adds one value.
            admin.Post("/Users/ModifyRoles", "UserName", user, "SelectedRoles", kept, "SelectedRoles", added);
            Assert.Contains("User&#39;s roles modified successfully!", admin.Page);
            Assert.Contains("value=\"" + added + "\" checked=\"checked\"", admin.Page);
            // An unticked box is written without checked, so its value is followed directly by the
            // tag end.
            Assert.Contains("value=\"" + dropped + "\" /> ", admin.Page);
            admin.Post("/Users/ModifyRoles", "UserName", user, "SelectedRoles", kept, "SelectedRoles", added);
            Assert.Contains("Nothing changed, opetaion successful.", admin.Page);
            admin.Post("/Users/ModifyRoles", "UserName", user);
            Assert.DoesNotContain("checked=\"checked\"", admin.Page);
        }

        [Fact]
        public void ModifyRolesWhoseAddFailsKeepsTheHeldRoles()
        {
            string role = Site.Unique("role"), user = Site.Unique("user");
            admin.CreateRole(role);
            admin.CreateUser(user, user + "@example.com", role);
            admin.Get("/Users/ModifyRoles?userName=" + user);
            // The only ticked role does not exist, so the change fails, and the role the user held
            // must still be ticked.
            admin.Post("/Users/ModifyRoles", "UserName", user, "SelectedRoles", Site.Unique("none"));
            Assert.Contains("User&#39;s roles modification failed!", admin.Page);
            Assert.Contains("value=\"" + role + "\" checked=\"checked\"", admin.Page);
        }

        [Fact]
        public void UserGivenVipByModifyRolesOpensVipKingdom()
        {
            string user = Site.Unique("user");
            // VIP is a fixed name. If an earlier run made it, this create just reports the name as
            // taken, and the role still exists for the rest of the test.
            admin.CreateRole("VIP");
            admin.CreateUser(user, user + "@example.com");
            admin.Get("/Users/ModifyRoles?userName=" + user);
            admin.Post("/Users/ModifyRoles", "UserName", user, "SelectedRoles", "VIP");
            Assert.Contains("<h2>VIP Kingdom</h2>", Site.SignIn(user, Site.UserPassword).Get("/Private/VIPKingdom"));
        }
    }
}
