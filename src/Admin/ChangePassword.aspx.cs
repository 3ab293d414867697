/*
 * Lets a signed-in administrator change their own password. Page_Load turns away anyone who is not
 * authenticated as an Admin-role user, then hides the result label. On a postback the button
 * handler runs after Page_Load and checks the page validators. It then passes the current user's
 * id and both passwords to Data.User.UpdatePassword and shows a success or failure notice from its
 * boolean result.
 */
using System;
using System.Web;
using System.Web.Profile;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using BelsaTix.Class;
using BelsaTix.Security;
using BelsaTix.Data;

namespace BelsaTix.Admin
{
    public partial class ChangePassword : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            UserData userData = LoginInfo.Get();
            // The forms identity and LoginInfo's user data must both be present, so an
            // authenticated request whose user data comes back null is also redirected.
            if (!HttpContext.Current.User.Identity.IsAuthenticated || userData == null || (int)userData.UserRoleId != (int)UserRole.Admin)
            {
                Response.Redirect("/Admin", true);
            }

            this.msgResult.Text = "";
            this.msgResult.Visible = false;
        }

        protected void ChangePasswordPushButton_Click(object sender, EventArgs e)
        {
            this.msgResult.Text = "";
            this.msgResult.Visible = false;
            if (Page.IsValid)
            {
                string currentPassword = this.CurrentPassword.Text;
                string newPassword = this.NewPassword.Text;

                int userId = LoginInfo.Get().UserId;
                // A false result is always reported as a wrong current password; no other cause of
                // failure is told apart here.
                bool result = Data.User.UpdatePassword(userId, currentPassword, newPassword);

                if (result)
                {
                    this.msgResult.Text = "La contraseña se cambio exitosamente.";
                    this.msgResult.CssClass = "successNotification";
                    this.msgResult.Visible = true;
                }
                else
                {
                    this.msgResult.Text = "La contraseña actual es incorrecta.";
                    this.msgResult.CssClass = "failureNotification";
                    this.msgResult.Visible = true;
                }
            }
        }
    }
}
