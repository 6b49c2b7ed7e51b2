/*
 * Maps one row of managed_tasks_filter_sets: a titled filter set tied to a task definition, stored
 * as text and shared through IFilterSet with TasksFilterSet.
 */
using LanguageExt;
using LanguageExt.UnitsOfMeasure;
using Newtonsoft.Json;

namespace TelvoLia.SDK.DTO.Entities.Tasks
{
    [Dapper.Contrib.Extensions.Table("managed_tasks_filter_sets")]
    public class ManagedTasksFilterSet : IEntity, IFilterSet
    {
        [Dapper.Contrib.Extensions.Key]
        public long Id { get; set; }
        public long TaskDefinitionId { get; set; }
        public string? Title { get; set; }
        
        /// <summary>
        /// The filter set is stored as one string, so its contents are not checked by this class.
        /// </summary>
        public string? FilterSet { get; set; }
    }
}
