/*
 * Checks sign-in and sign-out, and checks that pages refuse a user who lacks the needed role by
 * redirecting to the login page. StartsWith allows for a query string on that redirect.
 */
using Xunit;

namespace AspIdentityWeb1.Tests
{
    public class SignInTests
    {
        [Fact]
        public void SignInRefusesAnEmptyOrWrongPasswordAndAdmitsTheRightOne()
        {
            foreach (string password in new[] { "", "wrong-password" })
            {
                Site refused = Site.SignIn(Site.AdminName, password);
                Assert.Contains("Invalid user name or password.", refused.Page);
                refused.Get("/Private/Index");
                Assert.StartsWith("/Account/Login", refused.Url);
            }
            Site admin = Site.Admin();
            Assert.Contains("<h2>Private</h2>", admin.Page);
            // LogOff is a POST with the anti-forgery token, which Post takes from the private page
            // the browser is on.
            admin.Post("/Account/LogOff");
            admin.Get("/Private/Index");
            Assert.StartsWith("/Account/Login", admin.Url);
        }

        [Fact]
        public void AdminWithoutTheirRolesIsTurnedAwayFromTheKingdoms()
        {
            Site admin = Site.Admin();
            foreach (string page in new[] { "/Private/FVKingdom", "/Private/VIPKingdom", "/Private/GoldVIPKingdom" })
            {
                admin.Get(page);
                Assert.StartsWith("/Account/Login", admin.Url);
            }
        }

        [Fact]
        public void UserWhoIsNotAdminIsTurnedAwayFromAdministration()
        {
            string user = Site.Unique("user");
            Site.Admin().CreateUser(user, user + "@example.com");
            Site visitor = Site.SignIn(user, Site.UserPassword);
            foreach (string page in new[] { "/Roles", "/Users" })
            {
                visitor.Get(page);
                Assert.StartsWith("/Account/Login", visitor.Url);
            }
        }
    }
}
