/*
 * Admin page for listing, adding, editing and deleting users and for emailing them a
 * password-setting link. Page_Load admits only Admin-role users and, on the first request, fills
 * the company list and the user repeater. Repeater commands and the add, update and cancel buttons
 * share the username box, company list and hidden user id. Edit loads a row into the form and
 * swaps Add for Update and Cancel; a successful update or a cancel swaps them back. Each
 * successful change reloads the repeater through loadData.
 */
using System;
using System.Web;
using System.Collections.Generic;
using System.Web.Profile;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using BelsaTix.Class;
using System.Data;
using BelsaTix.Data;
using BelsaTix.ViewModels;
using BelsaTix.Security;

namespace BelsaTix.Admin
{
    public partial class Users : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            UserData userData = LoginInfo.Get();
            if (!HttpContext.Current.User.Identity.IsAuthenticated || userData == null || (int)userData.UserRoleId != (int)UserRole.Admin)
            {
                Response.Redirect("/Admin", true);
            }

            // Binding only on the first request keeps the selected company and the repeater items
            // across postbacks instead of rebinding over them.
            if (!IsPostBack)
            {
                ddlNewCompany.DataSource = Data.User.ListCompanies();
                ddlNewCompany.DataBind();

                loadData();
            }
        }

        /// <summary>
        /// CommandArgument carries the user id for every command, and the three command names are
        /// tested one after another.
        /// </summary>
        protected void repUser_ItemCommand(object source, RepeaterCommandEventArgs e)
        {
            if (e.CommandName == "Delete")
            {
                int result = Data.User.Delete(Convert.ToInt32(e.CommandArgument));

                // The list is reloaded only when exactly one row is reported deleted; any other
                // count leaves it as it was and shows no message.
                if (result == 1)
                {
                    loadData();
                }
            }
            
            if (e.CommandName == "Edit")
            {
                DataRow row = Data.User.Get(Convert.ToInt32(e.CommandArgument));
                ddlNewCompany.SelectedValue = row["CompanyId"].ToString();
                txtNewUsername.Text = row["Username"].ToString();
                // The hidden field holds the id so that cmdUpdate_Click knows which user to save
                // on a later postback.
                editUserId.Value = e.CommandArgument.ToString();
                cmdUpdate.Visible = true;
                cmdCancel.Visible = true;
                cmdAdd.Visible = false;
            }
            
            if (e.CommandName == "Send")
            {
                DataRow row = Data.User.Get(Convert.ToInt32(e.CommandArgument));
                Guid hash;
                // The username doubles as the email address, both for the recovery call and as the
                // recipient.
                string mailTo = row["Username"].ToString();
                // RecoverPassword supplies the GUID that ends the link built below; a false result
                // shows the error notice and sends nothing.
                bool isValidEmail = Data.User.RecoverPassword(row["Username"].ToString(), out hash);
                
                if (isValidEmail)
                {
                    string recoveryLink = Functions.BaseSiteUrl + "/Admin/NuevaContrasenia/" + hash.ToString();

                    Email.InvolvedEmail[] emailTos = new Email.InvolvedEmail[]
                    {
                        new Email.InvolvedEmail
                        {
                            Email = mailTo,
                            EmailToType = Email.EmailToType.To
                        }
                    };

                    // Each pair maps a placeholder token to the value Email.Save receives for it.
                    Tuple<string, string>[] variables = new Tuple<string, string>[2];
                    variables[0] = new Tuple<string, string>("{{BASEURL}}", Functions.BaseSiteUrl);
                    variables[1] = new Tuple<string, string>("{{RECOVERYLINK}}", recoveryLink);
                    Email.Save(2, Email.MessageType.Html, null, emailTos, variables, null);

                    this.valUserExistsMsg.Text = "Se envio un mail a su casilla de correo.";
                    this.valUserExistsMsg.CssClass = "successNotification";
                    this.valUserExistsMsg.Visible = true;
                }
                else
                {
                    this.valUserExistsMsg.Text = "El email no existe o es incorrecto.";
                    this.valUserExistsMsg.CssClass = "failureNotification";
                    this.valUserExistsMsg.Visible = true;
                }
                
            }
        }

        protected void cmdAdd_Click(object sender, EventArgs e)
        {
            this.valUserExistsMsg.Visible = false;
            if (Page.IsValid)
            {
                int companyId = Int32.Parse(ddlNewCompany.SelectedValue);
                string username = txtNewUsername.Text;

                var viewmodel = new UserViewModel();
                viewmodel.Username = username;
                viewmodel.CompanyId = companyId;

                // A new random GUID is passed as the starting password, so the user sets a real
                // one through an emailed link.
                int result = Data.User.Add(viewmodel, Guid.NewGuid().ToString());

                // A negative result shows valUserExistsMsg and leaves the list unchanged; zero or
                // a positive value counts as success.
                if (result < 0)
                {
                    this.valUserExistsMsg.Visible = true;
                    return;
                }
                
                this.valUserExistsMsg.Visible = false;
                loadData();
            }
        }

        protected void loadData()
        {
            var filter = new Data.User.FilterDefinition();
            // Runs on first load and after each successful change, rebuilding the repeater from a
            // fresh query with a default FilterDefinition.
            DataTable dt = Data.User.List("C.Name,T.Username", true, filter);
                
            repUser.DataSource = dt;
            repUser.DataBind();
        }

        /// <summary>
        /// Saves only when the server validators pass, as in cmdAdd_Click.
        /// </summary>
        protected void cmdUpdate_Click(object sender, EventArgs e)
        {
            this.valUserExistsMsg.Visible = false;
            if (!Page.IsValid)
                return;
            var viewmodel = new UserViewModel
            {
                Id = Convert.ToInt32(editUserId.Value),
                Username = txtNewUsername.Text,
                CompanyId = Convert.ToInt32(ddlNewCompany.SelectedValue)
            };

            int result = Data.User.Update(viewmodel);

            // Only -1 counts as failure here; any other value clears the username, restores the
            // Add button and reloads the list.
            if (result == -1)
            {
                this.valUserExistsMsg.Visible = true;
            }
            else
            {
                this.valUserExistsMsg.Visible = false;
                cmdUpdate.Visible = false;
                cmdCancel.Visible = false;
                cmdAdd.Visible = true;
                txtNewUsername.Text = "";
                
                loadData();
            }
        }

        /// <summary>
        /// editUserId keeps the last edited id, and the next Edit overwrites it before Update can
        /// be shown again.
        /// </summary>
        protected void cmdCancel_Click(object sender, EventArgs e)
        {
            cmdUpdate.Visible = false;
            cmdCancel.Visible = false;
            txtNewUsername.Text = "";
            cmdAdd.Visible = true;
        }
    }
}
