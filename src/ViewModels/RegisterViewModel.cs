namespace BelsaTix.ViewModels
{
    /// <summary>
    /// A registration as the visitor posts it; Companies holds the chosen company codes, separated by commas.
    /// </summary>
    public class RegisterViewModel
    {
        public string Name { get; set; }
        public byte ChannelId { get; set; }
        public string Contact { get; set; }
        public string Companies { get; set; }
        public string IP { get; set; }
        public byte ProvinceId { get; set; }
        public string City { get; set; }
    }
}
