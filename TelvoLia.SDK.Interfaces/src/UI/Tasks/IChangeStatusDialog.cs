/*
 * Dialog whose result is the task status the user picked.
 */
namespace TelvoLia.SDK.Interfaces.UI.Tasks;

public interface IChangeStatusDialog : IDialog
{
    MyTaskStatus Status { get; }
}
