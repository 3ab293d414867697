/*
 * Three upper-menu choices, numbered 1 to 3.
 */
using System.Web;

namespace BelsaTix
{
    public enum UpperMenuOption : int
    {
        OurPurpose = 1,
        OurTeam = 2,
        FAQ = 3
    }
}
