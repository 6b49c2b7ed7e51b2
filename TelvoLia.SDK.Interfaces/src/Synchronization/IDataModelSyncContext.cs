/*
 * Holds the mutable state of one data model sync: the model and its columns, a column name-to-id
 * map, column types keyed by id, rows, existing and deleted row ids, filters, snapshot, and flags
 * for whether sync is needed and whether storage changed. Every member is settable, so sync stages
 * pass results to one another by writing into the same context.
 */
using LanguageExt;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.DataModels;
using TelvoLia.SDK.DTO.Entities.DataModels;

namespace TelvoLia.SDK.Interfaces.Synchronization
{
    public interface IDataModelSyncContext
    {
        IDataModelApiService ApiService { get; set; }

        Map<string, long> ColumnMapping { get; set; }

        IEnumerable<DataModelColumn> Columns { get; set; }

        SortedDictionary<long, BaseType> ColumnTypes { get; set; }

        DataModelDeletedRowsDTO DeletedRows { get; set; }

        long[] ExistingRowIds { get; set; }

        ContactDataModelFiltersDTO Filters { get; set; }

        bool IsSyncNeeded { get; set; }

        bool MainStorageUpdated { get; set; }

        bool MayBeCopiedFromStorage { get; set; }

        DataModel Model { get; set; }

        DataModelSyncType ModelSyncType { get; set; }
        DataModelRow[] Rows { get; set; }

        long Snapshot { get; set; }
    }
}
