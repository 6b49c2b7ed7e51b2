/*
 * Serves assignee filtering over a contact-manager data model. It reads the model's columns,
 * narrows them to filter columns for a task definition, counts assignees matching the applied
 * filters, and lists one column's values under those filters.
 */
namespace TelvoLia.SDK.Interfaces.Services.Tasks;

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TelvoLia.SDK.DTO.Entities.DataModels;

public interface IAssigneeFiltersService
{
    /// <summary>
    /// Unlike the other members, takes no cancellation token.
    /// </summary>
    Task<IEnumerable<DataModelColumn>> GetColumns(long contactManagerModelId, long contactManagerViewId);

    Task<IEnumerable<DataModelColumn>> GetFilterColumns(IEnumerable<DataModelColumn> columns,
        long taskDefinitionId, CancellationToken cancellationToken = default);

    Task<long> GetFilteredAssigneeCount(IEnumerable<AssigneeAppliedFilters> filters,
        long taskDefinitionId, long contactManagerModelId, long contactManagerViewId,
        CancellationToken cancellationToken = default);

    Task<IEnumerable<ICMValue>> GetValues(IEnumerable<AssigneeAppliedFilters> appliedfilters,
        DataModelColumn column,
        long taskDefinitionId, long contactManagerModelId,
        long contactManagerViewId,
        CancellationToken cancellationToken = default);
}
