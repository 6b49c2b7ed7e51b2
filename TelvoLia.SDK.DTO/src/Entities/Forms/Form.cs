/*
 * Maps one row of the forms table for Dapper.Contrib, holding a form's identity and version, its
 * active and visibility windows, response permissions and limits, status and sync markers.
 */
using System;
using System.Dynamic;
using System.Text.Json.Serialization;

namespace TelvoLia.SDK.DTO.Entities.Forms
{ 
    [Dapper.Contrib.Extensions.Table("forms")]
    public class Form : IEntity
    {
        [Dapper.Contrib.Extensions.Key]
        public long Id { get; set; }
        /// <summary>
        /// FormId is a column of its own, separate from the generated key Id, so the two need not
        /// match.
        /// </summary>
        public long FormId { get; set; }
        public string? Title { get; set; }
        public string? Version { get; set; }
        /// <summary>
        /// All dates here are stored as long numbers rather than DateTime values.
        /// </summary>
        public long StartDate { get; set; }
        public long EndDate { get; set; }
        public long VisibilityStartDate { get; set; }
        public long VisibilityEndDate { get; set; }
        public long LastSynced { get; set; }
        public bool AllowEditResponses { get; set; }
        public bool AllowCopyResponses { get; set; }
        public bool AllowDeleteResponses { get; set; }
        public long ResponsesCount { get; set; }
        /// <summary>
        /// ResponsesCount and ResponsesLimit are plain numbers; nothing in this class compares them
        /// or blocks a count above the limit.
        /// </summary>
        public long ResponsesLimit { get; set; }
        public bool SingleVoting { get; set; }
        public FormStatus Status { get; set; }
        public bool TaskDefinitionBound { get; set; }
        public bool NewVersionAvailable { get; set; }
    }
      

}
