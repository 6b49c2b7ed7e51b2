/*
 * Maps one row of task_definitions_custom_properties: a property of a task definition tied to a
 * question and optional answer, with its value format and type, title, and flags for the views it
 * takes part in.
 */
using LanguageExt;
using LanguageExt.UnitsOfMeasure;
using Newtonsoft.Json;
using System;

namespace TelvoLia.SDK.DTO.Entities.Tasks
{
    [Dapper.Contrib.Extensions.Table("task_definitions_custom_properties")]
    public class TaskDefinitionCustomProperty : IEntity
    {
        [Dapper.Contrib.Extensions.Key]
        public long Id { get; set; }
        public long TaskDefinitionId { get; set; }
        public long PropertyId { get; set; }
        /// <summary>
        /// AnswerId is nullable while QuestionId is not, so every property names a question but may
        /// name no answer.
        /// </summary>
        public long? AnswerId { get; set; }
        public long QuestionId { get; set; }
        public string ValueFormat { get; set; }
        public ValueType ValueType { get; set; }
        public string? Title { get; set; }
        /// <summary>
        /// Filter, Manager, MyTasks and TaskDetail are independent flags, so a property can be on
        /// in any mix of them.
        /// </summary>
        public bool Filter { get; set; }
        public bool Manager { get; set; }
        public bool MyTasks { get; set; }
        public bool TaskDetail { get; set; }
    }
}
