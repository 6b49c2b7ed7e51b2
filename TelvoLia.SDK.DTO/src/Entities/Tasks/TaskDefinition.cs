/*
 * Maps one row of task_definitions, holding the ids of a task definition's contact manager model,
 * view and form, along with permission flags, a status question id, a title, default summary and
 * description texts, and an active period in days.
 */
using LanguageExt;
using LanguageExt.UnitsOfMeasure;
using Newtonsoft.Json;

namespace TelvoLia.SDK.DTO.Entities.Tasks
{
    [Dapper.Contrib.Extensions.Table("task_definitions")]
    public class TaskDefinition : IEntity
    {
        [Dapper.Contrib.Extensions.Key]
        public long Id { get; set; }
        public long ContactManagerModelId { get; set; }
        public long ContactManagerViewId { get; set; }
        public long FormId { get; set; }
        /// <summary>
        /// TaskDefinitionId is a column separate from the generated key Id; other task tables hold
        /// a field of the same name.
        /// </summary>
        public long TaskDefinitionId { get; set; }
        public bool RequireDueDate { get; set; }
        public bool RequireFormSubmissionToCloseTask { get; set; }
        public bool Assign { get; set; }
        public long AssignedViewId { get; set; }
        public bool EditDueDate { get; set; }
        public bool ModifyClosedTask { get; set; }
        public bool Unassign { get; set; }
        public bool CreateTask { get; set; }
        /// <summary>
        /// StatusQuestionId is nullable, so a definition can have no status question.
        /// </summary>
        public long? StatusQuestionId { get; set; }
        public string? Title { get; set; }
        public bool Managed { get; set; }
        public string? DefaultTaskSummary { get; set; }
        public string? DefaultTaskDescription { get; set; }
        public long ActiveForDays { get; set; }
    }
}
