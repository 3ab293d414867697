namespace BelsaTix.Admin
{
    public partial class Users
    {
        protected global::System.Web.UI.WebControls.HiddenField editUserId;
        protected global::System.Web.UI.WebControls.DropDownList ddlNewCompany;
        protected global::System.Web.UI.WebControls.TextBox txtNewUsername;
        protected global::System.Web.UI.WebControls.RegularExpressionValidator revUserName;
        protected global::System.Web.UI.WebControls.Button cmdAdd;
        protected global::System.Web.UI.WebControls.Button cmdUpdate;
        protected global::System.Web.UI.WebControls.Button cmdCancel;
        protected global::System.Web.UI.WebControls.ValidationSummary vasSummary;
        protected global::System.Web.UI.WebControls.Label valUserExistsMsg;
        protected global::System.Web.UI.WebControls.Repeater repUser;
    }
}
