namespace TelvoLia.SDK.Interfaces.UI.Tasks;

/// <summary>
/// One changed property in a history entry.
/// </summary>
public interface ITaskHistoryItemPropertyValueViewModel
{
    string Property { get; }
    string Value { get; }
    /// <summary>
    /// previous value could not have been defined if property value is formatted from one text
    /// </summary>
    string PreviousValue { get; }
}

/// <summary>
/// One entry in the task history, either the creation of the task or a change.
/// </summary>
public interface ITaskHistoryItemViewModel : IAbstractViewModel
{
    bool IsCreationItem { get; }
    /// <summary>
    /// task update date and author
    /// in human readable format
    /// </summary>        
    string UpdateDateAndAuthor { get; }
    string UpdateDate { get; }
    string Author { get; }
    string UpdatedProperty { get; }
    /// <summary>
    /// or joined property values with comma
    /// </summary>        
    string UpdatedPropertyValue { get; }
    /// <summary>
    /// or joined property values with comma
    /// </summary>        
    string UpdatedPropertyPreviousValue { get; }
    IEnumerable<ITaskHistoryItemPropertyValueViewModel> PropertyValues { get; }
}
