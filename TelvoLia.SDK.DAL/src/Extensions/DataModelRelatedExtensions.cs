/*
 * Derives SQLite names and SQL fragments from data model metadata. Column names are a prefix plus
 * the column id, table names come from the model's signature, and display-format expressions
 * depend on the column type. It also finds a row field by column id, builds typed values at
 * runtime, and picks a task's contact manager view.
 */
using LanguageExt;

using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities.DataModels;
using TelvoLia.SDK.DTO.Extensions;

using static LanguageExt.Prelude;

namespace TelvoLia.SDK.DAL.Extensions;

public static class DataModelRelatedExtensions
{
    #region Fields

    /// <summary>
    /// Maps the supported .NET date patterns to strftime patterns; GetFormat falls back to %Y-%m-%d
    /// for any other or missing format.
    /// </summary>
    private static readonly Map<string, string> _dateFormatsMapping = Map(("MM/dd/yyyy", "%m/%d/%Y"),
        ("MM-dd-yyyy", "%m-%d-%Y"),
        ("yyyy-MM-dd", "%Y-%m-%d"),
        ("dd/MM/yyyy", "%d/%m/%Y"));

    /// <summary>
    /// Ticks of the Unix epoch, subtracted from stored tick values to measure time since 1970.
    /// </summary>
    private static readonly long _unixDateTimeOffset = new DateTime(1970, 1, 1).Ticks;

    #endregion Fields

    #region Public Methods

    public static string GetColumnNameById(this long columnId, string prefix = "c_") => $"{prefix}{columnId}";

    extension(DataModel dataModel)
    {
        // A ViewId of zero or more adds the view parts. Model 5 version 2 with view 7 version 1
        // gives 5_2_7_1, and a negative ViewId gives 5_2.
        public string Signature => (dataModel.ViewId >= 0L) ? $"{dataModel.ModelId}_{dataModel.ModelVersion}_{dataModel.ViewId}_{dataModel.ViewVersion}"
                                                             : $"{dataModel.ModelId}_{dataModel.ModelVersion}";
    }

    public static string GetDatabaseTableName(this DataModel dataModel, string prefix = "dm_") => prefix + dataModel.Signature;

    public static int GetFieldIndexByColumnId(this DataModelRow row, int columnId)
    {
        // Linear scan that returns the first matching position. It returns -1 when no field has
        // the column id, including when Fields is empty.
        for (var i = 0; i < row.Fields.Length; ++i)
        {
            if (row.Fields[i].ColumnId == columnId)
            {
                return i;
            }
        }
        return -1;
    }
    public static IDataModelValue CreateDataModelValueByValueType(this string columnName, object value, Map<string, long> columnMapping)
    {
        columnName.ThrowIfNullOrEmpty(nameof(columnName));

        // The generic argument is the runtime type of value, so an int gives DataModelValue<int>;
        // a null value falls back to DataModelValue<string>.
        var dynamicType = value != default(object) ? typeof(DataModelValue<>).MakeGenericType(value.GetType()) : typeof(DataModelValue<>).MakeGenericType(typeof(string));
        dynamic dynamicInstance = Activator.CreateInstance(dynamicType);

        // set props
        dynamicInstance.ColumnId = columnMapping[columnName];
        dynamicInstance.Value = (dynamic)value;

        return (IDataModelValue)dynamicInstance;
    }

    /// <summary>
    /// The SQLite expression that shows the column's value as displayed: dates (stored as ticks)
    /// through strftime in the column's format, numbers through WAFORMATDECIMAL, the rest through
    /// WAFORMATVALUE. NULL gives '' so the result can be joined with ||. withAlias appends the c_
    /// column name as alias.
    /// </summary>
    public static string GetFormat(this DataModelColumn column, bool withAlias)
    {
        var name = column.ColumnId.GetColumnNameById();
        // Wraps a literal in single quotes and doubles any inner quote, so O'Neil becomes
        // 'O''Neil'; null becomes ''.
        static string Quote(string value) => $"'{value?.Replace("'", "''")}'";
        // Ticks are 100-nanosecond units, so dividing by 10,000,000 gives seconds: a value
        // 864,000,000,000 ticks past the epoch becomes 86400 and formats as 1970-01-02. Long and
        // Int columns always get 0 decimals, and an empty decimal divider becomes a dot.
        var format = column.BaseType switch
        {
            BaseType.Date or BaseType.DATE_V3 => $"ifnull(strftime({Quote(_dateFormatsMapping.Find(column.UTFormat ?? string.Empty).IfNone("%Y-%m-%d"))}, ({name} - {_unixDateTimeOffset}) / 10000000, 'unixepoch'), '')",
            BaseType.Decimal or BaseType.Long or BaseType.Int => $"WAFORMATDECIMAL({name}, {Quote(column.UTThousandDivider)}, {Quote(string.IsNullOrEmpty(column.DecimalDivider) ? "." : column.DecimalDivider)}, {(column.BaseType == BaseType.Decimal ? column.UTDecimals : 0)}, {Quote(column.UTPrefix)}, {Quote(column.UTSuffix)})",
            _ => $"WAFORMATVALUE({name})"
        };
        return withAlias ? $"{format} {name}" : format;
    }

    #endregion Public Methods

    /// <summary>
    /// A positive AssignedViewId wins; zero or negative falls back to ContactManagerViewId.
    /// </summary>
    public static long GetContactManagerViewId(this TelvoLia.SDK.DTO.Entities.Tasks.TaskDefinition td) => (td.AssignedViewId > 0L) ? td.AssignedViewId : td.ContactManagerViewId;
}
