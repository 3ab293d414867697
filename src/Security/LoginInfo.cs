using System.Data;
using System.Web;
using System.Web.Security;

namespace BelsaTix.Security
{
    /// <summary>
    /// The signed-in user. The forms authentication cookie carries the username; the user's data
    /// is read from the database once for each request.
    /// </summary>
    public static class LoginInfo
    {
        private const string KEY = "BelsaTix.LoginInfo";

        /// <summary>
        /// Returns the signed-in user, or null when nobody is signed in.
        /// </summary>
        public static UserData Get()
        {
            HttpContext context = HttpContext.Current;
            if (context.User == null || !context.User.Identity.IsAuthenticated)
                return null;

            if (context.Items[KEY] == null)
                context.Items[KEY] = ToUserData(Data.User.Get(context.User.Identity.Name));
            return (UserData)context.Items[KEY];
        }

        public static int? UserId => Get()?.UserId;

        /// <summary>
        /// Signs the user in with the forms authentication cookie.
        /// </summary>
        public static void Set(string username, bool persistent)
        {
            FormsAuthentication.SetAuthCookie(username, persistent);
            HttpContext.Current.Items.Remove(KEY);
        }

        /// <summary>
        /// Reads the signed-in user again, and renews the cookie when the username has changed.
        /// </summary>
        public static void Update()
        {
            UserData current = Get();
            if (current == null)
                return;

            UserData updated = ToUserData(Data.User.Get(current.UserId));
            HttpContext.Current.Items[KEY] = updated;
            if (updated != null && updated.Username != current.Username)
                FormsAuthentication.SetAuthCookie(updated.Username, false);
        }

        /// <summary>
        /// Signs out and goes to the login page.
        /// </summary>
        public static void Logout()
        {
            FormsAuthentication.SignOut();
            HttpContext.Current.Items.Remove(KEY);
            HttpContext.Current.Response.Redirect(FormsAuthentication.LoginUrl);
        }

        private static UserData ToUserData(DataRow row)
        {
            if (row == null)
                return null;

            return new UserData
            {
                UserId = (int)row["UserId"],
                Username = (string)row["Username"],
                Name = (string)row["Username"],
                UserRoleId = (byte)row["UserRoleId"]
            };
        }
    }
}
