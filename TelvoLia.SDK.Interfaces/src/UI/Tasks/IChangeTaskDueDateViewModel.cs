/*
 * Due-date picker state; None means no date has been chosen.
 */
using System.Diagnostics.CodeAnalysis;

namespace TelvoLia.SDK.Interfaces.UI.Tasks;

/// <summary>
/// Keeps the interface public despite analyzer rule CA1515.
/// </summary>
[SuppressMessage("Maintainability", "CA1515:Consider making public types internal", Justification = "Required by serilog")]
public interface IChangeTaskDueDateViewModel : IViewModelBase
{
    Option<DateTime> SelectedDate { get; set; }
}
