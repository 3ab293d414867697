/*
 * User roles; pages cast Admin to int to compare with UserRoleId.
 */
using System.Web;

namespace BelsaTix.Class
{
    public enum UserRole : byte
    {
        Admin = 0,
        InsuranceCompany = 1
    }
}
