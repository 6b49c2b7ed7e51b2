/*
 * Maps one row of the accounts table through Dapper.Contrib, holding a user's server connection,
 * login tokens, crypto key and profile fields.
 */
using Dapper.Contrib.Extensions;

namespace TelvoLia.SDK.DTO.Entities
{
    [Table("accounts")]
    public class Account : IEntity
    {
        /// <summary>
        /// Dapper.Contrib treats a [Key] property as database-generated, so Insert leaves Id out
        /// and the database assigns it.
        /// </summary>
        [Key]
        public long Id { get; set; }
        public string ServerUrl { get; set; }
        public bool IsSSO { get; set; }
        public long PortalId { get; set; }
        public string Username { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public int ExpiresIn { get; set; }
        public bool IsTemporary { get; set; }
        public bool LoggedIn { get; set; }
        public long LastLoggedIn { get; set; }
        public long ContactId { get; set; }
        public string Email { get; set; }
        public long UserId { get; set; }
        public string Login { get; set; }
        public string Language { get; set; }
        public string CryptoKey { get; set; }
    }
}
