namespace BelsaTix.Admin
{
    public partial class Default
    {
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl defaultContent;
    }
}
