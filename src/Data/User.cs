/*
 * Data access for users: listing with sort, filters and paging, sign-in checks, password changes
 * and recovery, role lookups, and create, update and delete. Most methods send typed parameters to
 * one stored procedure and read back an int, string, row or table, with an int result above zero
 * read as success. The list methods instead build a SQL batch from the format constants: a CTE
 * numbers users by the chosen column, count queries are placed before it, and a row-number range
 * cuts out one page. Add, the single-argument Update and Delete record the signed-in user's id as
 * the editor.
 */
using BelsaTix.Data;
using BelsaTix.ViewModels;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using SqlCommand = Scientia.Data.SqlClient.SqlCommand;

namespace BelsaTix.Data
{

    /// <summary>
    /// Users.
    /// </summary>
    public static class User
    {
        /// <summary>
        /// {0} is the sort column, {1} ASC or DESC and {2} extra AND clauses; the leading semicolon
        /// ends any count query placed before it, since T-SQL needs the preceding statement
        /// terminated before WITH. ROW_NUMBER starts at 1, the WHERE keeps only users with a
        /// positive id, and the inner join drops users without a matching company.
        /// </summary>
        private const string CTE = ";WITH CTE AS ( SELECT [UserId], C.Name AS CompanyName , ROW_NUMBER() OVER(ORDER BY {0} {1}) AS RowNumber FROM [User] AS T INNER JOIN dbo.Company C ON C.CompanyId = T.CompanyId  WHERE UserId > 0 {2} )";

        /// <summary>
        /// {0} takes the formatted CTE; this form returns every numbered row and is used when no
        /// page is requested.
        /// </summary>
        private const string SELECT_ALL = "{0} SELECT  CTE.[UserId], CTE.CompanyName, T.[Username], T.[LoggedOn]  FROM CTE INNER JOIN [User] AS T ON T.[UserId] = CTE.[UserId]";

        /// <summary>
        /// {1} and {2} are the first and last row numbers of the page, both inclusive.
        /// </summary>
        private const string SELECT = "{0} SELECT  CTE.[UserId], CTE.CompanyName, T.[Username], T.[LoggedOn]  FROM CTE INNER JOIN [User] AS T ON T.[UserId] = CTE.[UserId] WHERE CTE.RowNumber BETWEEN {1} AND {2}";

        private const string ORDER = " ORDER BY CTE.RowNumber";
        /// <summary>
        /// The two count queries match except for the leading space in SELECTCOUNT, which keeps it
        /// apart from the total count's WHERE when they are concatenated; filter clauses appended
        /// after it apply only to the second count.
        /// </summary>
        private const string SELECTCOUNT_TOTAL = "SELECT COUNT(1) AS rows FROM [User] WHERE  UserId > 0";
        private const string SELECTCOUNT = " SELECT COUNT(1) AS rows FROM [User] WHERE  UserId > 0";

        #region List

        /// <summary>
        /// Maps a column index to a column name and calls the string overload: 0 gives UserId, 1
        /// Username, 2 LoggedOn, and any other value throws ArgumentOutOfRangeException before any
        /// SQL is built.
        /// </summary>
        internal static DataTable List(byte OrderField, bool OrderAscendant, int? From, int? Length, out int RecordCount, out int FilteredRecordCount, FilterDefinition Filter = null)
        {
            // Order Field
            string fieldName;
            switch (OrderField)
            {
                case 0: fieldName = "UserId"; break;
                case 1: fieldName = "Username"; break;
                case 2: fieldName = "LoggedOn"; break;
                default: throw new ArgumentOutOfRangeException("OrderField");
            }

            return List(fieldName, OrderAscendant, From, Length, out RecordCount, out FilteredRecordCount, Filter);
        }

        /// <summary>
        /// Returns one page when From and Length are given, with counts through the out parameters,
        /// or every row with both counts set to -1 when neither is given.
        /// </summary>
        internal static DataTable List(string OrderField, bool OrderAscendant, int? From, int? Length, out int RecordCount, out int FilteredRecordCount, FilterDefinition Filter = null)
        {
            // From and Length must both be set or both be null; mixing them throws.
            if ((From.HasValue != Length.HasValue) == true)
                throw new ArgumentOutOfRangeException("From");
            // A page may hold at most 1000 rows.
            if (Length != null && Length > 1000) throw new ArgumentOutOfRangeException("Length");
            // The sort column is formatted into the SQL text, so only word characters, dots,
            // commas and square brackets are allowed.
            if (OrderField != null && !Regex.IsMatch(OrderField, @"^[\w\.\[\],]*$"))
                throw new ArgumentOutOfRangeException("OrderField");

            // One command holds the filter parameters and the final batch text, so parameters
            // added while building strFilter are bound when the batch runs.
            using (SqlCommand command = new SqlCommand())
            {
                // Collects AND clauses for the CTE; it stays empty when Filter is null or both of
                // its fields are blank.
                string strFilter = string.Empty;

                if (Filter != null)
                {
                    // Username Filter
                    if (string.IsNullOrWhiteSpace(Filter.Username) == false)
                    {
                        // The user text is a parameter joined to '%' on the server, so it matches
                        // anywhere in the username; % or _ typed by the user still act as LIKE
                        // wildcards.
                        strFilter += " AND [Username] LIKE '%' + @Username + '%'";
                        command.Parameters.Add("@Username", SqlDbType.VarChar, 255).Value = Filter.Username;
                    }
                    // Free Text Filter
                    if (string.IsNullOrWhiteSpace(Filter.FreeText) == false)
                    {
                        // FreeText matches the username or LoggedOn cast to nvarchar, so the date
                        // is compared in the server's default text form for that conversion.
                        strFilter += " AND ([Username] LIKE '%' + @FreeText + '%' OR cast(LoggedOn as nvarchar(50)) LIKE '%' + @FreeText + '%')";
                        command.Parameters.Add("@FreeText", SqlDbType.VarChar, 255).Value = Filter.FreeText;
                    }
                }

                // Formats the sort column, direction and filter into the CTE; the column is the
                // only caller-supplied text placed in the SQL, which is why OrderField was matched
                // against the pattern above.
                string cte = string.Format(CTE, OrderField, OrderAscendant ? "ASC" : "DESC", strFilter);

                command.CommandType = CommandType.Text;
                DataSet ds;
                if (From != null)
                {
                    RecordCount = 0;
                    // With From 11 and Length 10 the range is BETWEEN 11 AND 20, so From is
                    // 1-based; ORDER keeps the page in row-number order.
                    string query = string.Format(SELECT, cte, From, From + Length - 1) + ORDER;
                    // A non-null Filter, even with blank fields, takes the three-result path; with
                    // no clauses the two counts come out equal.
                    if (Filter != null)
                    {
                        // One batch returns three result sets in order: total count, filtered
                        // count and the page, which the table indexes below follow.
                        command.CommandText = SELECTCOUNT_TOTAL + SELECTCOUNT + strFilter + query;
                        ds = command.ExecuteDataSet();
                        // COUNT(1) yields an int in SQL Server, which matches the direct casts.
                        RecordCount = (int)ds.Tables[0].Rows[0][0];
                        FilteredRecordCount = (int)ds.Tables[1].Rows[0][0];
                        return ds.Tables[2];
                    }
                    else
                    {
                        // Without a filter strFilter is empty, so the batch returns the total
                        // count and the page, and the one count serves both outputs.
                        command.CommandText = SELECTCOUNT_TOTAL + strFilter + query;
                        ds = command.ExecuteDataSet();
                        RecordCount = FilteredRecordCount = (int)ds.Tables[0].Rows[0][0];
                        return ds.Tables[1];
                    }
                }
                else
                {
                    // No paging: the full ordered list is returned and -1 in both counts marks
                    // that nothing was counted.
                    string query = string.Format(SELECT_ALL, cte) + ORDER;
                    command.CommandText = query;
                    RecordCount = -1;
                    FilteredRecordCount = -1;
                    return command.ExecuteDataTable();
                }
            }
        }

        #endregion

        /// <summary>
        /// Unpaged list for callers that need no counts; passes null for From and Length and drops
        /// the -1 counts.
        /// </summary>
        internal static DataTable List(string OrderField, bool OrderAscendant, FilterDefinition Filter = null)
        {
            int RecordCount;
            int FilteredRecordCount;

            return List(OrderField, OrderAscendant, null, null, out RecordCount, out FilteredRecordCount, Filter: Filter);
        }

        /// <summary>
        /// Changes the password.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <param name="oldPassword">The old password.</param>
        /// <param name="newPassword">The new password.</param>
        /// <returns>true if succeed, otherwise false.</returns>
        internal static bool ChangePassword(string username, string oldPassword, string newPassword)
        {
            // The username is VarChar while both passwords are NVarChar, so password text keeps
            // any Unicode characters; success is an int result above zero.
            using (SqlCommand command = new SqlCommand("User_ChangePassword", CommandType.StoredProcedure))
            {
                command.Parameters.Add("@username", SqlDbType.VarChar, 255).Value = username;
                command.Parameters.Add("@oldPassword", SqlDbType.NVarChar, 255).Value = oldPassword;
                command.Parameters.Add("@newPassword", SqlDbType.NVarChar, 255).Value = newPassword;
                return command.ExecuteReturnInt32() > 0;
            }
        }

        /// <summary>
        /// Unlocks the specified username.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <returns>true if succeed, otherwise false.</returns>
        internal static bool Unlock(string username)
        {
            using (SqlCommand command = new SqlCommand("User_Unlock", CommandType.StoredProcedure))
            {
                command.Parameters.Add("@username", SqlDbType.VarChar, 255).Value = username;
                return command.ExecuteReturnInt32() > 0;
            }
        }

        /// <summary>
        /// Validates the specified username.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <param name="password">The password.</param>
        /// <returns><c>true</c> if the specified username and its password are valid; otherwise, <c>false</c>.</returns>
        internal static bool Validate(string username, string password)
        {
            // Username and password go to the procedure as given; only an int result above zero
            // counts as valid, so zero or a negative value both mean rejected.
            using (SqlCommand command = new SqlCommand("User_Validate", CommandType.StoredProcedure))
            {
                command.Parameters.Add("@username", SqlDbType.VarChar, 255).Value = username;
                command.Parameters.Add("@password", SqlDbType.NVarChar, 255).Value = password;
                return command.ExecuteReturnInt32() > 0;
            }
        }

        /// <summary>
        /// Creates a user with the password, when one is given. The signed-in user's id is recorded
        /// as the editor.
        /// </summary>
        internal static int Add(UserViewModel user, string password)
        {
            using (SqlCommand command = new SqlCommand("User_Add", CommandType.StoredProcedure))
            {
                command.Parameters.Add("@Username", SqlDbType.VarChar, 255).Value = user.Username;
                command.Parameters.Add("@CompanyId", SqlDbType.Int).Value = user.CompanyId;
                // LoginInfo.Get() is read at the time of the call, so the editor is whoever is
                // signed in then.
                command.Parameters.Add("@EditorUserId", SqlDbType.Int).Value = BelsaTix.Security.LoginInfo.Get().UserId;
                // @Password is added only for a non-empty password, so for null or empty the
                // procedure is called without it.
                if (string.IsNullOrEmpty(password) == false)
                    command.Parameters.Add("@Password", SqlDbType.NVarChar, 100).Value = password;

                // Returns the procedure's int result unchanged, leaving its meaning to the caller.
                return command.ExecuteReturnInt32();
            }
        }

        /// <summary>
        /// A call with just a user binds to this overload rather than the one with optional
        /// parameters, because C# prefers the candidate needing no default arguments; this one
        /// sends CompanyId and the editor, the other the role, password and avatar, to the same
        /// procedure.
        /// </summary>
        internal static int Update(UserViewModel user)
        {
            using (SqlCommand command = new SqlCommand("User_Update", CommandType.StoredProcedure))
            {
                command.Parameters.Add("@UserId", SqlDbType.Int).Value = user.Id;
                command.Parameters.Add("@Username", SqlDbType.VarChar, 255).Value = user.Username;
                command.Parameters.Add("@CompanyId", SqlDbType.Int).Value = user.CompanyId;
                command.Parameters.Add("@EditorUserId", SqlDbType.Int).Value = BelsaTix.Security.LoginInfo.Get().UserId;

                return command.ExecuteReturnInt32();
            }
        }

        /// <summary>
        /// Generates an unique hash string for user and returns it (WEB).
        /// </summary>
        /// <param name="userId">userId.</param>
        /// <returns>hash generated.</returns>
        internal static string GenerateForgotPasswordCode(int userId)
        {
            // The code is produced by the procedure; this method only passes the id and returns
            // the string.
            using (SqlCommand command = new SqlCommand("User_GenerateForgotPasswordCode", CommandType.StoredProcedure))
            {
                command.Parameters.Add("@UserId", SqlDbType.Int).Value = userId;
                return command.ExecuteString();
            }
        }

        /// <summary>
        /// Updates the password.
        /// </summary>
        /// <param name="userId">userId.</param>
        /// <param name="currentPassword">The current password.</param>
        /// <param name="newPassword">The new password.</param>
        /// <returns>true if succeed, otherwise false.</returns>
        internal static bool UpdatePassword(int userId, string currentPassword, string newPassword)
        {
            using (SqlCommand command = new SqlCommand("User_UpdatePassword", CommandType.StoredProcedure))
            {
                command.Parameters.Add("@UserId", SqlDbType.Int).Value = userId;
                command.Parameters.Add("@CurrentPassword", SqlDbType.NVarChar, 255).Value = currentPassword;
                command.Parameters.Add("@newPassword", SqlDbType.NVarChar, 255).Value = newPassword;
                return command.ExecuteReturnInt32() > 0;
            }
        }

        internal static bool RecoverPassword(string userName, out Guid GuidOut)
        {
            using (SqlCommand command = new SqlCommand("User_GenerateGUID", CommandType.StoredProcedure))
            {
                command.Parameters.Add("@UserName", SqlDbType.NVarChar, 255).Value = userName;
                SqlParameter output = new SqlParameter("@GuidOut", SqlDbType.UniqueIdentifier);
                output.Direction = ParameterDirection.Output;
                command.Parameters.Add(output);
                bool ret = command.ExecuteReturnInt32() > 0;
                // The output is read after execution; unboxing to Guid needs the procedure to have
                // set it, as a DBNull value would throw InvalidCastException.
                GuidOut = (Guid)output.Value;
                return ret;
            }
        }

        /// <summary>
        /// Takes the hash as a string of up to 50 characters, whereas GetByHash parses its hash
        /// into a Guid.
        /// </summary>
        internal static bool SetPassword(string hash, string newPassword)
        {
            using (SqlCommand command = new SqlCommand("User_SetPassword", CommandType.StoredProcedure))
            {
                command.Parameters.Add("@Hash", SqlDbType.NVarChar, 50).Value = hash;
                command.Parameters.Add("@NewPassword", SqlDbType.NVarChar, 255).Value = newPassword;
                return command.ExecuteReturnInt32() > 0;
            }
        }


        /// <summary>
        /// Recovers the password.
        /// </summary>
        /// <param name="Username">The username.</param>
        /// <param name="Code">The code.</param>
        /// <param name="newPassword">The new password.</param>
        /// <returns>true if succeed, otherwise false.</returns>
        internal static bool RecoverPassword(string Username, string Code, string newPassword)
        {
            // Username, code and new password go together to one procedure; success is an int
            // result above zero.
            using (SqlCommand command = new SqlCommand("User_RecoverPassword", CommandType.StoredProcedure))
            {
                command.Parameters.Add("@Username", SqlDbType.VarChar, 255).Value = Username;
                command.Parameters.Add("@Code", SqlDbType.NVarChar, 100).Value = Code;
                command.Parameters.Add("@NewPassword", SqlDbType.NVarChar, 255).Value = newPassword;
                return command.ExecuteReturnInt32() > 0;
            }
        }

        internal static int Delete(int userId)
        {
            using (SqlCommand command = new SqlCommand("User_Delete", CommandType.StoredProcedure))
            {
                command.Parameters.Add("@UserId", SqlDbType.Int).Value = userId;
                // The signed-in user's id is recorded as the editor of the deletion.
                command.Parameters.Add("@EditorUserId", SqlDbType.Int).Value = BelsaTix.Security.LoginInfo.Get().UserId;
                return command.ExecuteReturnInt32();
            }
        }


        /// <summary>
        /// Gets a user by username.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <returns>The user.</returns>
        internal static DataRow Get(string username)
        {
            using (SqlCommand command = new SqlCommand("User_GetByUsername", CommandType.StoredProcedure))
            {
                command.Parameters.Add("@username", SqlDbType.VarChar, 255).Value = username;
                return command.ExecuteDataRow();
            }
        }

        /// <summary>
        /// Gets a user by hash.
        /// </summary>
        /// <param name="hash">The hash.</param>
        /// <returns>The user.</returns>
        internal static DataRow GetByHash(string hash)
        {
            using (SqlCommand command = new SqlCommand("User_GetByHash", CommandType.StoredProcedure))
            {
                // new Guid throws FormatException for a string that is not a GUID and
                // ArgumentNullException for null, before the database is reached.
                command.Parameters.Add("@Hash", SqlDbType.UniqueIdentifier).Value = new Guid(hash);
                return command.ExecuteDataRow();
            }
        }

        /// <summary>
        /// Gets a user.
        /// </summary>
        /// <param name="userId">The user identifier.</param>
        /// <returns>The user.</returns>
        internal static DataRow Get(int userId)
        {
            using (SqlCommand command = new SqlCommand("User_Get", CommandType.StoredProcedure))
            {
                command.Parameters.Add("@userId", SqlDbType.Int).Value = userId;
                return command.ExecuteDataRow();
            }
        }

        /// <summary>
        /// Gets the role of the user.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <returns>The role of the user.</returns>
        internal static string GetRole(string username)
        {
            using (SqlCommand command = new SqlCommand("User_GetRole", CommandType.StoredProcedure))
            {
                command.Parameters.Add("@username", SqlDbType.VarChar, 255).Value = username;
                return command.ExecuteString();
            }
        }

        /// <summary>
        /// Determines whether the specified username is in the role.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <param name="roleName">The role name.</param>
        /// <returns><c>true</c> if the specified username is in the role; otherwise, <c>false</c>.</returns>
        public static bool IsInRole(string username, string roleName)
        {
            using (SqlCommand command = new SqlCommand("User_IsInRole", CommandType.StoredProcedure))
            {
                command.Parameters.Add("@username", SqlDbType.VarChar, 255).Value = username;
                command.Parameters.Add("@roleName", SqlDbType.NVarChar, 20).Value = roleName;
                return command.ExecuteReturnInt32() > 0;
            }
        }


        /// <summary>
        /// Updates the specified user.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <param name="password">The password.</param>
        /// <param name="avatar">The avatar.</param>
        /// <param name="avatarMimeType">The mime type of the avatar.</param>
        /// <returns>The value returned by the database.</returns>
        internal static int Update(UserViewModel user, string password = null, byte[] avatar = null, string avatarMimeType = null)
        {
            using (SqlCommand command = new SqlCommand("User_Update", CommandType.StoredProcedure))
            {
                command.Parameters.Add("@UserId", SqlDbType.Int).Value = user.Id;
                command.Parameters.Add("@Username", SqlDbType.VarChar, 255).Value = user.Username;
                // UserRoleId is sent as TinyInt, so it must fit 0 to 255.
                command.Parameters.Add("@UserRole", SqlDbType.TinyInt).Value = user.UserRoleId;
                   
                if (string.IsNullOrEmpty(password) == false)
                    command.Parameters.Add("@Password", SqlDbType.NVarChar, 100).Value = password;
                // The avatar and its mime type are sent only when an avatar is given.
                if (avatar != null)
                {
                    // Size -1 declares VarBinary(max), so avatars of any length are sent whole.
                    command.Parameters.Add("@Avatar", SqlDbType.VarBinary, -1).Value = avatar;
                    command.Parameters.Add("@AvatarMimeType", SqlDbType.VarChar, 100).Value = avatarMimeType;
                }

                return command.ExecuteReturnInt32();
            }
        }


        /// <summary>
        /// Same procedure as Get(string), but the first row is returned only when its PosId is -1
        /// or its PosStateId is 1; otherwise, or with no rows, the result is null. The casts need
        /// PosId to be an int column and PosStateId a tinyint.
        /// </summary>
        internal static DataRow FindUser(string username)
        {
            using (SqlCommand command = new SqlCommand("User_GetByUsername", CommandType.StoredProcedure))
            {
                command.Parameters.Add("@username", SqlDbType.VarChar, 255).Value = username;
                DataTable dt = command.ExecuteDataTable();
                if (dt.Rows.Count > 0)
                    if ((int)dt.Rows[0]["PosId"] == -1 || (byte)dt.Rows[0]["PosStateId"] == 1)
                        return dt.Rows[0];
            }

            return null;
        }


        internal static void SetRole(int userId, Class.UserRole userRoleId)
        {
            using (SqlCommand command = new SqlCommand("User_SetRole", CommandType.StoredProcedure))
            {
                command.Parameters.Add("@userId", SqlDbType.Int).Value = userId;
                // The enum is cast to byte to fit the TinyInt parameter.
                command.Parameters.Add("@userRoleId", SqlDbType.TinyInt).Value = (byte)userRoleId;
                command.ExecuteNonQuery();
            }
        }


        /// <summary>
        /// Gets the users by role.
        /// </summary>
        /// <param name="userRoleId">The user role identifier.</param>
        /// <returns>The users.</returns>
        internal static DataTable GetByRole(int userRoleId)
        {
            using (SqlCommand command = new SqlCommand("User_GetByRole", CommandType.StoredProcedure))
            {
                command.Parameters.Add("@userRoleId", SqlDbType.VarChar, 255).Value = userRoleId;
                return command.ExecuteDataTable();
            }
        }


        internal static System.Data.DataTable ListCompanies()
        {
            using (SqlCommand command = new SqlCommand("CompanyList", CommandType.StoredProcedure))
            {
                return command.ExecuteDataTable();
            }
        }

        /// <summary>
        /// Criteria for List; a null or blank property adds no clause, and when both are set they
        /// are joined with AND.
        /// </summary>
        [Serializable]
        public class FilterDefinition
        {
            public string Username { get; set; }
            public string FreeText { get; set; }
        }
    }
}
