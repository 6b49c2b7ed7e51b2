/*
 * Maps one row of shared_resources: a versioned file that is not tied to a form, with its remote
 * path, local copy path, MIME type, encoding and last sync time.
 */
using System;
using System.Text;
using LanguageExt;
using LanguageExt.UnitsOfMeasure;
using Newtonsoft.Json;

namespace TelvoLia.SDK.DTO.Entities.SharedResources
{
    [Dapper.Contrib.Extensions.Table("shared_resources")]
    public class SharedResource : IEntity
    {
        [Dapper.Contrib.Extensions.Key]
        public long Id { get; set; }
        public string? Version { get; set; }
        public string? Path { get; set; }
        /// <summary>
        /// LocalPath is stored apart from Path, so the row can exist before a local copy does.
        /// </summary>
        public string? LocalPath { get; set; }
        public string? MimeType { get; set; }
        public string? Encoding { get; set; }
        public long LastSynced { get; set; }
    }
}
