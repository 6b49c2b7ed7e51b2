/*
 * Declares a view model whose only added member is a cancel-copy command.
 */
using System.Windows.Input;

namespace TelvoLia.SDK.Interfaces.UI.Forms;

public interface ICopyResponseViewModel : IViewModelBase
{
  ICommand CancelCopyCommand { get; }
}
