/*
 * Maps one row of task_definitions_columns_filters, linking a task definition to one column id.
 */
using LanguageExt;
using LanguageExt.UnitsOfMeasure;
using Newtonsoft.Json;

namespace TelvoLia.SDK.DTO.Entities.Tasks
{
    [Dapper.Contrib.Extensions.Table("task_definitions_columns_filters")]
    public class TaskDefinitionFilterColumn : IEntity
    {
        [Dapper.Contrib.Extensions.Key]
        public long Id { get; set; }
        public long TaskDefinitionId { get; set; }
        public long ColumnId { get; set; }
    }
}
