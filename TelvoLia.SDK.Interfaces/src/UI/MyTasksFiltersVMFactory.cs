/*
 * Builds a filters view model from a TasksFilterSet service and an IFiltersSet.
 */
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.Interfaces.Services.Tasks;
using TelvoLia.SDK.Interfaces.UI.Tasks.Filters;

namespace TelvoLia.SDK.Interfaces.UI;

public delegate IFiltersViewModel MyTasksFiltersVMFactory(IFilterSetService<TasksFilterSet> filterSetService, IFiltersSet filterSet);
