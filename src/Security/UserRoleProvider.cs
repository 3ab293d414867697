/*
 * Answers ASP.NET role checks, including [Authorize(Roles = ...)], from the user store. A user's
 * single role comes from Data.User.GetRole, membership tests come from Data.User.IsInRole, and
 * role existence and members come from Data.Role. Creating, deleting, assigning, listing or
 * searching roles throws NotSupportedException.
 */
using System;
using System.Web.Security;

namespace BelsaTix.Security
{
    /// <summary>
    /// Role provider of the site, registered in Web.config: it answers [Authorize(Roles = ...)]
    /// and the role look-ups. Each user has one role.
    /// </summary>
    public class UserRoleProvider : RoleProvider
    {
        public override string[] GetRolesForUser(string username)
        {
            string role = Data.User.GetRole(username);
            // When GetRole gives null the user gets an empty array, not an array holding null, so
            // that user is in no role.
            return role == null ? new string[0] : new[] { role };
        }

        public override bool IsUserInRole(string username, string roleName) => Data.User.IsInRole(username, roleName);

        public override bool RoleExists(string roleName) => Data.Role.Exists(roleName);

        public override string[] GetUsersInRole(string roleName) => Data.Role.GetUsers(roleName);

        public override string ApplicationName { get; set; }

        public override void AddUsersToRoles(string[] usernames, string[] roleNames) => throw new NotSupportedException();
        public override void CreateRole(string roleName) => throw new NotSupportedException();
        public override bool DeleteRole(string roleName, bool throwOnPopulatedRole) => throw new NotSupportedException();
        public override string[] FindUsersInRole(string roleName, string usernameToMatch) => throw new NotSupportedException();
        public override string[] GetAllRoles() => throw new NotSupportedException();
        public override void RemoveUsersFromRoles(string[] usernames, string[] roleNames) => throw new NotSupportedException();
    }
}
