/*
 * Date filter: a filter kind plus from and to bounds, either of which may be null.
 */
namespace TelvoLia.SDK.Interfaces.UI.Tasks.Filters;

public interface IDateTaskFilterViewModel : ITaskFilterViewModelBase
{
    DateFilterType DateFilterKind { get; set; }
    DateTime? RangeFrom { get; set; }
    DateTime? RangeTo { get; set; }
}
