/*
 * Single sign-on screen that loads SSOLoginUrl, with spinner and first-frame flags tracking the
 * page load.
 */
namespace TelvoLia.SDK.Interfaces.UI.Login;

public interface ISSOLoginViewModel : IContextlessViewModelBase
{
    bool SpinnerVisible { get; set; }
    bool FirstFrameLoaded { get; set; }
    Uri SSOLoginUrl { get; set; }
    bool AdditionalLoggingRequiered { get; }

    ICommand GoBackCommand { get; }
    bool DevToolsVisible { get; }
}
