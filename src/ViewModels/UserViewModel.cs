namespace BelsaTix.ViewModels
{
    /// <summary>
    /// A user as the pages and the API send it. A role left out (null) keeps the stored one.
    /// </summary>
    public class UserViewModel
    {
        public int Id { get; set; }
        public string Username { get; set; }
        public int CompanyId { get; set; }
        public byte? UserRoleId { get; set; }
    }
}
