/*
 * A bracketed reference in a values-format string, resolved to a column once at construction;
 * GetValue returns that column's format.
 */
using TelvoLia.SDK.DataModels.Exceptions;
using TelvoLia.SDK.DAL.Extensions;
using TelvoLia.SDK.DTO.Entities.DataModels;

namespace TelvoLia.SDK.DataModels.Parsers.ValueFormatParser;

public class ColumnValueFormatEntry : ValueFormatEntryBase
{
    private readonly DataModelColumn _columnMetadata;
    public DataModelColumn Column => _columnMetadata;

    /// <summary>
    /// Matches by Name first, then by the ColumnId text; if neither matches, the constructor throws
    /// ValueFormatException.
    /// </summary>
    public ColumnValueFormatEntry(string column, IEnumerable<DataModelColumn> columns) =>
        _columnMetadata = columns.Find(c => c.Name == column)
            .IfNone(() => columns.Find(c => c.ColumnId.ToString() == column)
                .IfNone(() => throw new ValueFormatException($"value for 'valuesFormat' has wrong format. ColumnId=${column} doens't exist.")));

    public override string GetValue() => _columnMetadata.GetFormat(false);
}
