/*
 * Maps one row of task_definition_statuses: a titled status of a task definition, with its status
 * id, answer id, and closed and default flags.
 */
using LanguageExt;
using LanguageExt.UnitsOfMeasure;
using Newtonsoft.Json;

namespace TelvoLia.SDK.DTO.Entities.Tasks
{
    [Dapper.Contrib.Extensions.Table("task_definition_statuses")]
    public class MyTaskStatus : IEntity
    {
        [Dapper.Contrib.Extensions.Key]
        public long Id { get; set; }
        public long TaskDefinitionId { get; set; }
        public long AnswerId { get; set; }
        public bool Closed { get; set; }
        public long StatusId { get; set; }
        public string? Title { get; set; }
        /// <summary>
        /// Nothing in this class limits how many statuses of one definition carry IsDefault.
        /// </summary>
        public bool IsDefault { get; set; }
    }
}
