/*
 * Maps one row of tasks_property_values, storing one text value by value id for one task.
 */
using LanguageExt;
using LanguageExt.UnitsOfMeasure;
using Newtonsoft.Json;

namespace TelvoLia.SDK.DTO.Entities.Tasks
{
    [Dapper.Contrib.Extensions.Table("tasks_property_values")]
    public class MyTaskPropertyValue : IEntity
    {
        [Dapper.Contrib.Extensions.Key]
        public long Id { get; set; }
        public long TaskId { get; set; }
        public long ValueId { get; set; }
        public string? Value { get; set; }
    }
}
