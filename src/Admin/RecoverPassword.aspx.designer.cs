namespace BelsaTix.Admin
{
    public partial class RecoverPassword
    {
        protected global::System.Web.UI.WebControls.Literal FailureText;

        protected global::System.Web.UI.WebControls.ValidationSummary ChangeUserPasswordValidationSummary;

        protected global::System.Web.UI.WebControls.Label CurrentPasswordLabel;

        protected global::System.Web.UI.WebControls.TextBox txtUserEmail;

        protected global::System.Web.UI.WebControls.RegularExpressionValidator revUserName;

        protected global::System.Web.UI.WebControls.Button RecoverPasswordPushButton;

        protected global::System.Web.UI.WebControls.Label msgResult;
    }
}
