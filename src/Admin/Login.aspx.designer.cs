namespace BelsaTix.Admin
{
    public partial class Login
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl loginpannel;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl recoverypannel;
        protected global::System.Web.UI.HtmlControls.HtmlInputText txtUserNameRecover;
        protected global::System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidator1;
        protected global::System.Web.UI.WebControls.Button cmdrecover;
        protected global::System.Web.UI.WebControls.Label lblMsgRecover;
    }
}
