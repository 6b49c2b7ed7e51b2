/*
 * Marker interfaces with no members for general pages and dialogs.
 */
namespace TelvoLia.SDK.Interfaces.UI;

public interface IBlankPage : IPage
{
}

public interface ISettingsPage : IPage
{
}

public interface IChangeLanguageDialog : IDialog
{
}

public interface IPageSelectionDialog : IDialog
{
}
