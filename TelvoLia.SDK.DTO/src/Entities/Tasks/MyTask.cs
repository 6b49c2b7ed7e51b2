/*
 * Maps one row of the tasks table, holding a task's assignee, dates, creator, summary and
 * description along with their expressions, its task and definition ids, linked response ids,
 * status, version, pin and change tracking, and upload status.
 */
using LanguageExt;
using LanguageExt.UnitsOfMeasure;
using Newtonsoft.Json;
using System;

namespace TelvoLia.SDK.DTO.Entities.Tasks
{
    [Dapper.Contrib.Extensions.Table("tasks")]
    public class MyTask : IEntity
    {
        [Dapper.Contrib.Extensions.Key]
        public long Id { get; set; }
        public long AssigneeId { get; set; }
        public long AssignDate { get; set; }
        /// <summary>
        /// Closed, like the date fields, is a long rather than a bool or DateTime.
        /// </summary>
        public long Closed { get; set; }
        public long Created { get; set; }
        public string? CreatedBy { get; set; }
        public long Creator { get; set; }
        public string? Description { get; set; }
        public string? DescriptionExpression { get; set; }
        public long DueDate { get; set; }
        public long TaskId { get; set; }
        /// <summary>
        /// A linked response is referred to by both its numeric id and its string offline id,
        /// matching the two ids on FormResponse.
        /// </summary>
        public long ResponseId { get; set; }
        public string? ResponseOfflineId { get; set; }
        public long StatusId { get; set; }
        public string? Summary { get; set; }
        public string? SummaryExpression { get; set; }
        public long TaskDefinitionId { get; set; }
        public long Updated { get; set; }
        public string? Version { get; set; }
        public long ViewDate { get; set; }
        /// <summary>
        /// IsModified and ChangedFields are stored apart, so the flag and the text of changed
        /// fields can be set separately.
        /// </summary>
        public bool IsModified { get; set; }
        public bool Pinned { get; set; }
        public string? ChangedFields { get; set; }
        public UploadStatus UploadStatus { get; set; }
    }
}
