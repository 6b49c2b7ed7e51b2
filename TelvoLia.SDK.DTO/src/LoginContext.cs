namespace TelvoLia.SDK.DTO
{
    /// <summary>
    /// The server, portal and user name the sign-in screens share.
    /// </summary>
    public class LoginContext
    {
        public string ServerUrl { get; set; }
        public long PortalId { get; set; }
        public bool IsSSO { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
