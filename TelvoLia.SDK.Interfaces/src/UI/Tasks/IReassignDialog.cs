using TelvoLia.SDK.DTO.Entities;

namespace TelvoLia.SDK.Interfaces.UI.Tasks;

/// <summary>
/// Dialog for reassigning a task.
/// </summary>
public interface IReassignDialog : IDialog
{
    /// <summary>
    /// assignee as selected by user
    /// </summary>
    long AssigneeId { get; }
}
