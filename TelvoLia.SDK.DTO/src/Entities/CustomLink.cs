/*
 * Maps one row of the custom_links table through Dapper.Contrib, pairing a link id with its URL.
 */
using Dapper.Contrib.Extensions;

namespace TelvoLia.SDK.DTO.Entities
{
    [Table("custom_links")]
    public class CustomLink : IEntity
    {
        [Key]
        public long Id { get; set; }
        public long LinkId { get; set; } // Portal's link id
        public string Url { get; set; }
    }
}
