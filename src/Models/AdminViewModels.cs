/*
 * Holds the view models for managing identity users and roles. ApplicationUserEditViewModel copies
 * fields from an ApplicationUser and turns its role ids into role names. Its ToApplicationUser
 * method writes the editable fields back onto a given user or onto a new one. UserListingViewModel
 * pairs a page of these models with PageInfo paging data, and the create model adds a required
 * password.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Microsoft.AspNet.Identity.EntityFramework;

namespace AspIdentityWeb1.Models {
  public class PageInfo {
    public PageInfo(int currentPage, int totalPages, int pageSize) {
      CurrentPage = currentPage;
      TotalPages = totalPages;
      PageSize = pageSize;
    }
    public int CurrentPage { get; set; }
    public int TotalPages { get; set; }
    public int PageSize { get; set; }
    /// <summary>
    /// This is not set by the constructor, so it stays null until a caller assigns it.
    /// </summary>
    public string DestinationUrlBase { get; set; }
  }
  public class UserListingViewModel {
    /// <summary>
    /// The parameterless constructor leaves Users and PageInfo null, as model binding needs.
    /// </summary>
    public UserListingViewModel() : this(null, null) { }
    public UserListingViewModel(IEnumerable<ApplicationUserEditViewModel> users,
      PageInfo pageInfo) {
      Users = users;
      PageInfo = pageInfo;
    }

    public IEnumerable<ApplicationUserEditViewModel> Users { get; set; }
    public PageInfo PageInfo { get; set; }
  }
  public class ApplicationUserEditViewModel {
    public ApplicationUserEditViewModel() { }
    public ApplicationUserEditViewModel(ApplicationUser user, List<IdentityRole> roles) {
      // With a null user every property keeps its default, so RoleNames stays null rather than
      // empty.
      if (user == null) {
        return;
      }
      Id = user.Id;
      UserName = user.UserName;
      DisplayName = user.DisplayName;
      Email = user.Email;
      PhoneNumber = user.PhoneNumber;
      EmailConfirmed = user.EmailConfirmed;
      PhoneNumberConfirmed = user.PhoneNumberConfirmed;
      TwoFactorEnabled = user.TwoFactorEnabled;
      if (roles != null && user.Roles != null && user.Roles.Count > 0) {
        // An inner join keeps only user-role entries whose RoleId matches a role in the list, in
        // the order of that list. For example, roles Admin (id 1) and Editor (id 2) with user
        // roles {2} give ["Editor"].
        var roleNames = roles.Join(user.Roles, r => r.Id, ur => ur.RoleId,
          (r, ur) => r.Name);
        RoleNames = roleNames.ToArray();
      } else {
        // An empty array stands in when the role list or the user's roles are missing or empty.
        RoleNames = new string[] { };
      }
    }
    public string Id { get; set; }
    [Required]
    [Display(Name = "User Name")]
    public string UserName { get; set; }
    public string DisplayName { get; set; }
    [DataType(DataType.EmailAddress)]
    [Required]
    public string Email { get; set; }
    [Display(Name = "Phone Number")]
    public string PhoneNumber { get; set; }
    [Display(Name = "Email Confirded?")]
    public bool EmailConfirmed { get; set; }
    [Display(Name = "Phone Confirded?")]
    public bool PhoneNumberConfirmed { get; set; }
    [Display(Name = "Two Factor Enabled?")]
    public bool TwoFactorEnabled { get; set; }
    public List<IdentityRole> Roles { get; set; }
    public string[] RoleNames { get; set; }
    /// <summary>
    /// Id, Roles and RoleNames are not copied. A passed-in user is changed in place, and null
    /// starts a new user.
    /// </summary>
    public ApplicationUser ToApplicationUser(ApplicationUser seedUser) {
      var user = seedUser ?? new ApplicationUser();
      user.UserName = UserName;
      user.DisplayName = DisplayName;
      user.Email = Email;
      user.EmailConfirmed = EmailConfirmed;
      user.PhoneNumber = PhoneNumber;
      user.PhoneNumberConfirmed = PhoneNumberConfirmed;
      user.TwoFactorEnabled = TwoFactorEnabled;
      return user;
    }
  }
  public class ApplicationUserCreateViewModel : ApplicationUserEditViewModel {
    [DataType(DataType.Password)]
    [Required]
    public string Password { get; set; }
    public ApplicationUser ToApplicationUser() {
      // Passing null makes the base method build a new ApplicationUser.
      return ToApplicationUser(null);
    }
  }
  public class UserRoleEditViewModel {
    public string UserName { get; set; }
    public string[] AvailableRoles { get; set; }
    public string[] AssignedRoles { get; set; }
    public string[] SelectedRoles { get; set; }
  }
  public class UserPasswordEditViewModel {
    public string UserName { get; set; }
    [DataType(DataType.Password)]
    [Required]
    public string Password { get; set; }
  }

  public class RoleUsersViewModel {
    public string RoleName { get; set; }
    public List<ApplicationUser> Users { get; set; }
  }
  public enum MessageType {
    Other,
    Info,
    Success,
    Warning,
    Error
  }
  public enum UserSearchOption {
    Any,
    UserName,
    DisplayName,
    Email,
    Phone
  }
}
