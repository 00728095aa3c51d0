// Stand-in for ASP.NET Identity 2 (Microsoft.AspNet.Identity), which no registry here serves: the
// managers keep users, roles and memberships in the in-memory database of EntityFramework.cs and
// do the checks that the site reacts to. Every Task completes at once.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity.EntityFramework;

namespace Microsoft.AspNet.Identity
{
    public class IdentityResult
    {
        public static readonly IdentityResult Success = new IdentityResult();

        public IdentityResult(params string[] errors)
        {
            Errors = errors;
        }

        public bool Succeeded { get { return !Errors.Any(); } }
        public IEnumerable<string> Errors { get; private set; }

        internal static Task<IdentityResult> Done(params string[] errors)
        {
            return Task.FromResult(new IdentityResult(errors));
        }

        internal static IdentityResult ForName(string name, bool taken)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return new IdentityResult("Name cannot be null or empty.");
            }
            return taken ? new IdentityResult("Name " + name + " is already taken.") : Success;
        }
    }

    // A salted PBKDF2 hash: 16 bytes of salt, then 32 of the derived key, in Base64.
    public class PasswordHasher
    {
        /// <summary>
        /// The stored string lacks the leading format byte that Identity 2's own hasher puts before
        /// the salt and key, so a hash made by either one does not verify in the other.
        /// </summary>
        public string HashPassword(string password)
        {
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, 16, 1000))
            {
                return Convert.ToBase64String(pbkdf2.Salt.Concat(pbkdf2.GetBytes(32)).ToArray());
            }
        }

        public bool VerifyHashedPassword(string hashedPassword, string password)
        {
            var bytes = Convert.FromBase64String(hashedPassword);
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, bytes.Take(16).ToArray(), 1000))
            {
                return pbkdf2.GetBytes(32).SequenceEqual(bytes.Skip(16));
            }
        }
    }

    public class MinimumLengthValidator
    {
        private readonly int requiredLength;

        public MinimumLengthValidator(int requiredLength)
        {
            this.requiredLength = requiredLength;
        }

        public Task<IdentityResult> ValidateAsync(string item)
        {
            return (item ?? "").Length < requiredLength ? IdentityResult.Done("Passwords must be at least " + requiredLength + " characters.") : IdentityResult.Done();
        }
    }

    public class UserManager<TUser> where TUser : IdentityUser
    {
        private readonly IdentityDbContext<TUser> context;

        public UserManager(IdentityDbContext<TUser> context)
        {
            this.context = context;
            PasswordValidator = new MinimumLengthValidator(6);
        }

        public MinimumLengthValidator PasswordValidator { get; private set; }
        public IQueryable<TUser> Users { get { return context.Users; } }

        public Task<TUser> FindByNameAsync(string userName)
        {
            return Task.FromResult(Users.FirstOrDefault(u => u.UserName == userName));
        }

        public Task<TUser> FindAsync(string userName, string password)
        {
            TUser user = Users.FirstOrDefault(u => u.UserName == userName);
            bool valid = user != null && password != null && new PasswordHasher().VerifyHashedPassword(user.PasswordHash, password);
            return Task.FromResult(valid ? user : null);
        }

        /// <summary>
        /// A null password gives a failed result from the length check here, whereas Identity's
        /// UserManager throws ArgumentNullException.
        /// </summary>
        public Task<IdentityResult> CreateAsync(TUser user, string password)
        {
            IdentityResult result = Validate(user);
            if (result.Succeeded)
            {
                result = PasswordValidator.ValidateAsync(password).Result;
            }
            if (result.Succeeded)
            {
                user.PasswordHash = new PasswordHasher().HashPassword(password);
                user.SecurityStamp = Guid.NewGuid().ToString();
                Database.Users.Add(user);
            }
            return Task.FromResult(result);
        }

        // The user is the stored row, as FindByNameAsync gave it: its fields are saved already.
        public Task<IdentityResult> UpdateAsync(TUser user)
        {
            return Task.FromResult(Validate(user));
        }

        public Task<IdentityResult> DeleteAsync(TUser user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            Database.UserRoles.RemoveAll(ur => ur.UserId == user.Id);
            return Database.Users.RemoveAll(u => u.Id == user.Id) > 0 ? IdentityResult.Done() : IdentityResult.Done("User not found.");
        }

        /// <summary>
        /// A role that does not exist ends the loop with a failed result here, while Identity's EF
        /// store throws InvalidOperationException. Roles added earlier in the loop stay stored.
        /// </summary>
        public Task<IdentityResult> AddToRolesAsync(string userId, params string[] roles)
        {
            foreach (string roleName in roles)
            {
                IdentityRole role = context.Roles.FirstOrDefault(r => r.Name == roleName);
                if (role == null)
                {
                    return IdentityResult.Done("Role " + roleName + " does not exist.");
                }
                if (role.Users.Any(ur => ur.UserId == userId))
                {
                    return IdentityResult.Done("User already in role.");
                }
                Database.UserRoles.Add(new IdentityUserRole() { UserId = userId, RoleId = role.Id });
            }
            return IdentityResult.Done();
        }

        public Task<IdentityResult> RemoveFromRolesAsync(string userId, params string[] roles)
        {
            foreach (string roleName in roles)
            {
                IdentityRole role = context.Roles.FirstOrDefault(r => r.Name == roleName);
                if (role == null || Database.UserRoles.RemoveAll(ur => ur.UserId == userId && ur.RoleId == role.Id) == 0)
                {
                    return IdentityResult.Done("User is not in role.");
                }
            }
            return IdentityResult.Done();
        }

        public Task<IdentityResult> RemoveFromRoleAsync(string userId, string role)
        {
            return RemoveFromRolesAsync(userId, role);
        }

        private IdentityResult Validate(TUser user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            // Only an empty or taken name fails here. Identity's default UserValidator also
            // refuses names that contain anything other than letters and digits.
            return IdentityResult.ForName(user.UserName, Users.Any(u => u.UserName == user.UserName && u.Id != user.Id));
        }
    }

    public class RoleManager<TRole> where TRole : IdentityRole
    {
        private readonly IdentityDbContext context;

        public RoleManager(IdentityDbContext context)
        {
            this.context = context;
        }

        public IQueryable<TRole> Roles { get { return context.Roles.OfType<TRole>(); } }

        public TRole FindByName(string roleName)
        {
            return Roles.FirstOrDefault(r => r.Name == roleName);
        }

        public Task<TRole> FindByNameAsync(string roleName)
        {
            return Task.FromResult(FindByName(roleName));
        }

        public Task<IdentityResult> CreateAsync(TRole role)
        {
            IdentityResult result = Validate(role);
            if (result.Succeeded)
            {
                Database.Roles.Add(role);
            }
            return Task.FromResult(result);
        }

        // The role may come from a form: its stored row, found by Id, takes the new name.
        public Task<IdentityResult> UpdateAsync(TRole role)
        {
            IdentityResult result = Validate(role);
            TRole stored = Roles.FirstOrDefault(r => r.Id == role.Id);
            if (stored == null)
            {
                return IdentityResult.Done("Role not found.");
            }
            if (result.Succeeded)
            {
                stored.Name = role.Name;
            }
            return Task.FromResult(result);
        }

        public Task<IdentityResult> DeleteAsync(TRole role)
        {
            if (role == null)
            {
                throw new ArgumentNullException("role");
            }
            Database.UserRoles.RemoveAll(ur => ur.RoleId == role.Id);
            Database.Roles.RemoveAll(r => r.Id == role.Id);
            return IdentityResult.Done();
        }

        private IdentityResult Validate(TRole role)
        {
            if (role == null)
            {
                throw new ArgumentNullException("role");
            }
            return IdentityResult.ForName(role.Name, Roles.Any(r => r.Name == role.Name && r.Id != role.Id));
        }
    }
}
