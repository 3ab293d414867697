/*
 * Lets a user set a password through a link whose route carries a GUID hash. On first load,
 * Page_Load redirects a missing or non-GUID hash to the site root. Otherwise it looks the hash up
 * and either greets the matching user or reports a bad link. The hash is reread from route data on
 * every request into a field, which the click handler passes with the new password to
 * Data.User.SetPassword.
 */
using System;
using System.Web;
using System.Data;
using System.Web.Profile;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using BelsaTix.Data;

namespace BelsaTix.Admin
{
    public partial class SetPassword : System.Web.UI.Page
    {
        /// <summary>
        /// Set in Page_Load on every request, postbacks included, so SetPasswordPushButton_Click
        /// always has the route's value.
        /// </summary>
        private string hash;

        protected void Page_Load(object sender, EventArgs e)
        {
            this.msgResult.Text = "";
            this.msgHashQuery.Text = "";
            this.msgResult.Visible = false;
            this.msgHashQuery.Visible = false;
            this.lnkToLogin.Visible = false;
            
            hash = this.Page.RouteData.Values["hash"] as string;

            if (!this.Page.IsPostBack)
            {
                Guid guid;
                bool isValidHash = Guid.TryParse(hash, out guid);
                // A null hash also makes TryParse return false, and the one-argument
                // Response.Redirect ends the response, so the lookup below only sees a well-formed
                // GUID.
                if (hash == null || !isValidHash)
                {
                    Response.Redirect("/");
                }
                
                DataRow row = Data.User.GetByHash(hash);
                if (row == null)
                {
                    this.msgHashQuery.Text = "El link de recuperación de contraseña es incorrecto.";
                    this.msgHashQuery.Visible = true;
                }
                else
                {
                    this.msgHashQuery.Text = string.Format("Hola {0}, establece o cambia tu contraseña.", row["Username"]);
                    this.msgHashQuery.Visible = true;
                }
            }
        }

        protected void SetPasswordPushButton_Click(object sender, EventArgs e)
        {
            this.msgResult.Text = "";
            this.msgResult.Visible = false;
            if (Page.IsValid)
            {
                string newPassword = this.NewPassword.Text;
                // The hash is not parsed again on postback; a false result shows the failure
                // notice and keeps the login link hidden.
                bool result = Data.User.SetPassword(hash, newPassword);

                if (result)
                {
                    this.msgResult.Text = "La contraseña se establecio exitosamente.";
                    this.msgResult.CssClass = "successNotification";
                    this.msgResult.Visible = true;
                    this.lnkToLogin.Visible = true;
                }
                else
                {
                    this.msgResult.Text = "La clave incorrecta.";
                    this.msgResult.CssClass = "failureNotification";
                    this.msgResult.Visible = true;
                    this.lnkToLogin.Visible = false;
                }
            }
        }
    }
}
