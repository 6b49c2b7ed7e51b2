using System.Collections.ObjectModel;

namespace TelvoLia.SDK.Interfaces.UI.Tasks;

/// <summary>
/// Table view of the tasks.
/// </summary>
public interface ITasksTableViewPage : IPageWithContextMenu
{
    double GridActualWidth { get; }
    /// <summary>
    /// Number of columns that stay fixed while the table is scrolled sideways.
    /// </summary>
    int FrozenColumnCount { get; set; }
    ObservableCollection<DataGridColumn> Columns { get; }

    /// <summary>
    /// Finds a Resource (DataTemplate) instance with the specified resource key.
    /// </summary>
    /// <param name="key">Resource key to find.</param>
    /// <returns>Template if exists, throws exception if not.</returns>
    object FindResource(string key);

    void UnselectAll();
    void UpdateSorting();
    /// <summary>
    /// Completes once the grid has loaded, so column work should wait for it.
    /// </summary>
    Task GridLoaded();
}
