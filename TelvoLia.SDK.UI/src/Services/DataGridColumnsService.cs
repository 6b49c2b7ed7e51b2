/*
 * Reads saved data grid layout from the user settings: stored column widths, a stored column
 * order, and whether any width was stored at all. Every lookup is keyed by the task definition id
 * together with the managed flag, and widths are further keyed by the column's binding path.
 * Missing settings fall back to the defaults the caller passes in, or to the column collection
 * unchanged.
 */
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Data;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.UI.Controls;

namespace TelvoLia.SDK.UI.Services;

public static class DataGridColumnsService
{
    /// <summary>
    /// Gives the saved width of the entry whose task definition id, managed flag and binding path
    /// all match, or defaultWidth when the resize list is null or nothing matches.
    /// </summary>
    public static DataGridLength GetColumnWidthSavedOrDefault(
        UserSettings settings,
        long taskDefinitionId,
        bool isManaged,
        string column,
        DataGridLength defaultWidth)
        => settings.DataGridConfig?.ColumnsResizeInfo is null
            ? defaultWidth
            : settings.DataGridConfig.ColumnsResizeInfo.Find(a =>
                a.TaskDefinitionId == taskDefinitionId
                && a.IsManaged == isManaged
                && a.BindingPath == column)
            .Match(a => new DataGridLength(a.Width), () => defaultWidth);


    public static ObservableCollection<DataGridColumn> RestoreColumnOrderingFromSettings(
        UserSettings settings,
        long taskDefinitionId,
        bool isManaged,
        bool isUptodateVisible,
        ObservableCollection<DataGridColumn> columns)
    {
        // Reordering happens only when there is a config and at least one ordering entry for this
        // task definition and managed flag; otherwise the caller's collection is returned as is.
        if (settings.DataGridConfig is not null
            && settings.DataGridConfig.ColumnsOrderingInfo
                .Where(a => a.TaskDefinitionId == taskDefinitionId && a.IsManaged == isManaged) is var orderInfo
            && orderInfo.Any())
        {
            // This is a deferred query, so it is run again on every Find below.
            var notOrderedColumns = columns
                .Where(a => a is DataGridTextColumnEx)
                .Cast<DataGridTextColumnEx>();
            // The first column always stays in front, and the result is a new collection.
            var orderedColumns = new ObservableCollection<DataGridColumn>(new[] { columns[0] });           
            if (!isUptodateVisible)
            {
                orderedColumns.Add(columns[1] /*UptodateColumn*/);
            }
            // Entries are placed by ascending DisplayIndex, and "Summary" entries are skipped. For
            // example, Name at index 3 and Status at index 1 give column 0, then Status, then
            // Name. Columns with no entry, and columns that are not DataGridTextColumnEx, are
            // dropped.
            orderInfo
                .OrderBy(a => a.DisplayIndex)
                .Where(a => a.BindingPath != "Summary")
                .Iter(_ =>
                {
                    notOrderedColumns.Find(noc => noc.Binding is Binding { Path.Path: var path} && path == _.BindingPath)
                        .IfSome(a => orderedColumns.Add(a));
                });
            return orderedColumns;
        }
        return columns;
    }

    /// <summary>
    /// True when any resize entry exists for this task definition and managed flag, whatever its
    /// column.
    /// </summary>
    public static bool IsColumnsManuallyResized(
        UserSettings settings,
        long taskDefinitionId,
        bool isManaged)
    {
        if (settings.DataGridConfig?.ColumnsResizeInfo is not null)
        {
            var modified =
               settings
               .DataGridConfig
               .ColumnsResizeInfo
               .Find(a => a.TaskDefinitionId == taskDefinitionId && a.IsManaged == isManaged)
               .Any();
            if (modified)
            {
                return true;
            }
        }
        return false;
    }
}
