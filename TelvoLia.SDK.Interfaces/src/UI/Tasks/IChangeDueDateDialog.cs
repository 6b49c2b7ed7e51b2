namespace TelvoLia.SDK.Interfaces.UI.Tasks;

public interface IChangeDueDateDialog : IDialog
{
    /// <summary>
    /// seleceted date as selected by user, or <see cref="Option&lt;T&gt;.None"/> if user cancelled out
    /// </summary>
    Option<DateTime> SelectedDate { get; }
}
