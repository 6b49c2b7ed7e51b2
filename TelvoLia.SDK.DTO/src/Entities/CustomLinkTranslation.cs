/*
 * Maps one row of the custom_links_translations table through Dapper.Contrib, storing a Value
 * string per Language and CustomLinkId.
 */
using Dapper.Contrib.Extensions;

namespace TelvoLia.SDK.DTO.Entities
{
    [Table("custom_links_translations")]
    public class CustomLinkTranslation : IEntity
    {
        [Key]
        public long Id { get; set; }
        public long CustomLinkId { get; set; }
        public string Language { get; set; }
        public string Value { get; set; }
    }
}
