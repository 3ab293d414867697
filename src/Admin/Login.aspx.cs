/*
 * Backs the admin login page; Page_Load is empty, so loading the page runs no code of its own.
 */
using System;
using System.Web.DynamicData;
using System.Web.Profile;
using System.Web.Security;
using System.Web.UI.WebControls;
using BelsaTix.Data;

namespace BelsaTix.Admin
{
    public partial class Login : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
