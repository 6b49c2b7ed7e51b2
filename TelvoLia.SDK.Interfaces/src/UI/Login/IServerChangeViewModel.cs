/*
 * Server address editor whose validity flags gate the done button, with a replaceable, nullable
 * cancellation source for a running server check.
 */
namespace TelvoLia.SDK.Interfaces.UI.Login;

public interface IServerChangeViewModel : IContextlessViewModelBase
{
    string ServerUrl { get; set; }
    bool ShowIncorrectServerUrlMessage { get; }
    bool IsServerUrlValid { get; }
    bool DoneButtonEnabled { get; }
    CancellationTokenSource? ServerCheckCancellationSource { get; set; }

    ICommand ServerChangeCommand { get; }
    ICommand CancelServerChangeCommand { get; }
}
