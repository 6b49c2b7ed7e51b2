namespace TelvoLia.SDK.Interfaces.UI.Forms;

/// <summary>
/// The page that hosts the form web view for one response.
/// </summary>
public interface IVotingPage : IPage
{
}

/// <summary>
/// Shows the progress of a response copy and closes when the copy ends.
/// </summary>
public interface ICopyResponseDialog : IDialog
{
}
