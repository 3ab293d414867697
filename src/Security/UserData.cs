namespace BelsaTix.Security
{
    /// <summary>
    /// The signed-in user, as LoginInfo keeps it.
    /// </summary>
    public class UserData
    {
        public int UserId { get; set; }
        public string Username { get; set; }
        public string Name { get; set; }
        public byte UserRoleId { get; set; }
    }
}
