/*
 * Holds a task custom property's definition, model value, label, raw string and parsed value, and
 * IComparable allows sorting.
 */
namespace TelvoLia.SDK.Interfaces.Services.Tasks;

using System;
using TelvoLia.SDK.DTO.Entities.Tasks;

public interface ICustomPropertyViewModel : IComparable
{
    TaskDefinitionCustomProperty Definition { get; set; }

    MyTaskPropertyValue Model { get; set; }

    string Label { get; set; }

    object ParsedValue { get; set; }

    string Value { get;set; }
}
