namespace BelsaTix.Admin
{
    public partial class SetPassword
    {
        protected global::System.Web.UI.WebControls.Label msgHashQuery;
        protected global::System.Web.UI.WebControls.Literal FailureText;
        protected global::System.Web.UI.WebControls.ValidationSummary ChangeUserPasswordValidationSummary;
        protected global::System.Web.UI.WebControls.Label NewPasswordLabel;
        protected global::System.Web.UI.WebControls.TextBox NewPassword;
        protected global::System.Web.UI.WebControls.RequiredFieldValidator NewPasswordRequired;
        protected global::System.Web.UI.WebControls.Label ConfirmNewPasswordLabel;
        protected global::System.Web.UI.WebControls.TextBox ConfirmNewPassword;
        protected global::System.Web.UI.WebControls.RequiredFieldValidator ConfirmNewPasswordRequired;
        protected global::System.Web.UI.WebControls.CompareValidator NewPasswordCompare;
        protected global::System.Web.UI.WebControls.Button SetPasswordPushButton;
        protected global::System.Web.UI.WebControls.Label msgResult;
        protected global::System.Web.UI.WebControls.LinkButton lnkToLogin;
    }
}
