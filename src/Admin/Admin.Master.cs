/*
 * Master page code that, just before rendering, shows or hides the admin header and its links and
 * sets the page title from the current login, and logs the user out when the exit button is
 * clicked.
 */
using System;

namespace BelsaTix.Admin
{
    public partial class Admin : System.Web.UI.MasterPage
    {
        protected void Page_Load(object sender, EventArgs e)
        {

        }

        public void ShowName()
        {
            String _username = String.Empty;

            Security.UserData login = Security.LoginInfo.Get();

            if (System.Web.HttpContext.Current.User.Identity.IsAuthenticated && login != null)
            {
                _username = login.Username;
                adminheader.Visible = true;

                // Role id 0 gets the full admin header, the users link, the change-password link
                // and the admin title; any other role gets none of them and a different title.
                if (login.UserRoleId == 0)
                {
                    adminUsers.Visible = true;
                    adminChangePassword.Visible = true;
                    Page.Title = "Administración";
                }
                else
                {
                    adminheader.Visible = false;
                    adminUsers.Visible = false;
                    adminChangePassword.Visible = false;
                    Page.Title = "Acceso a Aseguradoras";
                }
            }
            else
            {
                // Anonymous visitors only lose the header; the two links keep whatever visibility
                // the markup gives them.
                adminheader.Visible = false;
            }
        }

        /// <summary>
        /// Running in PreRender lets this override earlier settings, such as a content page hiding
        /// adminheader in its Page_Load, and it sees a logout done in btnExit_Click.
        /// </summary>
        protected void Page_PreRender(object sender, EventArgs e)
        {
            ShowName();
        }

        protected void btnExit_Click(object sender, System.EventArgs e)
        {
            Security.LoginInfo.Logout();
        }
    }
}
