/*
 * Web API endpoints for sign-in, the current user's own profile and password, password recovery
 * and admin user management, plus the request body types they bind. Most operations hand off to
 * Data.User and use LoginInfo to set or refresh the session user. The write endpoints map results
 * to integer codes, such as 0 for success, -2 for a failed update or a duplicate key and -1 for
 * other errors. List serves a DataTables-style server-side grid.
 */
using BelsaTix.Class;
using BelsaTix.Security;
using BelsaTix.ViewModels;
using System;
using System.Data;
using System.Collections.Specialized;
using System.Web;
using System.Web.Http;
using System.Web.Security;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

namespace BelsaTix.Controllers
{
    public class AuthData
    {
        public String Username { get; set; }
        public String Password { get; set; }
        public Boolean Remember { get; set; }
    }

    public class UserDataProfile : UserViewModel
    {
        public String Password { get; set; }
        public String Avatar { get; set; }
    }

    public class UserDataPassword
    {
        public String Current { get; set; }
        public String New { get; set; }
    }

    /// <summary>
    /// Body for completing a recovery: the recovery code, the new password and the username.
    /// </summary>
    public class UserDataRecoverPassword
    {
        public String Code { get; set; }
        public String New { get; set; }
        public String Username { get; set; }
    }

    public class UserController : ApiController
    {
        [HttpPost]
        [Route("api/user/auth")]
        public Int32 Auth([FromBody] AuthData data)
        {
            // Returns the user's role id on success and -1 on failure; a valid user with role id 0
            // gets 0, which callers must tell apart from -1.
            Boolean isAuthenticated = Membership.ValidateUser(data.Username, data.Password);
            Int32 userRoleId = 0;

            if (isAuthenticated)
            {
                LoginInfo.Set(data.Username, false);
                userRoleId = Convert.ToInt32(Data.User.Get(data.Username)["UserRoleId"]);
            }
            else
            {
                userRoleId = -1;
            }

            return userRoleId;
        }

        //  Add new user
        [Route("api/user/{userId:int}")]
        [Authorize(Roles = "Admin")]
        public Int32 Post([FromBody] UserDataProfile data)
        {
            try
            {
                Int32 r = Data.User.Add(data, data.Password);

                // Any positive result from Add counts as success and becomes 0; zero or negative
                // results pass through unchanged.
                return r > 0 ? 0 : r;
            }
            catch (SqlException ex)
            {
                // handle SqlExceptions first
                if (ex.Number == 2601 || ex.Number == 2627)
                    return -2;
                // SQL Server errors 2601 and 2627 are duplicate-key violations on a unique index
                // or constraint and give -2 above; every other SQL error gives -1.
                return -1;
            }
            catch
            {
                return -1;
            }
        }

        //  Update user (profile update)
        [Authorize(Roles = "Admin")]
        public Int32 Put([FromBody] UserDataProfile data)
        {
            try
            {
                Byte[] cdata = null;
                String contentType = null;

                //  base64 received image
                if (!String.IsNullOrWhiteSpace(data.Avatar))
                {
                    // The avatar is a data URL: a value starting data:image/png;base64, yields
                    // type image/png and the decoded bytes of the rest. Text that does not match
                    // leaves both groups empty, giving an empty byte array and an empty content
                    // type, while bad Base64 throws and makes the method return -1.
                    Match match = Regex.Match(data.Avatar, "data:(?<type>.+?);base64,(?<data>.+)");

                    //  byte array
                    cdata = Convert.FromBase64String(match.Groups["data"].Value);
                    //  content type
                    contentType = match.Groups["type"].Value;
                }

                // The profile updated is always the caller's own; with no logged-in id, Value
                // throws and the catch returns -1.
                data.Id = LoginInfo.UserId.Value;
                Int32 r = Data.User.Update((UserViewModel)data, data.Password, cdata, contentType);

                //  Update current data
                if (r > 0)
                {
                    // LoginInfo is refreshed only after a successful update, so the session picks
                    // up the new data.
                    LoginInfo.Update();
                    return 0;
                }

                return -2;
            }
            catch (SqlException ex)
            {
                // handle SqlExceptions first
                if (ex.Number == 2601 || ex.Number == 2627)
                    return -2;
                return -1;
            }
            catch
            {
                return -1;
            }
        }

        //  Update password
        [HttpPost]
        [Route("api/user/password")]
        [Authorize]
        public Boolean UpdatePassword([FromBody] UserDataPassword data)
        {
            // The password changed is the caller's own, and Data.User.UpdatePassword receives the
            // current password as well as the new one; its result is returned.
            return Data.User.UpdatePassword(LoginInfo.UserId.Value, data.Current, data.New);
        }

        //  Recover password
        [HttpPost]
        [Route("api/user/recoverpassword")]
        public Boolean RecoverPassword([FromBody] UserDataRecoverPassword data)
        {
            // After the recovery succeeds, the new password is checked through Membership and the
            // user is signed in only if that check passes; the endpoint returns that check's
            // result.
            if (Data.User.RecoverPassword(data.Username, data.Code, data.New))
            {
                Boolean isAuthenticated = Membership.ValidateUser(data.Username, data.New);

                if (isAuthenticated)
                    LoginInfo.Set(data.Username, false);

                return isAuthenticated;
            }

            return false;
        }

        //  Delete (mark as deleted) user
        [HttpDelete]
        [Route("api/user/{userid:int}")]
        [Authorize(Roles = "Admin")]
        public Int32 Delete(Int32 UserId)
        {
            return Data.User.Delete(UserId);
        }

        [HttpGet]
        [Route("api/user/list")]
        [Authorize(Roles = "Admin")]
        public DataTableViewModel List()
        {
            NameValueCollection r = HttpContext.Current.Request.QueryString;
            // TryParse writes 0 when a value is missing or unparsable, so the initial 1, 10 and 0
            // do not survive a failed parse.
            Byte sColumnOrder = 1;
            Boolean bAscending = true;

            //  Sorting
            Byte.TryParse(r.Get("order[0][column]"), out sColumnOrder);

            try
            {
                bAscending = r.Get("order[0][dir]") == "asc";
            }
            catch
            {
                bAscending = true;
            }

            Int32 iStart = 0;
            Int32 iLength = 10;

            Int32.TryParse(r.Get("start"), out iStart);
            Int32.TryParse(r.Get("length"), out iLength);

            //  searching text
            //  assign or un-assign searching filter
            Data.User.FilterDefinition filter = null;
            String filterText = r.Get("search[value]");
            if (!String.IsNullOrWhiteSpace(filterText))
            {
                filter = new Data.User.FilterDefinition()
                {
                    FreeText = filterText
                };
            }

            Int32 recordCount;
            Int32 filteredCount;

            // start is zero-based in the request and one-based here: start 20 with length 10 is
            // passed on as 21 and 10.
            DataTable dtUsers = Data.User.List(sColumnOrder, bAscending, iStart + 1, iLength, out recordCount, out filteredCount, filter);

            // draw is echoed back so the grid can match replies to requests; Int32.Parse throws if
            // it is missing.
            return new DataTableViewModel {
                draw = Int32.Parse(r.Get("draw")),
                recordsTotal = recordCount,
                recordsFiltered = filteredCount,
                data = dtUsers
            };
        }

        //  Update user
        [HttpPut]
        [Route("api/user/{userId:int}")]
        [Authorize(Roles = "Admin")]
        public Int32 Put([FromBody] UserDataProfile data, Int32 userId)
        {
            try
            {
                Byte[] cdata = null;
                String contentType = null;

                //  base64 received image
                if (!String.IsNullOrWhiteSpace(data.Avatar))
                {
                    Match match = Regex.Match(data.Avatar, "data:(?<type>.+?);base64,(?<data>.+)");

                    //  byte array
                    cdata = Convert.FromBase64String(match.Groups["data"].Value);
                    //  content type
                    contentType = match.Groups["type"].Value;
                }

                // Unlike the profile Put, the id comes from the route, so an admin can update any
                // user; LoginInfo is still refreshed afterwards.
                data.Id = userId;
                if (Data.User.Update((UserViewModel)data, data.Password, cdata, contentType) <= 0)
                    return -2;

                //  Update current data
                LoginInfo.Update();

                return 0;
            }
            catch (SqlException ex)
            {
                // handle SqlExceptions first
                if (ex.Number == 2601 || ex.Number == 2627)
                    return -2;
                return -1;
            }
            catch
            {
                return -1;
            }
        }

        [HttpGet]
        [Route("api/user/{userId:int}/profile")]
        [Authorize(Roles = "Admin")]
        public DataSet ProfileAdmin(Int32 UserId)
        {
            // The table holding the user's row is renamed user and wrapped in a new DataSet for
            // the response.
            DataTable dt = Data.User.Get(UserId).Table;

            dt.TableName = "user";
            DataSet r = new System.Data.DataSet();
            r.Tables.Add(dt);
            return r;
        }

        [HttpPost]
        [Route("api/user/{userId:int}/role")]
        [Authorize(Roles = "Admin")]
        public void Role([FromBody] Byte userRoleId, Int32 userId)
        {
            Data.User.SetRole(userId, (Class.UserRole)userRoleId);
        }

        [HttpGet]
        [Route("api/user/fill/{roleId}")]
        [Authorize(Roles = "Admin")]
        public DataTable fill(Int32 roleId)
        {
            return Data.User.GetByRole(roleId);
        }

        [HttpGet]
        [Route("api/user/roles")]
        [Authorize(Roles = "Admin")]
        public DataTable GetRoles()
        {
            return Data.Role.List();
        }
    }
}
