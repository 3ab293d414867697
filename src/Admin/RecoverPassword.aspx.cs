/*
 * Password recovery page: for a valid email it asks the user data layer for a recovery GUID,
 * builds a reset link from it and hands an HTML email with that link to Data.Email.Save, then
 * reports success or failure in msgResult.
 */
using System;

namespace BelsaTix.Admin
{
    public partial class RecoverPassword : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // The header is hidden here, but the master's PreRender runs later and makes it
            // visible again for a logged-in user with role id 0.
            Master.FindControl("adminheader").Visible = false;
        }

        protected void RecoverPasswordPushButton_Click(object sender, EventArgs e)
        {
            msgResult.Text = "";
            msgResult.Visible = false;

            // IsValid reflects the page validators, including the regular-expression check on
            // txtUserEmail.
            if (Page.IsValid)
            {
                String _username = txtUserEmail.Text;
                Guid guid;
                Boolean result = Data.User.RecoverPassword(_username, out guid);

                if (result)
                {
                    // The GUID uses its default hyphenated 36-character form as the last link
                    // segment, after the site base from BaseSiteUrl.
                    String url = Class.Functions.BaseSiteUrl + "/Admin/NuevaContrasenia/" + guid.ToString();
                    Data.Email.InvolvedEmail[] destinatarios = new Data.Email.InvolvedEmail[]
                    {
                        new Data.Email.InvolvedEmail() { Email = _username, EmailToType = Data.Email.EmailToType.To },
                    };

                    Data.Email.Save(2, Data.Email.MessageType.Html, null, destinatarios,
                        new Tuple<String, String>[] {
                            new Tuple<String, String>("{{BASEURL}}", Class.Functions.BaseSiteUrl),
                            new Tuple<String, String>("{{RECOVERYLINK}}", url)
                        },
                        null
                    );

                    msgResult.Text = "Se envio un mail a su casilla de correo.";
                    msgResult.CssClass = "successNotification";

                    txtUserEmail.Text = "";
                    msgResult.Visible = true;
                }
                else
                {
                    msgResult.Text = "El email no existe o es incorrecto.";
                    msgResult.CssClass = "failureNotification";
                    msgResult.Visible = true;
                }
            }
        }
    }
}
