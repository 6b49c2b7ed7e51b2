/*
 * Maps one row of tasks_filter_sets, with the same fields and IFilterSet interface as
 * ManagedTasksFilterSet but stored in its own table.
 */
using LanguageExt;
using LanguageExt.UnitsOfMeasure;
using Newtonsoft.Json;

namespace TelvoLia.SDK.DTO.Entities.Tasks
{
    [Dapper.Contrib.Extensions.Table("tasks_filter_sets")]
    public class TasksFilterSet : IEntity, IFilterSet
    {
        [Dapper.Contrib.Extensions.Key]
        public long Id { get; set; }
        public long TaskDefinitionId { get; set; }
        public string? Title { get; set; }
        public string? FilterSet { get; set; }
    }
}
