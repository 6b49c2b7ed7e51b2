/*
 * Builds a filters view model from a ManagedTasksFilterSet service and an ITaskFilterSet.
 */
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.Interfaces.Services.Tasks;
using TelvoLia.SDK.Interfaces.UI.Tasks.Filters;

namespace TelvoLia.SDK.Interfaces.UI;

public delegate IFiltersViewModel TeamTasksFiltersVMFactory(IFilterSetService<ManagedTasksFilterSet> filterSetService, ITaskFilterSet filterSet);
