/*
 * Holds the mutable state of one data model's synchronization as settable properties with no logic
 * of its own, so the steps that share one instance see each other's writes.
 */
using System.Collections.Generic;
using LanguageExt;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.DataModels;
using TelvoLia.SDK.DTO.Entities.DataModels;
using TelvoLia.SDK.Interfaces.Synchronization;

namespace TelvoLia.SDK.Synchronization.DataFlow;

public class DataModelSyncContext : IDataModelSyncContext
{
    public DataModelSyncType ModelSyncType { get; set; }
    public bool MainStorageUpdated { get; set; }
    public bool MayBeCopiedFromStorage { get; set; }
    /// <summary>
    /// Members initialized with null! start out null despite their non-nullable types, so they must
    /// be assigned before any step reads them.
    /// </summary>
    public DataModel Model { get; set; } = null!;
    public ContactDataModelFiltersDTO? Filters { get; set; }
    public IEnumerable<DataModelColumn> Columns { get; set; } = null!;
    public long Snapshot { get; set; }
    public bool IsSyncNeeded { get; set; }
    public Map<string, long> ColumnMapping { get; set; }
    /// <summary>
    /// SortedDictionary enumerates its entries in ascending order of the long key.
    /// </summary>
    public SortedDictionary<long, BaseType> ColumnTypes { get; set; }
    public DataModelRow[] Rows { get; set; }
    public IDataModelApiService ApiService { get; set; } = null!;
    public long[] ExistingRowIds { get; set; } = null!;
    public DataModelDeletedRowsDTO? DeletedRows { get; set; } = null!;
}
