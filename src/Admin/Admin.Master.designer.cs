namespace BelsaTix.Admin
{
    public partial class Admin
    {
        protected global::System.Web.UI.WebControls.ContentPlaceHolder head;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl adminheader;

        protected global::System.Web.UI.HtmlControls.HtmlAnchor lnkExport;

        protected global::System.Web.UI.HtmlControls.HtmlAnchor adminUsers;

        protected global::System.Web.UI.HtmlControls.HtmlAnchor adminChangePassword;

        protected global::System.Web.UI.HtmlControls.HtmlAnchor btnExitLink;

        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.Button btnExit;

        protected global::System.Web.UI.WebControls.ContentPlaceHolder ContentPlaceHolder1;
    }
}
