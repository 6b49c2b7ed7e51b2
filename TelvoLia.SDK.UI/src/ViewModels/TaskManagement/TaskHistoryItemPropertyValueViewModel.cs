/*
 * Holds one changed field's readable name with its new and prior values; ToString shows only the
 * name and new value.
 */
using TelvoLia.SDK.Interfaces.UI.Tasks;

namespace TelvoLia.SDK.UI.ViewModels.TaskManagement;

public record TaskHistoryItemPropertyValueViewModel(string Property, string Value, string PreviousValue) : ITaskHistoryItemPropertyValueViewModel
{
    public override string ToString() => $"{Property}: {Value}";
}
