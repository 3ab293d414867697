using Scientia.Data.SqlClient;
using System.Data;

namespace BelsaTix.Data
{
    /// <summary>
    /// Roles.
    /// </summary>
    public static class Role
    {
        /// <summary>
        /// Determines whether exists the specified role name.
        /// </summary>
        /// <param name="roleName">The role name.</param>
        /// <returns><c>true</c> if the specified role name exists; otherwise, <c>false</c>.</returns>
        public static bool Exists(string roleName)
        {
            // Role_Exists signals a match through its return value, and any positive value counts
            // as true.
            using (SqlCommand command = new SqlCommand("Role_Exists", CommandType.StoredProcedure))
            {
                command.Parameters.Add("@roleName", SqlDbType.NVarChar, 20).Value = roleName;
                return command.ExecuteReturnInt32() > 0;
            }
        }

        /// <summary>
        /// Gets the users who belong to the role.
        /// </summary>
        /// <param name="roleName">The role name.</param>
        /// <returns>The list of users.</returns>
        public static string[] GetUsers(string roleName)
        {
            // Returns the users of the role as a plain string array.
            using (SqlCommand command = new SqlCommand("Role_Users", CommandType.StoredProcedure))
            {
                command.Parameters.Add("@roleName", SqlDbType.NVarChar, 20).Value = roleName;
                return command.ExecuteArrayString();
            }
        }

        /// <summary>
        /// Gets the list of roles.
        /// </summary>
        /// <returns>The list of roles.</returns>
        public static DataTable List()
        {
            return SqlCommand.ExecuteDataTable("Role_List", CommandType.StoredProcedure);
        }
    }
}
