/*
 * Extends the Identity user with a DisplayName and gives the context type that Global.asax creates
 * at start and for each request.
 */
using Microsoft.AspNet.Identity.EntityFramework;

namespace AspIdentityWeb1.Models
{
    public class ApplicationUser : IdentityUser
    {
        public string DisplayName { get; set; }
    }

    public class ApplicationDbContext : IdentityDbContext<ApplicationUser>
    {
        public static ApplicationDbContext Create()
        {
            return new ApplicationDbContext();
        }
    }
}
