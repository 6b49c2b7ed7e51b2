namespace TelvoLia.SDK.Interfaces.UI.Tasks;

/// <summary>
/// Card view of the tasks; indexes count only the visible tasks, so they change when filters
/// change.
/// </summary>
public interface ITasksCardViewPage : IPageWithContextMenu
{
    /// <summary>
    /// None until the card list has been created.
    /// </summary>
    Option<ItemCollection> Items { get; }
    int Count { get; }

    /// <summary>
    /// Task index within visible tasks.
    /// </summary>
    /// <param name="item">Item</param>
    /// <returns>Item index</returns>
    int GetTaskIndex(object item);
    /// <summary>
    /// Get task by its index (of visible tasks).
    /// </summary>
    /// <param name="index">Item index</param>
    /// <returns>Item at index</returns>
    object GetItem(int index);

    void UnselectAll();
}
