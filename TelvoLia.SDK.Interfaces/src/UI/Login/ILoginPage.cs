/*
 * Login page that hands its login view model to callers.
 */
namespace TelvoLia.SDK.Interfaces.UI.Login;

public interface ILoginPage : IPage
{
    ILoginViewModel ViewModel { get; }
}
