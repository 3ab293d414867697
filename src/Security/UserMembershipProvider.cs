/*
 * Plugs the site's user store into ASP.NET membership for sign-in only: ValidateUser passes the
 * username and password to Data.User.Validate, and every other operation throws
 * NotSupportedException. The settings are fixed in code rather than read from configuration
 * attributes, since Initialize is not overridden. They report no reset or retrieval, no lockout
 * (zero attempts), no minimum length, no required symbols, no strength pattern, no question and
 * answer, a hashed format and unique e-mail, and callers that read them get these values.
 */
using System;
using System.Web.Security;

namespace BelsaTix.Security
{
    /// <summary>
    /// Membership provider of the site, registered in Web.config. Only the validation of a
    /// username and password is used.
    /// </summary>
    public class UserMembershipProvider : MembershipProvider
    {
        /// <summary>
        /// The result depends only on Data.User.Validate; no failed attempts are counted here, in
        /// line with MaxInvalidPasswordAttempts being 0.
        /// </summary>
        public override bool ValidateUser(string username, string password) => Data.User.Validate(username, password);

        /// <summary>
        /// A plain stored property; no member of this class reads it.
        /// </summary>
        public override string ApplicationName { get; set; }
        public override bool EnablePasswordReset => false;
        public override bool EnablePasswordRetrieval => false;
        public override int MaxInvalidPasswordAttempts => 0;
        public override int MinRequiredNonAlphanumericCharacters => 0;
        public override int MinRequiredPasswordLength => 0;
        public override int PasswordAttemptWindow => 0;
        /// <summary>
        /// Only reported to callers; this class neither stores nor hashes any password itself.
        /// </summary>
        public override MembershipPasswordFormat PasswordFormat => MembershipPasswordFormat.Hashed;
        public override string PasswordStrengthRegularExpression => null;
        public override bool RequiresQuestionAndAnswer => false;
        public override bool RequiresUniqueEmail => true;

        /// <summary>
        /// Any code that goes through Membership to change, create, delete, find, unlock or read
        /// users gets NotSupportedException from these members.
        /// </summary>
        public override bool ChangePassword(string username, string oldPassword, string newPassword) => throw new NotSupportedException();
        public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer) => throw new NotSupportedException();
        public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status) => throw new NotSupportedException();
        public override bool DeleteUser(string username, bool deleteAllRelatedData) => throw new NotSupportedException();
        public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords) => throw new NotSupportedException();
        public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords) => throw new NotSupportedException();
        public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords) => throw new NotSupportedException();
        public override int GetNumberOfUsersOnline() => throw new NotSupportedException();
        public override string GetPassword(string username, string answer) => throw new NotSupportedException();
        public override MembershipUser GetUser(string username, bool userIsOnline) => throw new NotSupportedException();
        public override MembershipUser GetUser(object providerUserKey, bool userIsOnline) => throw new NotSupportedException();
        public override string GetUserNameByEmail(string email) => throw new NotSupportedException();
        public override string ResetPassword(string username, string answer) => throw new NotSupportedException();
        public override bool UnlockUser(string userName) => throw new NotSupportedException();
        public override void UpdateUser(MembershipUser user) => throw new NotSupportedException();
    }
}
