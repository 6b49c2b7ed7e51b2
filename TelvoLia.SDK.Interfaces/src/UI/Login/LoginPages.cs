/*
 * Marker interfaces for four sign-in screens, each adding no members to IPage.
 */
namespace TelvoLia.SDK.Interfaces.UI.Login;

public interface IServerChangePage : IPage
{
}

public interface IPasswordRecoveryPage : IPage
{
}

public interface ISSOLoginPage : IPage
{
}

public interface IPasswordChangePage : IPage
{
}
