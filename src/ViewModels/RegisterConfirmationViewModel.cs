namespace BelsaTix.ViewModels
{
    /// <summary>
    /// The answer to a registration: the new id, or a negative code.
    /// </summary>
    public class RegisterConfirmationViewModel
    {
        public int Id { get; set; }
    }
}
