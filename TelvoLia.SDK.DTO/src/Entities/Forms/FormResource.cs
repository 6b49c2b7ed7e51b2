/*
 * Maps one row of forms_resources: a file belonging to one version of a form, with its path, local
 * copy path, MIME type, encoding and last sync time.
 */
using LanguageExt;
using LanguageExt.UnitsOfMeasure;
using Newtonsoft.Json;
using System.Text;

namespace TelvoLia.SDK.DTO.Entities.Forms
{
    [Dapper.Contrib.Extensions.Table("forms_resources")]
    public class FormResource : IEntity
    {
        [Dapper.Contrib.Extensions.Key]
        public long Id { get; set; }
        public long FormId { get; set; }
        public string? FormVersion { get; set; }
        public string? Path { get; set; }
        /// <summary>
        /// Path and LocalPath are stored apart, so a resource can be known before a local copy
        /// exists.
        /// </summary>
        public string? LocalPath { get; set; }
        public string? MimeType { get; set; }
        public string? Encoding { get; set; }
        public long LastSynced { get; set; }
    }
}
