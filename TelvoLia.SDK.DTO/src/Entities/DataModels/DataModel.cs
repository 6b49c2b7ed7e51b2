/*
 * Maps one row of the data_models table for Dapper.Contrib, holding a data model's identity, model
 * and view versions, amounts, snapshot and sync markers.
 */
using LanguageExt;
using LanguageExt.UnitsOfMeasure;
using Newtonsoft.Json;

namespace TelvoLia.SDK.DTO.Entities.DataModels
{
    [Dapper.Contrib.Extensions.Table("data_models")]
    public class DataModel : IEntity
    {
        /// <summary>
        /// With [Key], Dapper.Contrib treats Id as database-generated, so inserts leave it out of
        /// the written columns.
        /// </summary>
        [Dapper.Contrib.Extensions.Key]
        public long Id { get; set; }
        public string? Label { get; set; }
        public long ModelId { get; set; }
        public string? ModelVersion { get; set; }
        public long Amount { get; set; }
        public long ModifiedAmount { get; set; }
        public string? NameFormula { get; set; }
        public long ViewId { get; set; }
        public string? ViewVersion { get; set; }
        public long Snapshot { get; set; }
        public long LastSynced { get; set; }
        /// <summary>
        /// Filters is kept as plain text, so any structure inside it is not checked by this class.
        /// </summary>
        public string? Filters { get; set; }
    }
}
