using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using BelsaTix.Class;
using BelsaTix.Security;

namespace BelsaTix.Admin
{
    public partial class Default : System.Web.UI.Page
    {
        /// <summary>
        /// Entry point for the module
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            // Anonymous visitors go to the login page and the method returns right after the
            // redirect.
            if (!HttpContext.Current.User.Identity.IsAuthenticated)
            {
                Response.Redirect("/Admin/login");
                return;
            }

            UserData userData = LoginInfo.Get();

            // A signed-in user who is not an administrator, or whose user is gone, is signed out
            // before the redirect.
            if (userData == null || userData.UserRoleId != (int)UserRole.Admin)
            {
                FormsAuthentication.SignOut();
                Response.Redirect("/Admin", true);
            }
        }

        /// <summary>
        /// Returns the signed-in user's name with a leading space, or an empty string when nobody
        /// is signed in.
        /// </summary>
        public string GetUsername()
        {
            var fullname = string.Empty;

            UserData userData = LoginInfo.Get();

            if (HttpContext.Current.User.Identity.IsAuthenticated && userData != null)
            {
                fullname = " " + userData.Name;
            }

            return fullname;
        }
    }
}
