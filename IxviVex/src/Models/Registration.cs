namespace IxviVex.Models
{
    /// <summary>
    /// A registration request and the registration server's answer: a token when it accepts,
    /// an error when it refuses.
    /// </summary>
    public class Registration
    {
        public string emailAddress { get; set; }
        public string serialNumber { get; set; }
        public string productId { get; set; }
        public string token { get; set; }
        public string error { get; set; }
    }
}
